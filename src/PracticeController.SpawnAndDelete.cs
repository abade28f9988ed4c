/*
 * Runs the practice arena's text commands for spawning and deleting enemies and for deleting
 * dropped items, and removes leftover corpses and loose vanilla Key/Apparatus items. A spawn or
 * targeted delete parses a name and count, resolves an EnemyDefinition by alias or display name,
 * and then either places each enemy by its SpawnMode or removes up to that many matching tracked
 * enemies. Special spawn groups (linked hive, egg and fox objects) are resolved before enemies are
 * despawned and cleaned up afterwards, so their linked loot is known while the enemy still exists.
 * Every object removal goes through TryDespawnOrDestroyObject, which network-despawns spawned
 * objects and destroys the rest. Giant Sapsucker spawns pick points spread apart from the homes
 * already registered in PracticeGiantKiwiHomePositions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using GameNetcodeStuff;
using TMPro;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Returns a message for the player in every case instead of spawning partially. The checks
        /// run in order: arena ready, removed alias, parsed name, definition found, EnemyType
        /// present. Only then does the count loop run.
        /// </summary>
        internal static string SpawnEnemyCommand(string input)
        {
            if (!ArenaCreated)
            {
                return "Practice arena is not ready yet. Use regen.";
            }

            string normalizedWhole = Normalize(input);

            // The removed alias is compared against the whole normalized input before
            // ParseNameAndCount splits it, and only when the input has no space or tab, so "jes 2"
            // falls through to normal parsing.
            if (input.IndexOf(' ') < 0 &&
                input.IndexOf('\t') < 0 &&
                (normalizedWhole == "jes2" || normalizedWhole == "jester2"))
            {
                return "jes2 has been removed. Use jes.";
            }

            ParsedCommand cmd = ParseNameAndCount(input);

            if (string.IsNullOrWhiteSpace(cmd.Name))
            {
                return "Invalid entity command. Example: mas3";
            }

            // Runs before every lookup so that def.EnemyType can be filled from current game data;
            // if it is still null afterwards, the check below reports it instead of spawning.
            TryResolveEnemyTypes();

            EnemyDefinition def = FindEnemyDefinition(cmd.Name);
            // Unknown names get a specific message for the excluded enemies, matched by short
            // alias or by substring. For example "snareflea" contains "snare" and gets the Snare
            // Flea message, not the generic one.
            if (def == null)
            {
                string normalized = Normalize(cmd.Name);

                if (normalized == "sna" || normalized.Contains("snare"))
                {
                    return "Snare Flea is excluded from Practice. Reproducing its ceiling attachment and outside-death behavior reliably in this arena was more trouble than it was worth.";
                }
                else if (normalized == "ear" || normalized.Contains("earth") || normalized.Contains("leviathan"))
                {
                    return "Earth Leviathan is excluded from Practice. Its behavior is highly specialized, and it is far too large for this arena. Debugging it would be a headache.";

                }
                else if (normalized == "mat" || normalized.Contains("manticoil"))
                {
                    return "Manticoil is excluded from Practice. I did not implement it. I figured nobody would miss it...";                

                }

                return "Unknown entity: " + cmd.Name + ". Use datae to see aliases.";
            }

            if (def.EnemyType == null)
            {
                return "Entity was not found in the current game data: " + def.DisplayName + ".";
            }

            // Kidnapper Fox spawns add to the count only when SpawnKidnapperFoxWithGrass reports
            // success, while every other mode always adds one. A fox request for 3 with one
            // failure reports "Spawned 2".
            int spawned = 0;

            for (int i = 0; i < cmd.Count; i++)
            {
                if (def.SpawnMode == PracticeSpawnMode.KidnapperFox)
                {
                    if (SpawnKidnapperFoxWithGrass(def, i, cmd.Count))
                    {
                        spawned++;
                    }

                    continue;
                }

                // Picks a position by SpawnMode. Circuit Bees use both the index and the total to
                // place a linked cluster, Giant Sapsucker uses the spread-out home picker, and
                // everything else gets a random arena point.
                Vector3 pos =
                    def.SpawnMode == PracticeSpawnMode.CircuitBees ? GetSpecialLinkedSpawnClusterPosition(i, cmd.Count)
                    : def.SpawnMode == PracticeSpawnMode.GiantSapsucker ? GetRandomGiantKiwiSpawnPoint(i)
                    : GetRandomPointInEnemyArea(i);

                SpawnEnemy(def, pos);
                spawned++;
            }

            return string.Format("Spawned {0} {1}.", spawned, def.DisplayName);
        }

        /// <summary>
        /// An empty or whitespace input, or "all", removes everything. Any other input removes up
        /// to cmd.Count tracked enemies of the resolved definition, then cleans orphaned linked
        /// loot and corpses.
        /// </summary>
        internal static string DeleteEnemyCommand(string input)
        {
            string normalized = Normalize(input);

            if (string.IsNullOrWhiteSpace(normalized) || normalized == "all")
            {
                return DeleteAllEnemiesAndCorpses();
            }

            ParsedCommand cmd = ParseNameAndCount(input);

            if (string.IsNullOrWhiteSpace(cmd.Name))
            {
                return "Invalid delete command. Example: delete";
            }

            EnemyDefinition def = FindEnemyDefinition(cmd.Name);
            if (def == null)
            {
                return "Unknown entity: " + cmd.Name + ". Use datae to see aliases.";
            }

            int deleted = 0;

            // Iterates a copy because matching and stale entries are removed from SpawnedEnemies
            // inside the loop. Null entries are skipped without being removed.
            foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
            {
                if (enemy == null)
                {
                    continue;
                }

                // The limit check comes after the null check, so null entries never count toward
                // cmd.Count.
                if (deleted >= cmd.Count)
                {
                    break;
                }

                // An entry with no enemyType can never match a definition, so it is dropped from
                // tracking rather than left behind.
                if (enemy.enemyType == null)
                {
                    SpawnedEnemies.Remove(enemy);
                    continue;
                }

                // A reference match on EnemyType is tried first, and EnemyTypeMatchesDefinition is
                // the fallback for enemies whose type object differs from the resolved one.
                bool matchesRequestedEnemy =
                    def.EnemyType == enemy.enemyType ||
                    EnemyTypeMatchesDefinition(enemy.enemyType, def);

                if (!matchesRequestedEnemy)
                {
                    continue;
                }

                // The instance ID is read once before DespawnEnemy, so the group resolve before
                // the despawn and the group cleanup after it both look up the same ID.
                int deletedEnemyId = enemy.GetInstanceID();

                PrepareSpecialSpawnGroupForDelete(deletedEnemyId, "targeted pre-del");
                DespawnEnemy(enemy);
                CleanupSpecialSpawnGroupForEnemy(deletedEnemyId, "targeted del");

                SpawnedEnemies.Remove(enemy);
                deleted++;
            }

            // Only the three linked-spawn modes have an orphan loot tag; the empty string for
            // other modes skips orphan cleanup and reports 0.
            string specialOrphanType =
                def.SpawnMode == PracticeSpawnMode.CircuitBees ? "bee" :
                def.SpawnMode == PracticeSpawnMode.GiantSapsucker ? "sap" :
                def.SpawnMode == PracticeSpawnMode.KidnapperFox ? "fox" :
                "";

            int orphanSpecialLootCleaned =
                string.IsNullOrWhiteSpace(specialOrphanType)
                    ? 0
                    : CleanupOrphanSpecialLoot(specialOrphanType, "targeted del orphan cleanup");

            // Corpse cleanup is not limited to the deleted type; it removes every object that
            // LooksLikeEnemyCorpseOrLeftover accepts.
            int corpsesDeleted = CleanPracticeEnemyCorpses();

            return string.Format(
                "Deleted {0} {1}. Special linked loot: {2}. Corpse cleanup: {3}",
                deleted,
                def.DisplayName,
                orphanSpecialLootCleaned,
                corpsesDeleted);
        }

        /// <summary>
        /// Unlike the targeted path, this despawns every EnemyAI in the scene, inactive ones
        /// included, not just those in SpawnedEnemies. It then empties all per-enemy tracking
        /// collections, because their IDs refer to objects that no longer exist.
        /// </summary>
        private static string DeleteAllEnemiesAndCorpses()
        {
            int enemiesDeleted = 0;

            // Groups are resolved while their enemies still exist, so linked loot is settled
            // before the despawns, and CleanupAllSpecialSpawnGroupsForDelete runs once they are
            // gone.
            ResolveAllSpecialSpawnGroupsNow("pre-del");

            foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>(true))
            {
                if (enemy == null)
                {
                    continue;
                }

                DespawnEnemy(enemy);
                enemiesDeleted++;
            }

            CleanupAllSpecialSpawnGroupsForDelete("del all");

            SpawnedEnemies.Clear();
            EnemyBarrierPushCooldown.Clear();

            // Reset persistent per-Jester diagnostics. This prevents stale state from
            // influencing later Practice spawns after del all.
            JesterPracticePoppedIds.Clear();
            JesterPracticeNoResetArmedIds.Clear();
            JesterPracticePreCrankIds.Clear();
            JesterInitializationSeenIds.Clear();
            JesterCrankStartedIds.Clear();
            JesterSequenceNextDiagTimes.Clear();
            JesterMethodInventoryLoggedIds.Clear();

            // Reset persistent per-dog diagnostics. These handles belong to despawned network
            // objects and must not interfere with future spawns.
            MouthDogDirectLungeNextTimes.Clear();
            DogDeepDiagNextTimes.Clear();
            DogMethodInventoryLoggedIds.Clear();

            // Reset persistent per-Maneater state. The objects are destroyed, so stale entries
            // would otherwise accumulate.
            ForcedAdultManeaterIds.Clear();
            ManeaterRecoveryUntilTimes.Clear();
            ManeaterDeepDiagNextTimes.Clear();
            ManeaterMethodInventoryLoggedIds.Clear();
            ManeaterDeferredResetIds.Clear();
            ManeaterResetInProgressIds.Clear();
            ManeaterDeferredResetReasons.Clear();

            // The Old Bird, Forest Giant and Masked collections below are keyed by IDs of the
            // despawned enemies, so they are emptied for the same reason as the Jester, dog and
            // Maneater ones.
            OldBirdDiagNextTimes.Clear();
            OldBirdMethodInventoryLoggedIds.Clear();
            OldBirdWakeAttemptedIds.Clear();

            ForestGiantDiagNextTimes.Clear();
            ForestGiantMethodInventoryLoggedIds.Clear();
            ForestGiantLifecycleHookNextTimes.Clear();
            ForestGiantStaleEatRecoveryAttemptedIds.Clear();
            ForestGiantVisionAssistNextTimes.Clear();
            DogSpawnAnimatorRecoveredIds.Clear();
            OldBirdSpawnRealtimeById.Clear();
            OldBirdEarlyKillLogNextTimes.Clear();

            MaskedDiagNextTimes.Clear();
            MaskedLifecycleHookNextTimes.Clear();
            MaskedMethodInventoryLoggedIds.Clear();
            MaskedKeywordMethodInventoryLoggedIds.Clear();
            MaskedResetDueTimes.Clear();
            MaskedResetReasons.Clear();
            MaskedPendingPostFinishResetIds.Clear();
            MaskedCancelStackLoggedIds.Clear();
            OldBirdDespawnStackLoggedIds.Clear();
            ForestGiantPassiveDiagNextTimes.Clear();
            ForestGiantVisionProbeNextTimes.Clear();
            ForestGiantSpawnFinishedLoggedIds.Clear();
            MaskedCollisionSuppressUntil.Clear();
            MaskedNextFrameRearmReasons.Clear();
            // Nest objects are removed from a copy and the list is then cleared, so no destroyed
            // references stay in it.
            foreach (UnityEngine.GameObject nestObj in PracticeOldBirdNestObjects.ToArray())
            {
                if (nestObj != null) TryDespawnOrDestroyObject(nestObj);
            }
            PracticeOldBirdNestObjects.Clear();

            // The baboon camp is found by exact object name across all GameObjects, inactive ones
            // included, so every copy with that name is removed. The cached reference is then
            // nulled.
            foreach (UnityEngine.GameObject campObj in UnityEngine.Object.FindObjectsOfType<UnityEngine.GameObject>(true).Where(o => o != null && o.name == "Practice_BaboonHawkCamp").ToArray())
            {
                TryDespawnOrDestroyObject(campObj);
            }
            PracticeBaboonCampObject = null;
            DogAnimationCalculationNextTimes.Clear();

            // Utility objects are counted only when non-null, so the reported count may be smaller
            // than the list size before it is cleared.
            int utilityDeleted = 0;

            foreach (UnityEngine.GameObject obj in PracticeSpawnedUtilityObjects.ToArray())
            {
                if (obj == null)
                {
                    continue;
                }

                TryDespawnOrDestroyObject(obj);
                utilityDeleted++;
            }

            PracticeSpawnedUtilityObjects.Clear();

            int corpsesDeleted = CleanPracticeEnemyCorpses();

            return string.Format(
                "Deleted enemies and corpses.\nEnemies: {0}\nUtility objects: {1}\nCorpses: {2}",
                enemiesDeleted,
                utilityDeleted,
                corpsesDeleted);
        }

        /// <summary>
        /// Scans every GameObject in the scene, inactive ones included, and removes each one the
        /// corpse heuristic accepts. It returns how many were passed to TryDespawnOrDestroyObject.
        /// </summary>
        private static int CleanPracticeEnemyCorpses()
        {
            int deleted = 0;

            foreach (UnityEngine.GameObject obj in UnityEngine.Object.FindObjectsOfType<UnityEngine.GameObject>(true))
            {
                if (obj == null)
                {
                    continue;
                }

                if (!LooksLikeEnemyCorpseOrLeftover(obj))
                {
                    continue;
                }

                TryDespawnOrDestroyObject(obj);
                deleted++;
            }

            return deleted;
        }

        /// <summary>
        /// A name-based heuristic that works on the lowercased hierarchy path and the normalized
        /// object name. Exclusions are checked first (ship, player, terminal and HUD paths, and
        /// practice-owned objects); only then must the name contain one of the corpse or body
        /// substrings.
        /// </summary>
        private static bool LooksLikeEnemyCorpseOrLeftover(UnityEngine.GameObject obj)
        {
            string path = GetHierarchyPath(obj).ToLowerInvariant();
            string objName = Normalize(obj.name ?? "");
            // A masked enemy's own name holds "player", so for a leftover masked body (no live
            // enemy on it) only its parents' path is checked.
            EnemyAI enemy = obj.GetComponent<EnemyAI>();
            if (objName.Contains("maskedplayerenemy") && (enemy == null || IsEnemyDead(enemy)))
                path = GetHierarchyPath(obj.transform.parent != null ? obj.transform.parent.gameObject : null).ToLowerInvariant();

            // These are substring tests over the whole path, so any ancestor whose name contains
            // one of these words protects the object.
            if (path.Contains("hangarship") ||
                path.Contains("player") ||
                path.Contains("terminal") ||
                path.Contains("hud"))
            {
                return false;
            }

            // Practice-owned objects are kept even when their names would match a corpse substring
            // below.
            if (IsPracticeObject(obj))
            {
                return false;
            }

            return
                objName.Contains("corpse") ||
                objName.Contains("ragdoll") ||
                objName.Contains("deadbody") ||
                objName.Contains("maskedplayerenemy") ||
                objName.Contains("enemybody") ||
                objName.Contains("butlerbody") ||
                objName.Contains("bodycontainer");
        }

        /// <summary>
        /// A one-shot delayed cleanup. It waits until practice is active, the arena exists and
        /// initialLooseItemCleanupAt has passed. The done flag is set before the cleanup runs, so
        /// it is not retried even if nothing is removed.
        /// </summary>
        private static void MaintainPracticeInitialLooseItemCleanup()
        {
            if (!(PracticeActive && ArenaCreated) || initialLooseItemCleanupDone) return;
            if (UnityEngine.Time.realtimeSinceStartup < initialLooseItemCleanupAt) return;
            initialLooseItemCleanupDone = true;
            int removed = CleanupVanillaLoosePracticeItems();
            if (removed > 0) Plugin.Log.LogInfo($"[InitialItemCleanup] removed vanilla loose Key/Apparatus objects count={removed}");
        }

        /// <summary>
        /// Removes only loose vanilla Key and Apparatus items. Held items, manually spawned items
        /// (checked by both component and GameObject instance ID), registered special loot, and
        /// anything under a ship or player path are skipped.
        /// </summary>
        private static int CleanupVanillaLoosePracticeItems()
        {
            int removed = 0;
            foreach (GrabbableObject grabbable in UnityEngine.Object.FindObjectsOfType<GrabbableObject>(true))
            {
                if (grabbable == null || grabbable.gameObject == null) continue;
                if (grabbable.isHeld || grabbable.playerHeldBy != null) continue;
                if (PracticeManuallySpawnedItemIds.Contains(grabbable.GetInstanceID()) || PracticeManuallySpawnedItemIds.Contains(grabbable.gameObject.GetInstanceID())) continue;
                if (PracticeSpecialLootByInstanceId.ContainsKey(grabbable.GetInstanceID())) continue;
                string path = GetHierarchyPath(grabbable.gameObject).ToLowerInvariant();
                if (path.Contains("hangarship") || path.Contains("player")) continue;
                string itemName = Normalize(grabbable.itemProperties != null ? grabbable.itemProperties.itemName : grabbable.name);
                string objName = Normalize(grabbable.gameObject.name);
                // A key or apparatus is recognized either by an exact normalized item name or by a
                // substring of the object name, so a clone whose itemProperties is missing can
                // still match on "keyclone".
                bool isVanillaKeyOrApparatus = itemName == "key" || objName.Contains("keyclone") || itemName == "apparatus" || objName.Contains("lungapparatus");
                if (!isVanillaKeyOrApparatus) continue;
                TryDespawnOrDestroyObject(grabbable.gameObject);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Removes every loose grabbable item except protected ones, not only keys. Groups are
        /// resolved first so their loot links are current before the protection snapshot is built.
        /// </summary>
        private static string DeleteDroppedItemsCommand()
        {
            ResolveAllSpecialSpawnGroupsNow("pre-deli");

            int deleted = 0;
            HashSet<GrabbableObject> heldInventoryItems = GetPlayerInventoryItems();
            HashSet<GrabbableObject> liveSpecialLoot = BuildLiveSpecialLootProtectionSnapshot(true, "pre-deli");

            foreach (GrabbableObject grabbable in UnityEngine.Object.FindObjectsOfType<GrabbableObject>(true))
            {
                if (grabbable == null || grabbable.gameObject == null)
                {
                    continue;
                }

                // Inventory items are excluded by membership in the player slot snapshot, as well
                // as by the held flags checked further down.
                if (heldInventoryItems.Contains(grabbable))
                {
                    continue;
                }

                // Loot is protected if it is registered by instance ID or is found live on a hive
                // or egg-owning enemy; either one is enough.
                if (PracticeSpecialLootByInstanceId.ContainsKey(grabbable.GetInstanceID()) ||
                    liveSpecialLoot.Contains(grabbable))
                {
                    continue;
                }

                if (grabbable.isHeld || grabbable.playerHeldBy != null)
                {
                    continue;
                }

                string path = GetHierarchyPath(grabbable.gameObject).ToLowerInvariant();

                if (path.Contains("hangarship") ||
                    path.Contains("player"))
                {
                    continue;
                }

                TryDespawnOrDestroyObject(grabbable.gameObject);
                deleted++;
            }

            return string.Format(
                "Deleted dropped items only. Inventory and linked Hive/Egg items were kept. Count: {0}",
                deleted);
        }

        /// <summary>
        /// Looks up the first group linked to this enemy instance ID and forces it to resolve.
        /// Nothing happens if the enemy has no group.
        /// </summary>
        private static void PrepareSpecialSpawnGroupForDelete(
            int enemyInstanceId,
            string reason)
        {
            PracticeSpecialSpawnGroup group =
                PracticeSpecialSpawnGroups.FirstOrDefault(g => g != null && g.EnemyInstanceId == enemyInstanceId);

            if (group == null)
            {
                return;
            }

            TryResolveSpecialSpawnGroup(group, true);
        }

        private static void LogSpecialDeleteSnapshot(string reason)
        {
            foreach (PracticeSpecialSpawnGroup group in PracticeSpecialSpawnGroups.ToArray())
            {
                if (group == null)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Builds one diagnostic line for a group. The counts include null entries, while the
        /// bracketed lists skip them, so a count can exceed the number of listed entries.
        /// </summary>
        private static string DescribeSpecialSpawnGroupSnapshot(PracticeSpecialSpawnGroup group, string reason)
        {
            if (group == null) return $"reason={reason} group=<null>";
            string structural = string.Join(" || ", group.StructuralObjects.Where(x => x != null).Select(x => $"id={x.GetInstanceID()} name='{x.name}' path='{GetHierarchyPath(x)}' pos={FormatVector3(x.transform.position)}"));
            string loot = string.Join(" || ", group.LootObjects.Where(x => x != null).Select(DescribeGrabbableForDiagnostics));
            return $"reason={reason} group={group.GroupId} origin={group.Origin} enemyId={group.EnemyInstanceId} trackingReady={group.LayoutApplied} structural={group.StructuralObjects.Count}[{structural}] loot={group.LootObjects.Count}[{loot}]";
        }

        /// <summary>
        /// Resolves each group over a copy of the list; groups whose Enemy is already null are
        /// skipped.
        /// </summary>
        private static void ResolveAllSpecialSpawnGroupsNow(string reason)
        {
            foreach (PracticeSpecialSpawnGroup group in PracticeSpecialSpawnGroups.ToArray())
            {
                if (group == null || group.Enemy == null)
                {
                    continue;
                }

                TryResolveSpecialSpawnGroup(group, true);
            }
        }

        /// <summary>
        /// Collects the loot that must survive item deletion. That is every item from a registered
        /// special loot record, plus, for each live bees enemy, its "hive" member, and for each
        /// live giant kiwi enemy, every item in its "eggs" collection.
        /// </summary>
        private static HashSet<GrabbableObject> BuildLiveSpecialLootProtectionSnapshot(bool forceLog, string reason)
        {
            HashSet<GrabbableObject> protectedItems = new HashSet<GrabbableObject>();
            foreach (PracticeSpecialLootRecord record in PracticeSpecialLootByInstanceId.Values)
            {
                if (record?.Item != null) protectedItems.Add(record.Item);
            }
            foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>(true))
            {
                if (enemy == null) continue;
                string typeName = Normalize(enemy.GetType().Name);
                if (typeName.Contains("redlocustbees"))
                {
                    GrabbableObject hive = GetFieldOrPropertyValue(enemy, "hive") as GrabbableObject;
                    if (hive != null)
                    {
                        protectedItems.Add(hive);
                    }
                    else
                    {
                        // When the bees enemy has no hive reference, the nearest hive-looking item
                        // within 30 units is protected instead, with no group filter.
                        GrabbableObject nearest = FindNearestHiveCandidate(enemy.transform.position, null);
                        if (nearest != null)
                        {
                            protectedItems.Add(nearest);
                        }
                    }
                }
                else if (typeName.Contains("giantkiwi"))
                {
                    IEnumerable eggs = GetFieldOrPropertyValue(enemy, "eggs") as IEnumerable;
                    if (eggs != null)
                    {
                        foreach (object egg in eggs)
                        {
                            // An egg entry may be the GrabbableObject itself or another component
                            // on the same object; anything else is skipped.
                            GrabbableObject grabbableEgg = egg as GrabbableObject;
                            if (grabbableEgg == null && egg is UnityEngine.Component comp)
                                grabbableEgg = comp.GetComponent<GrabbableObject>();
                            if (grabbableEgg == null) continue;
                            protectedItems.Add(grabbableEgg);
                        }
                    }
                }
            }
            return protectedItems;
        }

        /// <summary>
        /// Reads itemName by reflection through itemProperties. If any step throws, it returns a
        /// shorter line carrying the exception type and message instead.
        /// </summary>
        private static string DescribeGrabbableForDiagnostics(GrabbableObject item)
        {
            if (item == null) return "<null>";
            try
            {
                object props = GetFieldOrPropertyValue(item, "itemProperties");
                string itemName = GetFieldOrPropertyValue(props, "itemName") as string ?? "";
                NetworkObject net = item.GetComponent<NetworkObject>();
                string netText = net == null ? "noNetworkObject" : $"networkSpawned={net.IsSpawned},networkId={net.NetworkObjectId}";
                return $"name='{item.name}' itemName='{itemName}' id={item.GetInstanceID()} path='{GetHierarchyPath(item.gameObject)}' held={item.isHeld} playerHeld={item.playerHeldBy != null} {netText}";
            }
            catch (Exception ex)
            {
                return $"name='{item.name}' id={item.GetInstanceID()} describeError={ex.GetType().Name}:{ex.Message}";
            }
        }

        /// <summary>
        /// Combines the object name, item name and GameObject name into one normalized text and
        /// matches "beehive" anywhere, "hive" as the whole text, or "hive" next to a space or at
        /// the end. A failure reading itemProperties leaves itemName empty.
        /// </summary>
        private static bool LooksLikeBeeHive(GrabbableObject item)
        {
            if (item == null) return false;
            string itemName = "";
            try
            {
                object props = GetFieldOrPropertyValue(item, "itemProperties");
                itemName = GetFieldOrPropertyValue(props, "itemName") as string ?? "";
            }
            catch { }
            string text = Normalize(item.name + " " + itemName + " " + item.gameObject?.name);
            return text.Contains("beehive") || text == "hive" || text.Contains(" hive") || text.Contains("hive ") || text.EndsWith("hive", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the closest hive-looking item within 30 units. When a requesting group is given,
        /// items already in another group's LootObjects are excluded by instance ID, so two groups
        /// cannot claim the same hive.
        /// </summary>
        private static GrabbableObject FindNearestHiveCandidate(Vector3 position, PracticeSpecialSpawnGroup requestingGroup)
        {
            try
            {
                IEnumerable<GrabbableObject> candidates = UnityEngine.Object.FindObjectsOfType<GrabbableObject>(true)
                    .Where(g => g != null && g.gameObject != null && LooksLikeBeeHive(g))
                    .Where(g => Vector3.Distance(g.transform.position, position) <= 30f);
                if (requestingGroup != null)
                {
                    HashSet<int> otherOwned = new HashSet<int>(
                        PracticeSpecialSpawnGroups.Where(g => g != null && g != requestingGroup)
                            .SelectMany(g => g.LootObjects)
                            .Where(x => x != null)
                            .Select(x => x.GetInstanceID()));
                    candidates = candidates.Where(g => !otherOwned.Contains(g.GetInstanceID()));
                }
                // The LINQ chain is deferred and only runs here, so any exception while filtering
                // is also caught by this try, which then returns null.
                return candidates.OrderBy(g => Vector3.Distance(g.transform.position, position)).FirstOrDefault();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Gathers the non-null ItemSlots entries of every player controller, inactive ones
        /// included. If an exception occurs, the items collected up to that point are still
        /// returned.
        /// </summary>
        private static HashSet<GrabbableObject> GetPlayerInventoryItems()
        {
            HashSet<GrabbableObject> items = new HashSet<GrabbableObject>();

            try
            {
                foreach (PlayerControllerB player in UnityEngine.Object.FindObjectsOfType<PlayerControllerB>(true))
                {
                    if (player == null || player.ItemSlots == null)
                    {
                        continue;
                    }

                    foreach (GrabbableObject item in player.ItemSlots)
                    {
                        if (item != null)
                        {
                            items.Add(item);
                        }
                    }
                }
            }
            catch
            {
            }

            return items;
        }

        /// <summary>
        /// Acts only on the fox shroud objects named by the practice prefix. It removes every entry
        /// in the mold manager's generatedMold list that resolves to this GameObject, iterating
        /// backwards so RemoveAt does not skip the entry after a removed one.
        /// </summary>
        private static void UnregisterPracticeMoldObject(UnityEngine.GameObject obj)
        {
            if (obj == null || !obj.name.StartsWith("Practice_FoxVainShroud_", StringComparison.Ordinal)) return;
            try
            {
                object manager = FindMoldSpreadManagerObject();
                object generated = manager != null ? GetFieldOrPropertyValue(manager, "generatedMold") : null;
                if (generated is System.Collections.IList list)
                {
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        if (CoerceGameObject(list[i]) == obj) list.RemoveAt(i);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Unregisters mold first so the manager's list keeps no reference to the removed object. A
        /// spawned NetworkObject is despawned with destroy set to true and the method returns;
        /// otherwise, or if Despawn throws, the object is destroyed locally.
        /// </summary>
        private static void TryDespawnOrDestroyObject(UnityEngine.GameObject obj)
        {
            if (obj == null) return;

            UnregisterPracticeMoldObject(obj);

            try
            {
                NetworkObject netObj = obj.GetComponent<NetworkObject>();

                if (netObj != null && netObj.IsSpawned)
                {
                    netObj.Despawn(true);
                    return;
                }
            }
            catch
            {
            }

            try
            {
                UnityEngine.Object.Destroy(obj);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Normalizes the input and returns the first definition whose aliases contain it or whose
        /// normalized display name equals it, so definition order decides any overlap. It returns
        /// null when nothing matches.
        /// </summary>
        private static EnemyDefinition FindEnemyDefinition(string input)
        {
            string normalized = Normalize(input);

            return EnemyDefinitions.FirstOrDefault(def =>
                def.Aliases.Contains(normalized) ||
                normalized == Normalize(def.DisplayName));
        }

        /// <summary>
        /// Draws independent offsets along the arena's right and forward axes, inset 4 units from
        /// each edge. For example, a half size of 20 gives offsets in [-16, 16]. The height is then
        /// set to the safe spawn Y, snapped to the navmesh where possible, and raised.
        /// </summary>
        private static Vector3 GetRandomPointInEnemyArea(int index = 0)
        {
            float offsetRight = UnityEngine.Random.Range(
                -EnemyAreaHalfSize + 4f,
                 EnemyAreaHalfSize - 4f);

            float offsetForward = UnityEngine.Random.Range(
                -EnemyAreaHalfSize + 4f,
                 EnemyAreaHalfSize - 4f);

            Vector3 pos = EnemyAreaCenter +
                          EnemyAreaRight * offsetRight +
                          EnemyAreaForward * offsetForward;

            pos.y = GetEnemySafeSpawnY();
            TrySnapToPracticeNavMesh(ref pos);
            pos = RaiseEnemySpawnPosition(pos);

            return pos;
        }

        private static Vector3 GetRandomGiantKiwiSpawnPoint(int index)
        {
            // Choose the spot with the greatest separation from every existing Practice Sapsucker home,
            // then clamp hard inside the arena.
            Vector3 best = GetRandomPointInEnemyArea(index);
            // The starting separation of -1 means the first attempt always replaces the fallback
            // point, since every separation is at least 0.
            float bestSeparation = -1f;

            // Tries up to 36 candidates inset 5 units. Each candidate is clamped and its height is
            // reset after clamping, because the clamp may change it.
            for (int attempt = 0; attempt < 36; attempt++)
            {
                float offsetRight = UnityEngine.Random.Range(-EnemyAreaHalfSize + 5f, EnemyAreaHalfSize - 5f);
                float offsetForward = UnityEngine.Random.Range(-EnemyAreaHalfSize + 5f, EnemyAreaHalfSize - 5f);

                Vector3 candidate = EnemyAreaCenter + EnemyAreaRight * offsetRight + EnemyAreaForward * offsetForward;
                candidate.y = GetEnemySafeSpawnY();
                TrySnapToPracticeNavMesh(ref candidate);
                candidate = ClampPointInsideEnemyArea(candidate, 5f);
                candidate.y = GetEnemySafeSpawnY();

                // Separation is measured on the XZ plane only. With no homes registered it is 999,
                // so the first candidate meets the 7.5 threshold and ends the search at once.
                float nearestExistingHome = PracticeGiantKiwiHomePositions.Count == 0
                    ? 999f
                    : PracticeGiantKiwiHomePositions.Values.Min(p => Vector3.Distance(
                        new Vector3(p.x, 0f, p.z),
                        new Vector3(candidate.x, 0f, candidate.z)));

                // For example, if one candidate's nearest home is 4 units away and a later one's
                // is 6, the later one becomes best and the search goes on. A candidate at 8 units
                // is taken immediately.
                if (nearestExistingHome > bestSeparation)
                {
                    bestSeparation = nearestExistingHome;
                    best = candidate;
                }

                // A large enough separation ends the search early. The nearest-home maximizer remains
                // the fallback when the arena is already crowded.
                if (nearestExistingHome >= 7.5f)
                {
                    best = candidate;
                    break;
                }
            }

            // Clamped again so the fallback from the random point also ends up inside the 5-unit
            // margin.
            best = ClampPointInsideEnemyArea(best, 5f);
            best.y = GetEnemySafeSpawnY();
            Plugin.Log.LogInfo($"[KiwiSpawnDiag][POINT] index={index} chosen={FormatVector3(best)} existingHomes={PracticeGiantKiwiHomePositions.Count} nearest={(bestSeparation < 0f ? -1f : bestSeparation):F2} inside={IsPointInsideEnemyArea(best, -4.75f)}");
            return best;
        }

        /// <summary>
        /// Stores a clamped home for the enemy with a 4.5 margin and safe Y, replacing any earlier
        /// entry for the same instance ID. It also sets a restore time 1.35 seconds of real time
        /// from now.
        /// </summary>
        private static void RegisterPracticeGiantKiwiHome(EnemyAI enemy, Vector3 requestedHome, string context)
        {
            if (enemy == null) return;
            int id = enemy.GetInstanceID();
            Vector3 safeHome = ClampPointInsideEnemyArea(requestedHome, 4.5f);
            safeHome.y = GetEnemySafeSpawnY();
            PracticeGiantKiwiHomePositions[id] = safeHome;
            PracticeGiantKiwiHomeRestoreDueTimes[id] = UnityEngine.Time.realtimeSinceStartup + 1.35f;
            Plugin.Log.LogInfo($"[KiwiSpawnDiag][HOME] enemyId={id} context={context} requested={FormatVector3(requestedHome)} home={FormatVector3(safeHome)} current={FormatVector3(enemy.transform.position)} inside={IsPointInsideEnemyArea(safeHome, 0f)}");
        }

        /// <summary>
        /// Reports protection for as long as the enemy's ID has a restore due time, which
        /// RegisterPracticeGiantKiwiHome adds.
        /// </summary>
        private static bool IsGiantKiwiInitializationProtected(EnemyAI enemy)
        {
            if (enemy == null) return false;
            return PracticeGiantKiwiHomeRestoreDueTimes.ContainsKey(enemy.GetInstanceID());
        }
    }
}
