/*
 * Helpers for a practice mode that work on game objects by member name through reflection. The
 * code reads and writes fields or properties, calls methods whose parameter lists may differ, and
 * mostly swallows any error. Chat handling has two steps that share static state.
 * TryHandleChatCommand reads the HUD chat text, runs it through HandleCompactPracticeCommand and
 * stores the result with a flag. CompleteHandledChatCommand then clears typing state, shows that
 * result as a HUD tip and resets the state. Old Bird missile handling casts a ray ahead of a
 * practice-spawned missile and, on a practice surface, explodes it through its owner and destroys
 * it.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using HarmonyLib;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Works on any type through reflection. A public Color property named "color" gets alpha
        /// 0, and a public bool "enabled" is set false. The two steps are independent, so an object
        /// with only one of them still gets that one. Null input and all exceptions end the method
        /// quietly.
        /// </summary>
        private static void TryMakeGraphicLikeObjectInvisible(object value)
        {
            try
            {
                if (value == null) return;
                var type = value.GetType();
                var colorProperty = type.GetProperty("color", BindingFlags.Public | BindingFlags.Instance);
                // The property must be readable and writable because Color is a struct: the value
                // read is a copy, and the alpha change only takes effect once it is written back.
                if (colorProperty != null && colorProperty.PropertyType == typeof(Color) && colorProperty.CanRead && colorProperty.CanWrite)
                {
                    var color = (Color)colorProperty.GetValue(value, null);
                    color.a = 0f;
                    colorProperty.SetValue(value, color, null);
                }

                var enabledProperty = type.GetProperty("enabled", BindingFlags.Public | BindingFlags.Instance);
                if (enabledProperty != null && enabledProperty.PropertyType == typeof(bool) && enabledProperty.CanWrite)
                {
                    enabledProperty.SetValue(value, false, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up an instance field of any visibility by name. A Behaviour value is toggled
        /// through enabled; a GameObject value is toggled through SetActive. A missing field, any
        /// other value type, or an exception leaves everything unchanged.
        /// </summary>
        private static void TrySetBehaviourEnabledByFieldName(object target, string fieldName, bool enabled)
        {
            try
            {
                var field = target
                    .GetType()
                    .GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (field == null)
                {
                    return;
                }

                var value = field.GetValue(target);
                var behaviour = value as Behaviour;
                if (behaviour != null)
                {
                    behaviour.enabled = enabled;
                }
                else
                {
                    var gameObject = value as GameObject;
                    if (gameObject != null)
                    {
                        gameObject.SetActive(enabled);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The call happens only when a StartOfRound instance exists and the method found takes no
        /// parameters; otherwise nothing happens. Failures from lookup or from the method itself
        /// are logged as warnings, not thrown.
        /// </summary>
        private static void TryReviveDeadPlayersIfAvailable()
        {
            try
            {
                if (StartOfRound.Instance == null)
                {
                    return;
                }

                var method = AccessTools.Method(typeof(StartOfRound), "ReviveDeadPlayers");
                if (method != null && method.GetParameters().Length == 0)
                {
                    method.Invoke(StartOfRound.Instance, null);
                    Plugin.Log.LogInfo("Called StartOfRound.ReviveDeadPlayers.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("ReviveDeadPlayers reflection call failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Convenience overload that passes false for hurtPlayer.
        /// </summary>
        private static void UpdateHealthUiSafely(int health)
        {
            UpdateHealthUiSafely(health, false);
        }

        /// <summary>
        /// Supports an UpdateHealthUI that takes either two arguments (health, hurt flag) or one
        /// (health). With any other parameter count nothing is called. Exceptions from the lookup
        /// or the invoked method are swallowed.
        /// </summary>
        private static void UpdateHealthUiSafely(int health, bool hurtPlayer)
        {
            try
            {
                if (HUDManager.Instance == null)
                {
                    return;
                }

                var method = AccessTools.Method(typeof(HUDManager), "UpdateHealthUI");
                if (method == null)
                {
                    return;
                }

                var parameters = method.GetParameters();
                if (parameters.Length == 2)
                {
                    method.Invoke(HUDManager.Instance, new object[] { health, hurtPlayer });
                }
                else if (parameters.Length == 1)
                {
                    method.Invoke(HUDManager.Instance, new object[] { health });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing unless practice is active. Each call reschedules the delayed cleanup, so
        /// repeated calls push the due time later while leaving a single pending pass.
        /// </summary>
        internal static void DiagnosticOnGeneratedFloorPostProcessing()
        {
            if (!PracticeActive)
            {
                return;
            }

            lateWorldCleanupPending = true;
            // Real time since startup is not scaled by Time.timeScale. A call at 100.0 gives a due
            // time of 103.0.
            lateWorldCleanupDueTime = Time.realtimeSinceStartup + 3f;
            Plugin.Log.LogInfo("[WorldCleanup] Dungeon post-processing observed; scheduled one delayed cleanup pass.");

            if (ArenaCreated || floorPostProcessingArenaAttempted)
            {
                return;
            }

            // The flag is set before the attempt and never cleared here, so this hook tries the
            // arena at most once, even if that attempt fails.
            floorPostProcessingArenaAttempted = true;
            TryCreatePracticeArenaSafely("RoundManager.GeneratedFloorPostProcessing Postfix auto arena", true, true);
        }
        /// <summary>
        /// First step of the two-step flow; returns true only when the text was consumed as a
        /// practice command. The shared state is reset first so a result from an earlier submit
        /// cannot carry over.
        /// </summary>
        internal static bool TryHandleChatCommand(HUDManager hud)
        {
            practiceChatHandledThisSubmit = false;
            practicePendingChatResult = "";

            if (!PracticeActive || hud == null)
            {
                return false;
            }

            // GetHudChatText never returns null, so Trim cannot throw here.
            var raw = GetHudChatText(hud).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            // A null result means the text is not a practice command, so the chat text is left
            // untouched and false is returned.
            var result = HandleCompactPracticeCommand(raw, true);
            if (result == null)
            {
                return false;
            }

            practiceChatHandledThisSubmit = true;
            practicePendingChatResult = result;
            // The sequence number only tags this submit in the warning logged if completion fails.
            practiceChatSequence++;
            // Only the text is cleared here; focus, selection and typing flags are handled later
            // in FinishChatTypingStateOnce.
            SetHudChatTextOnly(hud, "");
            return true;
        }

        /// <summary>
        /// No-op unless TryHandleChatCommand flagged this submit. The result and sequence are
        /// copied before the try. The finally block clears the flag and result even when showing
        /// the tip throws, so each handled command is shown at most once.
        /// </summary>
        internal static void CompleteHandledChatCommand(HUDManager hud)
        {
            if (!practiceChatHandledThisSubmit)
            {
                return;
            }

            var result = practicePendingChatResult;
            int sequence = practiceChatSequence;
            try
            {
                FinishChatTypingStateOnce(hud);
                ShowHudTip("Practice", ShortenForHud(result));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[ChatDiag][POST-ERROR] seq={sequence} {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                practiceChatHandledThisSubmit = false;
                practicePendingChatResult = "";
            }
        }

        /// <summary>
        /// Reads hud.chatTextField.text by name. GetFieldOrPropertyValue returns null for a null
        /// instance, so a missing chat field or non-string text yields "" rather than an exception.
        /// </summary>
        private static string GetHudChatText(HUDManager hud)
        {
            try
            {
                var field = GetFieldOrPropertyValue(hud, "chatTextField");
                var text = GetFieldOrPropertyValue(field, "text") as string;
                return text ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A null value is written as "".
        /// </summary>
        private static void SetHudChatTextOnly(HUDManager hud, string value)
        {
            try
            {
                var field = GetFieldOrPropertyValue(hud, "chatTextField");
                SetFieldOrPropertyValue(field, "text", value ?? "");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Steps run in order: clear the text, deactivate the input, release the selection, clear
        /// the local player's isTypingChat, then hide typing members on the HUD and the player.
        /// Missing methods are skipped, but one try covers every step, so an exception stops all
        /// later steps.
        /// </summary>
        private static void FinishChatTypingStateOnce(HUDManager hud)
        {
            try
            {
                var field = GetFieldOrPropertyValue(hud, "chatTextField");
                SetFieldOrPropertyValue(field, "text", "");
                InvokeMethodIfExists(field, "DeactivateInputField");
                InvokeMethodIfExists(field, "ReleaseSelection");
                var player = GameNetworkManager.Instance?.localPlayerController;
                if (player != null) SetBoolFieldIfExists(player, "isTypingChat", false);
                HideNamedTypingIndicators(hud);
                if (player != null) HideNamedTypingIndicators(player);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scans every instance field and readable property whose name contains "typing" in any
        /// case; for example, "isTypingChat" matches. Object values are handed to HideTypingValue,
        /// and bool members are set false. Each get and set has its own try, so one failing member
        /// does not stop the scan.
        /// </summary>
        private static void HideNamedTypingIndicators(object owner)
        {
            if (owner == null) return;
            try
            {
                var type = owner.GetType();
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.Name.IndexOf("typing", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    object value = null;
                    try { value = field.GetValue(owner); } catch { }
                    HideTypingValue(value);
                    if (field.FieldType == typeof(bool))
                    {
                        try { field.SetValue(owner, false); } catch { }
                    }
                }
                foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (prop.Name.IndexOf("typing", StringComparison.OrdinalIgnoreCase) < 0 || !prop.CanRead) continue;
                    object value = null;
                    try { value = prop.GetValue(owner, null); } catch { }
                    HideTypingValue(value);
                    if (prop.CanWrite && prop.PropertyType == typeof(bool))
                    {
                        try { prop.SetValue(owner, false, null); } catch { }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A Component value deactivates its whole GameObject, not just the component. Values of
        /// any other type are ignored.
        /// </summary>
        private static void HideTypingValue(object value)
        {
            try
            {
                if (value is GameObject go) go.SetActive(false);
                else if (value is Component c && c.gameObject != null) c.gameObject.SetActive(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a one-line diagnostic string. With no local player, the lookup gives null and the
        /// playerTyping value prints empty. Any exception is turned into a typingStateError string
        /// instead of being thrown.
        /// </summary>
        private static string DescribeTypingState(HUDManager hud)
        {
            try
            {
                var player = GameNetworkManager.Instance?.localPlayerController;
                var field = hud != null ? GetFieldOrPropertyValue(hud, "chatTextField") : null;
                var focus = field != null ? GetFieldOrPropertyValue(field, "isFocused") : null;
                return $"playerTyping={GetFieldOrPropertyValue(player, "isTypingChat")} chatFocused={FormatDiagnosticValue(focus)} typingMembers=[{DescribeNamedTypingMembers(hud)}]";
            }
            catch (Exception ex)
            {
                return "typingStateError=" + ex.GetType().Name + ":" + ex.Message;
            }
        }

        /// <summary>
        /// Uses the same name filter as HideNamedTypingIndicators but only reads values, and it
        /// also skips indexed properties. Returns "owner-null", "none" when nothing matches, or
        /// "error" on failure. Otherwise it returns at most 12 comma-joined name=value pairs.
        /// </summary>
        private static string DescribeNamedTypingMembers(object owner)
        {
            if (owner == null) return "owner-null";
            try
            {
                var parts = new List<string>();
                var type = owner.GetType();
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.Name.IndexOf("typing", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    object value = null;
                    try { value = field.GetValue(owner); } catch { }
                    parts.Add(field.Name + "=" + SummarizeDebugValue(value));
                }
                foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (prop.Name.IndexOf("typing", StringComparison.OrdinalIgnoreCase) < 0 || !prop.CanRead || prop.GetIndexParameters().Length != 0) continue;
                    object value = null;
                    try { value = prop.GetValue(owner, null); } catch { }
                    parts.Add(prop.Name + "=" + SummarizeDebugValue(value));
                }
                return parts.Count == 0 ? "none" : string.Join(",", parts.Take(12));
            }
            catch
            {
                return "error";
            }
        }

        private static string ShortenForLog(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // CR becomes a space and LF becomes " | ", so multi-line text stays on one log line.
            var flat = text.Replace("\r", " ").Replace("\n", " | ");
            // Longer text is cut to 157 characters plus "...", giving exactly 160; a 200-character
            // string ends at 160.
            return flat.Length <= 160 ? flat : flat.Substring(0, 157) + "...";
        }

        /// <summary>
        /// Sets several alternative tip and warning flag names to false and timer names to 0; names
        /// the HUD type lacks are skipped by the helpers. A missing HUD or any exception ends the
        /// method quietly.
        /// </summary>
        private static void ClearHudTipBlockingState()
        {
            try
            {
                object hud = HUDManager.Instance;
                if (hud == null)
                {
                    return;
                }

                SetBoolFieldIfExists(hud, "isDisplayingWarning", false);
                SetBoolFieldIfExists(hud, "displayingHealthWarning", false);
                SetBoolFieldIfExists(hud, "displayingTip", false);
                SetBoolFieldIfExists(hud, "isDisplayingTip", false);

                SetFloatFieldIfExists(hud, "tipDisplayTimer", 0f);
                SetFloatFieldIfExists(hud, "displayTipTimer", 0f);
                SetFloatFieldIfExists(hud, "warningDisplayTimer", 0f);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Empty or whitespace text becomes "Done.". CR is replaced by a space, but LF is kept,
        /// unlike ShortenForLog. Text over 180 characters is cut to 177 plus "...", which totals
        /// 180.
        /// </summary>
        private static string ShortenForHud(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "Done.";
            }

            text = text.Replace("\r", " ").Trim();
            const int maxLength = 180;
            if (text.Length <= maxLength)
            {
                return text;
            }

            return text.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Fills DisplayTip arguments by position: header, body, false, false, then a tag string.
        /// Any parameters beyond five stay null. Returns false when the HUD or method is missing or
        /// the call throws, including on an argument type mismatch; returns true only after the
        /// call returns.
        /// </summary>
        private static bool ShowHudTip(string header, string body)
        {
            try
            {
                if (HUDManager.Instance == null) return false;
                var method = AccessTools.Method(typeof(HUDManager), "DisplayTip");
                if (method == null) return false;

                var p = method.GetParameters();
                var args = new object[p.Length];
                if (p.Length >= 1) args[0] = header;
                if (p.Length >= 2) args[1] = body;
                if (p.Length >= 3) args[2] = false;
                if (p.Length >= 4) args[3] = false;
                if (p.Length >= 5) args[4] = "PracticeSandboxTip";

                method.Invoke(HUDManager.Instance, args);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static bool IsPracticeMissileImpactSurface(Collider collider)
        {
            if (collider == null) return false;
            // Walks from the collider's own transform up through every parent, so a child collider
            // under a practice platform or world-edge object also counts.
            for (var t = collider.transform; t != null; t = t.parent)
            {
                var name = t.gameObject != null ? t.gameObject.name : "";
                if (string.Equals(name, "Practice Wide Blue Platform", StringComparison.Ordinal) ||
                    name.StartsWith("Practice Enemy World Edge", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when this code triggered the explosion and destroyed the missile;
        /// false leaves the missile to other handling. The guards require active practice, a
        /// Component missile not yet marked hitWall, and a server or no NetworkManager. The owner
        /// must be an Old Bird-like enemy listed in SpawnedEnemies.
        /// </summary>
        internal static bool TryHandlePracticeOldBirdMissileSurfaceCollision(object missileInstance)
        {
            if (!PracticeActive || missileInstance == null) return false;
            var missile = missileInstance as Component;
            if (missile == null || missile.gameObject == null) return false;
            if (GetBoolFieldOrPropertyValue(missileInstance, "hitWall")) return false;
            // With no NetworkManager the check passes; a running non-server instance returns
            // false.
            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer) return false;

            var owner = GetFieldOrPropertyValue(missileInstance, "RadMechScript") as EnemyAI;
            if (owner == null || !IsOldBirdLike(owner) || !SpawnedEnemies.Contains(owner)) return false;

            var speed = GetFloatFieldOrPropertyValue(missileInstance, "currentMissileSpeed");
            // The ray grows with speed so a fast missile cannot pass a thin surface between
            // checks, with a floor of 1. For example, speed 20 gives 12.35, and speed 0 gives 1.
            var rayDistance = Mathf.Max(1.0f, speed * 0.6f + 0.35f);
            var origin = missile.transform.position;
            var direction = missile.transform.forward.normalized;

            RaycastHit[] hits;
            // Casts against all layers and ignores triggers. Sorting by distance makes the nearest
            // relevant collider decide the outcome.
            try { hits = Physics.RaycastAll(origin, direction, rayDistance, ~0, QueryTriggerInteraction.Ignore).OrderBy(hit => hit.distance).ToArray(); }
            catch { return false; }

            foreach (var hit in hits)
            {
                var collider = hit.collider;
                if (collider == null) continue;
                EnemyAI hitOwner = null;
                try { hitOwner = collider.GetComponentInParent<EnemyAI>(); } catch { }
                // Colliders belonging to the firing enemy itself are skipped so the missile does
                // not hit its owner.
                if (hitOwner != null && hitOwner == owner) continue;
                if (!IsPracticeMissileImpactSurface(collider))
                {
                    var layer = collider.gameObject.layer;
                    // A nearer non-practice collider on one of these layers ends the check with
                    // false before any practice surface behind it. Colliders on other layers are
                    // passed over.
                    if (layer == 3 || layer == 8 || layer == 11 || layer == 19) return false;
                    continue;
                }
                try
                {
                    // Takes the first StartExplosion of any visibility that has three parameters;
                    // it is called with the point, the direction and false.
                    var start = owner.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                        .FirstOrDefault(method => method.Name == "StartExplosion" && method.GetParameters().Length == 3);
                    if (start == null) { Plugin.Log.LogWarning("[OldBirdMissile] StartExplosion method not found; leaving missile to vanilla."); return false; }
                    // The explosion point is moved 0.5 units back along the flight path. A hit at
                    // (0,0,10) while flying along +z gives (0,0,9.5).
                    var point = hit.point - direction * 0.5f;
                    // hitWall is set before StartExplosion, so later calls for this missile stop
                    // at the hitWall guard even if the explosion call throws.
                    SetFieldOrPropertyValue(missileInstance, "hitWall", true);
                    start.Invoke(owner, new object[] { point, direction, false });
                    string impactSummary = string.Format(
                        "Practice surface impact missileId={0} ownerId={1} surface={2} layer={3} point={4} distance={5:F3} rayDistance={6:F3}",
                        missile.GetInstanceID(), owner.GetInstanceID(), collider.gameObject.name, collider.gameObject.layer, hit.point, hit.distance, rayDistance);
                    Plugin.Log.LogWarning("[OldBirdMissile][IMPACT] " + impactSummary);
                    UnityEngine.Object.Destroy(missile.gameObject);
                    return true;
                }
                catch (Exception ex)
                {
                    // Reflection wraps errors from the invoked method in
                    // TargetInvocationException, so the inner exception is logged when present.
                    var actual = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                    Plugin.Log.LogWarning("[OldBirdMissile] Practice impact handling failed: " + actual.GetType().Name + ": " + actual.Message);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// A field is checked before a property, so a field of that name wins. A null instance, no
        /// match, or a property without a getter gives null. Exceptions from GetValue reach the
        /// caller.
        /// </summary>
        private static object GetFieldOrPropertyValue(object instance, string name)
        {
            if (instance == null) return null;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = instance.GetType().GetField(name, flags);
            if (field != null) return field.GetValue(instance);
            PropertyInfo prop = instance.GetType().GetProperty(name, flags);
            if (prop != null && prop.CanRead) return prop.GetValue(instance, null);
            return null;
        }

        /// <summary>
        /// Uses the same field-first order. A missing or read-only member is silently skipped,
        /// while a value of the wrong type makes SetValue throw to the caller.
        /// </summary>
        private static void SetFieldOrPropertyValue(object instance, string name, object value)
        {
            if (instance == null) return;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = instance.GetType().GetField(name, flags);
            if (field != null) { field.SetValue(instance, value); return; }
            PropertyInfo prop = instance.GetType().GetProperty(name, flags);
            if (prop != null && prop.CanWrite) prop.SetValue(instance, value, null);
        }

        /// <summary>
        /// Picks the overload named name with the fewest parameters and fills each argument by
        /// type. PlayerControllerB gets player; Vector3 gets the player's position, or zero without
        /// a player; parameters with defaults get their default; anything else gets
        /// GetDefaultValue. Success and failure are both logged with context, and failure returns
        /// false.
        /// </summary>
        private static bool TryInvokePracticeMethod(object instance, string name, PlayerControllerB player, string context)
        {
            if (instance == null) return false;
            try
            {
                var candidates = instance.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .Where(candidate => candidate.Name == name)
                    .OrderBy(candidate => candidate.GetParameters().Length)
                    .ToArray();
                var method = candidates.FirstOrDefault();
                if (method == null)
                {
                    Plugin.Log.LogWarning($"[ManeaterDiag] Method not found: {name}. context={context} type={instance.GetType().FullName}");
                    return false;
                }
                var parameters = method.GetParameters();
                var args = new object[parameters.Length];
                for (var i = 0; i < parameters.Length; i++)
                {
                    var parameter = parameters[i];
                    var type = parameter.ParameterType;
                    if (type == typeof(PlayerControllerB)) args[i] = player;
                    else if (type == typeof(Vector3)) args[i] = player != null ? player.transform.position : Vector3.zero;
                    else if (parameter.HasDefaultValue) args[i] = parameter.DefaultValue;
                    else args[i] = GetDefaultValue(type);
                }
                method.Invoke(instance, args);
                Plugin.Log.LogInfo($"[ManeaterDiag] Invoked {DescribeMethodSignature(method)}. context={context}");
                return true;
            }
            catch (Exception ex)
            {
                Exception actual = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                Plugin.Log.LogWarning($"[ManeaterDiag] Invoke {name} failed. context={context} error={actual.GetType().Name}: {actual.Message}\n{actual.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Only a parameterless overload is called, and a missing one is skipped. Exceptions from
        /// the call itself reach the caller.
        /// </summary>
        private static void InvokeMethodIfExists(object instance, string name)
        {
            if (instance == null) return;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo method = instance.GetType().GetMethod(name, flags, null, Type.EmptyTypes, null);
            if (method != null)
            {
                method.Invoke(instance, null);
            }
        }

    }
}
