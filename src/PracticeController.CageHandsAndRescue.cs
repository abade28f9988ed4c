/*
 * Builds an optional cage of cube primitives around the enemy area and stops it from blocking
 * players and items. It does this with Physics.IgnoreCollision pairs, set in bulk after every
 * rebuild and again at contact time. It also provides text diagnostics for the local player's
 * hands and inventory toggles, plus a command that force-clears held-item state by reflection.
 * Lethal damage and kill calls for the local player can be intercepted and turned into an
 * immediate rescue, or, while an Old Bird is torching the player, a short delayed rescue. That
 * delayed rescue only runs when ProcessPendingLocalPlayerRescue is polled after its due time.
 * Maneater-like enemies get reflective field dumps and a deferred post-kill reset that detaches
 * them from the player and hands off to a per-enemy component.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Reflection.Emit;
using System;
using Unity.Netcode;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Clears first, so repeated calls never stack cages. When the arena is missing or the mode
        /// is Off, it returns with nothing built. Every other mode gets the floor, and only Full
        /// adds four walls and a ceiling.
        /// </summary>
        private static void RebuildEnemyOnlyCageIfEnabled()
        {
            ClearEnemyOnlyCage();

            if (!ArenaCreated || CurrentEnemyOnlyCageMode == EnemyOnlyCageMode.Off)
                return;

            try
            {
                // LookRotation aligns each part's local z axis with EnemyAreaForward, so the z
                // scale of each part is its extent along forward and the x scale is its extent
                // across it.
                Quaternion cageRotation = Quaternion.LookRotation(EnemyAreaForward, Vector3.up);

                float cageWidth = 52f;
                float cageLength = 52f;
                float topDeckThickness = 0.8f;
                float platformTopY = GetPlatformTopY();
                // Worked example with platformTopY = 0: the floor center sits at -0.25, so the
                // 0.8-thick floor spans -0.65 to 0.15 and its top is 0.15 above the platform top.
                float floorY = platformTopY - 0.25f;
                float wallThickness = 1f;
                float wallHeight = 12f;
                // With platformTopY = 0 the walls are centered at 0 + 6 - 0.4 = 5.6 and span -0.4
                // to 11.6, so their bottoms overlap the floor slab.
                float wallY = platformTopY + wallHeight * 0.5f - 0.4f;
                float ceilingThickness = 0.8f;
                // With platformTopY = 0 the ceiling is centered at 11.6, the top of the walls, and
                // spans 11.2 to 12.0, so it overlaps the wall tops.
                float ceilingY = platformTopY + wallHeight - 0.4f;

                CreateEnemyOnlyCagePart(
                    "EnemyOnlyCage Floor",
                    WithY(EnemyAreaCenter, floorY),
                    new Vector3(cageWidth, topDeckThickness, cageLength),
                    cageRotation);

                if (CurrentEnemyOnlyCageMode == EnemyOnlyCageMode.Full)
                {
                    Vector3 wallCenter = WithY(EnemyAreaCenter, wallY);

                    // Each wall is centered half the cage size (26 units) from the center along
                    // its axis, so its 1-unit thickness straddles the cage edge, for example from
                    // 25.5 to 26.5 along forward.
                    CreateEnemyOnlyCagePart(
                        "EnemyOnlyCage Wall +F",
                        wallCenter + EnemyAreaForward * (cageLength * 0.5f),
                        new Vector3(cageWidth, wallHeight, wallThickness),
                        cageRotation);

                    CreateEnemyOnlyCagePart(
                        "EnemyOnlyCage Wall -F",
                        wallCenter - EnemyAreaForward * (cageLength * 0.5f),
                        new Vector3(cageWidth, wallHeight, wallThickness),
                        cageRotation);

                    CreateEnemyOnlyCagePart(
                        "EnemyOnlyCage Wall +R",
                        wallCenter + EnemyAreaRight * (cageWidth * 0.5f),
                        new Vector3(wallThickness, wallHeight, cageLength),
                        cageRotation);

                    CreateEnemyOnlyCagePart(
                        "EnemyOnlyCage Wall -R",
                        wallCenter - EnemyAreaRight * (cageWidth * 0.5f),
                        new Vector3(wallThickness, wallHeight, cageLength),
                        cageRotation);

                    CreateEnemyOnlyCagePart(
                        "EnemyOnlyCage Ceiling",
                        WithY(EnemyAreaCenter, ceilingY),
                        new Vector3(cageWidth, ceilingThickness, cageLength),
                        cageRotation);
                }

                // Runs only after every part exists, so each new collider gets ignore pairs with
                // the players and items already in the scene.
                RefreshEnemyOnlyCageCollisionIgnores("rebuild");
                Plugin.Log.LogInfo($"[CageDiag] Built enemy-only cage mode={CurrentEnemyOnlyCageMode} parts={EnemyOnlyCageObjects.Count} floorY={floorY:F2} topY={GetPlatformTopY():F2}");
            }
            catch (Exception ex)
            {
                // A failure partway leaves the parts made so far in the lists and in the scene.
                // They are removed by the next rebuild's clear.
                Plugin.Log.LogWarning("[CageDiag] Failed to rebuild enemy-only cage: " + ex.Message);
            }
        }

        private static void ClearEnemyOnlyCage()
        {
            // Iterates a snapshot. Destroyed objects compare equal to null under Unity's operator,
            // so they are skipped, and Destroy itself is deferred by Unity to the end of the
            // frame.
            foreach (GameObject go in EnemyOnlyCageObjects.ToArray())
            {
                if (go != null)
                    Object.Destroy(go);
            }

            // Both lists are emptied whether or not any object was destroyed, so stale colliders
            // are never refreshed again.
            EnemyOnlyCageObjects.Clear();
            EnemyOnlyCageColliders.Clear();
        }

        private static void CreateEnemyOnlyCagePart(string name, Vector3 position, Vector3 scale, Quaternion rotation)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The Practice prefix keeps the world cleanup passes from hiding a part, as they
            // would the floor, whose name holds "floor".
            go.name = "Practice " + name;
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.transform.localScale = scale;

            // Each call creates its own cyan material with alpha 0.16, so each part gets a
            // separate material instance.
            ApplyMaterial(go, CreateTransparentMaterial("EnemyOnlyCageDebugCyan", new Color(0.05f, 0.9f, 1f, 0.16f)));

            BoxCollider collider = go.GetComponent<BoxCollider>();
            if (collider != null)
            {
                // A non-trigger collider physically blocks anything it has no ignore pair with,
                // which is what keeps enemies inside.
                collider.isTrigger = false;
                // Only colliders kept in this list receive the bulk ignore pairs set by the
                // refresh.
                EnemyOnlyCageColliders.Add(collider);
            }

            go.AddComponent<EnemyOnlyCageCollisionFilter>();

            EnemyOnlyCageObjects.Add(go);
            // The part is tracked both in the cage list and through RegisterArenaObject.
            RegisterArenaObject(go);
        }

        /// <summary>
        /// With no cage colliders it returns without logging. The counts are per collider pair: for
        /// example, 6 parts and one player with 3 colliders gives playerIgnoreCount = 18. Players
        /// or items that appear later are not covered until another refresh, or until the contact
        /// handler pairs them.
        /// </summary>
        private static void RefreshEnemyOnlyCageCollisionIgnores(string reason)
        {
            if (EnemyOnlyCageColliders.Count == 0)
                return;

            int playerIgnoreCount = 0;
            int itemIgnoreCount = 0;

            try
            {
                foreach (Collider cageCollider in EnemyOnlyCageColliders.ToArray())
                {
                    if (cageCollider == null)
                        continue;

                    // Passing true to FindObjectsOfType includes inactive players, so their
                    // colliders are paired before they activate.
                    foreach (PlayerControllerB player in Object.FindObjectsOfType<PlayerControllerB>(true))
                    {
                        if (player == null)
                            continue;

                        foreach (Collider playerCollider in player.GetComponentsInChildren<Collider>(true))
                        {
                            if (playerCollider == null)
                                continue;

                            Physics.IgnoreCollision(cageCollider, playerCollider, true);
                            playerIgnoreCount++;
                        }
                    }

                    // Item colliders are ignored too, except items belonging to enemies.
                    foreach (GrabbableObject item in Object.FindObjectsOfType<GrabbableObject>(true))
                    {
                        if (item == null)
                            continue;

                        // GetComponentInParent also checks the item's own object, so an item that
                        // is itself an enemy, or sits under one, keeps colliding with the cage.
                        if (item.GetComponentInParent<EnemyAI>() != null)
                            continue;

                        foreach (Collider itemCollider in item.GetComponentsInChildren<Collider>(true))
                        {
                            if (itemCollider == null)
                                continue;

                            Physics.IgnoreCollision(cageCollider, itemCollider, true);
                            itemIgnoreCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining pairs, but the summary below still logs the
                // partial counts reached so far.
                Plugin.Log.LogWarning("[CageDiag] Refresh ignore list failed: " + ex.Message);
            }

            Plugin.Log.LogInfo($"[CageDiag] Refreshed collision ignores. reason={reason} cageColliders={EnemyOnlyCageColliders.Count} playerColliderIgnores={playerIgnoreCount} itemColliderIgnores={itemIgnoreCount}");
        }

        /// <summary>
        /// Acts only during practice. The enemy check comes first, so a collider under an EnemyAI
        /// is only logged and never ignored, even if it is also under a player or grabbable. A
        /// player or item collider gets its ignore pair set at contact, which covers anything the
        /// bulk refresh missed. Any other collider is left alone, and all errors from the ignore
        /// call are swallowed.
        /// </summary>
        internal static void HandleEnemyOnlyCageCollision(Collider cageCollider, Collider other)
        {
            if (cageCollider == null || other == null)
                return;

            if (!PracticeActive)
                return;

            EnemyAI enemy = other.GetComponentInParent<EnemyAI>();
            if (enemy != null)
            {
                // Tulip enemies log on every contact. Other enemies are throttled to one log per
                // instance every 1.5 seconds.
                if (IsTulipEnemy(enemy) || ShouldLogCageDiagnostic(enemy.GetInstanceID(), 1.5f))
                {
                    Plugin.Log.LogInfo(
                        "[CageDiag][Collision] part=" + cageCollider.gameObject.name +
                        " other=" + other.gameObject.name +
                        " enemy=" + (enemy.enemyType?.enemyName ?? enemy.name) +
                        " pos=" + FormatVector3(enemy.transform.position) +
                        " rb=" + DescribeRigidbody(enemy.gameObject));

                    if (IsTulipEnemy(enemy))
                        LogTulipDiagnostics(enemy, "enemy-only cage collision", false);
                }

                return;
            }

            PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>();
            GrabbableObject grabbable = other.GetComponentInParent<GrabbableObject>();

            if (player != null || grabbable != null)
            {
                try
                {
                    Physics.IgnoreCollision(cageCollider, other, true);

                    // Throttled per collider instance, at most one log every 5 seconds.
                    if (ShouldLogCageDiagnostic(other.GetInstanceID(), 5f))
                    {
                        Plugin.Log.LogInfo($"[CageDiag][Ignored] part={cageCollider.gameObject.name} allowed={other.gameObject.name} layer={other.gameObject.layer}");
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Per-id throttle on unscaled real time. The first call for an id returns true. For
        /// example, a call at t=10 with interval 1.5 sets the next time to 11.5, so a call at 11.0
        /// returns false and one at 11.5 returns true and sets 13.0. Nothing here removes entries
        /// from the dictionary.
        /// </summary>
        private static bool ShouldLogCageDiagnostic(int id, float interval)
        {
            float now = Time.realtimeSinceStartup;

            if (!CageDiagnosticNextLogTimes.TryGetValue(id, out float nextTime) || now >= nextTime)
            {
                CageDiagnosticNextLogTimes[id] = now + interval;
                return true;
            }

            return false;
        }

        private static string GetHandStateCommand()
        {
            string text = DescribeLocalPlayerHandState();
            // The text is multi-line; newlines become " | " so the log entry stays on one line
            // while the caller gets the original text.
            Plugin.Log.LogInfo("[HandDiag] handstate command | " + text.Replace("\n", " | "));
            return text;
        }

        /// <summary>
        /// Only fields are written: each non-null slot item has its held flags and parent
        /// references cleared, then the slot is nulled. After that the player's held-object
        /// references and its holding, animation and typing flags are cleared by name. No drop or
        /// network call is made here. The before snapshot is taken ahead of any change so the log
        /// can compare the two states.
        /// </summary>
        private static string FixHandsCommand()
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null)
                return "Could not find local player.";

            string before = DescribeLocalPlayerHandState();
            int cleared = 0;

            try
            {
                if (player.ItemSlots != null)
                {
                    for (int i = 0; i < player.ItemSlots.Length; i++)
                    {
                        GrabbableObject item = player.ItemSlots[i];
                        if (item != null)
                        {
                            // The per-item try ensures the slot is still nulled and counted even
                            // if a field write on the item throws.
                            try
                            {
                                item.isHeld = false;
                                item.isHeldByEnemy = false;
                                item.heldByPlayerOnServer = false;
                                SetFieldOrPropertyValue(item, "playerHeldBy", null);
                                SetFieldOrPropertyValue(item, "parentObject", null);
                            }
                            catch
                            {
                            }

                            player.ItemSlots[i] = null;
                            // The count covers non-null slots only. For example, 4 slots holding 2
                            // items reports "Cleared slots: 2".
                            cleared++;
                        }
                    }
                }

                SetFieldOrPropertyValue(player, "currentlyHeldObjectServer", null);
                SetFieldOrPropertyValue(player, "currentlyHeldObject", null);
                SetBoolFieldIfExists(player, "isHoldingObject", false);
                SetBoolFieldIfExists(player, "twoHanded", false);
                SetBoolFieldIfExists(player, "isGrabbingObjectAnimation", false);
                SetBoolFieldIfExists(player, "activatingItem", false);
                SetBoolFieldIfExists(player, "inSpecialInteractAnimation", false);
                SetBoolFieldIfExists(player, "isTypingChat", false);
                SetFieldOrPropertyValue(player, "currentlyHeldObjectServer", null);
            }
            catch (Exception ex)
            {
                // A failure here skips the remaining flag writes, but the after snapshot and the
                // summary message are still produced.
                Plugin.Log.LogWarning("[HandDiag] fixhands failed while clearing state: " + ex.Message);
            }

            string after = DescribeLocalPlayerHandState();
            Plugin.Log.LogInfo("[HandDiag] fixhands before | " + before.Replace("\n", " | "));
            Plugin.Log.LogInfo("[HandDiag] fixhands after | " + after.Replace("\n", " | "));

            return $"Hands state forcibly cleared. Cleared slots: {cleared}. Check [HandDiag] for before/after details.";
        }

        /// <summary>
        /// The layout is a header line, a flags line, a held-objects line, then one line per slot.
        /// TrimEnd removes the trailing newline left by AppendLine.
        /// </summary>
        private static string DescribeLocalPlayerHandState()
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null)
                return "HAND STATE\nplayer=null";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("HAND STATE");
            sb.AppendLine($"isHoldingObject={GetFieldOrPropertyValue(player, "isHoldingObject")} twoHanded={GetFieldOrPropertyValue(player, "twoHanded")} inSpecialInteractAnimation={GetFieldOrPropertyValue(player, "inSpecialInteractAnimation")} isGrabbingObjectAnimation={GetFieldOrPropertyValue(player, "isGrabbingObjectAnimation")}");
            sb.AppendLine("currentlyHeldObjectServer=" + DescribeObject(GetFieldOrPropertyValue(player, "currentlyHeldObjectServer")) + " currentlyHeldObject=" + DescribeObject(GetFieldOrPropertyValue(player, "currentlyHeldObject")));

            // Slot reading is guarded separately, so an error becomes one line of text instead of
            // losing the whole description.
            try
            {
                if (player.ItemSlots == null)
                {
                    sb.AppendLine("ItemSlots=null");
                }
                else
                {
                    for (int i = 0; i < player.ItemSlots.Length; i++)
                    {
                        GrabbableObject item = player.ItemSlots[i];
                        sb.AppendLine($"slot[{i}]={(item == null ? "null" : DescribeGrabbable(item))}");
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("ItemSlots error: " + ex.Message);
            }

            return sb.ToString().TrimEnd();
        }

        private static string DescribeGrabbable(GrabbableObject item)
        {
            if (item == null)
                return "null";

            return $"{item.gameObject.name} item={item.itemProperties?.itemName ?? "null"} isHeld={item.isHeld} heldByEnemy={item.isHeldByEnemy} heldByPlayerOnServer={item.heldByPlayerOnServer} active={item.gameObject.activeInHierarchy}";
        }

        /// <summary>
        /// obj is typed as object, so a destroyed Unity object passes the first null check. It then
        /// fails Unity's overloaded != null and is described by ToString. Live Unity objects print
        /// as their name plus type name.
        /// </summary>
        private static string DescribeObject(object obj)
        {
            if (obj == null)
                return "null";

            UnityEngine.Object unityObj = obj as UnityEngine.Object;
            if (unityObj != null)
                return unityObj.name + " (" + obj.GetType().Name + ")";

            // Falls back to the type name when ToString returns null.
            return obj.ToString() ?? obj.GetType().Name;
        }

        private static string GetInvStateCommand()
        {
            string text = DescribeInvState();
            Plugin.Log.LogInfo("[InvDiag] invstate command | " + text.Replace("\n", " | "));
            return text;
        }

        /// <summary>
        /// Combines the practice toggles with the player's health, stamina and injury fields, three
        /// lines after the header.
        /// </summary>
        private static string DescribeInvState()
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null)
                return "INV STATE\nplayer=null";

            return "INV STATE\n" +
                   $"inv={LocalPlayerInvincible} autoRescue={AutoRescueEnabled} criticalInjury={PracticeCriticalInjuryEnabled} health={player.health} dead={player.isPlayerDead}\n" +
                   $"sprintMeter={GetFieldOrPropertyValue(player, "sprintMeter")} staminaMeter={GetFieldOrPropertyValue(player, "staminaMeter")} isExhausted={GetFieldOrPropertyValue(player, "isExhausted")}\n" +
                   $"criticallyInjured={GetFieldOrPropertyValue(player, "criticallyInjured")} bleedingHeavily={GetFieldOrPropertyValue(player, "bleedingHeavily")} movementHindered={GetFieldOrPropertyValue(player, "isMovementHindered")}";
        }

        /// <summary>
        /// The checks run in order: practice active, positive damage, lethal, vanilla critical
        /// injury not allowed, and auto-rescue permitted for this player. Lethal means health minus
        /// damage is at or below zero; health 30 with damage 30 is lethal, while health 31 is not.
        /// It returns true exactly when a rescue ran or was scheduled, and false in every other
        /// case, including the one where critical injury is allowed.
        /// </summary>
        internal static bool ShouldAutoRescueLethalDamage(PlayerControllerB player, int damageNumber, string source)
        {
            if (!PracticeActive || player == null)
                return false;

            if (damageNumber <= 0)
                return false;

            bool wouldBeLethal = player.health - damageNumber <= 0;
            if (!wouldBeLethal)
                return false;

            if (ShouldAllowVanillaCriticalInjury(player, damageNumber, source))
                return false;

            if (!ShouldAutoRescuePlayer(player))
                return false;

            // While an Old Bird is torching the player, the rescue is deferred 0.1 seconds instead
            // of run at once.
            EnemyAI oldBird = FindOldBirdTorchingPlayer(player);
            if (oldBird != null)
            {
                ScheduleLocalPlayerRescue("Old Bird torch lethal damage", 0.1f);
                return true;
            }

            Plugin.Log.LogInfo($"[InvDiag] Immediate auto-rescue intercepting lethal damage. source={source} damage={damageNumber} health={player.health} crit={GetBoolFieldOrPropertyValue(player, "criticallyInjured")} inv={LocalPlayerInvincible} autoRescue={AutoRescueEnabled}");
            RescuePlayer(player);
            return true;
        }

        /// <summary>
        /// Lets the game apply its own critical injury only when the practice critical-injury
        /// toggle is on and invincibility is off, and the damage is under 50 (49 passes, 50 does
        /// not). The player must also be alive with positive health, not already critically
        /// injured, and the local player, or the local player cannot be found. A second lethal hit
        /// while critically injured therefore falls through to rescue.
        /// </summary>
        private static bool ShouldAllowVanillaCriticalInjury(PlayerControllerB player, int damageNumber, string source)
        {
            if (!(PracticeCriticalInjuryEnabled && !LocalPlayerInvincible) || player == null)
                return false;

            if (damageNumber >= 50)
                return false;

            if (player.isPlayerDead || player.health <= 0)
                return false;

            if (GetBoolFieldOrPropertyValue(player, "criticallyInjured"))
                return false;

            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer != null && player != localPlayer)
                return false;

            Plugin.Log.LogInfo($"[InvDiag][Critical] Allowing vanilla critical injury. source={source} damage={damageNumber} healthBefore={player.health} expectedVanillaHealth=5 autoRescue={AutoRescueEnabled}");
            return true;
        }

        /// <summary>
        /// Same flow as the lethal-damage check, but without any damage amount or critical-injury
        /// test, so any permitted kill of the local player is rescued.
        /// </summary>
        internal static bool ShouldAutoRescueKill(PlayerControllerB player, string source)
        {
            if (!PracticeActive || player == null)
                return false;

            if (!ShouldAutoRescuePlayer(player))
                return false;

            EnemyAI oldBird = FindOldBirdTorchingPlayer(player);
            if (oldBird != null)
            {
                ScheduleLocalPlayerRescue("Old Bird torch KillPlayer", 0.1f);
                return true;
            }

            Plugin.Log.LogInfo($"[InvDiag] Immediate auto-rescue intercepting KillPlayer. source={source} health={player.health} dead={player.isPlayerDead} inv={LocalPlayerInvincible} autoRescue={AutoRescueEnabled} maskedResetCandidates=0");
            RescuePlayer(player);
            return true;
        }

        /// <summary>
        /// Always returns false, whatever the arguments.
        /// </summary>
        internal static bool ShouldLetLethalDamageCompleteForDelayedRescue(PlayerControllerB player, int damageNumber, string source)
        {
            return false;
        }

        /// <summary>
        /// Always returns false, whatever the arguments.
        /// </summary>
        internal static bool ShouldLetKillCompleteForDelayedRescue(PlayerControllerB player, string source)
        {
            return false;
        }

        /// <summary>
        /// The delay is clamped to at least 0.1 seconds. An already pending rescue due at or before
        /// the new time wins, keeping its reason. For example, with one pending at 100.1, a request
        /// made at 100.05 (due 100.15) is dropped without a log. A request due earlier replaces
        /// both the time and the reason.
        /// </summary>
        private static void ScheduleLocalPlayerRescue(string reason, float delaySeconds)
        {
            float when = Time.realtimeSinceStartup + Mathf.Max(0.1f, delaySeconds);
            if (pendingLocalPlayerRescueScheduled && pendingLocalPlayerRescueTime <= when)
                return;

            pendingLocalPlayerRescueScheduled = true;
            pendingLocalPlayerRescueTime = when;
            pendingLocalPlayerRescueReason = reason;
            Plugin.Log.LogInfo($"[InvDiag] Scheduled delayed rescue in {Mathf.Max(0.1f, delaySeconds):F2}s. reason={reason}");
        }

        /// <summary>
        /// Does nothing until polled at or after the due time.
        /// </summary>
        private static void ProcessPendingLocalPlayerRescue()
        {
            if (!pendingLocalPlayerRescueScheduled)
                return;

            if (Time.realtimeSinceStartup < pendingLocalPlayerRescueTime)
                return;

            // The flag is cleared before the player lookup, so a missing local player drops the
            // rescue rather than retrying it.
            pendingLocalPlayerRescueScheduled = false;

            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null)
                return;

            Plugin.Log.LogInfo($"[InvDiag] Running delayed rescue. reason={pendingLocalPlayerRescueReason} health={player.health} dead={player.isPlayerDead}");
            RescuePlayer(player);
            pendingLocalPlayerRescueReason = "";
        }

        /// <summary>
        /// When the local player is known, any other player is refused. When the lookup yields
        /// null, any non-null player passes. Each accepted call logs.
        /// </summary>
        internal static bool ShouldAutoRescuePlayer(PlayerControllerB player)
        {
            if (!PracticeActive || !AutoRescueEnabled || player == null)
                return false;

            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer != null && player != localPlayer)
                return false;

            Plugin.Log.LogInfo($"[InvDiag] Auto-rescue is intercepting lethal damage/kill. inv={LocalPlayerInvincible} health={player.health} dead={player.isPlayerDead}");
            return true;
        }

        /// <summary>
        /// Returns true only for a boxed bool true; a missing member or a non-bool value reads as
        /// false.
        /// </summary>
        private static bool GetBoolFieldOrPropertyValue(object instance, string name)
        {
            object value = GetFieldOrPropertyValue(instance, name);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// A lazy iterator: tracked spawned enemies come first, then any other active EnemyAI in
        /// the scene, with duplicates removed by instance id. FindObjectsOfType without true skips
        /// inactive objects, and a failing scene search leaves only the tracked set.
        /// </summary>
        private static IEnumerable<EnemyAI> GetAllPracticeEnemiesForDiagnostics()
        {
            HashSet<int> seen = new HashSet<int>();

            foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
            {
                if (enemy == null) continue;
                int id = enemy.GetInstanceID();
                if (seen.Add(id)) yield return enemy;
            }

            EnemyAI[] liveEnemies = Array.Empty<EnemyAI>();
            try { liveEnemies = Object.FindObjectsOfType<EnemyAI>(); } catch { }
            foreach (EnemyAI enemy in liveEnemies)
            {
                if (enemy == null) continue;
                int id = enemy.GetInstanceID();
                if (seen.Add(id)) yield return enemy;
            }
        }

        private static bool IsTulipEnemy(EnemyAI enemy)
        {
            if (enemy == null) return false;
            // Matches on the normalized enemy type name and object name together, so either one
            // containing the keyword counts.
            string key = Normalize((enemy.enemyType?.enemyName ?? "") + " " + enemy.name);
            return key.Contains("tulip") || key.Contains("snake");
        }

        private static bool IsManeaterLike(EnemyAI enemy)
        {
            if (enemy == null) return false;
            string key = Normalize((enemy.enemyType?.enemyName ?? "") + " " + enemy.name);
            return key.Contains("maneater") || key.Contains("cavedweller");
        }

        /// <summary>
        /// The output is one header line, a keyword field dump of the enemy, the pickup
        /// description, and up to 8 component lines. GetComponentsInChildren with true includes
        /// inactive children and the enemy's own components, the EnemyAI among them.
        /// </summary>
        private static string DescribeManeaterState(EnemyAI enemy)
        {
            if (enemy == null) return "enemy=null";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"- id={enemy.GetInstanceID()} name={enemy.enemyType?.enemyName ?? enemy.name} dead={IsEnemyDead(enemy)} pos={FormatVector3(enemy.transform.position)} health={GetFieldOrPropertyValue(enemy, "enemyHP")} target={DescribeObject(GetFieldOrPropertyValue(enemy, "targetPlayer"))}");
            sb.AppendLine("  baseFields: " + DescribeInterestingFields(enemy, ManeaterDiagnosticKeywords, 24));
            sb.AppendLine("  pickup: " + DescribeEnemyPickupComponents(enemy));

            int componentCount = 0;
            try
            {
                foreach (Component c in enemy.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    string key = Normalize(c.GetType().Name + " " + c.name);
                    if (!(key.Contains("maneater") || key.Contains("cave") || key.Contains("dweller") || key.Contains("grabbable") || key.Contains("enemyai"))) continue;
                    sb.AppendLine($"  component {c.GetType().Name}/{c.name}: " + DescribeInterestingFields(c, ManeaterDiagnosticKeywords, 16));
                    componentCount++;
                    if (componentCount >= 8) break;
                }
            }
            catch (Exception ex) { sb.AppendLine("  componentDumpError=" + ex.Message); }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Walks from the most derived type toward object. DeclaredOnly means each type contributes
        /// only its own fields, so none is listed twice. Keywords are compared against the
        /// normalized field name, not the raw one. Both the loop condition and the inner break stop
        /// the walk once maxFields entries exist.
        /// </summary>
        private static string DescribeInterestingFields(object target, string[] keywords, int maxFields)
        {
            if (target == null) return "null";
            try
            {
                List<string> fields = new List<string>();
                BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = target.GetType(); t != null && t != typeof(object) && fields.Count < maxFields; t = t.BaseType)
                {
                    foreach (FieldInfo fi in t.GetFields(f))
                    {
                        string name = fi.Name;
                        string norm = Normalize(name);
                        if (!keywords.Any(k => norm.Contains(k))) continue;
                        object value = null;
                        // A field that throws on read is listed as "<err>" instead of aborting the
                        // dump.
                        try { value = fi.GetValue(target); } catch { value = "<err>"; }
                        fields.Add(name + "=" + FormatDiagnosticValue(value));
                        if (fields.Count >= maxFields) break;
                    }
                }
                return fields.Count == 0 ? "no-interesting-fields" : string.Join(", ", fields);
            }
            catch (Exception ex) { return "error:" + ex.Message; }
        }

        /// <summary>
        /// Floats get two decimals, vectors use FormatVector3, Unity objects print their name, and
        /// anything else uses ToString or its type name.
        /// </summary>
        private static string FormatDiagnosticValue(object value)
        {
            if (value == null) return "null";
            if (value is float f) return f.ToString("F2");
            if (value is Vector3 v) return FormatVector3(v);
            if (value is UnityEngine.Object uo) return uo.name;
            return value.ToString() ?? value.GetType().Name;
        }

        /// <summary>
        /// Visits each live, non-dead, maneater-like enemy once, even if it is both tracked and
        /// found in the scene. A context containing "manual" in any case, such as "Manual test",
        /// finalizes at once; any other context schedules the deferred reset. The return value
        /// counts the enemies whose call reported success. The local player may be null and is
        /// passed on as is.
        /// </summary>
        private static int ResetManeaterStateAfterPracticeRescue(string context, bool forceLog)
        {
            if (!PracticeActive) return 0;
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            int resetCount = 0;
            bool manualDiagnosticReset = context.IndexOf("manual", StringComparison.OrdinalIgnoreCase) >= 0;
            foreach (EnemyAI enemy in GetAllPracticeEnemiesForDiagnostics().ToArray())
            {
                if (enemy == null || !IsManeaterLike(enemy) || IsEnemyDead(enemy)) continue;
                try
                {
                    if (manualDiagnosticReset)
                    {
                        if (FinalizeManeaterKillReset(enemy, player, context + " manual immediate", true)) resetCount++;
                    }
                    else if (ScheduleManeaterPostKillReset(enemy, player, context)) resetCount++;
                    if (forceLog)
                    {
                        Plugin.Log.LogInfo($"[ManeaterDiag] Reset request accepted. context={context} enemy={enemy.enemyType?.enemyName ?? enemy.name} id={enemy.GetInstanceID()} deferred={!manualDiagnosticReset}");
                    }
                }
                catch (Exception ex)
                {
                    // Each enemy has its own try, so one failure is logged with its stack trace
                    // and the loop continues with the rest.
                    Plugin.Log.LogWarning("[ManeaterDiag] Reset request failed. context=" + context + " enemy=" + enemy.name + " error=" + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
                }
            }
            return resetCount;
        }


        /// <summary>
        /// Records the enemy in the deferred set with its reason and a recovery deadline 2.75
        /// seconds of real time ahead. It then detaches the enemy and hands off to a per-enemy
        /// component, and always returns true once the guard passes.
        /// </summary>
        private static bool ScheduleManeaterPostKillReset(EnemyAI enemy, PlayerControllerB player, string context)
        {
            if (enemy == null || !IsManeaterLike(enemy) || IsEnemyDead(enemy)) return false;

            int id = enemy.GetInstanceID();
            LogManeaterDeepDiagnostic(enemy, context + " DEFERRED reset scheduled BEFORE", true);
            // Passes the set of enemy ids whose method inventory has already been logged, together
            // with the method names to look up on this enemy.
            LogNamedMethodInventoryOnce(enemy, ManeaterMethodInventoryLoggedIds, "ManeaterDiag",
                "KillPlayerAnimationServerRpc", "KillPlayerAnimationClientRpc", "killAnimation",
                "FinishKillAnimation", "CancelKillAnimationClientRpc", "CancelSpecialAnimationWithPlayer");

            ManeaterDeferredResetIds.Add(id);
            ManeaterDeferredResetReasons[id] = context;
            ManeaterRecoveryUntilTimes[id] = Time.realtimeSinceStartup + 2.75f;

            // Detach immediately from the protected player without writing
            // behavior fields or calling vanilla recovery.
            bool detached = TryInvokePracticeMethod(enemy, "CancelSpecialAnimationWithPlayer", player, context + " immediate player detach");
            SetFieldOrPropertyValue(enemy, "targetPlayer", null);

            NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
            // NavMeshAgent.ResetPath is only valid on an enabled agent placed on a NavMesh, hence
            // all three checks.
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                // Only drop the stale player path.
                agent.ResetPath();
            }

            PracticeManeaterDeferredKillReset probe = enemy.GetComponent<PracticeManeaterDeferredKillReset>();
            // An existing component is reused rather than a second one added, and it is
            // re-initialized with the latest player and context.
            if (probe == null) probe = enemy.gameObject.AddComponent<PracticeManeaterDeferredKillReset>();
            probe.Initialize(enemy, player, context);

            Plugin.Log.LogWarning($"[ManeaterDiag][DEFER] Scheduled post-kill reset. id={id} detached={detached} context={context}");
            LogManeaterDeepDiagnostic(enemy, context + " DEFERRED reset scheduled AFTER", true);
            return true;
        }
    }
}
