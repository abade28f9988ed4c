using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Adds the probe at most once per GameObject; a later rescue restarts its stages.
        /// </summary>
        private static void EnsureManeaterPostRescueProbe(EnemyAI enemy, PlayerControllerB player)
        {
            if (enemy == null || !IsManeaterLike(enemy)) return;
            PracticeManeaterPostRescueProbe probe = enemy.GetComponent<PracticeManeaterPostRescueProbe>();
            if (probe == null) probe = enemy.gameObject.AddComponent<PracticeManeaterPostRescueProbe>();
            probe.Initialize(enemy, player);
        }

        /// <summary>
        /// One line per probe stage after a Maneater reset: whether it hunts again and how far the
        /// rescued player is.
        /// </summary>
        internal static void ManeaterPostRescueDiagnosticTick(EnemyAI enemy, PlayerControllerB player, int stage)
        {
            if (enemy == null) return;
            float distance = player != null ? Vector3.Distance(enemy.transform.position, player.transform.position) : -1f;
            bool recovering = ManeaterRecoveryUntilTimes.TryGetValue(enemy.GetInstanceID(), out float until) && Time.realtimeSinceStartup < until;
            Plugin.Log.LogInfo($"[ManeaterDiag][PROBE] stage={stage} id={enemy.GetInstanceID()} dead={IsEnemyDead(enemy)} state={GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex")} target={DescribeObject(GetFieldOrPropertyValue(enemy, "targetPlayer"))} inKill={GetFieldOrPropertyValue(enemy, "inKillAnimation")} recovering={recovering} playerDistance={distance:F2} playerDead={(player != null && player.isPlayerDead)}");
            LogManeaterDeepDiagnostic(enemy, "post-rescue probe stage " + stage, stage == 1);
        }

        /// <summary>
        /// The giant's per-frame path: sight bridge, locomotion blend and stale eat recovery, with
        /// a passive state line every two seconds.
        /// </summary>
        internal static void MaintainForestGiantPassiveDiagnostics(EnemyAI enemy, PlayerControllerB player, string context)
        {
            if (!PracticeActive || enemy == null || !IsForestGiantLike(enemy) || IsEnemyDead(enemy)) return;
            MaintainForestGiantVisionAssist(enemy, player, context);
            MaintainForestGiantAnimatorMotionAssist(enemy, context);
            TryRecoverForestGiantStaleEatAnimation(enemy, context);
            if (!ShouldLogThrottled(ForestGiantPassiveDiagNextTimes, enemy.GetInstanceID(), 2f, false)) return;
            Plugin.Log.LogInfo($"[ForestGiantFix][PASSIVE] context={context} {DescribeEnemyMotion(enemy)} chasing={DescribeObject(GetFieldOrPropertyValue(enemy, "chasingPlayer"))} inSpecial={GetBoolFieldOrPropertyValue(enemy, "inSpecialAnimation")} playerVisibleToPractice={(player != null && CanEnemyPracticeTargetLocalPlayer(enemy, player))}");
        }

        /// <summary>
        /// Every second per giant: what the practice sight test, the game's PlayerIsTargetable and
        /// its raw line-of-sight query each say about the local player.
        /// </summary>
        internal static void LogForestGiantVisionDecisionProbe(EnemyAI enemy, PlayerControllerB player, string context)
        {
            if (!PracticeActive || enemy == null || player == null || !IsForestGiantLike(enemy) || IsEnemyDead(enemy)) return;
            if (!ShouldLogThrottled(ForestGiantVisionProbeNextTimes, enemy.GetInstanceID(), 1f, false)) return;
            bool sight = HasClearPracticeSightToPlayer(enemy, player, 42f, 70f);
            TryInvokePlayerIsTargetableProbe(enemy, player, out bool targetable, out string targetableDetail);
            Transform eye = GetFieldOrPropertyValue(enemy, "eye") as Transform ?? enemy.transform;
            int seen = TryInvokeForestGiantRawLosProbe(enemy, eye, ~0, out string losDetail);
            Plugin.Log.LogInfo($"[ForestGiantFix][VISION] context={context} id={enemy.GetInstanceID()} practiceSight={sight} hidden={ShouldHidePlayerFromPracticeEnemy(enemy, player)} targetable={targetable} ({targetableDetail}) rawLos={seen} ({losDetail}) distance={Vector3.Distance(enemy.transform.position, player.transform.position):F2}");
        }

        /// <summary>
        /// Once per Old Bird: makes sure it is present and lets its own AI leave the dormant
        /// state, so it starts roaming the red area.
        /// </summary>
        internal static void TryWakeOldBirdForPractice(EnemyAI enemy, string context)
        {
            if (!PracticeActive || enemy == null || !IsOldBirdLike(enemy) || IsEnemyDead(enemy)) return;
            if (!OldBirdWakeAttemptedIds.Add(enemy.GetInstanceID())) return;
            PrepareOldBirdPresenceForPractice(enemy, context + " wake");
            int before = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
            if (before == 0) SwitchEnemyBehaviourState(enemy, 1, context + " Old Bird wake");
            Plugin.Log.LogWarning($"[OldBirdFix][WAKE] id={enemy.GetInstanceID()} context={context} state {before}->{GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex")}");
        }

        /// <summary>
        /// An Old Bird that has held a non-player threat (another practice enemy) for half a
        /// second is switched to its alert state; one that keeps it for two seconds is pointed at
        /// it. Both actions have their own cooldown, and the threat members are found by name.
        /// </summary>
        private static void MaintainOldBirdEntityThreatAssist(EnemyAI enemy)
        {
            if (!PracticeActive || enemy == null || IsEnemyDead(enemy)) return;
            int id = enemy.GetInstanceID();
            float now = Time.realtimeSinceStartup;
            Type type = enemy.GetType();
            if (!OldBirdThreatMembersByType.TryGetValue(type, out MemberInfo[] members))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                members = type.GetFields(flags).Cast<MemberInfo>().Concat(type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0))
                    .Where(m => Normalize(m.Name).Contains("threat")).ToArray();
                OldBirdThreatMembersByType[type] = members;
            }
            if (!OldBirdThreatCapabilityByEnemyId.ContainsKey(id))
            {
                OldBirdThreatCapabilityByEnemyId[id] = members.Length == 0 ? "none" : string.Join(",", members.Select(m => m.Name));
                Plugin.Log.LogInfo($"[OldBirdThreat] id={id} threat members={OldBirdThreatCapabilityByEnemyId[id]}");
            }

            Component threat = null;
            foreach (MemberInfo member in members)
            {
                object value = null;
                try { value = member is FieldInfo field ? field.GetValue(enemy) : ((PropertyInfo)member).GetValue(enemy, null); } catch { }
                Component candidate = value as Component ?? (value as GameObject)?.transform;
                if (candidate != null && candidate.GetComponentInParent<PlayerControllerB>() == null)
                {
                    threat = candidate;
                    break;
                }
            }

            if (ShouldLogThrottled(OldBirdThreatSnapshotNextTimes, id, 3f, false))
                Plugin.Log.LogInfo($"[OldBirdThreat][SNAPSHOT] id={id} state={GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex")} threat={(threat == null ? "none" : threat.name)}");
            if (threat == null)
            {
                OldBirdNonPlayerThreatSeenSince.Remove(id);
                OldBirdEntityAttackSeenSince.Remove(id);
                return;
            }

            if (!OldBirdNonPlayerThreatSeenSince.TryGetValue(id, out float seenSince)) OldBirdNonPlayerThreatSeenSince[id] = seenSince = now;
            int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
            if (now - seenSince >= 0.5f && state < 2 && (!OldBirdEntityAlertAssistCooldownUntil.TryGetValue(id, out float alertUntil) || now >= alertUntil))
            {
                OldBirdEntityAlertAssistCooldownUntil[id] = now + 3f;
                SwitchEnemyBehaviourState(enemy, 2, "Old Bird entity threat alert");
                LogOldBirdThreatEvent(enemy, threat, "alert");
            }

            if (!OldBirdEntityAttackSeenSince.TryGetValue(id, out float attackSince)) OldBirdEntityAttackSeenSince[id] = attackSince = now;
            if (now - attackSince >= 2f && (!OldBirdEntityAttackAssistCooldownUntil.TryGetValue(id, out float attackUntil) || now >= attackUntil))
            {
                OldBirdEntityAttackAssistCooldownUntil[id] = now + 5f;
                TryCallEnemySetDestination(enemy, threat.transform.position);
                LogOldBirdThreatEvent(enemy, threat, "attack");
            }
        }

        /// <summary>
        /// Threat events are logged at most every two seconds per bird, event and threat; a Giant
        /// Sapsucker threat has its own throttle map.
        /// </summary>
        private static void LogOldBirdThreatEvent(EnemyAI enemy, Component threat, string eventName)
        {
            bool kiwi = Normalize(threat.GetType().Name + " " + threat.name).Contains("giantkiwi");
            Dictionary<string, float> nextTimes = kiwi ? GiantKiwiThreatEventNextLogTimes : OldBirdThreatEventNextLogTimes;
            string key = enemy.GetInstanceID() + ":" + eventName + ":" + threat.GetInstanceID();
            float now = Time.realtimeSinceStartup;
            if (nextTimes.TryGetValue(key, out float next) && now < next) return;
            nextTimes[key] = now + 2f;
            Plugin.Log.LogWarning($"[OldBirdThreat][{eventName.ToUpperInvariant()}] id={enemy.GetInstanceID()} threat={threat.name} kiwi={kiwi} distance={Vector3.Distance(enemy.transform.position, threat.transform.position):F2}");
        }
    }
}
