/*
 * Console command handlers for the practice sandbox. Most take one argument, map on/true/1 or
 * off/false/0 onto a shared static flag of the partial class, log the result and return a status
 * sentence. Any other argument, including an empty one, leaves the flag unchanged, so these
 * commands also work as status queries. The Maneater commands collect Maneater-like enemies and
 * build text reports; the inspect path walks child components, uses reflection to dump members,
 * and splits the report into log chunks. The boundary and cage helpers make physics ignore player
 * and item colliders against enemy-only walls while enemy collisions stay in place.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace PracticeSandbox;

internal static partial class PracticeController
{
    /// <summary>
    /// Shared toggle pattern: only the six listed spellings, compared after Normalize, change the
    /// flag. Anything else falls through, so the method only logs and reports the current value.
    /// </summary>
    private static string SetEnemyLeashCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") EnemyLeashEnabled = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0") EnemyLeashEnabled = false;
        Plugin.Log.LogInfo($"[AllDiag] Enemy leash set/status: {EnemyLeashEnabled}");
        return "Enemy leash is " + (EnemyLeashEnabled ? "ON" : "OFF") + ". OFF means boundary issues are logged but not auto-warped.";
    }

    /// <summary>
    /// Only the flag changes here; no player state is touched, unlike the critfix command further
    /// down.
    /// </summary>
    private static string SetAutoRescueCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") AutoRescueEnabled = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0") AutoRescueEnabled = false;
        Plugin.Log.LogInfo($"[InvDiag] AutoRescue set/status: {AutoRescueEnabled}");
        return "Practice auto-rescue is " + (AutoRescueEnabled ? "ON" : "OFF") + ". Lethal damage/kill is intercepted before vanilla death when ON; small first lethal hits enter vanilla HP5 critical state when crit is ON.";
    }

    /// <summary>
    /// Same parsing as the other toggles. The returned text names critfix and crit off as the ways
    /// out of a stuck overlay.
    /// </summary>
    private static string SetCriticalInjuryCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") PracticeCriticalInjuryEnabled = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0") PracticeCriticalInjuryEnabled = false;
        Plugin.Log.LogInfo($"[InvDiag][Critical] Practice critical-injury passthrough set/status: {PracticeCriticalInjuryEnabled}");
        return "Practice critical-injury passthrough is " + (PracticeCriticalInjuryEnabled ? "ON" : "OFF") + ". Default is ON to preserve vanilla critical injury; if the red/bleeding overlay sticks, use critfix or set crit off temporarily.";
    }


    /// <summary>
    /// Runs one cleanup pass on the local player: heal in place, clear the critical-injury state
    /// and flags, reset HUD visuals, show 100 HP in the health UI, then push the HUD animator
    /// toward its heal-from-critical animation. Returns early with a message when no local player
    /// exists.
    /// </summary>
    private static string ForceCriticalVisualClearCommand()
    {
        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null) return "No local player found.";

        // teleportToRespawn false keeps the player at their current position; only health and
        // state are restored.
        FullHealPlayer(player, teleportToRespawn: false);
        ClearPlayerCriticalInjuryState(player, "manual critfix command");
        ClearHealthyCriticalVisualFlags(player, "manual critfix command", forceLog: true);
        ResetHudCriticalInjuryVisualsExact("manual critfix command", forceLog: true);
        UpdateHealthUiSafely(100, hurtPlayer: false);
        // The HUD animator is found by member name through reflection. Any failure in this block
        // is swallowed, so the earlier cleanup steps still stand and the command still returns its
        // message.
        try
        {
            HUDManager hud = HUDManager.Instance;
            if (hud != null)
            {
                object animatorObj = GetFieldOrPropertyValue(hud, "HUDAnimator");
                if (animatorObj is Animator animator && animator != null)
                {
                    // Clears the damage bool and any queued takeDamage trigger before firing
                    // HealFromCritical, so a pending damage trigger cannot play after the heal
                    // trigger.
                    SetAnimatorBoolIfExists(animator, "biohazardDamage", false);
                    animator.ResetTrigger("takeDamage");
                    animator.SetTrigger("HealFromCritical");
                }
            }
        }
        catch { }
        // Setting this deadline to zero puts it in the past, which ends any pending post-heal
        // cleanup window for the local player.
        localPlayerPostHealCleanupUntilTime = 0f;
        Plugin.Log.LogInfo("[InvDiag][Critical] Manual critfix command applied health-gated critical visual cleanup.");
        return "Critical visual cleanup applied once. The health gate now reacts only to real recovery/critical-state transitions and no longer rewrites the vanilla HP display continuously.";
    }

    /// <summary>
    /// Same parsing as the other toggles. The log line also prints the HP threshold that the gate
    /// uses, which this command does not change.
    /// </summary>
    private static string SetCriticalVisualHealthGateCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") CriticalVisualHealthGateEnabled = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0") CriticalVisualHealthGateEnabled = false;
        Plugin.Log.LogInfo($"[InvDiag][Critical] Health-gated critical visual cleanup set/status: {CriticalVisualHealthGateEnabled} threshold={CriticalVisualClearHealthThreshold}");
        return $"Critical visual health gate is {(CriticalVisualHealthGateEnabled ? "ON" : "OFF")}. When ON, cleanup runs once when recovering across HP {CriticalVisualClearHealthThreshold} or when a stale critical flag is detected; it does not continuously rewrite HUD health.";
    }


    /// <summary>
    /// Builds a header plus one line per Maneater-like enemy and skips null entries. When nothing
    /// matches, a fallback line is added. The log copy turns newlines into " | " so the report sits
    /// on one log line, while the returned text keeps its line breaks.
    /// </summary>
    private static string GetManeaterStateCommand()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("MANEATER STATE");
        int count = 0;
        foreach (EnemyAI enemy in GetAllPracticeEnemiesForDiagnostics())
        {
            if (enemy == null || !IsManeaterLike(enemy)) continue;
            count++;
            sb.AppendLine(DescribeManeaterState(enemy));
        }
        if (count == 0) sb.AppendLine("No Maneater/CaveDweller-like enemies found.");
        string text = sb.ToString().TrimEnd();
        Plugin.Log.LogInfo("[ManeaterDiag] " + text.Replace("\n", " | "));
        return text;
    }

    /// <summary>
    /// Runs the state reset first and the hard refresh second. Both get the same reason text and
    /// the flag argument true, and their counts are reported separately.
    /// </summary>
    private static string ResetManeaterStateCommand()
    {
        int reset = ResetManeaterStateAfterPracticeRescue("manual manreset command", true);
        int hard = HardRefreshManeaters("manual manreset command", true);
        return $"Maneater/CaveDweller reset applied to {reset} enemies. Hard refresh: {hard}. Check [ManeaterDiag] in the log.";
    }

    private static string SetManeaterHardRefreshCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") ManeaterHardRefreshEnabled = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0") ManeaterHardRefreshEnabled = false;
        Plugin.Log.LogInfo($"[ManeaterDiag] Hard refresh set/status: {ManeaterHardRefreshEnabled}");
        return "Maneater hard refresh after rescue is " + (ManeaterHardRefreshEnabled ? "ON" : "OFF") + ".";
    }

    /// <summary>
    /// Same parsing as the other toggles. Only the flag is set here; no existing Maneater is
    /// changed by this command.
    /// </summary>
    private static string SetManeaterForceAdultCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") ManeaterForceAdultVisualEnabled = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0") ManeaterForceAdultVisualEnabled = false;
        Plugin.Log.LogInfo($"[ManeaterDiag] Adult visual forcing set/status: {ManeaterForceAdultVisualEnabled}");
        return "Maneater adult visual forcing is " + (ManeaterForceAdultVisualEnabled ? "ON" : "OFF") + ". Default OFF keeps normal child-form Maneater spawning; ON is experimental and may expose hidden helper objects.";
    }

    private static string SetManeaterAdultRespawnCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") ManeaterAdultRespawnFromAdultEnabled = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0") ManeaterAdultRespawnFromAdultEnabled = false;
        Plugin.Log.LogInfo($"[ManeaterDiag] Adult-from-adult hard refresh set/status: {ManeaterAdultRespawnFromAdultEnabled}");
        return "Maneater adult-from-adult hard refresh is " + (ManeaterAdultRespawnFromAdultEnabled ? "ON" : "OFF") + ". When ON, if a Maneater had already become adult, the hard-refresh replacement is forced adult too.";
    }

    private static string SetJesterPracticeAggroCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") JesterPracticeAggroEnabled = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0") JesterPracticeAggroEnabled = false;
        Plugin.Log.LogInfo($"[JesterDiag] Practice state-maintenance assist set/status: {JesterPracticeAggroEnabled}");
        return "Jester practice state-maintenance assist is " + (JesterPracticeAggroEnabled ? "ON" : "OFF") + ". jes runs the normal box -> crank -> pop -> chase sequence; jes2 is removed.";
    }

    /// <summary>
    /// Unlike the other toggles, turning this off also empties both Jester id sets. A later
    /// re-enable therefore starts with no enemy remembered as popped or armed.
    /// </summary>
    private static string SetJesterPracticeNoResetCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") JesterPracticeNoResetEnabled = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0")
        {
            JesterPracticeNoResetEnabled = false;
            JesterPracticePoppedIds.Clear();
            JesterPracticeNoResetArmedIds.Clear();
        }
        Plugin.Log.LogInfo($"[JesterDiag] Practice no-reset set/status: {JesterPracticeNoResetEnabled}");
        return "Jester practice no-reset is " + (JesterPracticeNoResetEnabled ? "ON" : "OFF") + ". When ON, practice mode keeps Jester popped/chasing instead of letting the vanilla facility-exit reset retract it.";
    }

    // Deep inspection for the Maneater/CaveDweller pickup and child-enemy niche bug log.
    private static string GetManeaterInspectCommand(string argument)
    {
        // Mode words are matched by substring, and an empty argument becomes summary. Any mode
        // containing method dumps methods instead of fields, so a run never dumps both. deep, all
        // or field raise the size limits. For example, "deep methods" gives includeMethods true,
        // includeFields false and deep true.
        string mode = Normalize(argument);
        if (string.IsNullOrWhiteSpace(mode)) mode = "summary";
        bool includeMethods = mode.Contains("method");
        bool includeFields = !includeMethods;
        bool deep = mode.Contains("deep") || mode.Contains("all") || mode.Contains("field");

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"MANEATER INSPECT mode={mode} time={Time.realtimeSinceStartup:F2}");
        sb.AppendLine(DescribeInvState());
        sb.AppendLine(DescribeLocalPlayerManeaterRelevantState());

        int count = 0;
        // ToArray takes a fixed copy of the enemy sequence before the loop begins.
        foreach (EnemyAI enemy in GetAllPracticeEnemiesForDiagnostics().ToArray())
        {
            if (enemy == null || !IsManeaterLike(enemy)) continue;
            count++;
            sb.AppendLine(BuildManeaterInspectionText(enemy, includeFields, includeMethods, deep));
        }

        if (count == 0)
            sb.AppendLine("No Maneater/CaveDweller-like enemies found.");

        string text = sb.ToString().TrimEnd();
        // The full report goes to the log in chunks; the caller gets only a short line with the
        // enemy count and mode.
        LogLongDiagnostic("ManeaterInspect", text);
        return $"Maneater inspect logged. enemies={count} mode={mode}. Check BepInEx LogOutput for [ManeaterInspect].";
    }

    /// <summary>
    /// Builds the block for one enemy in this order: identity and position, NavMeshAgent and
    /// Rigidbody lines when those components exist, a pickup summary, each child component matching
    /// a keyword list, and finally a field or method dump of the enemy itself.
    /// </summary>
    private static string BuildManeaterInspectionText(EnemyAI enemy, bool includeFields, bool includeMethods, bool deep)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("============================================================");
        sb.AppendLine($"ENEMY id={enemy.GetInstanceID()} type={enemy.GetType().FullName} name={enemy.name} enemyType={enemy.enemyType?.enemyName ?? "null"} dead={IsEnemyDead(enemy)} active={enemy.gameObject.activeInHierarchy}");
        // targetPlayer, enemyHP and currentBehaviourStateIndex are read by member name through the
        // reflection helper, not as typed fields.
        sb.AppendLine($"pos={FormatVector3(enemy.transform.position)} rotY={enemy.transform.eulerAngles.y:F1} target={DescribeObject(GetFieldOrPropertyValue(enemy, "targetPlayer"))} hp={GetFieldOrPropertyValue(enemy, "enemyHP")} stateIndex={GetFieldOrPropertyValue(enemy, "currentBehaviourStateIndex")}");

        var agent = enemy.GetComponent<NavMeshAgent>();
        if (agent != null)
            sb.AppendLine($"agent enabled={agent.enabled} onNavMesh={agent.isOnNavMesh} speed={agent.speed:F2} velocity={FormatVector3(agent.velocity)} destination={FormatVector3(agent.destination)} stoppingDistance={agent.stoppingDistance:F2}");

        var rb = enemy.GetComponent<Rigidbody>();
        if (rb != null)
            sb.AppendLine($"rigidbody kinematic={rb.isKinematic} useGravity={rb.useGravity} velocity={FormatVector3(rb.velocity)} collision={rb.collisionDetectionMode}");

        // Component summary and niche deep fields for matching child components on the enemy.
        sb.AppendLine("pickupSummary=" + DescribeEnemyPickupComponents(enemy));
        // Passing true includes inactive children. If the call throws, the array stays empty and
        // the report keeps only the enemy-level sections.
        Component[] comps = Array.Empty<Component>();
        try { comps = enemy.GetComponentsInChildren<Component>(true); } catch { }
        int compCount = 0;
        foreach (Component comp in comps)
        {
            if (comp == null) continue;
            string key = Normalize(comp.GetType().Name + " " + comp.name);
            // The key joins the type name and the object name, so a component passes if either
            // contains a keyword. The broad words enemy, animator and collider let most colliders
            // and animators through.
            bool interesting = key.Contains("maneater") || key.Contains("cave") || key.Contains("dweller") || key.Contains("baby") || key.Contains("grabbable") || key.Contains("enemy") || key.Contains("animator") || key.Contains("collider");
            if (!interesting) continue;
            compCount++;
            sb.AppendLine($"-- COMPONENT #{compCount}: {comp.GetType().FullName} name={comp.name} active={comp.gameObject.activeInHierarchy}");
            // These type checks are independent rather than else-if, so one component can add
            // several detail lines. For example, an Animator is also a Behaviour and gets both
            // lines.
            if (comp is Collider col)
                sb.AppendLine($"   collider enabled={col.enabled} trigger={col.isTrigger} layer={LayerMask.LayerToName(col.gameObject.layer)} boundsCenter={FormatVector3(col.bounds.center)} boundsSize={FormatVector3(col.bounds.size)}");
            if (comp is Behaviour b)
                sb.AppendLine($"   behaviourEnabled={b.enabled}");
            if (comp is GrabbableObject grabbable)
                sb.AppendLine($"   grabbable item={grabbable.itemProperties?.itemName ?? "null"} isHeld={grabbable.isHeld} isHeldByEnemy={grabbable.isHeldByEnemy} heldByPlayerOnServer={grabbable.heldByPlayerOnServer} playerHeldBy={DescribeObject(grabbable.playerHeldBy)} grabbable={grabbable.grabbable} grabbableToEnemies={grabbable.grabbableToEnemies}");

            Animator anim = comp as Animator;
            if (anim != null)
            {
                sb.AppendLine($"   animator enabled={anim.enabled} speed={anim.speed:F2} layerCount={anim.layerCount} parameterCount={anim.parameterCount}");
                sb.AppendLine("   animatorParams=" + DescribeAnimatorParameters(anim));
            }

            // Per-component limits are 40 fields/properties or 80 methods normally, and 120 or 160
            // in deep mode.
            if (includeFields)
                sb.AppendLine(DumpObjectFieldsAndProperties(comp, maxMembers: deep ? 120 : 40));
            if (includeMethods)
                sb.AppendLine(DumpObjectMethods(comp, maxMethods: deep ? 160 : 80));

            // Outside deep mode the walk stops after the twelfth matching component. The check
            // runs after that component is written, so twelve components are printed in full.
            if (!deep && compCount >= 12)
            {
                sb.AppendLine("-- component dump truncated; use maninspect deep for more.");
                break;
            }
        }

        // The enemy's own dump uses larger limits than the components: 60 or 160 members, and 120
        // or 220 methods.
        if (includeFields) { sb.AppendLine("-- ENEMYAI FIELD DUMP"); sb.AppendLine(DumpObjectFieldsAndProperties(enemy, maxMembers: deep ? 160 : 60)); }
        if (includeMethods) { sb.AppendLine("-- ENEMYAI METHOD DUMP"); sb.AppendLine(DumpObjectMethods(enemy, maxMethods: deep ? 220 : 120)); }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds a snapshot of the local player for the inspect report: health, death flag, position,
    /// held objects, and the special-interaction and critical flags read by name, followed by one
    /// line per inventory slot. Any exception becomes a one-line error text.
    /// </summary>
    private static string DescribeLocalPlayerManeaterRelevantState()
    {
        try
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null) return "LOCAL PLAYER null";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"LOCAL PLAYER health={player.health} dead={player.isPlayerDead} pos={FormatVector3(player.transform.position)} heldServer={DescribeObject(GetFieldOrPropertyValue(player, "currentlyHeldObjectServer"))} held={DescribeObject(GetFieldOrPropertyValue(player, "currentlyHeldObject"))} special={GetFieldOrPropertyValue(player, "inSpecialInteractAnimation")} crit={GetFieldOrPropertyValue(player, "criticallyInjured")}");
            // A null ItemSlots array is replaced by an empty one, so no slot lines are added.
            GrabbableObject[] slots = player.ItemSlots ?? Array.Empty<GrabbableObject>();
            for (int i = 0; i < slots.Length; i++)
            {
                GrabbableObject item = slots[i];
                sb.AppendLine($"  slot[{i}]={DescribeGrabbable(item)}");
            }
            return sb.ToString().TrimEnd();
        }
        catch (Exception ex) { return "LOCAL PLAYER inspect error=" + ex.Message; }
    }

    /// <summary>
    /// Walks the type chain from the runtime type up to just below object. At each level it lists
    /// the declared instance fields, then readable non-indexed properties. A getter that throws
    /// shows as a geterr marker with the exception type instead of stopping the dump. Fields and
    /// properties share one counter: with maxMembers 40 and a type declaring 30 fields, only 10 of
    /// its properties are listed.
    /// </summary>
    private static string DumpObjectFieldsAndProperties(object target, int maxMembers)
    {
        if (target == null) return "   null";
        try
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = target.GetType(); t != null && t != typeof(object) && count < maxMembers; t = t.BaseType)
            {
                sb.AppendLine($"   [{t.Name} fields]");
                foreach (FieldInfo fi in t.GetFields(flags))
                {
                    object value;
                    try { value = fi.GetValue(target); }
                    catch (Exception ex) { value = "<geterr:" + ex.GetType().Name + ">"; }
                    sb.AppendLine($"     {fi.FieldType.Name} {fi.Name}={FormatDiagnosticValue(value)}");
                    count++;
                    if (count >= maxMembers) break;
                }
                // The inner break only leaves the field loop. This check skips the property
                // section, and the loop condition then ends the walk.
                if (count >= maxMembers) break;
                sb.AppendLine($"   [{t.Name} properties]");
                foreach (PropertyInfo pi in t.GetProperties(flags))
                {
                    if (!pi.CanRead || pi.GetIndexParameters().Length != 0) continue;
                    object value;
                    try { value = pi.GetValue(target, null); }
                    catch (Exception ex) { value = "<geterr:" + ex.GetType().Name + ">"; }
                    sb.AppendLine($"     {pi.PropertyType.Name} {pi.Name}={FormatDiagnosticValue(value)}");
                    count++;
                    if (count >= maxMembers) break;
                }
            }
            // The truncation note is added whenever the count reached the limit, including when
            // the last member exactly filled it.
            if (count >= maxMembers) sb.AppendLine($"   ...truncated at {maxMembers} members");
            return sb.ToString().TrimEnd();
        }
        catch (Exception ex) { return "   fieldDumpError=" + ex.Message; }
    }

    /// <summary>
    /// Uses the same type-chain walk as the field dump but also includes static methods.
    /// IsSpecialName filters out property and event accessors and operators. Each overload gets its
    /// own line, showing return type, name, and parameter types with names.
    /// </summary>
    private static string DumpObjectMethods(object target, int maxMethods)
    {
        if (target == null) return "   null";
        try
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;
            for (Type t = target.GetType(); t != null && t != typeof(object) && count < maxMethods; t = t.BaseType)
            {
                sb.AppendLine($"   [{t.Name} methods]");
                foreach (MethodInfo mi in t.GetMethods(flags))
                {
                    if (mi.IsSpecialName) continue;
                    string parms = string.Join(", ", mi.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name));
                    sb.AppendLine($"     {mi.ReturnType.Name} {mi.Name}({parms})");
                    count++;
                    if (count >= maxMethods) break;
                }
            }
            if (count >= maxMethods) sb.AppendLine($"   ...truncated at {maxMethods} methods");
            return sb.ToString().TrimEnd();
        }
        catch (Exception ex) { return "   methodDumpError=" + ex.Message; }
    }

    /// <summary>
    /// Formats each parameter as name=type:value. Trigger parameters fall to the default case and
    /// show only their type. If reading one parameter fails, it is recorded as &lt;err&gt; and the
    /// loop continues. An empty parameter list returns none.
    /// </summary>
    private static string DescribeAnimatorParameters(Animator animator)
    {
        try
        {
            List<string> parts = new List<string>();
            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                try
                {
                    switch (p.type)
                    {
                        case AnimatorControllerParameterType.Bool: parts.Add($"{p.name}=bool:{animator.GetBool(p.name)}"); break;
                        case AnimatorControllerParameterType.Float: parts.Add($"{p.name}=float:{animator.GetFloat(p.name):F2}"); break;
                        case AnimatorControllerParameterType.Int: parts.Add($"{p.name}=int:{animator.GetInteger(p.name)}"); break;
                        default: parts.Add($"{p.name}={p.type}"); break;
                    }
                }
                catch { parts.Add(p.name + "=<err>"); }
            }
            return parts.Count == 0 ? "none" : string.Join(", ", parts);
        }
        catch (Exception ex) { return "animatorParamError=" + ex.Message; }
    }

    /// <summary>
    /// Splits text into pieces of at most 3500 characters, each logged with its index and the
    /// total. The total is a ceiling division: 7001 characters gives (7001+3499)/3500 = 3 chunks of
    /// 3500, 3500 and 1. Null or empty text logs a single &lt;empty&gt; marker.
    /// </summary>
    private static void LogLongDiagnostic(string tag, string text)
    {
        if (string.IsNullOrEmpty(text)) { Plugin.Log.LogInfo($"[{tag}] <empty>"); return; }
        const int chunk = 3500;
        int chunkIndex = 1;
        int totalChunks = (text.Length + chunk - 1) / chunk;
        for (int i = 0; i < text.Length; i += chunk)
        {
            int len = Math.Min(chunk, text.Length - i);
            Plugin.Log.LogInfo($"[{tag}] chunk {chunkIndex}/{totalChunks}: {text.Substring(i, len)}");
            chunkIndex++;
        }
    }

    /// <summary>
    /// Besides setting the flag, this reapplies the Tulip Snake diagnostic setup to every spawned
    /// enemy, using an array copy of the list. An unrecognized argument still runs this pass with
    /// the current flag value.
    /// </summary>
    private static string SetTulipPhysicsDiagnosticCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") TulipContinuousCollisionDiagnostics = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0") TulipContinuousCollisionDiagnostics = false;
        foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
            ConfigureTulipSnakeDiagnosticsIfNeeded(enemy, "tulphys command");
        Plugin.Log.LogInfo($"[TulipDiag] Continuous collision diagnostic set/status: {TulipContinuousCollisionDiagnostics}");
        return "Tulip Snake continuous-collision test is " + (TulipContinuousCollisionDiagnostics ? "ON" : "OFF") + ".";
    }

    /// <summary>
    /// Same parsing as the other toggles. The guard's behaviour is only described in the returned
    /// text, not applied here.
    /// </summary>
    private static string SetTulipBoundaryGuardCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") TulipBoundaryGuardEnabled = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0") TulipBoundaryGuardEnabled = false;
        Plugin.Log.LogInfo($"[TulipDiag] Boundary guard set/status: {TulipBoundaryGuardEnabled}");
        return "Tulip Snake boundary guard is " + (TulipBoundaryGuardEnabled ? "ON" : "OFF") + ". It only returns Tulip Snake when it leaves/falls below the red enemy area.";
    }

    private static string SetHideOutsidePlayersCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (normalized == "on" || normalized == "true" || normalized == "1") HidePlayersOutsideEnemyAreaFromEnemies = true;
        else if (normalized == "off" || normalized == "false" || normalized == "0") HidePlayersOutsideEnemyAreaFromEnemies = false;
        Plugin.Log.LogInfo($"[StealthDiag] Hide outside players set/status: {HidePlayersOutsideEnemyAreaFromEnemies}");
        // The wording switches between "hidden from" and "visible to" based on the flag value
        // after parsing.
        return "Players outside the red enemy area are " + (HidePlayersOutsideEnemyAreaFromEnemies ? "hidden from" : "visible to") + " enemies inside it.";
    }

    /// <summary>
    /// Returns a copy with only y replaced. Vector3 is a struct, so the caller's own value is not
    /// changed.
    /// </summary>
    private static Vector3 WithY(Vector3 value, float y) { value.y = y; return value; }

    /// <summary>
    /// For each boundary wall collider, tells physics to ignore every collider of every player, and
    /// of every grabbable item not under an EnemyAI, including inactive objects. Returns at once
    /// when there are no walls. The scene searches repeat for each wall, so the cost grows with
    /// walls times players and items. An exception stops the pass and is logged with the given
    /// reason.
    /// </summary>
    private static void RefreshEnemyBoundaryWallCollisionIgnores(string reason)
    {
        if (EnemyBoundaryWallColliders.Count == 0) return;
        try
        {
            foreach (Collider wall in EnemyBoundaryWallColliders.ToArray())
            {
                if (wall == null) continue;
                foreach (PlayerControllerB player in UnityEngine.Object.FindObjectsOfType<PlayerControllerB>(true))
                {
                    if (player == null) continue;
                    foreach (Collider col in player.GetComponentsInChildren<Collider>(true))
                        if (col != null) Physics.IgnoreCollision(wall, col, true);
                }
                foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>(true))
                {
                    // Items under an EnemyAI in the hierarchy keep colliding with the walls,
                    // matching the rule that enemy collisions are kept.
                    if (item == null || item.GetComponentInParent<EnemyAI>() != null) continue;
                    foreach (Collider col in item.GetComponentsInChildren<Collider>(true))
                        if (col != null) Physics.IgnoreCollision(wall, col, true);
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[BoundaryDiag] Red-wall collision ignore refresh failed. reason={reason} error={ex.Message}"); }
    }

    /// <summary>
    /// Collision-time counterpart of the refresh: when a player or item collider touches a wall
    /// during practice, that pair is ignored from then on. Colliders that belong to neither a
    /// player nor an item keep colliding.
    /// </summary>
    internal static void HandleEnemyBoundaryCollision(Collider wallCollider, Collider other)
    {
        if (wallCollider == null || other == null || !PracticeActive) return;
        // The enemy check runs first, so a collider under both an enemy and an item is treated as
        // an enemy and stays blocked.
        if (other.GetComponentInParent<EnemyAI>() != null) return;
        if (other.GetComponentInParent<PlayerControllerB>() != null || other.GetComponentInParent<GrabbableObject>() != null)
            Physics.IgnoreCollision(wallCollider, other, true);
    }

    /// <summary>
    /// An empty argument or status returns the current mode without logging. off, floor and full
    /// set the mode, then clear or rebuild the cage. refresh keeps the mode and only reapplies the
    /// collision ignores. Anything else returns an error before the log line, leaving the mode
    /// unchanged.
    /// </summary>
    private static string SetEnemyOnlyCageCommand(string argument)
    {
        string normalized = Normalize(argument);
        if (string.IsNullOrWhiteSpace(normalized) || normalized == "status")
            return $"Enemy-only cage is {CurrentEnemyOnlyCageMode}. Commands: cage off / cage floor / cage full.";

        if (normalized == "off" || normalized == "none" || normalized == "0")
        {
            CurrentEnemyOnlyCageMode = EnemyOnlyCageMode.Off;
            ClearEnemyOnlyCage();
        }
        else if (normalized == "floor" || normalized == "f" || normalized == "1")
        {
            // The mode is assigned before the rebuild call for both floor and full.
            CurrentEnemyOnlyCageMode = EnemyOnlyCageMode.Floor;
            RebuildEnemyOnlyCageIfEnabled();
        }
        else if (normalized == "full" || normalized == "all" || normalized == "cage" || normalized == "2")
        {
            CurrentEnemyOnlyCageMode = EnemyOnlyCageMode.Full;
            RebuildEnemyOnlyCageIfEnabled();
        }
        else if (normalized == "refresh")
        {
            RefreshEnemyOnlyCageCollisionIgnores("cage refresh command");
        }
        else
        {
            return "Unknown cage mode. Use: cage off / cage floor / cage full / cage refresh.";
        }

        // Reached after off, floor, full and refresh. The counts reflect the cage lists after the
        // chosen action has run.
        Plugin.Log.LogInfo($"[CageDiag] Enemy-only cage mode set to {CurrentEnemyOnlyCageMode}. parts={EnemyOnlyCageObjects.Count} colliders={EnemyOnlyCageColliders.Count}");
        return $"Enemy-only cage mode: {CurrentEnemyOnlyCageMode}. Player/item collisions are ignored; enemy collisions are kept.";
    }
}
