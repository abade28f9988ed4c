/*
 * Drives the practice-mode handling of the Jester, Bracken, baboon hawk and Maneater enemies by
 * reading and writing their fields, animator parameters and navmesh agents through reflection
 * helpers. Per-enemy progress is kept in sets and dictionaries keyed by Unity instance id: the
 * Jester pre-crank, popped, crank-started and no-reset sets, the Bracken last-state maps and the
 * Maneater recovery deadlines. MaintainSpecialEnemyPracticeBehaviour is the per-pass entry point
 * and dispatches each live tracked enemy to its kind's maintenance. Baboon hawk grouping is
 * requested with ScheduleBaboonHawkGrouping and built later by MaintainPendingBaboonHawkGrouping,
 * only on the server or without a network manager. The Bracken reset runs after a player rescue
 * and clears kill state on both the enemy and the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Puts a Jester into the waiting, uncranked mode. It joins the pre-crank set and leaves
        /// the popped, no-reset and crank-started sets, so nothing recorded earlier under the same
        /// id carries over. If either timer is already above 0.01 the Jester is also recorded in
        /// JesterInitializationSeenIds. For example, beginCrankingTimer 0 and popUpTimer 0 leave
        /// that set alone.
        /// </summary>
        private static void ConfigureJesterPreCrankMode(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsJesterLike(enemy))
                return;

            int id = enemy.GetInstanceID();
            JesterPracticePreCrankIds.Add(id);
            JesterPracticePoppedIds.Remove(id);
            JesterPracticeNoResetArmedIds.Remove(id);
            JesterCrankStartedIds.Remove(id);

            // The raw values are read as well as the floats so that the log line shows the fields
            // as found, which the 0 defaults used below would hide.
            object initialBeginRaw = GetFieldOrPropertyValue(enemy, "beginCrankingTimer");
            object initialPopRaw = GetFieldOrPropertyValue(enemy, "popUpTimer");
            float initialBegin = GetFloatFieldOrDefault(enemy, "beginCrankingTimer", 0f);
            float initialPop = GetFloatFieldOrDefault(enemy, "popUpTimer", 0f);
            if (initialBegin > 0.01f || initialPop > 0.01f)
                JesterInitializationSeenIds.Add(id);

            EnsureJesterSequenceAssistComponent(enemy);
            LogNamedMethodInventoryOnce(enemy, JesterMethodInventoryLoggedIds, "JesterDiag", new[] { "SetJesterInitialValues" });
            LogJesterSequenceDiagnostic(enemy, context + " queued-after-spawn beginRaw=" + FormatDiagnosticValue(initialBeginRaw) + " popRaw=" + FormatDiagnosticValue(initialPopRaw), true);
        }

        /// <summary>
        /// Does the opposite of the pre-crank setup: the Jester leaves the pre-crank set and joins
        /// the popped set, and it is armed for no-reset only while that option is on. It then
        /// clears popUpTimer, sets a 5 s noPlayersToChaseTimer and switches to behaviour state 2,
        /// the state the rest of this code treats as popped.
        /// </summary>
        private static void ConfigureJesterPoppedMode(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsJesterLike(enemy))
                return;

            int id = enemy.GetInstanceID();
            JesterPracticePreCrankIds.Remove(id);
            JesterPracticePoppedIds.Add(id);
            if (JesterPracticeNoResetEnabled)
                JesterPracticeNoResetArmedIds.Add(id);
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (CanEnemyPracticeTargetLocalPlayer(enemy, localPlayer))
                SetEnemyTargetPlayer(enemy, localPlayer, context + " Jester popped target");
            // targetingPlayer is set even when the local player could not be made the target just
            // above.
            SetBoolFieldIfExists(enemy, "targetingPlayer", true);
            SetFloatFieldIfExists(enemy, "popUpTimer", 0f);
            SetFloatFieldIfExists(enemy, "noPlayersToChaseTimer", 5f);
            SwitchEnemyBehaviourState(enemy, 2, context + " Jester popped");
            Plugin.Log.LogInfo("[JesterDiag] Spawned already popped. context=" + context + " id=" + id);
        }

        /// <summary>
        /// Applies aggressive practice settings to a Jester, but only while
        /// JesterPracticeAggroEnabled is on. When the local player cannot be targeted, the target
        /// is cleared and the Jester is steered toward the edge of the player area. That path
        /// returns before any timer or state is changed.
        /// </summary>
        private static void ForceJesterPracticeMode(EnemyAI enemy, string context)
        {
            if (!JesterPracticeAggroEnabled || enemy == null || !IsJesterLike(enemy))
                return;

            try
            {
                PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (!CanEnemyPracticeTargetLocalPlayer(enemy, localPlayer))
                {
                    SetFieldOrPropertyValue(enemy, "targetPlayer", null);
                    MoveEnemyDestinationTowardPracticePlayerEdge(enemy, localPlayer, context + " Jester outside-player edge");
                    return;
                }
                SetEnemyTargetPlayer(enemy, localPlayer, context + " Jester target");

                if (JesterPracticeNoResetEnabled)
                    JesterPracticeNoResetArmedIds.Add(enemy.GetInstanceID());

                // This can only shorten the crank wait. A current value of 3 s becomes 0.35 s,
                // while 0.2 s stays 0.2 s. If the field cannot be read, the 3 s default applies
                // and yields 0.35 s.
                SetFloatFieldIfExists(enemy, "beginCrankingTimer", Mathf.Min(GetFloatFieldOrDefault(enemy, "beginCrankingTimer", JesterPracticeCrankDelaySeconds), 0.35f));
                // popUpTimer is capped at 4 s and never raised. A missing value reads as 4 and
                // stays 4.
                SetFloatFieldIfExists(enemy, "popUpTimer", Mathf.Min(GetFloatFieldOrDefault(enemy, "popUpTimer", 4f), 4f));
                // With no-reset on, the 5 s value keeps the chase from ending straight away. With
                // it off, 0 is written.
                SetFloatFieldIfExists(enemy, "noPlayersToChaseTimer", JesterPracticeNoResetEnabled ? 5f : 0f);
                SetBoolFieldIfExists(enemy, "inKillAnimation", false);

                // State 2 or higher counts as already popped and is only recorded. State 0 is
                // moved to 1 to start the crank. State 1, an active crank, is left as it is.
                int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
                if (state >= 2)
                {
                    JesterPracticePoppedIds.Add(enemy.GetInstanceID());
                    if (JesterPracticeNoResetEnabled)
                        SetBoolFieldIfExists(enemy, "targetingPlayer", true);
                }
                else if (state == 0)
                {
                    SwitchEnemyBehaviourState(enemy, 1, context + " Jester initial crank");
                }

                // Speed, acceleration and angular speed are only ever raised, to at least 5, 10
                // and 360. The stopping distance, however, is set to exactly 4, whatever it was
                // before.
                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                if (agent != null && agent.enabled)
                {
                    agent.speed = Math.Max(agent.speed, 5f);
                    agent.stoppingDistance = 4f;
                    agent.acceleration = Math.Max(agent.acceleration, 10f);
                    agent.angularSpeed = Math.Max(agent.angularSpeed, 360f);
                }

                Plugin.Log.LogInfo("[JesterDiag] Practice aggro applied. context=" + context + " id=" + enemy.GetInstanceID() + " crankDelay<=0.35s noReset=" + JesterPracticeNoResetEnabled);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[JesterDiag] Practice aggro failed. context=" + context + " error=" + exception.Message);
            }
        }
        /// <summary>
        /// Normalize lower-cases the names and drops every non-alphanumeric character. A display
        /// name written as "Flower Man" therefore still matches "flowerman". Both the runtime type
        /// name and the enemy type's display name are checked.
        /// </summary>
        private static bool IsBrackenLike(EnemyAI enemy)
        {
            if (enemy == null) return false;
            string runtime = Normalize(enemy.GetType().Name);
            string display = Normalize(enemy.enemyType?.enemyName ?? "");
            return runtime.Contains("flowerman")
                || display.Contains("bracken")
                || display.Contains("flowerman");
        }
        private static bool IsSpecialKillResidueCandidate(EnemyAI enemy)
        {
            if (enemy == null) return false;
            // Type name and display name are joined into one string before normalising. The space
            // is dropped and a null display name adds nothing, so a single Contains check covers
            // both names.
            string text = Normalize(enemy.GetType().Name + " " + enemy.enemyType?.enemyName);
            return text.Contains("flowerman")
                || text.Contains("bracken")
                || text.Contains("forestgiant")
                || text.Contains("bushwolf")
                || text.Contains("kidnapperfox")
                || text.Contains("jester")
                || text.Contains("baboon")
                || text.Contains("mouthdog")
                || text.Contains("masked")
                || text.Contains("maneater")
                || text.Contains("cavedweller");
        }

        /// <summary>
        /// After a rescue, undoes the Bracken kill and grab state on every live Bracken that
        /// plausibly involves this player. The loop runs over an array copy of SpawnedEnemies
        /// rather than the live list. Each enemy gets the same ordered sequence: cancel the special
        /// animation, stop the kill coroutines, clear the flags and the target, re-enable the
        /// collision detectors, reset the animators, free the player and clear the path.
        /// </summary>
        private static void ResetBrackenStateAfterPracticeRescue(PlayerControllerB player, string context)
        {
            if (!PracticeActive || player == null)
                return;

            foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
            {
                if (enemy == null || IsEnemyDead(enemy) || !IsBrackenLike(enemy))
                    continue;

                float distance = Vector3.Distance(enemy.transform.position, player.transform.position);
                object target = GetFieldOrPropertyValue(enemy, "targetPlayer");
                // Any one condition is enough. A Bracken 12 units away that is still in its kill
                // animation is reset, and so is a distant one whose targetPlayer is this player.
                bool relevant = distance <= 10f
                    || target == (object)player
                    || GetBoolFieldOrPropertyValue(enemy, "inSpecialAnimation")
                    || GetBoolFieldOrPropertyValue(enemy, "inKillAnimation")
                    || GetBoolFieldOrPropertyValue(enemy, "killingPlayer");
                if (!relevant)
                    continue;

                int id = enemy.GetInstanceID();
                // HashSet.Add returns true only the first time, so the member dump is written once
                // per Bracken. It is capped at 60 fields, and any reflection failure is ignored so
                // that the reset below still runs.
                if (BrackenMemberInventoryLoggedIds.Add(id))
                {
                    try
                    {
                        string members = string.Join(", ", enemy.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                            .Where(field =>
                            {
                                string name = field.Name.ToLowerInvariant();
                                return name.Contains("kill") || name.Contains("anim") || name.Contains("collider") || name.Contains("target") || name.Contains("anger");
                            })
                            .Take(60)
                            .Select(field => field.FieldType.Name + " " + field.Name));
                        Plugin.Log.LogInfo("[BrackenDiag][MEMBERS] id=" + id + " " + members);
                    }
                    catch
                    {
                    }
                }

                var actions = new List<string>();
                // The special animation with the player is cancelled first; the coroutines and
                // flags are cleared after it.
                bool canceled = TryInvokePracticeMethod(enemy, "CancelSpecialAnimationWithPlayer", player, context + " Bracken");
                if (canceled)
                    actions.Add("CancelSpecialAnimationWithPlayer");

                // Each candidate coroutine field name is tried in turn. The shared actions list
                // collects whatever the helper reports, for the summary log line.
                string[] coroutineFields = { "killAnimationCoroutine", "killPlayerAnimationCoroutine", "killPlayerAnimCoroutine", "killPlayerCoroutine", "killingPlayerCoroutine" };
                foreach (string fieldName in coroutineFields)
                    StopCoroutineFieldIfPresent(enemy, fieldName, actions);

                SetBoolFieldIfExists(enemy, "inKillAnimation", false);
                SetBoolFieldIfExists(enemy, "startingKillAnimationLocalClient", false);
                SetBoolFieldIfExists(enemy, "doingKillAnimation", false);
                SetBoolFieldIfExists(enemy, "killingPlayer", false);
                SetBoolFieldIfExists(enemy, "inSpecialAnimation", false);
                SetFieldOrPropertyValue(enemy, "targetPlayer", null);

                // Inactive children are searched too (true). The collision detector is matched by
                // exact type name, and both the component and the collider on its object are
                // turned back on.
                foreach (Component component in enemy.GetComponentsInChildren<Component>(true))
                {
                    if (component == null)
                        continue;
                    if (!String.Equals(component.GetType().Name, "EnemyAICollisionDetect", StringComparison.Ordinal))
                        continue;
                    if (component is Behaviour detector)
                        detector.enabled = true;
                    Collider detectorCollider = component.GetComponent<Collider>();
                    if (detectorCollider != null)
                        detectorCollider.enabled = true;
                    actions.Add("rearmed EnemyAICollisionDetect");
                }

                // On every child animator, triggers whose names contain "kill" are reset, and bool
                // parameters containing "kill" or "special" are set to false. A failure on one
                // animator is ignored and the loop moves on to the next.
                foreach (Animator brokenAnimator in enemy.GetComponentsInChildren<Animator>(true))
                {
                    if (brokenAnimator == null)
                        continue;
                    try
                    {
                        foreach (AnimatorControllerParameter parameter in brokenAnimator.parameters)
                        {
                            string loweredParameter = parameter.name.ToLowerInvariant();
                            if (parameter.type == AnimatorControllerParameterType.Trigger
                                && loweredParameter.Contains("kill"))
                                brokenAnimator.ResetTrigger(parameter.name);
                            else if (parameter.type == AnimatorControllerParameterType.Bool
                                && (loweredParameter.Contains("kill") || loweredParameter.Contains("special")))
                                brokenAnimator.SetBool(parameter.name, false);
                        }
                    }
                    catch { }
                }

                // Clears the player's interaction and input-lock flags, which belong to the player
                // and not the enemy.
                SetBoolFieldIfExists(player, "inSpecialInteractAnimation", false);
                SetBoolFieldIfExists(player, "inAnimationWithEnemy", false);
                SetBoolFieldIfExists(player, "disableMoveInput", false);
                SetBoolFieldIfExists(player, "disableLookInput", false);

                // ResetPath is called only when the agent is enabled and on the navmesh.
                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                    agent.ResetPath();

                Plugin.Log.LogWarning("[BrackenDiag][RESCUE-RESET] id=" + id + " context=" + context + " state=" + GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex") + " actions=" + string.Join(",", actions));
            }
        }

        /// <summary>
        /// Logs a Bracken only when its behaviour state changes. The first call for an id logs
        /// "&lt;new&gt;-&gt;state"; after that, a move from 0 to 1 logs "0-&gt;1", and an unchanged
        /// state returns at once without logging.
        /// </summary>
        private static void MaintainBrackenStateDiagnostics(EnemyAI enemy)
        {
            if (enemy == null || !IsBrackenLike(enemy) || IsEnemyDead(enemy))
                return;

            int id = enemy.GetInstanceID();
            int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
            bool first = !BrackenLastBehaviourStateById.TryGetValue(id, out int previous);
            if (!first && previous == state)
                return;

            BrackenLastBehaviourStateById[id] = state;
            BrackenLastStateLogTimeById[id] = Time.realtimeSinceStartup;
            object anger = GetFieldOrPropertyValue(enemy, "angerMeter");
            object timesThreatened = GetFieldOrPropertyValue(enemy, "timesThreatened");
            object target = GetFieldOrPropertyValue(enemy, "targetPlayer");
            Plugin.Log.LogInfo("[BrackenDiag][STATE] id=" + id
                + " " + (first ? "<new>" : previous.ToString())
                + "->" + state
                + " anger=" + SummarizeDebugValue(anger)
                + " timesThreatened=" + SummarizeDebugValue(timesThreatened)
                + " target=" + SummarizeDebugValue(target));
        }

        private static bool IsBaboonHawkLike(EnemyAI enemy)
        {
            if (enemy == null) return false;
            string runtime = Normalize(enemy.GetType().Name);
            string display = Normalize(enemy.enemyType?.enemyName ?? "");
            // The runtime type name is checked for "baboonbird" and the display name for
            // "baboonhawk".
            return runtime.Contains("baboonbird") || display.Contains("baboonhawk");
        }

        /// <summary>
        /// Each call pushes the deadline to 0.35 s after the latest call. A burst of spawns
        /// therefore produces only one group build, once the burst has settled.
        /// </summary>
        private static void ScheduleBaboonHawkGrouping()
        {
            baboonGroupRefreshPending = true;
            baboonGroupRefreshAt = Time.realtimeSinceStartup + 0.35f;
        }

        private static void MaintainPendingBaboonHawkGrouping()
        {
            if (!PracticeActive || !ArenaCreated || !baboonGroupRefreshPending)
                return;
            if (Time.realtimeSinceStartup < baboonGroupRefreshAt)
                return;

            // The pending flag is cleared before the build, so a build that gives up is not
            // retried until grouping is scheduled again.
            baboonGroupRefreshPending = false;
            TryBuildPracticeBaboonHawkGroup();
        }

        private static void TryBuildPracticeBaboonHawkGroup()
        {
            // Clients skip the build. When there is no NetworkManager at all, the build still
            // runs.
            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer)
                return;

            // Live baboons are sorted by leadershipLevel, highest first. The top one becomes
            // leader and the next is used to start the group, which is why fewer than two baboons
            // means nothing to do.
            List<EnemyAI> baboons = SpawnedEnemies
                .Where(e => e != null && !IsEnemyDead(e) && IsBaboonHawkLike(e))
                .OrderByDescending(e => GetIntFieldOrPropertyValue(e, "leadershipLevel"))
                .ToList();
            if (baboons.Count < 2)
                return;

            EnemyAI leader = baboons[0];
            EnemyAI firstFollower = baboons[1];
            object group = GetFieldOrPropertyValue(leader, "scoutingGroup");
            // A leader that already has a scoutingGroup keeps it. Otherwise StartScoutingGroup is
            // called with the first follower, and if that cannot be invoked the build stops here.
            bool grouped = group != null || TryInvokeCompatibleInstanceMethod(leader, "StartScoutingGroup", new object[] { firstFollower, true });
            if (!grouped)
            {
                Plugin.Log.LogWarning("[BaboonGroupDiag] Could not invoke StartScoutingGroup on leader id=" + leader.GetInstanceID() + ".");
                return;
            }

            // The group is read again because StartScoutingGroup may just have created it.
            // Followers already in that same group are skipped, and only successful
            // JoinScoutingGroup calls are counted.
            group = GetFieldOrPropertyValue(leader, "scoutingGroup");
            int newlyJoined = 0;
            foreach (EnemyAI follower in baboons.Skip(1))
            {
                object followerGroup = GetFieldOrPropertyValue(follower, "scoutingGroup");
                if (group != null && followerGroup == group)
                    continue;
                if (TryInvokeCompatibleInstanceMethod(follower, "JoinScoutingGroup", new object[] { leader }))
                    newlyJoined++;
            }

            // Any earlier camp object is despawned and dropped from ArenaObjects. The camp point
            // is the floor-level centre of the enemy area, written into every baboon's
            // baboonCampPosition.
            Vector3 camp = GetEnemyAreaCenterOnFloor();
            bool campPrefabCreated = false;
            if (PracticeBaboonCampObject != null)
            {
                TryDespawnOrDestroyObject(PracticeBaboonCampObject);
                ArenaObjects.Remove(PracticeBaboonCampObject);
                PracticeBaboonCampObject = null;
            }

            foreach (EnemyAI baboon in baboons)
                SetVector3FieldIfExists(baboon, "baboonCampPosition", camp);

            // The signature is the ordered ids plus the leader id, for example
            // "101,202:leader=101". The log line is written only when this signature differs from
            // the previous build's, while the camp position above is written on every build.
            string signature = string.Join(",", baboons.Select(b => b.GetInstanceID().ToString())) + ":leader=" + leader.GetInstanceID();
            if (string.Equals(signature, baboonGroupLastSignature, StringComparison.Ordinal))
                return;

            baboonGroupLastSignature = signature;
            object currentGroup = GetFieldOrPropertyValue(leader, "scoutingGroup");
            object groupMembers = GetFieldOrPropertyValue(currentGroup, "members");
            Plugin.Log.LogInfo("[BaboonGroupDiag] vanilla scouting group initialized count=" + baboons.Count
                + " leaderId=" + leader.GetInstanceID()
                + " leadership=" + GetIntFieldOrPropertyValue(leader, "leadershipLevel")
                + " newlyJoined=" + newlyJoined
                + " group=" + SummarizeDebugValue(currentGroup)
                + " members=" + SummarizeDebugValue(groupMembers)
                + " camp=" + FormatVector3(camp)
                + " campObject=" + (PracticeBaboonCampObject != null ? PracticeBaboonCampObject.name : "<virtual>")
                + " campPrefabCreated=" + campPrefabCreated);
        }

        /// <summary>
        /// Scans the instance methods, public and non-public, for an exact name with the same
        /// number of parameters as args; a null args array means zero parameters. A null argument
        /// fits only a reference-type parameter, and any other argument must be an instance of the
        /// parameter type. The first method that fits is invoked and true is returned. Exceptions,
        /// including those thrown by the invoked method, are logged under the baboon tag and give
        /// false.
        /// </summary>
        private static bool TryInvokeCompatibleInstanceMethod(object instance, string methodName, object[] args)
        {
            if (instance == null || string.IsNullOrWhiteSpace(methodName))
                return false;

            try
            {
                foreach (MethodInfo method in instance.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (!string.Equals(method.Name, methodName, StringComparison.Ordinal) || method.IsStatic)
                        continue;

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != (args != null ? args.Length : 0))
                        continue;

                    bool compatible = true;
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        object argument = args[i];
                        Type parameterType = parameters[i].ParameterType;
                        if (argument == null)
                        {
                            if (parameterType.IsValueType)
                            {
                                compatible = false;
                                break;
                            }
                        }
                        else if (!parameterType.IsInstanceOfType(argument))
                        {
                            compatible = false;
                            break;
                        }
                    }
                    if (!compatible)
                        continue;

                    method.Invoke(instance, args);
                    return true;
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[BaboonGroupDiag] " + methodName + " invoke failed: " + exception.GetType().Name + ": " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Runs on every pass while the arena exists; PracticeActive is not checked here. The kind
        /// checks are independent, so an enemy that matches several predicates gets each of the
        /// matching treatments.
        /// </summary>
        private static void MaintainSpecialEnemyPracticeBehaviour()
        {
            if (!ArenaCreated)
                return;

            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
            {
                if (enemy == null || IsEnemyDead(enemy))
                    continue;

                if (IsJesterLike(enemy) && JesterPracticeAggroEnabled)
                    MaintainJesterPracticeAggro(enemy, localPlayer);
                if (IsMouthDogLike(enemy) && MouthDogPracticeChargeEnabled)
                    MaintainMouthDogPracticeCharge(enemy, localPlayer);
                if (IsManeaterLike(enemy) && ManeaterAdultRespawnFromAdultEnabled && IsManeaterCurrentlyAdultOrTransforming(enemy))
                    MaintainManeaterAdultPracticeChase(enemy, localPlayer);
                if (IsOldBirdLike(enemy))
                    MaintainOldBirdEntityThreatAssist(enemy);
                if (IsBrackenLike(enemy))
                    MaintainBrackenStateDiagnostics(enemy);
                if (IsForestGiantLike(enemy))
                    EnsureForestGiantAnimationAssistComponent(enemy);
            }
        }

        /// <summary>
        /// The order matters. A popped Jester is handed to recovery and the method returns before
        /// the targeting check. An untargetable player only steers the Jester toward the edge. Only
        /// after both checks does the crank-state repair run.
        /// </summary>
        private static void MaintainJesterPracticeAggro(EnemyAI enemy, PlayerControllerB player)
        {
            if (enemy == null)
                return;

            int id = enemy.GetInstanceID();
            int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
            bool animatorPopped = IsAnimatorBoolTrue(enemy, "poppedOut");
            LogJesterSequenceDiagnostic(enemy, "MaintainJesterPracticeAggro", false);

            if (state >= 2 || animatorPopped)
            {
                RecoverPoppedJesterState(enemy, player, animatorPopped ? "maintain animator poppedOut" : "maintain state>=2");
                return;
            }

            if (!CanEnemyPracticeTargetLocalPlayer(enemy, player))
            {
                MoveEnemyDestinationTowardPracticePlayerEdge(enemy, player, "Jester maintain outside-player edge");
                return;
            }

            // Covers a Jester recorded as having started its crank that has fallen back to state 0
            // without being popped; it is returned to state 1.
            if (JesterCrankStartedIds.Contains(id) && state == 0 && !JesterPracticePoppedIds.Contains(id))
            {
                // Mod-induced state loss during the genuine crank. Restore only the state
                // needed for the retained cranking animation/sound; leave timing/animator fields
                // untouched so WaitForCrankTimer reaches Pop when that timer naturally expires.
                Plugin.Log.LogWarning("[JesterDiag] State reset to 0 during genuine crank; restoring state 1 without altering timers. id=" + id);
                LogJesterSequenceDiagnostic(enemy, "unexpected state0 during crank BEFORE restore", true);
                SwitchEnemyBehaviourState(enemy, 1, "Jester practice preserve genuine crank");
                LogJesterSequenceDiagnostic(enemy, "unexpected state0 during crank AFTER restore", true);
            }

            if (JesterPracticePreCrankIds.Contains(id))
            {
                // Pre-popup instance: let vanilla cranking and music run untouched.
                EnsureJesterSequenceAssistComponent(enemy);
            }
        }

        /// <summary>
        /// Returns true if any child animator, inactive ones included, has a bool parameter with
        /// this exact name that is set. Animators without the parameter are skipped, and any
        /// exception gives false.
        /// </summary>
        private static bool IsAnimatorBoolTrue(EnemyAI enemy, string parameterName)
        {
            if (enemy == null || String.IsNullOrEmpty(parameterName))
                return false;
            try
            {
                Animator[] animators = enemy.GetComponentsInChildren<Animator>(true);
                for (int i = 0; i < animators.Length; i++)
                {
                    Animator animator = animators[i];
                    if (animator == null)
                        continue;
                    AnimatorControllerParameter parameter = System.Linq.Enumerable.FirstOrDefault(animator.parameters, p => p.name == parameterName && p.type == AnimatorControllerParameterType.Bool);
                    if (parameter != null && animator.GetBool(parameterName))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Makes a Jester consistent with being popped: AI state 2, poppedOut true, turningCrank
        /// false, no-reset armed and out of the pre-crank set. Unlike ConfigureJesterPoppedMode, it
        /// arms no-reset whether or not the option is on. shouldRecover is computed before anything
        /// changes and only decides whether the final forced log is written.
        /// </summary>
        internal static void RecoverPoppedJesterState(EnemyAI enemy, PlayerControllerB player, string context)
        {
            if (enemy == null || !IsJesterLike(enemy) || IsEnemyDead(enemy))
                return;

            int id = enemy.GetInstanceID();
            int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
            bool newlyPopped = JesterPracticePoppedIds.Add(id);
            bool hadTurningCrank = IsAnimatorBoolTrue(enemy, "turningCrank");
            bool hadPoppedOut = IsAnimatorBoolTrue(enemy, "poppedOut");
            // For example, a Jester already in the popped set, in state 2, with poppedOut true and
            // turningCrank false gives false. No log is written, but the target and agent are
            // still refreshed below.
            bool shouldRecover = newlyPopped || state != 2 || hadTurningCrank || !hadPoppedOut;
            JesterPracticePreCrankIds.Remove(id);
            JesterPracticeNoResetArmedIds.Add(id);

            if (state != 2)
            {
                Plugin.Log.LogWarning("[JesterDiag][RECOVER] Popped visual detected with AI state=" + state + "; restoring state 2. id=" + id + " context=" + context);
                SwitchEnemyBehaviourState(enemy, 2, "Jester popped-state recovery");
            }

            if (!hadPoppedOut)
                SetAnimatorBoolIfPresent(enemy, "poppedOut", true, "JesterDiag");

            if (hadTurningCrank)
                SetAnimatorBoolIfPresent(enemy, "turningCrank", false, "JesterDiag");

            SetFloatFieldIfExists(enemy, "noPlayersToChaseTimer", 5f);
            if (CanEnemyPracticeTargetLocalPlayer(enemy, player))
            {
                SetEnemyTargetPlayer(enemy, player, "Jester popped recovery target");
                SetBoolFieldIfExists(enemy, "targetingPlayer", true);
                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    // These values are floors for speed (6), acceleration (40) and angular speed
                    // (540), and a ceiling of 0.65 for the stopping distance. The destination
                    // comes from GetPracticeChaseDestination.
                    agent.speed = Math.Max(agent.speed, 6f);
                    agent.acceleration = Math.Max(agent.acceleration, 40f);
                    agent.angularSpeed = Math.Max(agent.angularSpeed, 540f);
                    agent.stoppingDistance = Mathf.Min(agent.stoppingDistance, 0.65f);
                    agent.SetDestination(GetPracticeChaseDestination(player.transform.position));
                }
            }
            if (shouldRecover)
                LogJesterSequenceDiagnostic(enemy, context + " AFTER popped recovery", true);
        }

        /// <summary>
        /// While a recovery deadline for this id lies in the future, targeting is paused and only a
        /// throttled log is written. Once the deadline has passed, the entry is removed and a
        /// single forced log marks the end of the window. After that the Maneater is either steered
        /// to the edge or given the local player as its target.
        /// </summary>
        private static void MaintainManeaterAdultPracticeChase(EnemyAI enemy, PlayerControllerB player)
        {
            if (enemy == null)
                return;

            int id = enemy.GetInstanceID();
            if (ManeaterRecoveryUntilTimes.TryGetValue(id, out float recoveryUntil))
            {
                if (Time.realtimeSinceStartup < recoveryUntil)
                {
                    LogManeaterDeepDiagnostic(enemy, "recovery window - target assist paused", false);
                    return;
                }

                ManeaterRecoveryUntilTimes.Remove(id);
                Plugin.Log.LogInfo("[ManeaterDiag] Recovery window ended; practice targeting may resume. id=" + id);
                LogManeaterDeepDiagnostic(enemy, "recovery window ended", true);
            }

            LogManeaterDeepDiagnostic(enemy, "MaintainManeaterAdultPracticeChase", false);
            if (!CanEnemyPracticeTargetLocalPlayer(enemy, player))
            {
                MoveEnemyDestinationTowardPracticePlayerEdge(enemy, player, "Maneater adult maintain outside-player edge");
                return;
            }

            SetEnemyTargetPlayer(enemy, player, "Maneater adult maintain target");
            SetBoolFieldIfExists(enemy, "isFakingBabyVoice", false);
            SetFloatFieldIfExists(enemy, "noPlayersTimer", 0f);
            SetIntFieldIfExists(enemy, "focusLevel", 3);
            // The adult state is used for ids in ForcedAdultManeaterIds or when the
            // force-adult-visual option is on. Only states 0 and 1 are moved to 3; state 2 and
            // above are left as they are.
            bool useAdultState = ForcedAdultManeaterIds.Contains(enemy.GetInstanceID()) || ManeaterForceAdultVisualEnabled;
            if (useAdultState)
            {
                int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
                if (state == 0 || state == 1)
                    SwitchEnemyBehaviourState(enemy, 3, "Maneater adult direct chase maintain");
                EnsureManeaterChaseAssistComponent(enemy);
            }
            ApplyManeaterPracticeSpeed(enemy, player, useAdultState);
        }

        /// <summary>
        /// The one-off version of the adult chase setup. Unlike the maintenance method, it goes on
        /// to clear kill flags and set speed even when the player cannot be targeted. A context
        /// string containing "HardRefresh", in any letter case, also selects the adult state.
        /// Failures are logged, not thrown.
        /// </summary>
        private static void ForceManeaterAdultChaseState(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsManeaterLike(enemy))
                return;

            try
            {
                PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
                if (CanEnemyPracticeTargetLocalPlayer(enemy, player))
                    SetEnemyTargetPlayer(enemy, player, context + " Maneater target");
                else
                    MoveEnemyDestinationTowardPracticePlayerEdge(enemy, player, context + " Maneater outside-player edge");
                SetBoolFieldIfExists(enemy, "inKillAnimation", false);
                SetBoolFieldIfExists(enemy, "startingKillAnimationLocalClient", false);
                SetBoolFieldIfExists(enemy, "isFakingBabyVoice", false);
                SetFloatFieldIfExists(enemy, "noPlayersTimer", 0f);
                SetIntFieldIfExists(enemy, "focusLevel", 3);
                bool useAdultState =
                    ForcedAdultManeaterIds.Contains(enemy.GetInstanceID())
                    || context.IndexOf("HardRefresh", StringComparison.OrdinalIgnoreCase) >= 0
                    || ManeaterForceAdultVisualEnabled;
                if (useAdultState)
                {
                    int currentState = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
                    if (currentState == 0 || currentState == 1)
                        SwitchEnemyBehaviourState(enemy, 3, context + " Maneater direct chase state");
                    EnsureManeaterChaseAssistComponent(enemy);
                }
                ApplyManeaterPracticeSpeed(enemy, player, useAdultState);
                Plugin.Log.LogInfo("[ManeaterDiag] Adult target/kill-residue cleanup applied. context=" + context + " id=" + enemy.GetInstanceID() + " state=" + GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex") + " forcedAdult=" + useAdultState);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[ManeaterDiag] Adult target/kill-residue cleanup failed. context=" + context + " error=" + exception.Message);
            }
        }
    }
}
