/*
 * Removes special-spawn groups and their loot, clears per-session practice state, runs the
 * per-frame visual refresh, and keeps a small health and stamina HUD on screen. Deleting a group
 * despawns its structural objects and loot. Any player still carrying that loot is detached from
 * it first. Leftover loot records are then swept by a separate orphan pass. When a "fox" group
 * goes away, the mold spread manager may be reset as well. The HUD is a screen-space canvas with a
 * TextMeshPro component that is found and set up by reflection. It is placed once beside the
 * vanilla sprint meter and is rewritten only when its text changes. Ending the session destroys
 * the HUD and empties the shared registries, and the group id counter goes back to 1.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Accepts bounds only when each size axis is finite and between 0.01 and 5 units, and the
        /// center lies within 5 units of expectedCenter. For example, size (0.5, 0.3, 0.005) fails
        /// on z, and a center 6 units away fails the distance test. NaN is rejected first because
        /// every comparison with NaN is false, so NaN would otherwise slip past both range checks.
        /// </summary>
        private static bool IsSaneSpecialLootBounds(Bounds bounds, Vector3 expectedCenter)
        {
            Vector3 s = bounds.size;
            if (float.IsNaN(s.x) || float.IsNaN(s.y) || float.IsNaN(s.z)) return false;
            if (float.IsInfinity(s.x) || float.IsInfinity(s.y) || float.IsInfinity(s.z)) return false;
            if (s.x < 0.01f || s.y < 0.01f || s.z < 0.01f) return false;
            if (s.x > 5f || s.y > 5f || s.z > 5f) return false;
            if (Vector3.Distance(bounds.center, expectedCenter) > 5f) return false;
            return true;
        }

        /// <summary>
        /// Writes a Vector3 instance member, public or non-public, by reflection. It tries a field
        /// first and then a writable property, and skips a member of any other type. It returns
        /// false for a null target, when no member matches, or when reflection throws; the
        /// exception is swallowed.
        /// </summary>
        private static bool TrySetVector3FieldOrProperty(object target, string name, Vector3 value)
        {
            if (target == null) return false;
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo f = target.GetType().GetField(name, flags);
                if (f != null && f.FieldType == typeof(Vector3))
                {
                    f.SetValue(target, value);
                    return true;
                }
                PropertyInfo p = target.GetType().GetProperty(name, flags);
                if (p != null && p.CanWrite && p.PropertyType == typeof(Vector3))
                {
                    p.SetValue(target, value, null);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Moves the transform and, when there is one, the Rigidbody, and zeroes both velocities so
        /// physics does not carry the object away from its new spot. A null object is ignored.
        /// </summary>
        private static void MoveNetworkedObjectSafely(GameObject obj, Vector3 position)
        {
            if (obj == null) return;
            obj.transform.position = position;
            Rigidbody rb = obj.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = position;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }


        /// <summary>
        /// Looks for the GrabbableObject on the object itself first, then in its children including
        /// inactive ones, and hands it to the player-state check.
        /// </summary>
        private static bool IsSpecialGameObjectHeldByPlayer(GameObject obj)
        {
            if (obj == null) return false;
            GrabbableObject grab = obj.GetComponent<GrabbableObject>() ?? obj.GetComponentInChildren<GrabbableObject>(true);
            return grab != null && IsGrabbableProtectedByPlayerState(grab);
        }

        /// <summary>
        /// An item counts as protected if its own flags mark it held, if it has a playerHeldBy, if
        /// heldByPlayerOnServer reads true, if it is in a player inventory, or if any player's
        /// grabbing or held reference points to it. The cheap checks run first, so the scene-wide
        /// player search happens only when they all fail.
        /// </summary>
        private static bool IsGrabbableProtectedByPlayerState(GrabbableObject item)
        {
            if (item == null) return false;
            if (item.isHeld || item.playerHeldBy != null || GetBoolFieldOrPropertyValue(item, "heldByPlayerOnServer")) return true;

            HashSet<GrabbableObject> inventoryItems = GetPlayerInventoryItems();
            if (inventoryItems.Contains(item)) return true;

            try
            {
                PlayerControllerB[] players = UnityEngine.Object.FindObjectsOfType<PlayerControllerB>(true);
                foreach (PlayerControllerB player in players)
                {
                    if (player == null) continue;
                    object grabbing = GetFieldOrPropertyValue(player, "currentlyGrabbingObject");
                    object held = GetFieldOrPropertyValue(player, "currentlyHeldObject");
                    object heldServer = GetFieldOrPropertyValue(player, "currentlyHeldObjectServer");
                    // The (object) casts make these reference-identity comparisons, not Unity's
                    // overloaded equality. An exception anywhere in the search falls through to
                    // "not protected".
                    if (grabbing == (object)item || held == (object)item || heldServer == (object)item) return true;
                }
            }
            catch { }

            return false;
        }

        private static bool IsGrabbableHeldByEnemy(GrabbableObject item)
        {
            // Either of the two member names reading true marks the item as held by an enemy; a
            // null item returns false.
            return item != null && (GetBoolFieldOrPropertyValue(item, "isHeldByEnemy") || GetBoolFieldOrPropertyValue(item, "heldByEnemy"));
        }

        private static void CleanupSpecialSpawnGroupForEnemy(int enemyInstanceId, string reason)
        {
            // Only the first group with a matching EnemyInstanceId is cleaned. If no group
            // matches, nothing happens.
            PracticeSpecialSpawnGroup group = PracticeSpecialSpawnGroups.FirstOrDefault(g => g != null && g.EnemyInstanceId == enemyInstanceId);
            if (group == null) return;
            CleanupSpecialSpawnGroup(group, reason);
        }

        private static void CleanupAllSpecialSpawnGroupsForDelete(string reason)
        {
            // This is computed before the loop because CleanupSpecialSpawnGroup removes each group
            // from the list. The loop walks a ToArray snapshot for the same reason. Per-group fox
            // cleanup skips its own mold reset only when the reason is "del all", so for that
            // reason this block is the single reset.
            bool hadFoxGroup = PracticeSpecialSpawnGroups.Any(g => g != null && string.Equals(g.Origin, "fox", StringComparison.OrdinalIgnoreCase));
            foreach (PracticeSpecialSpawnGroup group in PracticeSpecialSpawnGroups.ToArray())
            {
                if (group != null) CleanupSpecialSpawnGroup(group, reason);
            }

            // Mold is reset once when any fox cluster was deleted
            if (hadFoxGroup) {
                object manager = FindMoldSpreadManagerObject();
                if (manager != null) ResetPracticeFoxMoldForFreshSpawn(manager);
            }

            // Safety net for loot whose group was already unregistered or lost its parent reference.
            CleanupOrphanSpecialLoot(null, reason + " orphan cleanup");
        }

        /// <summary>
        /// A null or whitespace origin matches every origin. Records whose item is gone are removed
        /// with their markers but not counted. Loot still listed by a group, held by a player or
        /// held by an enemy is left alone.
        /// </summary>
        private static int CleanupOrphanSpecialLoot(string origin, string reason)
        {
            int cleaned = 0;
            // The loop walks a snapshot because entries are removed from the dictionary while it
            // runs.
            foreach (KeyValuePair<int, PracticeSpecialLootRecord> kvp in PracticeSpecialLootByInstanceId.ToArray())
            {
                PracticeSpecialLootRecord record = kvp.Value;
                if (record == null || record.Item == null)
                {
                    // The marker is destroyed before the entry is removed because
                    // DestroySpecialLootMarker finds the marker through this same dictionary
                    // entry.
                    DestroySpecialLootMarker(kvp.Key);
                    PracticeSpecialLootByInstanceId.Remove(kvp.Key);
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(origin) && !string.Equals(record.Origin, origin, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Loot still listed by a live group is left for that group's own cleanup.
                bool stillOwnedByGroup = PracticeSpecialSpawnGroups.Any(g => g != null && g.LootObjects.Contains(record.Item));
                if (stillOwnedByGroup)
                {
                    continue;
                }

                if (IsGrabbableProtectedByPlayerState(record.Item) || IsGrabbableHeldByEnemy(record.Item))
                {
                    continue;
                }

                DestroySpecialLootMarker(kvp.Key);
                // Same order as above: marker first, then despawn, then remove the record. Only
                // this path adds to the returned count.
                TryDespawnOrDestroyObject(record.Item.gameObject);
                PracticeSpecialLootByInstanceId.Remove(kvp.Key);
                cleaned++;
            }

            return cleaned;
        }

        /// <summary>
        /// Resets the mold only when no other "fox" group remains whose enemy is non-null and not
        /// dead. This group is excluded by reference, since it is still in the list while its
        /// cleanup runs. A "del all" reason (any case) returns at once because the delete-all path
        /// resets once for every group.
        /// </summary>
        private static void CleanupFoxMoldCluster(PracticeSpecialSpawnGroup group, string reason)
        {
            if (group == null) return;
            if (string.Equals(reason, "del all", StringComparison.OrdinalIgnoreCase)) return; // mold reset handled by del all loop
            bool hasOtherFox = PracticeSpecialSpawnGroups.Any(g =>
                g != null && !ReferenceEquals(g, group) &&
                string.Equals(g.Origin, "fox", StringComparison.OrdinalIgnoreCase) &&
                g.Enemy != null && !IsEnemyDead(g.Enemy)
            );
            if (!hasOtherFox) {
                object manager = FindMoldSpreadManagerObject();
                if (manager != null) ResetPracticeFoxMoldForFreshSpawn(manager);
            }
        }

        /// <summary>
        /// Runs in a set order. Fox mold handling comes first, while the group is still registered.
        /// Structural objects are then despawned and dropped from the global structural set. Loot
        /// is handled last: any copy a player holds is detached before despawn, and each marker is
        /// destroyed before its record is removed so the lookup by id still works.
        /// </summary>
        private static void CleanupSpecialSpawnGroup(PracticeSpecialSpawnGroup group, string reason)
        {
            if (group == null) return;

            if (string.Equals(group.Origin, "fox", StringComparison.OrdinalIgnoreCase))
            {
                CleanupFoxMoldCluster(group, reason);
            }

            foreach (GameObject structural in group.StructuralObjects.ToArray())
            {
                if (structural == null) continue;
                TryDespawnOrDestroyObject(structural);
                PracticeSpecialStructuralObjects.Remove(structural);
            }

            foreach (GrabbableObject item in group.LootObjects.ToArray())
            {
                if (item == null) continue;
                int id = item.GetInstanceID();
                bool protectedItem = IsGrabbableProtectedByPlayerState(item);
                if (protectedItem) DetachSpecialLootFromPlayersForDelete(item, group, reason);
                DestroySpecialLootMarker(id);
                TryDespawnOrDestroyObject(item.gameObject);
                PracticeSpecialLootByInstanceId.Remove(id);
            }

            group.StructuralObjects.Clear();
            group.StructuralPositions.Clear();
            // Each non-null item's record was just removed in the loop above, so this filter
            // leaves no entry whose id is still registered. Then the group itself leaves the
            // registry.
            group.LootObjects.RemoveAll(x => x == null || !PracticeSpecialLootByInstanceId.ContainsKey(x.GetInstanceID()));
            PracticeSpecialSpawnGroups.Remove(group);
        }

        /// <summary>
        /// For every player, including inactive ones, this nulls each inventory slot that holds the
        /// loot and clears whichever of the held, server-held and grabbing references point to it.
        /// Clearing any hand reference also resets the holding flags. Finally it clears the item's
        /// own held flags and its playerHeldBy and parentObject. Any exception is logged as
        /// DETACH-ERROR and stops the rest of the work.
        /// </summary>
        private static void DetachSpecialLootFromPlayersForDelete(GrabbableObject loot, PracticeSpecialSpawnGroup group, string reason)
        {
            if (loot == null) return;
            try
            {
                PlayerControllerB[] players = UnityEngine.Object.FindObjectsOfType<PlayerControllerB>(true);
                foreach (PlayerControllerB player in players)
                {
                    if (player == null) continue;
                    int clearedSlots = 0;
                    bool heldClear = false;
                    bool heldServerClear = false;
                    bool grabbingClear = false;

                    if (player.ItemSlots != null)
                    {
                        for (int i = 0; i < player.ItemSlots.Length; i++)
                        {
                            if (!ReferenceEquals(player.ItemSlots[i], loot)) continue;
                            player.ItemSlots[i] = null;
                            clearedSlots++;
                        }
                    }

                    // All three references are read before any is cleared, so each flag records
                    // what the player had before this method changed anything.
                    heldClear = ReferenceEquals(GetFieldOrPropertyValue(player, "currentlyHeldObject"), loot);
                    heldServerClear = ReferenceEquals(GetFieldOrPropertyValue(player, "currentlyHeldObjectServer"), loot);
                    grabbingClear = ReferenceEquals(GetFieldOrPropertyValue(player, "currentlyGrabbingObject"), loot);

                    if (heldClear) SetFieldOrPropertyValue(player, "currentlyHeldObject", null);
                    if (heldServerClear) SetFieldOrPropertyValue(player, "currentlyHeldObjectServer", null);
                    if (grabbingClear) SetFieldOrPropertyValue(player, "currentlyGrabbingObject", null);

                    if (heldClear || heldServerClear || grabbingClear)
                    {
                        SetBoolFieldIfExists(player, "isHoldingObject", false);
                        SetBoolFieldIfExists(player, "twoHanded", false);
                        SetBoolFieldIfExists(player, "isGrabbingObjectAnimation", false);
                        SetBoolFieldIfExists(player, "activatingItem", false);
                    }

                    if (clearedSlots > 0 || heldClear || heldServerClear || grabbingClear)
                    {
                        // One warning is written per affected player. The group id is boxed as
                        // int? so that a null group prints as empty instead of throwing.
                        Plugin.Log.LogWarning("[SpecialDeleteDiag][DETACH] group=" + (group != null ? (int?)group.GroupId : null) + " origin=" + (group != null ? group.Origin : null) + 
                            " itemId=" + loot.GetInstanceID() + " player=" + player.playerUsername + " clearedSlots=" + clearedSlots + " heldRef=" + heldClear + 
                            " heldServerRef=" + heldServerClear + " grabbingRef=" + grabbingClear + " reason=" + reason);
                    }
                }

                loot.isHeld = false;
                loot.isHeldByEnemy = false;
                loot.heldByPlayerOnServer = false;
                SetFieldOrPropertyValue(loot, "playerHeldBy", null);
                SetFieldOrPropertyValue(loot, "parentObject", null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[SpecialDeleteDiag][DETACH-ERROR] itemId=" + loot.GetInstanceID() + " " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when there is no record or the record is null. It only nulls Marker and
        /// leaves the dictionary entry in place; callers remove the entry themselves. A failure
        /// while destroying the marker is ignored.
        /// </summary>
        private static void DestroySpecialLootMarker(int itemInstanceId)
        {
            PracticeSpecialLootRecord record;
            if (!PracticeSpecialLootByInstanceId.TryGetValue(itemInstanceId, out record) || record == null) return;
            if (record.Marker != null)
            {
                try { DestroyVisibleBoundsBox(record.Marker); }
                catch { }
                record.Marker = null;
            }
        }

        /// <summary>
        /// Destroys every loot marker, then empties the loot and group registries. Structural
        /// objects are despawned only when destroyStructural is true; otherwise they stay in the
        /// scene and are just forgotten. Growl tracking, protected terminal ids and the terminal
        /// repair timer are reset too, and group ids restart at 1.
        /// </summary>
        private static void ClearPracticeSpecialSessionState(bool destroyStructural, string reason)
        {
            foreach (PracticeSpecialLootRecord record in PracticeSpecialLootByInstanceId.Values)
            {
                if (record != null && record.Marker != null)
                {
                    try { DestroyVisibleBoundsBox(record.Marker); } catch { }
                }
            }
            PracticeSpecialLootByInstanceId.Clear();
            PracticeSpecialSpawnGroups.Clear();

            if (destroyStructural)
            {
                foreach (GameObject obj in PracticeSpecialStructuralObjects.ToArray())
                    if (obj != null) TryDespawnOrDestroyObject(obj);
            }
            PracticeSpecialStructuralObjects.Clear();
            PracticeManuallySpawnedItemIds.Clear();
            BushWolfOriginalBaseOffsets.Clear();
            BushWolfGrowlCounts.Clear();
            BushWolfGrowlLastTimes.Clear();
            ShipTerminalProtectedObjectIds.Clear();
            nextTerminalInteractionRepairTime = 0f;
            nextSpecialSpawnGroupId = 1;
        }

        /// <summary>
        /// Returns early when no session is active, so calling it again is harmless. The stats
        /// overlay flag is set back to on and hitboxes to off, which is the state the next session
        /// starts in. Passing false leaves structural objects in the scene.
        /// </summary>
        internal static void EndPracticeSession(string reason)
        {
            if (!PracticeActive) return;

            Plugin.Log.LogInfo("[Session] PracticeActive=FALSE reason=" + reason);
            PracticeActive = false;
            PracticeStatsOverlayEnabled = true;
            PracticeHitboxOverlayEnabled = false;
            ClearHitboxVisuals();
            ClearPracticeStatsHud("EndPracticeSession: " + reason);
            ClearPracticeSpecialSessionState(false, reason);
        }

        /// <summary>
        /// Turning the overlay on forces an immediate update with logging enabled, so a HUD build
        /// failure shows up in the log.
        /// </summary>
        private static string TogglePracticeStatsOverlayCommand()
        {
            PracticeStatsOverlayEnabled = !PracticeStatsOverlayEnabled;
            if (PracticeStatsOverlayEnabled) UpdatePracticeStatsHud(true);
            else ClearPracticeStatsHud("stats command OFF");
            return "Practice status display: " + (PracticeStatsOverlayEnabled ? "ON" : "OFF");
        }

        /// <summary>
        /// The dirty flag is cleared in both directions. When turning on, visuals are rebuilt
        /// directly and the remote player count is recorded, so the roster check in
        /// PluginVisualTick does not see a change and rebuild again. Clearing the last rendered
        /// text makes the next HUD update rewrite the HB line.
        /// </summary>
        private static string TogglePracticeHitboxOverlayCommand()
        {
            PracticeHitboxOverlayEnabled = !PracticeHitboxOverlayEnabled;
            if (!PracticeHitboxOverlayEnabled)
            {
                ClearHitboxVisuals();
                hitboxRefreshDirty = false;
                hitboxDirtyReason = "hb-off";
            }
            else
            {
                hitboxRefreshDirty = false;
                RefreshHitboxVisuals(false, "hb-toggle-on");
                lastHitboxRemotePlayerCount = CountRemoteControlledPlayers();
            }
            practiceStatsLastRenderedText = "";
            return "Practice hitbox display: " + (PracticeHitboxOverlayEnabled ? "ON" : "OFF") + ". White=normal collider, red=attack candidate.";
        }

        /// <summary>
        /// Runs every tick. With no session active it only removes leftover hitbox visuals. Loot
        /// markers refresh at most every 0.10 s, the remote-player roster is checked every 1.0 s,
        /// and hitbox transforms update every 0.10 s. All of these use real time, so they are not
        /// affected by timeScale.
        /// </summary>
        internal static void PluginVisualTick()
        {
            if (!PracticeActive)
            {
                if (PracticeHitboxVisuals.Count > 0) ClearHitboxVisuals();
                return;
            }

            ForcePracticeSunNoonVisual();

            float now = Time.realtimeSinceStartup;

            if (now >= nextSpecialLootVisualUpdateTime)
            {
                nextSpecialLootVisualUpdateTime = now + 0.10f;
                foreach (PracticeSpecialLootRecord record in PracticeSpecialLootByInstanceId.Values)
                {
                    if (record == null || record.Item == null) continue;
                    // A marker is created on demand for each live record. If creation yields
                    // nothing, the record is skipped until the next 0.10 s pass.
                    EnsureSpecialLootMarker(record);
                    if (record.Marker == null) continue;

                    Bounds bounds = GetSafeSpecialLootBounds(record.Item.gameObject, out string boundsSource);
                    record.MarkerBoundsSource = boundsSource;
                    UpdateVisibleBoundsBox(record.Marker, bounds, 0.015f, 0.03f);
                }
            }

            if (!PracticeHitboxOverlayEnabled) return;

            if (now >= nextHitboxPlayerRosterCheckTime)
            {
                nextHitboxPlayerRosterCheckTime = now + 1.0f;
                int remoteCount = CountRemoteControlledPlayers();
                // A negative stored count means no baseline yet, so the first check only records
                // it. For example, -1 with 2 players stores 2 and marks nothing dirty. A later
                // change from 2 to 3 marks visuals dirty with reason "remote-player-count 2->3".
                if (lastHitboxRemotePlayerCount < 0) lastHitboxRemotePlayerCount = remoteCount;
                else if (remoteCount != lastHitboxRemotePlayerCount)
                {
                    MarkHitboxVisualsDirty("remote-player-count " + lastHitboxRemotePlayerCount + "->" + remoteCount);
                    lastHitboxRemotePlayerCount = remoteCount;
                }
            }

            if (hitboxRefreshDirty)
            {
                // The reason is copied and the flag cleared before the refresh runs, so a dirty
                // mark raised afterwards survives until the next tick.
                string reason = hitboxDirtyReason;
                hitboxRefreshDirty = false;
                hitboxDirtyReason = "clean";
                RefreshHitboxVisuals(false, reason);
            }

            if (now >= nextHitboxTransformUpdateTime)
            {
                nextHitboxTransformUpdateTime = now + 0.10f;
                UpdateHitboxVisuals();
            }
        }

        /// <summary>
        /// Forwards to the HUD update without forced logging, so errors raised while drawing each
        /// frame stay quiet.
        /// </summary>
        internal static void DrawPracticeStatsOverlay()
        {
            UpdatePracticeStatsHud(false);
        }

        /// <summary>
        /// When the session is off or the overlay is disabled, the canvas is hidden, not destroyed.
        /// Nothing is drawn while the local player is missing or dead. Stamina is sprintMeter times
        /// 100, rounded and clamped to 0..100; for example 0.734 gives 73. The text and SetAllDirty
        /// are pushed only when the formatted string differs from the last one. Errors are logged
        /// only when forceLog is set.
        /// </summary>
        private static void UpdatePracticeStatsHud(bool forceLog)
        {
            if (!PracticeActive || !PracticeStatsOverlayEnabled)
            {
                if (practiceStatsCanvasObject != null) practiceStatsCanvasObject.SetActive(false);
                return;
            }

            try
            {
                PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (player == null || player.isPlayerDead) return;

                EnsurePracticeStatsHud(false);
                if (practiceStatsCanvasObject == null || practiceStatsTextComponent == null) return;
                if (!practiceStatsCanvasObject.activeSelf) practiceStatsCanvasObject.SetActive(true);

                CapturePracticeStatsHudFixedPositionOnce(player, false);
                // The captured position is reapplied on every update, so the text does not move
                // back to the default anchor.
                if (practiceStatsTextRect != null) practiceStatsTextRect.anchoredPosition = practiceStatsFixedAnchoredPosition;

                int hp = player.health;
                int stPercent = Mathf.Clamp(Mathf.RoundToInt(player.sprintMeter * 100f), 0, 100);
                string hb = PracticeHitboxOverlayEnabled ? "ON" : "OFF";
                string inv = LocalPlayerInvincible ? "ON" : "OFF";
                string rendered = string.Format("<b><color=#59EB66>HP:{0}</color>\n<color=#FF9A32>ST:{1}</color>\n<color=#6DE9FF>HB:{2}</color>\n<color=#FFE66D>INV:{3}</color></b>", hp, stPercent, hb, inv);
                if (!string.Equals(practiceStatsLastRenderedText, rendered, StringComparison.Ordinal))
                {
                    practiceStatsLastRenderedText = rendered;
                    SetFieldOrPropertyValue(practiceStatsTextComponent, "text", rendered);
                    InvokeNoArgIfExists(practiceStatsTextComponent, "SetAllDirty");
                }
            }
            catch (Exception ex)
            {
                if (forceLog) Plugin.Log.LogWarning("[HUD] update failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns at once when both the canvas and the text already exist. Without a resolvable
        /// TMPro.TextMeshProUGUI type, no HUD is built. The canvas is a screen-space overlay with
        /// sorting order 32767, so it draws above canvases with a lower order. The text is anchored
        /// and pivoted at the top-left corner and starts at (210, -70). If anything throws, the
        /// half-built canvas is destroyed and every HUD field is nulled, so the next call tries
        /// again from scratch.
        /// </summary>
        private static void EnsurePracticeStatsHud(bool forceLog)
        {
            if (practiceStatsCanvasObject != null && practiceStatsTextComponent != null) return;

            Type tmpType = AccessTools.TypeByName("TMPro.TextMeshProUGUI");
            if (tmpType == null)
            {
                return;
            }

            GameObject canvasGo = null;
            try
            {
                canvasGo = new GameObject("PracticeStatsCanvas", typeof(RectTransform));
                Canvas canvas = canvasGo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 32767;

                GameObject textGo = new GameObject("PracticeStatsText", typeof(RectTransform));
                textGo.transform.SetParent(canvasGo.transform, false);
                RectTransform textRect = textGo.GetComponent<RectTransform>();
                textRect.anchorMin = new Vector2(0f, 1f);
                textRect.anchorMax = new Vector2(0f, 1f);
                textRect.pivot = new Vector2(0f, 1f);
                textRect.anchoredPosition = new Vector2(210f, -70f);
                textRect.sizeDelta = new Vector2(300f, 210f);

                // The TMP component is added by type and configured through reflection by member
                // name. A member that does not exist is simply not set.
                Component tmp = textGo.AddComponent(tmpType);
                SetFieldOrPropertyValue(tmp, "fontSize", 36f);
                SetFieldOrPropertyValue(tmp, "enableWordWrapping", false);
                SetFieldOrPropertyValue(tmp, "richText", true);
                SetFieldOrPropertyValue(tmp, "raycastTarget", false);
                SetFieldOrPropertyValue(tmp, "color", Color.white);

                UnityEngine.Object sourceFont = FindExistingHudTmpFontAsset();
                if (sourceFont != null) SetFieldOrPropertyValue(tmp, "font", sourceFont);
                // Tries the alignment value "TopLeft" first and falls back to "Left".
                TrySetEnumFieldOrProperty(tmp, "alignment", "TopLeft", "Left");
                InvokeNoArgIfExists(tmp, "SetAllDirty");

                practiceStatsCanvasObject = canvasGo;
                practiceStatsTextComponent = tmp;
                practiceStatsTextRect = textRect;
                statsHudCreatedLogged = true;
                string diag = string.Format("created TMP HUD canvas renderMode={0} sortingOrder={1} textType={2} font='{3}'", canvas.renderMode, canvas.sortingOrder, tmp.GetType().FullName, sourceFont?.name ?? "<null>");
                if (forceLog) Plugin.Log.LogInfo("[HudDiag] " + diag);
            }
            catch (Exception ex)
            {
                if (canvasGo != null)
                {
                    try { UnityEngine.Object.Destroy(canvasGo); } catch { }
                }
                practiceStatsCanvasObject = null;
                practiceStatsTextComponent = null;
                practiceStatsTextRect = null;
                string err = "EnsurePracticeStatsHud EXCEPTION " + ex.GetType().Name + ":" + ex.Message;
                Plugin.Log.LogWarning("[HudDiag] " + err);
            }
        }

        /// <summary>
        /// Runs once per HUD lifetime; ClearPracticeStatsHud resets the captured flag. It projects
        /// the vanilla sprint meter's corners to screen space, using a null camera for overlay
        /// canvases, and takes the greatest x and y of that rectangle. If the sprint UI is missing,
        /// the flag stays unset and the next update retries.
        /// </summary>
        private static void CapturePracticeStatsHudFixedPositionOnce(PlayerControllerB player, bool forceLog)
        {
            if (practiceStatsFixedPositionCaptured || practiceStatsTextRect == null || player == null) return;

            try
            {
                RectTransform vanillaRect = player.sprintMeterUI != null ? player.sprintMeterUI.rectTransform : null;
                if (vanillaRect == null) return;

                Canvas sourceCanvas = vanillaRect.GetComponentInParent<Canvas>();
                Camera cam = null;
                if (sourceCanvas != null && sourceCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    cam = sourceCanvas.worldCamera;
                }

                Vector3[] corners = new Vector3[4];
                vanillaRect.GetWorldCorners(corners);
                float maxX = float.MinValue;
                float maxY = float.MinValue;
                for (int i = 0; i < corners.Length; i++)
                {
                    Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, corners[i]);
                    maxX = Mathf.Max(maxX, sp.x);
                    maxY = Mathf.Max(maxY, sp.y);
                }

                // The text is placed 18 px right of and 12 px above that corner, and y is
                // converted to an offset from the top edge because of the top-left anchor. For
                // example, maxX=200 and maxY=1000 on a 1080-high screen give (218, -68). The
                // -10000 guard rejects values left at float.MinValue or projected far off screen.
                if (maxX > -10000f && maxY > -10000f)
                {
                    practiceStatsFixedAnchoredPosition = new Vector2(maxX + 18f, maxY - Screen.height + 12f);
                    practiceStatsTextRect.anchoredPosition = practiceStatsFixedAnchoredPosition;
                    practiceStatsFixedPositionCaptured = true;
                    string diag = string.Format("fixed HUD position captured once anchoredPosition={0} screen={1}x{2}; no further vanilla-HUD position polling this session", practiceStatsFixedAnchoredPosition.ToString("F2"), Screen.width, Screen.height);
                    if (forceLog) Plugin.Log.LogInfo("[HudDiag] " + diag);
                }
            }
            catch (Exception)
            {
                // keep default fixed top-left position
            }
        }

        /// <summary>
        /// Scans every component under the HUD manager, including inactive ones, and returns the
        /// font of the first TMPro-namespace component that has a non-null one. It returns null
        /// when there is no HUD manager, no match, or an error.
        /// </summary>
        private static UnityEngine.Object FindExistingHudTmpFontAsset()
        {
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud == null) return null;
                Component[] components = hud.GetComponentsInChildren<Component>(true);
                foreach (Component comp in components)
                {
                    if (comp == null) continue;
                    string typeName = comp.GetType().FullName ?? "";
                    if (!typeName.StartsWith("TMPro.", StringComparison.Ordinal)) continue;
                    UnityEngine.Object fontObj = GetFieldOrPropertyValue(comp, "font") as UnityEngine.Object;
                    if ((object)fontObj != null) return fontObj;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Checks a writable enum property first and then an enum field. Each preferred name is
        /// parsed case-insensitively in order, and the first one that parses and assigns wins. It
        /// returns false when neither member exists or no name fits.
        /// </summary>
        private static bool TrySetEnumFieldOrProperty(object target, string name, params string[] preferredNames)
        {
            if (target == null || string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                PropertyInfo p = target.GetType().GetProperty(name, flags);
                if (p != null && p.CanWrite && p.PropertyType.IsEnum)
                {
                    foreach (string preferred in preferredNames)
                    {
                        try { p.SetValue(target, Enum.Parse(p.PropertyType, preferred, true), null); return true; } catch { }
                    }
                }
                FieldInfo f = target.GetType().GetField(name, flags);
                if (f != null && f.FieldType.IsEnum)
                {
                    foreach (string preferred in preferredNames)
                    {
                        try { f.SetValue(target, Enum.Parse(f.FieldType, preferred, true)); return true; } catch { }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Destroying the canvas also destroys the text object parented under it. All HUD state
        /// goes back to its defaults, including the (210, -70) position used by
        /// EnsurePracticeStatsHud, so the next HUD build captures its position again.
        /// </summary>
        private static void ClearPracticeStatsHud(string reason)
        {
            if (practiceStatsCanvasObject != null)
            {
                try { UnityEngine.Object.Destroy(practiceStatsCanvasObject); } catch { }
            }
            practiceStatsCanvasObject = null;
            practiceStatsTextComponent = null;
            practiceStatsTextRect = null;
            practiceStatsLastRenderedText = "";
            practiceStatsFixedPositionCaptured = false;
            practiceStatsFixedAnchoredPosition = new Vector2(210f, -70f);
            nextStatsHudUpdateTime = 0f;
            statsHudCreatedLogged = false;
        }

        /// <summary>
        /// Accepts a RectTransform, any Component, or a GameObject. It returns null for other types
        /// or when the transform is not a RectTransform. The (object) casts test for a plain null
        /// reference rather than Unity's destroyed-object equality.
        /// </summary>
        private static RectTransform CoerceRectTransform(object obj)
        {
            RectTransform rt = obj as RectTransform;
            if ((object)rt != null) return rt;
            Component comp = obj as Component;
            if ((object)comp != null) return comp.transform as RectTransform;
            GameObject go = obj as GameObject;
            if ((object)go != null) return go.transform as RectTransform;
            return null;
        }

        /// <summary>
        /// Lazily builds three label styles copied from GUI.skin.label, each 25 pt bold, and keeps
        /// them for reuse. Because GUI.skin is only usable inside OnGUI, this must be called from
        /// that path. The stamina color comes from GetSprintHudColorOrFallback, and the shadow
        /// style is near-opaque black.
        /// </summary>
        private static void EnsurePracticeGuiStyles()
        {
            if (practiceHpGuiStyle == null)
            {
                practiceHpGuiStyle = new GUIStyle(GUI.skin.label);
                practiceHpGuiStyle.fontSize = 25;
                practiceHpGuiStyle.fontStyle = FontStyle.Bold;
                practiceHpGuiStyle.normal.textColor = new Color(0.32f, 0.92f, 0.38f, 1f);
            }
            if (practiceStGuiStyle == null)
            {
                practiceStGuiStyle = new GUIStyle(GUI.skin.label);
                practiceStGuiStyle.fontSize = 25;
                practiceStGuiStyle.fontStyle = FontStyle.Bold;
                practiceStGuiStyle.normal.textColor = GetSprintHudColorOrFallback();
            }
            if (practiceShadowGuiStyle == null)
            {
                practiceShadowGuiStyle = new GUIStyle(GUI.skin.label);
                practiceShadowGuiStyle.fontSize = 25;
                practiceShadowGuiStyle.fontStyle = FontStyle.Bold;
                practiceShadowGuiStyle.normal.textColor = new Color(0f, 0f, 0f, 0.95f);
            }
        }
    }
}
