/*
 * Builds a cached catalog of item definitions keyed by normalized name and serves it to the alias
 * listings, the name-and-count parsers and the item spawner. The catalog is filled in three
 * passes: the scene Terminal's buyable list, then every level's spawnable scrap pool, then every
 * loaded Item asset with a spawn prefab. Entries that share a name are merged, so an item can be
 * buyable, scrap or both. The listing, parsing and dump methods call
 * BuildPracticeItemCacheIfNeeded first, because they read the same shared collections. The rest of
 * the file gates critical-injury visuals on health transitions, rescues a dead or nearly dead
 * local player, and formats diagnostic status text for the log.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        // Store contains ONLY buyable items loaded from this client's Terminal asset.
        // Scrap/special contains ONLY non-buyable items from level pools and the broad item prefab scan.

        private static void BuildPracticeItemCacheIfNeeded()
        {
            // A rebuild happens when the dirty flag is set or the list is empty. If all three
            // passes find nothing, every later call scans again.
            if (!itemCacheDirty && CachedPracticeItems.Count > 0)
            {
                return;
            }

            // All four collections are cleared together, so the list, the name lookup, the store
            // order and the level-scrap set always describe the same build.
            CachedPracticeItems.Clear();
            CachedItemsByNormalizedName.Clear();
            StoreItemOrderByNormalizedName.Clear();
            LevelSpawnableScrapNormalizedNames.Clear();

            // 1) STORE / BUYABLE ITEMS: client-side Terminal asset, exactly what this client's store UI can buy.
            try
            {
                // With no Terminal in the scene this pass adds nothing, so no item is flagged
                // buyable and the store listings come out empty.
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal != null && terminal.buyableItemsList != null)
                {
                    // The position counts every slot, including null ones, so it equals the list
                    // index. For a list [Shovel, null, Flashlight], Shovel gets 0 and Flashlight
                    // gets 2.
                    int storeOrder = 0;
                    foreach (Item storeItem in terminal.buyableItemsList)
                    {
                        if (storeItem == null)
                        {
                            storeOrder++;
                            continue;
                        }

                        string storeKey = Normalize(storeItem.itemName ?? storeItem.name ?? "");
                        // When a name appears twice, the first index is kept.
                        if (!string.IsNullOrWhiteSpace(storeKey) && !StoreItemOrderByNormalizedName.ContainsKey(storeKey))
                        {
                            StoreItemOrderByNormalizedName[storeKey] = storeOrder;
                        }

                        // The store pass runs first, so buyable entries exist before any scrap
                        // merge touches them.
                        AddPracticeItemToCache(storeItem, true, false);
                        storeOrder++;
                    }
                }
            }
            catch
            {
            }

            // 2) SCRAP POOLS: level/moon spawnable scrap.
            try
            {
                if (StartOfRound.Instance != null && StartOfRound.Instance.levels != null)
                {
                    foreach (SelectableLevel level in StartOfRound.Instance.levels)
                    {
                        if (level == null || level.spawnableScrap == null)
                        {
                            continue;
                        }

                        foreach (SpawnableItemWithRarity rarity in level.spawnableScrap)
                        {
                            if (rarity == null || rarity.spawnableItem == null)
                            {
                                continue;
                            }

                            // The key is built the same way as in AddPracticeItemToCache, so the
                            // level-scrap set and the cache keys match.
                            string scrapKey = Normalize(rarity.spawnableItem.itemName ?? rarity.spawnableItem.name ?? "");
                            if (!string.IsNullOrWhiteSpace(scrapKey))
                            {
                                // This set is the only thing that separates normal scrap from
                                // special/system scrap later on. Names seen only in the prefab
                                // scan below are never added to it.
                                LevelSpawnableScrapNormalizedNames.Add(scrapKey);
                            }

                            AddPracticeItemToCache(rarity.spawnableItem, false, true);
                        }
                    }
                }
            }
            catch
            {
            }

            // 3) Full game prefab fallback: lets the item menu alias a scrap item even if it is not in one level's spawnable pool,
            // without adding fake buyable prices to the store.
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that are not in the scene. Every
                // hit is added with the scrap flag, so a buyable item whose name shows up here
                // again also gains the scrap flag and is labelled "store/scrap".
                Item[] allItems = Resources.FindObjectsOfTypeAll<Item>();
                foreach (Item item in allItems)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    bool looksLikeRealItem = item.spawnPrefab != null;
                    if (!looksLikeRealItem)
                    {
                        continue;
                    }

                    AddPracticeItemToCache(item, false, true);
                }
            }
            catch
            {
            }

            // The flag is cleared even when a pass threw and was swallowed, so a partial build
            // stays cached until something marks it dirty again.
            itemCacheDirty = false;
            Plugin.Log.LogInfo($"Practice item cache built. Items: {CachedPracticeItems.Count}");
        }

        /// <summary>
        /// Entries are keyed by normalized name, and the first insert fixes the alias. A later
        /// source for the same name can only add flags. When flags change, the entry is rebuilt
        /// around the newer Item object and moved to the end of the list.
        /// </summary>
        private static void AddPracticeItemToCache(Item item, bool isBuyable, bool isScrap)
        {
            if (item == null || item.spawnPrefab == null)
            {
                return;
            }

            string displayName = item.itemName ?? item.name ?? "";
            string normalizedName = Normalize(displayName);

            // Avoid showing enemy-ish prefabs in the data menu/cache; some of them
            // expose an Item/spawnPrefab in the broad prefab scan.
            // Buyable items bypass the enemy check, so a store entry is never dropped by it.
            if (!isBuyable && IsEnemyEntityItemForPracticeData(item, normalizedName))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                return;
            }

            if (CachedItemsByNormalizedName.ContainsKey(normalizedName))
            {
                PracticeItemDefinition existing = CachedItemsByNormalizedName[normalizedName];
                // Flags are only ever OR-ed together, so a merge never removes a buyable or scrap
                // classification.
                bool newIsBuyable = existing.IsBuyable || isBuyable;
                bool newIsScrap = existing.IsScrap || isScrap;

                // Merge the store and scrap classifications of the same item.
                if (newIsBuyable != existing.IsBuyable || newIsScrap != existing.IsScrap)
                {
                    // A remove and re-add is needed because the flags are fixed when a definition
                    // is constructed. The list and the dictionary must point to the same instance.
                    CachedPracticeItems.Remove(existing);
                    PracticeItemDefinition replacement = new PracticeItemDefinition(item, existing.Alias, newIsBuyable, newIsScrap);
                    CachedItemsByNormalizedName[normalizedName] = replacement;
                    CachedPracticeItems.Add(replacement);
                }

                return;
            }

            // The alias is worked out once, when the name is first cached.
            string alias = GetAliasForItem(normalizedName);
            PracticeItemDefinition definition = new PracticeItemDefinition(item, alias, isBuyable, isScrap);
            CachedItemsByNormalizedName[normalizedName] = definition;
            CachedPracticeItems.Add(definition);
        }

        private static string GetAliasForItem(string normalizedItemName)
        {
            if (SpecialItemAliases.TryGetValue(normalizedItemName, out string alias))
            {
                return alias;
            }

            // The fallback alias is the first three characters: "flashlight" gives "fla", and a
            // two-letter name keeps both letters. Items that share a three-letter prefix get the
            // same alias unless SpecialItemAliases maps one of them.
            return normalizedItemName.Substring(0, Math.Min(3, normalizedItemName.Length));
        }

        private static bool IsEnemyEntityItemForPracticeData(Item item, string normalizedItemName)
        {
            if (item == null)
            {
                return false;
            }

            // The item name, asset name and prefab name are joined into one string, so a single
            // substring test covers all three.
            string nameBlob = normalizedItemName + " " + Normalize(item.name ?? "") + " " + Normalize(item.spawnPrefab != null ? item.spawnPrefab.name : "");

            // Maneater / cave dweller prefabs are creatures, not items.
            if (nameBlob.Contains("maneater") || nameBlob.Contains("cavedweller") || nameBlob.Contains("babymaneater"))
            {
                return true;
            }

            try
            {
                // The true argument includes inactive children, so an EnemyAI anywhere in the
                // prefab marks the item as a creature. If the lookup throws, the item is treated
                // as not an enemy.
                if (item.spawnPrefab != null && item.spawnPrefab.GetComponentInChildren<EnemyAI>(true) != null)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Each cached item appears once here: buyable items, including store/scrap ones, go under
        /// STORE ITEMS, and the SCRAP section excludes anything buyable. The "SCRAP" title matches
        /// neither special title, so that section is sorted by alias.
        /// </summary>
        internal static string GetItemDataText()
        {
            BuildPracticeItemCacheIfNeeded();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ITEM / SCRAP ALIASES");
            sb.AppendLine();
            sb.AppendLine("Use datai for store items and datas for scrap.");
            sb.AppendLine();
            AppendPracticeItemList(sb, "STORE ITEMS", CachedPracticeItems.Where(item => item.IsBuyable));
            sb.AppendLine();
            AppendPracticeItemList(sb, "SCRAP", CachedPracticeItems.Where(item => item.IsScrap && !item.IsBuyable));
            return sb.ToString();
        }

        internal static string GetStoreItemDataText()
        {
            BuildPracticeItemCacheIfNeeded();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("STORE ITEM ALIASES");
            sb.AppendLine();
            sb.AppendLine("Examples:");
            sb.AppendLine("sho = Shovel");
            sb.AppendLine("shot = Shotgun");
            sb.AppendLine();
            sb.AppendLine("Use datas to view scrap aliases.");
            sb.AppendLine();
            sb.AppendLine("STORE ITEMS");

            // The title contains "STORE", which selects Terminal list order.
            IEnumerable<PracticeItemDefinition> storeItems = OrderPracticeItemsForDisplay("STORE ITEMS", CachedPracticeItems.Where(item => item.IsBuyable));
            foreach (PracticeItemDefinition item in storeItems)
            {
                sb.AppendLine($"{item.Alias} = {item.DisplayName}");
            }

            return sb.ToString();
        }

        internal static string GetScrapDataText()
        {
            BuildPracticeItemCacheIfNeeded();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SCRAP ALIASES");
            sb.AppendLine();
            sb.AppendLine("Use datai to view store item aliases.");
            sb.AppendLine();

            sb.AppendLine("NORMAL SCRAP");
            // Normal and special/system scrap split the non-buyable scrap entries, so each such
            // entry falls in exactly one of these two sections.
            foreach (PracticeItemDefinition item in OrderPracticeItemsForDisplay("NORMAL SCRAP", CachedPracticeItems.Where(IsNormalScrapDefinition)))
            {
                sb.AppendLine($"{item.Alias} = {item.DisplayName} [normal scrap]");
            }

            sb.AppendLine();
            sb.AppendLine("SPECIAL / SYSTEM SCRAP");
            // This title selects the ordering that lists the "shot" alias first.
            foreach (PracticeItemDefinition item in OrderPracticeItemsForDisplay("SPECIAL / SYSTEM SCRAP", CachedPracticeItems.Where(IsSpecialOrSystemScrapDefinition)))
            {
                sb.AppendLine($"{item.Alias} = {item.DisplayName}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// The source label is picked in priority order: both flags, then store, then normal scrap,
        /// and otherwise special/system. A list with no rows gets "(none)" so the heading is never
        /// left bare.
        /// </summary>
        private static void AppendPracticeItemList(StringBuilder builder, string title, IEnumerable<PracticeItemDefinition> items)
        {
            builder.AppendLine(title);

            int count = 0;
            foreach (PracticeItemDefinition item in OrderPracticeItemsForDisplay(title, items))
            {
                string source;
                if (item.IsBuyable && item.IsScrap)
                {
                    source = "store/scrap";
                }
                else if (item.IsBuyable)
                {
                    source = "store";
                }
                else if (IsNormalScrapDefinition(item))
                {
                    source = "normal scrap";
                }
                else
                {
                    source = "special/system";
                }

                builder.AppendLine($"{item.Alias} = {item.DisplayName} [{source}]");
                count++;
            }

            if (count == 0)
            {
                builder.AppendLine("(none)");
            }
        }

        private static IEnumerable<PracticeItemDefinition> OrderPracticeItemsForDisplay(string title, IEnumerable<PracticeItemDefinition> items)
        {
            // Titles are matched by case-insensitive substring, and any title that matches neither
            // branch is sorted by alias, then by display name.
            if (title.IndexOf("STORE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Items sit in the same order as the Terminal list. Anything without a recorded
                // index gets int.MaxValue, goes after the indexed ones and is then sorted by name.
                return items.OrderBy(GetStoreItemDisplayOrder).ThenBy(item => item.DisplayName);
            }

            if (title.IndexOf("SPECIAL / SYSTEM SCRAP", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Sort key 0 for the "shot" alias and 1 for everything else puts that entry first.
                // The rest follow by alias, then by display name.
                return items.OrderBy(item => string.Equals(item.Alias, "shot", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(item => item.Alias)
                    .ThenBy(item => item.DisplayName);
            }

            return items.OrderBy(item => item.Alias).ThenBy(item => item.DisplayName);
        }

        private static int GetStoreItemDisplayOrder(PracticeItemDefinition item)
        {
            // A null item or a name that was not in the Terminal list falls through to
            // int.MaxValue.
            if (item != null && StoreItemOrderByNormalizedName.TryGetValue(item.NormalizedName, out int order))
            {
                return order;
            }

            return int.MaxValue;
        }

        private static bool IsNormalScrapDefinition(PracticeItemDefinition item)
        {
            if (item == null || !item.IsScrap || item.IsBuyable)
            {
                return false;
            }

            // A name in this set is special/system even when a level pool also spawns it.
            if (SpecialOrSystemScrapNormalizedNames.Contains(item.NormalizedName))
            {
                return false;
            }

            // A name that is not in any level pool, for example one found only by the prefab scan,
            // ends up as special/system.
            return LevelSpawnableScrapNormalizedNames.Contains(item.NormalizedName);
        }

        private static bool IsSpecialOrSystemScrapDefinition(PracticeItemDefinition item)
        {
            return item != null && item.IsScrap && !item.IsBuyable && !IsNormalScrapDefinition(item);
        }

        /// <summary>
        /// Writes every cached entry to the log, sorted by display name, and returns a status line
        /// for the caller to show. Any exception turns into a failure message instead of being
        /// thrown.
        /// </summary>
        private static string DumpItemsToLog()
        {
            try
            {
                BuildPracticeItemCacheIfNeeded();
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("===== PracticeSandbox Item dump =====");
                foreach (PracticeItemDefinition item in CachedPracticeItems.OrderBy(i => i.DisplayName))
                {
                    sb.AppendLine($"alias='{item.Alias}' itemName='{item.DisplayName}' objectName='{item.Item.name}' buyable={item.IsBuyable} scrap={item.IsScrap} prefab='{item.Item.spawnPrefab?.name}'");
                }
                Plugin.Log.LogInfo(sb.ToString());
                return "Item dump written to BepInEx log.";
            }
            catch (Exception ex)
            {
                return "Item dump failed: " + ex.Message;
            }
        }

        /// <summary>
        /// With no local player, items stack above the ship at 1 + 0.04 × min(index, 20). Index 5
        /// sits 1.2 above, and any index from 20 up sits 1.8 above.
        /// </summary>
        private static Vector3 GetItemSpawnPositionAtPlayerFeet(int index)
        {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player == null)
            {
                Transform ship = GetShipTransform();
                return ship.position + Vector3.up * (1f + Mathf.Min(index, 20) * 0.04f);
            }

            Vector3 origin = player.transform.position;
            Vector3 spawnPosition = origin;

            // Prefer the actual floor under the player's feet. This avoids dropping
            // items on the table/terrain/cage and having them roll away.
            try
            {
                // The ray starts 1.25 above the player's position and travels 4 units down, so it
                // covers about 2.75 below the feet. It tests all layers and ignores triggers.
                RaycastHit[] hits = Physics.RaycastAll(origin + Vector3.up * 1.25f, Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits in no set order, so they are sorted by distance. The
                // nearest hit that is not a player or an item wins, which can be a surface between
                // the feet and the ray start.
                foreach (RaycastHit hit in hits.OrderBy(hit => hit.distance))
                {
                    if (hit.collider == null)
                    {
                        continue;
                    }

                    // Do not spawn on top of the player or another item.
                    if (hit.collider.GetComponentInParent<PlayerControllerB>() != null)
                    {
                        continue;
                    }

                    if (hit.collider.GetComponentInParent<GrabbableObject>() != null)
                    {
                        continue;
                    }

                    spawnPosition = hit.point;
                    break;
                }
            }
            catch
            {
                // Ignore and use the simple below-player fallback.
            }

            // Keep it almost directly under the player. Slight staggering in multi-
            // item spawns prevents the items from landing on each other.
            spawnPosition.x = origin.x;
            spawnPosition.z = origin.z;
            // Only the hit height is kept. The 0.35 lift plus 0.04 per index, capped at 20 steps,
            // stacks the items: index 3 sits 0.47 above the floor. With no usable hit, the base is
            // the player's own position.
            spawnPosition.y += 0.35f + Mathf.Min(index, 20) * 0.04f;

            return spawnPosition;
        }

        /// <summary>
        /// Instantiates the prefab at the given position, sets up its grabbable component, and
        /// network-spawns it when it has a NetworkObject. Netcode accepts Spawn only on the server
        /// or host. The spawned object is then recorded as practice-spawned.
        /// </summary>
        private static void SpawnItem(Item item, Vector3 position)
        {
            if (item.spawnPrefab == null)
            {
                Plugin.Log.LogWarning("Item has no spawnPrefab: " + item.itemName);
                return;
            }

            GameObject spawnedObject = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.identity);
            GrabbableObject grabbable = spawnedObject.GetComponent<GrabbableObject>();
            if (grabbable != null)
            {
                grabbable.itemProperties = item;

                // Prevent the item from immediately rolling before the server/network
                // object has fully settled. This makes scrap spawn closer to the
                // player instead of sliding under the table in awkward spots.
                grabbable.fallTime = 0f;
                // This only raises the value: a prefab value of 0 with a minValue of 40 becomes
                // 40, and a higher existing value stays as it is.
                grabbable.scrapValue = Math.Max(grabbable.scrapValue, item.minValue);
            }

            NetworkObject networkObject = spawnedObject.GetComponent<NetworkObject>();
            if (networkObject != null)
            {
                // Scrap items are networked; keeping this as a network object lets
                // the host/server spawn them in multiplayer too.
                networkObject.Spawn(false);
            }

            // Both the GameObject and the component instance IDs are recorded because they differ,
            // so a lookup by either one finds the item.
            PracticeManuallySpawnedItemIds.Add(spawnedObject.GetInstanceID());
            if (grabbable != null) PracticeManuallySpawnedItemIds.Add(grabbable.GetInstanceID());
        }

        // ------------------------------------------------------------
        // Parsing
        // ------------------------------------------------------------

        private static ParsedCommand ParseNameAndCount(string input)
        {
            input = input.Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                return new ParsedCommand("", 1);
            }

            // Supports both: datura 5 and datura5 / mumbo15
            string[] parts = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the second token is read, so "dog 3 extra" gives (dog, 3). A count of 0 or less
            // becomes 1.
            if (parts.Length >= 2 && int.TryParse(parts[1], out int spaceCount))
            {
                return new ParsedCommand(parts[0], Mathf.Clamp(spaceCount, 1, 50));
            }

            // The lazy name group stops before the trailing digits. "dog x" matches as the name
            // "dog x" with no count. Input with other characters, such as "dog!", fails and falls
            // back to the first token with count 1.
            Match match = Regex.Match(input, @"^([a-zA-Z0-9\- ]+?)(\d*)$");
            if (match.Success)
            {
                string rawName = match.Groups[1].Value.Trim();
                string rawCount = match.Groups[2].Value.Trim();
                int count = 1;
                // A suffix too large for int fails TryParse, so "ab99999999999" keeps count 1.
                if (!string.IsNullOrWhiteSpace(rawCount) && int.TryParse(rawCount, out int parsedCount))
                {
                    count = parsedCount;
                }

                return new ParsedCommand(rawName, Mathf.Clamp(count, 1, 50));
            }

            return new ParsedCommand(parts[0], 1);
        }

        /// <summary>
        /// Works on the normalized string. A string the pattern rejects gives an empty name. With
        /// no trailing digits the whole string is the name, count 1.
        /// </summary>
        private static ParsedCommand ParseCompactNameAndCount(string input)
        {
            string normalized = Normalize(input);
            Match match = Regex.Match(normalized, @"^([a-z0-9]+?)(\d*)$");
            if (!match.Success)
            {
                return new ParsedCommand("", 1);
            }

            string rawName = match.Groups[1].Value;
            string rawCount = match.Groups[2].Value;

            // If the full string is itself a known alias, do not split a trailing
            // number from it. This keeps values like "iz1", "pg1", "dtz1" and
            // "mmt1" safe even though they look like alias + a count.
            BuildPracticeItemCacheIfNeeded();
            // Item aliases come from the cache built just above, so the whole string is checked
            // against both enemy and item aliases before any digits are split off.
            bool isKnownEnemyAlias = EnemyDefinitions.Any(def => def.Aliases.Contains(normalized));
            bool isKnownItemAlias = CachedPracticeItems.Any(item => item.Alias == normalized);
            if (isKnownEnemyAlias || isKnownItemAlias)
            {
                return new ParsedCommand(normalized, 1);
            }

            // Generic compact form: letters followed by a real numeric suffix.
            // Examples: ssn5, badma12, obs20, sho3, flas5.
            // Known short values are protected above.
            Match gluedMatch = Regex.Match(normalized, @"^([a-z0-9]+?)(\d+)$");
            if (gluedMatch.Success)
            {
                string gluedName = gluedMatch.Groups[1].Value;
                int gluedCount = 1;
                // On overflow, TryParse writes 0 over the starting 1. The clamp then lifts it back
                // to 1, so "obs99999999999" gives (obs, 1).
                int.TryParse(gluedMatch.Groups[2].Value, out gluedCount);
                return new ParsedCommand(gluedName, Mathf.Clamp(gluedCount, 1, 50));
            }

            return new ParsedCommand(rawName, 1);
        }

        /// <summary>
        /// Runs at most every 0.25 s of real time. For example, with a threshold of 20: a sample at
        /// 10 HP re-arms the gate, and a later sample at 50 HP sees that earlier low sample and
        /// clears the visuals once. Further samples at 50 HP do nothing until health falls below
        /// the threshold again, even if critical flags come back.
        /// </summary>
        private static void ApplyCriticalVisualHealthGate()
        {
            if (!CriticalVisualHealthGateEnabled)
            {
                return;
            }

            if (Time.realtimeSinceStartup < nextCriticalVisualHealthGateTime)
            {
                return;
            }
            // The next allowed time is set before the player check, so ticks without a live player
            // still use up the interval.
            nextCriticalVisualHealthGateTime = Time.realtimeSinceStartup + 0.25f;

            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null || player.isPlayerDead)
            {
                return;
            }

            // Both critical flags are read by member name; the player flag and the HUD flag are
            // tracked separately.
            bool playerCriticallyInjured = GetBoolFieldOrPropertyValue(player, "criticallyInjured");
            bool hudCriticallyInjured = HUDManager.Instance != null && GetBoolFieldOrPropertyValue(HUDManager.Instance, "playerIsCriticallyInjured");

            // Below the threshold the gate is re-armed. At or above it, the critical
            // visuals are cleared once after an observed low-health or critical state.
            if (player.health < CriticalVisualClearHealthThreshold)
            {
                criticalVisualClearAppliedForHealthyState = false;
            }
            else
            {
                // A negative last reading counts as no observation. Only the sampled value is
                // compared, so a dip between 0.25 s samples is caught only through the critical
                // flags.
                bool observedLowState = lastCriticalGateObservedHealth >= 0 && lastCriticalGateObservedHealth < CriticalVisualClearHealthThreshold;
                bool observedCriticalState = playerCriticallyInjured || hudCriticallyInjured || lastCriticalGateObservedCritical;
                bool firstTransitionToHealthy = !criticalVisualClearAppliedForHealthyState && (observedLowState || observedCriticalState);

                if (firstTransitionToHealthy)
                {
                    // While invincible, the passive clear is used instead of the normal flag
                    // clear.
                    if (LocalPlayerInvincible)
                    {
                        // Never re-enable head-hit/critical FX while invincible.
                        ClearInvincibleHudVisualsPassive(player, "health gate transition invincible");
                    }
                    else
                    {
                        ClearHealthyCriticalVisualFlags(player, "health gate transition", false);
                    }
                    criticalVisualClearAppliedForHealthyState = true;
                }
            }

            // These are saved on every sampled tick, both below and above the threshold, so the
            // next tick compares against the latest reading.
            lastCriticalGateObservedHealth = player.health;
            lastCriticalGateObservedCritical = playerCriticallyInjured || hudCriticallyInjured;
        }

        /// <summary>
        /// Rescues only when the player is dead or at 1 HP or less. A player at 2 HP is left as is,
        /// so health is not kept topped up.
        /// </summary>
        private static void KeepLocalPlayerAliveButNotAlwaysHealed()
        {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player == null)
            {
                return;
            }

            if (!AutoRescueEnabled)
            {
                return;
            }

            if (player.isPlayerDead || player.health <= 1)
            {
                Plugin.Log.LogInfo($"[InvDiag] Auto-rescue noticed dead/very-low-health player; rescuing immediately. inv={LocalPlayerInvincible} health={player.health} dead={player.isPlayerDead}");
                RescuePlayer(player);
                return;
            }
        }

        /// <summary>
        /// Uses the same dead or 1 HP test as the check above and logs it with a "slow tick" tag.
        /// </summary>
        private static void RescueLocalPlayerIfNeeded()
        {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player == null)
            {
                return;
            }

            if (!AutoRescueEnabled)
            {
                return;
            }

            if (player.health <= 1 || player.isPlayerDead)
            {
                Plugin.Log.LogInfo($"[InvDiag] Auto-rescue noticed dead/very-low-health player on slow tick; rescuing immediately. inv={LocalPlayerInvincible} health={player.health} dead={player.isPlayerDead}");
                RescuePlayer(player);
            }
        }

        /// <summary>
        /// Builds a multi-line status report and logs it on one line with " | " as the separator.
        /// The popDelay, chargeSpeed, boundaryInnerMargin and maneaterChase fields print fixed
        /// literals, so they always read 4.0, 18.0, 4.0 and 18.0.
        /// </summary>
        private static string GetAllDiagnosticStatus()
        {
            string text =
                "ALL DIAGNOSTIC STATUS\n" +
                $"cage={CurrentEnemyOnlyCageMode}\n" +
                $"leash={EnemyLeashEnabled}\n" +
                $"autoRescue={AutoRescueEnabled}\n" +
                $"criticalInjury={PracticeCriticalInjuryEnabled}\n" +
                $"criticalVisualHealthGate={CriticalVisualHealthGateEnabled} thresholdHp={CriticalVisualClearHealthThreshold}\n" +
                $"maneaterHardRefresh={ManeaterHardRefreshEnabled}\n" +
                $"maneaterForceAdultVisual={ManeaterForceAdultVisualEnabled}\n" +
                $"maneaterAdultRespawnFromAdult={ManeaterAdultRespawnFromAdultEnabled}\n" +
                $"jesterPracticeAggro={JesterPracticeAggroEnabled} noReset={JesterPracticeNoResetEnabled} crankDelay={JesterPracticeCrankDelaySeconds:F1}s popDelay={4f:F1}s\n" +
                $"mouthDogPracticeCharge={MouthDogPracticeChargeEnabled} chargeSpeed={18f:F1} directLungeDistance={MouthDogDirectLungeDistance:F1}\n" +
                $"enemyRedBoundaryGuard={EnemyRedBoundaryGuardEnabled} boundaryInnerMargin={4f:F1} maneaterChase={18f:F1} attack={ManeaterPracticeAttackSpeed:F1}\n" +
                $"inv={LocalPlayerInvincible}\n" +
                $"tulphys={TulipContinuousCollisionDiagnostics}\n" +
                $"tulguard={TulipBoundaryGuardEnabled}\n" +
                $"hideOutside={HidePlayersOutsideEnemyAreaFromEnemies}\n" +
                $"pendingRescue={pendingLocalPlayerRescueScheduled} reason={pendingLocalPlayerRescueReason} (legacy delayed path disabled)\n" +
                $"arenaCreated={ArenaCreated}\n" +
                $"enemyOnlyCageParts={EnemyOnlyCageObjects.Count}\n" +
                $"spawnedEnemies={SpawnedEnemies.Count}\n" +
                $"statsOverlay={PracticeStatsOverlayEnabled} hitboxOverlay={PracticeHitboxOverlayEnabled} hitboxVisuals={PracticeHitboxVisuals.Count} terminalText=jp-fixed fontPatch=removed runtimeDriver={lastRuntimeDriverSource}\n" +
                $"specialGroups={PracticeSpecialSpawnGroups.Count} specialLoot={PracticeSpecialLootByInstanceId.Count} specialStructural={PracticeSpecialStructuralObjects.Count}\n" +
                "Useful commands: cage off/floor/full, tul, dog, sethp 10, hp 10, dmg 40, aidiag/aidig, cmdtest, manstate, maninspect, maninspect methods, manreset, manfresh on/off, manadult on/off, manadultrespawn on/off, jesfix on/off, handstate, fixhands, invstate, rescue off, crit on/off, critfx on/off, leash on, tulguard on/off, hideout on/off, stats, hb/hit.";
            Plugin.Log.LogInfo("[AllDiag] " + text.Replace("\n", " | "));
            return text;
        }

        /// <summary>
        /// Returns fixed guidance text plus three live values: the practice flag, the arena flag
        /// and whether a local player exists. It does not run any command through the parser.
        /// </summary>
        private static string CommandSelfTestCommand()
        {
            string text =
                "COMMAND SELF TEST\n" +
                "Shared parser is active for Terminal p-commands and default in-game chat commands.\n" +
                "Expected examples: sethp 10, hp 10, dmg 5, heal, diag, aidiag/aidig, del, man, jes, manadultrespawn on, jesfix on.\n" +
                $"practiceActive={PracticeActive} arenaCreated={ArenaCreated} localPlayer={(GameNetworkManager.Instance?.localPlayerController == null ? "null" : "ok")}";
            Plugin.Log.LogInfo("[CmdDiag] " + text.Replace("\n", " | "));
            return text;
        }

        /// <summary>
        /// Reports practice state, the local player, and for each tracked enemy its behaviour
        /// fields, read by member name, plus its NavMeshAgent state. The same text is written to
        /// the log on one line.
        /// </summary>
        private static string GetEnemyAiDiagnosticCommand()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ENEMY AI DIAGNOSTIC");
            sb.AppendLine($"practiceActive={PracticeActive} arenaCreated={ArenaCreated} spawnedEnemies={SpawnedEnemies.Count} leash={EnemyLeashEnabled} hideOutside={HidePlayersOutsideEnemyAreaFromEnemies}");

            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            sb.AppendLine($"localPlayer={(player == null ? "null" : FormatVector3(player.transform.position))} dead={(player != null && player.isPlayerDead)} health={(player == null ? -1 : player.health)}");

            // Loops over an array copy, so the live list is not enumerated while the report is
            // built. Destroyed enemies compare equal to null and are skipped.
            foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
            {
                if (enemy == null)
                {
                    continue;
                }

                // The agent path and destination are read only when the agent is enabled and on a
                // NavMesh, and show "n/a" otherwise. Velocity is read whenever an agent component
                // exists.
                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                object target = GetFieldOrPropertyValue(enemy, "targetPlayer");
                sb.AppendLine($"- id={enemy.GetInstanceID()} name={enemy.enemyType?.enemyName ?? enemy.name} type={enemy.GetType().Name} dead={IsEnemyDead(enemy)} state={GetFieldOrPropertyValue(enemy, "currentBehaviourStateIndex")} prev={GetFieldOrPropertyValue(enemy, "previousBehaviourState")} target={DescribeObject(target)} pos={FormatVector3(enemy.transform.position)} server={GetFieldOrPropertyValue(enemy, "serverPosition")} dest={GetFieldOrPropertyValue(enemy, "destination")} movingTarget={GetFieldOrPropertyValue(enemy, "movingTowardsTargetPlayer")} moveDest={GetFieldOrPropertyValue(enemy, "moveTowardsDestination")} agentOn={agent != null && agent.enabled && agent.isOnNavMesh} agentPath={(agent != null && agent.enabled && agent.isOnNavMesh ? agent.hasPath.ToString() : "n/a")} agentDest={(agent != null && agent.enabled && agent.isOnNavMesh ? FormatVector3(agent.destination) : "n/a")} velocity={(agent != null ? FormatVector3(agent.velocity) : "n/a")}");

                // enemy-specific extras: maneater, jester, mouth dog.
                if (IsManeaterLike(enemy))
                {
                    sb.AppendLine($"  Maneater: forcedAdult={ForcedAdultManeaterIds.Contains(enemy.GetInstanceID())} focus={GetFieldOrPropertyValue(enemy, "focusLevel")} leapTimer={GetFieldOrPropertyValue(enemy, "leapTimer")} screamTimer={GetFieldOrPropertyValue(enemy, "screamTimer")} leaping={GetFieldOrPropertyValue(enemy, "leaping")} screaming={GetFieldOrPropertyValue(enemy, "screaming")} chasingAfterLeap={GetFieldOrPropertyValue(enemy, "chasingAfterLeap")} inKill={GetFieldOrPropertyValue(enemy, "inKillAnimation")}");
                }
                else if (IsJesterLike(enemy))
                {
                    sb.AppendLine($"  Jester: preCrankTracked={JesterPracticePreCrankIds.Contains(enemy.GetInstanceID())} poppedTracked={JesterPracticePoppedIds.Contains(enemy.GetInstanceID())} targetingPlayer={GetFieldOrPropertyValue(enemy, "targetingPlayer")} beginCrankingTimer={GetFieldOrPropertyValue(enemy, "beginCrankingTimer")} popUpTimer={GetFieldOrPropertyValue(enemy, "popUpTimer")} noPlayersToChaseTimer={GetFieldOrPropertyValue(enemy, "noPlayersToChaseTimer")}");
                }
                else if (IsMouthDogLike(enemy))
                {
                    sb.AppendLine($"  MouthDog: practiceCharge={MouthDogPracticeChargeEnabled} hasEnteredChaseMode={GetFieldOrPropertyValue(enemy, "hasEnteredChaseMode")} inLunge={GetFieldOrPropertyValue(enemy, "inLunge")} lungeCooldown={GetFieldOrPropertyValue(enemy, "lungeCooldown")} roarTime={GetFieldOrPropertyValue(enemy, "roarTime")} suspicionLevel={GetFieldOrPropertyValue(enemy, "suspicionLevel")}");
                }
            }

            // TrimEnd removes the newline left after the last row.
            string result = sb.ToString().TrimEnd();
            Plugin.Log.LogInfo("[AIDiag] " + result.Replace("\n", " | "));
            return result;
        }
    }
}
