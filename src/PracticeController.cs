/*
 * Strips a loaded level down for a practice session and turns terminal text into practice
 * commands. Sweeps over terrains, renderers, colliders, LOD groups, particle systems, visual
 * effects and fog components mostly go through ShouldDisableWorldObject, which skips objects whose
 * own name starts with "Practice", objects in the ship terminal protection id set, and protected
 * hierarchy paths. Game fields on TimeOfDay are read and written by name through reflection
 * helpers that quietly do nothing when a field is missing or has another type. PracticeActive
 * gates the weather, sun and command entry points, while practiceAmbientEffectsDisabled and
 * ambientSourceInventoryLogged limit repeated logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.UI;
using Unity.Netcode;
using TMPro;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Runs three independent stages: invoking DisableAllWeather on TimeOfDay, stopping
        /// particle systems and disabling visual effects, then the local volumetric fog pass. Each
        /// of the first two stages has its own try block, so a failure in the weather call is
        /// logged and the particle sweep still runs.
        /// </summary>
        private static void DisablePracticeWeatherAndAmbientEffects(string context)
        {
            if (!PracticeActive) return;

            int stoppedParticles = 0;
            int disabledVisualEffects = 0;
            bool disableAllWeatherCalled = false;

            try
            {
                if (TimeOfDay.Instance != null)
                {
                    // Takes the first method named DisableAllWeather of any signature. The bool
                    // overload gets true and anything else gets no arguments. A signature with
                    // other parameters makes Invoke throw, and the catch below logs it.
                    MethodInfo disableAllWeather = TimeOfDay.Instance.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => string.Equals(m.Name, "DisableAllWeather", StringComparison.Ordinal));
                    if (disableAllWeather != null)
                    {
                        ParameterInfo[] parameters = disableAllWeather.GetParameters();
                        object[] args = parameters.Length == 1 && parameters[0].ParameterType == typeof(bool) ? new object[] { true } : Array.Empty<object>();
                        disableAllWeather.Invoke(TimeOfDay.Instance, args);
                        disableAllWeatherCalled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[AmbientDiag] DisableAllWeather failed. context=" + context + " error=" + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                // Passing true includes inactive objects, so effects on currently hidden objects
                // are stopped as well.
                ParticleSystem[] particleSystems = UnityEngine.Object.FindObjectsOfType<ParticleSystem>(true);
                foreach (ParticleSystem ps in particleSystems)
                {
                    if (ps == null || ps.gameObject == null) continue;
                    if (!ShouldDisableWorldObject(ps.gameObject)) continue;
                    try
                    {
                        // Stops the system and its children and clears live particles at once. The
                        // per-item catch keeps one failing system from ending the loop.
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        stoppedParticles++;
                    }
                    catch
                    {
                    }
                }

                // VisualEffect is looked up by name, so a missing VFX module just yields null and
                // this pass is skipped.
                Type visualEffectType = AccessTools.TypeByName("UnityEngine.VFX.VisualEffect");
                if (visualEffectType != null)
                {
                    UnityEngine.Object[] visualEffects = UnityEngine.Object.FindObjectsOfType(visualEffectType, true);
                    foreach (UnityEngine.Object objVfx in visualEffects)
                    {
                        Component c = objVfx as Component;
                        if (c == null || c.gameObject == null) continue;
                        if (!ShouldDisableWorldObject(c.gameObject)) continue;
                        try
                        {
                            // The component is counted even when it is not a Behaviour and only
                            // the by-name Stop call applies.
                            InvokeMethodIfExists(c, "Stop");
                            Behaviour b = c as Behaviour;
                            if (b != null) b.enabled = false;
                            disabledVisualEffects++;
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[AmbientDiag] ambient effect cleanup failed. context=" + context + " error=" + ex.GetType().Name + ": " + ex.Message);
            }

            int disabledLocalVolumetricFog = DisablePracticeLocalVolumetricFogObjects();
            // Logs on the first run, while the flag is still false, and on later runs only when a
            // count is nonzero. A repeat call that finds zero particles, zero effects and zero fog
            // stays silent.
            if (!practiceAmbientEffectsDisabled || stoppedParticles > 0 || disabledVisualEffects > 0 || disabledLocalVolumetricFog > 0)
            {
                Plugin.Log.LogInfo(string.Format("[AmbientDiag] context={0} DisableAllWeather={1} stoppedParticles={2} disabledVisualEffects={3} disabledLocalVolumetricFog={4}", context, disableAllWeatherCalled, stoppedParticles, disabledVisualEffects, disabledLocalVolumetricFog));
            }
            // Set even when both stages above threw, so later empty runs stop logging.
            practiceAmbientEffectsDisabled = true;
        }

        /// <summary>
        /// Matches fog components by their short type name "LocalVolumetricFog", with no
        /// compile-time reference to that type. It counts only components that were enabled and are
        /// now off. Objects whose path contains "fogexclusion" are left untouched. The return value
        /// does not include the dust storm and rolling fog objects deactivated below. Any exception
        /// in the scan is logged, and the count reached so far is returned.
        /// </summary>
        private static int DisablePracticeLocalVolumetricFogObjects()
        {
            int disabledFogCount = 0;
            try
            {
                GameObject[] objects = UnityEngine.Object.FindObjectsOfType<GameObject>(true);
                foreach (GameObject obj in objects)
                {
                    if (obj == null) continue;
                    if (!ShouldDisableWorldObject(obj)) continue;
                    // The lowercased path is reused for both the exclusion test and the dust storm
                    // match below.
                    string lowerPath = GetHierarchyPath(obj).ToLowerInvariant();
                    if (lowerPath.Contains("fogexclusion")) continue;

                    Component[] components = obj.GetComponents<Component>();
                    foreach (Component c in components)
                    {
                        if (c == null) continue;
                        if (!string.Equals(c.GetType().Name, "LocalVolumetricFog", StringComparison.Ordinal)) continue;
                        try
                        {
                            bool changed = false;
                            Behaviour b = c as Behaviour;
                            if (b != null && b.enabled)
                            {
                                b.enabled = false;
                                changed = true;
                            }
                            if (changed)
                            {
                                disabledFogCount++;
                                Plugin.Log.LogInfo("[AmbientDiag][FOG-OFF] path=" + GetHierarchyPath(obj) + " type=" + c.GetType().FullName);
                            }
                        }
                        catch { }
                    }

                    // For example, "environment/duststorm (1)" matches through "/duststorm", and
                    // "map/localrollingfogvolume" matches through "localrollingfog". The
                    // activeSelf test skips objects that are already off.
                    if ((lowerPath.Contains("/duststorm") || lowerPath.EndsWith("duststorm") || lowerPath.Contains("localrollingfog")) && obj.activeSelf)
                    {
                        try { obj.SetActive(false); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[AmbientDiag][FOG-OFF] failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            return disabledFogCount;
        }

        /// <summary>
        /// Returns 0 when no type named DustClouds can be resolved. Otherwise each matching
        /// component has its Behaviour disabled and its whole GameObject deactivated. Any exception
        /// ends the scan silently and returns the count reached so far.
        /// </summary>
        private static int DisableDustCloudObjects()
        {
            int disabled = 0;
            try
            {
                Type dustCloudsType = AccessTools.TypeByName("DustClouds");
                if (dustCloudsType == null) return 0;

                UnityEngine.Object[] clouds = UnityEngine.Object.FindObjectsOfType(dustCloudsType, true);
                foreach (UnityEngine.Object obj in clouds)
                {
                    Component c = obj as Component;
                    if (c == null || c.gameObject == null) continue;
                    if (!ShouldDisableWorldObject(c.gameObject)) continue;
                    try
                    {
                        Behaviour b = c as Behaviour;
                        if (b != null) b.enabled = false;
                        c.gameObject.SetActive(false);
                        disabled++;
                    }
                    catch { }
                }
            }
            catch { }
            return disabled;
        }

        private static void LogAmbientSourceInventoryOnce(string context)
        {
            if (ambientSourceInventoryLogged) return;
            ambientSourceInventoryLogged = true;
            try
            {
                List<string> lines = new List<string>();
                GameObject[] objects = UnityEngine.Object.FindObjectsOfType<GameObject>(true);
                foreach (GameObject obj in objects)
                {
                    if (obj == null) continue;
                    if (!ShouldDisableWorldObject(obj)) continue;
                    string lower = Normalize(obj.name);
                    if (!lower.Contains("wind") && !lower.Contains("dust") && !lower.Contains("cloud") && !lower.Contains("fog") && !lower.Contains("weather")) continue;
                    Component[] cs = obj.GetComponents<Component>();
                    string comps = string.Join(",", cs.Where(c => c != null).Select(c => c.GetType().Name).Distinct().Take(16));
                    lines.Add(string.Format("{0} [{1}] active={2}", GetHierarchyPath(obj), comps, obj.activeInHierarchy));
                    if (lines.Count >= 80) break;
                }
                Plugin.Log.LogInfo("[AmbientSourceDiag] context=" + context + " candidates=" + (lines.Count == 0 ? "<none>" : string.Join(" || ", lines)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[AmbientSourceDiag] inventory failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Derives every clock field from totalTime, which falls back to 1080 when the field is
        /// missing or not a float. With 1080 the target is 1080 × 0.25 = 270, so globalTime,
        /// currentDayTime and globalTimeAtStartOfDay become 270, normalizedTimeOfDay becomes 0.25,
        /// and timeUntilDeadline becomes 810. Each setter skips fields that are missing or have a
        /// different type.
        /// </summary>
        private static void ForcePracticeTimeNoon()
        {
            try
            {
                if (TimeOfDay.Instance == null) return;

                object td = TimeOfDay.Instance;
                float totalTime = GetFloatFieldOrDefault(td, "totalTime", 1080f);
                float noonTime = totalTime * 0.25f;

                SetFloatFieldIfExists(td, "globalTime", noonTime);
                SetFloatFieldIfExists(td, "currentDayTime", noonTime);
                SetFloatFieldIfExists(td, "normalizedTimeOfDay", 0.25f);
                SetFloatFieldIfExists(td, "timeUntilDeadline", totalTime - noonTime);
                SetFloatFieldIfExists(td, "globalTimeAtStartOfDay", noonTime);
                // Clears currentDayTimeStarted after the time values are written, then the sun
                // animator is updated to match.
                SetBoolFieldIfExists(td, "currentDayTimeStarted", false);
                ForcePracticeSunNoonVisual();
            }
            catch { }
        }

        /// <summary>
        /// Reads sunAnimator by name and drives its "timeOfDay" parameter to one third. This is a
        /// separate scale from the 0.25 written to normalizedTimeOfDay. The animator is left
        /// untouched when it is missing, inactive or disabled, and also when the practice mode is
        /// off.
        /// </summary>
        private static void ForcePracticeSunNoonVisual()
        {
            if (!PracticeActive || TimeOfDay.Instance == null) return;
            try
            {
                Animator sunAnimator = GetFieldOrPropertyValue(TimeOfDay.Instance, "sunAnimator") as Animator;
                if (sunAnimator != null && sunAnimator.isActiveAndEnabled)
                {
                    sunAnimator.SetFloat("timeOfDay", 0.33333334f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks only at instance fields of exactly type float. Properties are not consulted, and
        /// private fields declared on base classes are not returned by GetField with these flags. A
        /// missing field, a type mismatch or any exception yields the fallback.
        /// </summary>
        private static float GetFloatFieldOrDefault(object target, string fieldName, float fallback)
        {
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo f = target.GetType().GetField(fieldName, flags);
                if (f != null && f.FieldType == typeof(float))
                {
                    return (float)f.GetValue(target);
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Writes only when a float field of that exact name exists. Otherwise, or on an exception,
        /// it does nothing and gives no sign.
        /// </summary>
        private static void SetFloatFieldIfExists(object target, string fieldName, float value)
        {
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo f = target.GetType().GetField(fieldName, flags);
                if (f != null && f.FieldType == typeof(float))
                {
                    f.SetValue(target, value);
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike the other setters, the int variant logs both a successful write and any
        /// exception. A missing field or a type mismatch stays silent.
        /// </summary>
        private static void SetIntFieldIfExists(object target, string fieldName, int value)
        {
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo f = target.GetType().GetField(fieldName, flags);
                if (f != null && f.FieldType == typeof(int))
                {
                    f.SetValue(target, value);
                    Plugin.Log.LogInfo(string.Format("Set {0} to {1}.", fieldName, value));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to set " + fieldName + ": " + ex.Message);
            }
        }

        private static void SetBoolFieldIfExists(object target, string fieldName, bool value)
        {
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo f = target.GetType().GetField(fieldName, flags);
                if (f != null && f.FieldType == typeof(bool))
                {
                    f.SetValue(target, value);
                }
            }
            catch { }
        }

        private static void SetVector3FieldIfExists(object target, string fieldName, Vector3 value)
        {
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo f = target.GetType().GetField(fieldName, flags);
                if (f != null && f.FieldType == typeof(Vector3))
                {
                    f.SetValue(target, value);
                }
            }
            catch { }
        }

        /// <summary>
        /// The protection cache is refreshed first, so the terminal object ids that
        /// ShouldDisableWorldObject consults are current before any sweep. Terrains, renderers and
        /// colliders are switched off only if they were enabled, and only those are added to the
        /// Disabled collections, so components that were already off are never recorded. The root,
        /// weather and terminal steps run afterwards.
        /// </summary>
        private static void DisableExistingMapVisualsAndColliders()
        {
            RefreshShipTerminalProtectionCache();

            int disabledRenderers = 0;
            int disabledColliders = 0;
            int disabledTerrains = 0;

            Terrain[] terrains = UnityEngine.Object.FindObjectsOfType<Terrain>(true);
            foreach (Terrain t in terrains)
            {
                if (t == null || t.gameObject == null) continue;
                if (!ShouldDisableWorldObject(t.gameObject)) continue;

                if (t.enabled)
                {
                    t.enabled = false;
                    DisabledTerrains.Add(t);
                    disabledTerrains++;
                }
            }

            Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                if (r == null || r.gameObject == null) continue;
                if (!ShouldDisableWorldObject(r.gameObject)) continue;

                // forceRenderingOff is applied before the enabled test, so renderers that were
                // already disabled also get the flag, even though they are not recorded.
                SetRendererForceRenderingOffBestEffort(r, true);

                if (r.enabled)
                {
                    r.enabled = false;
                    DisabledMapRenderers.Add(r);
                    disabledRenderers++;
                }
            }

            Collider[] colliders = UnityEngine.Object.FindObjectsOfType<Collider>(true);
            foreach (Collider c in colliders)
            {
                if (c == null || c.gameObject == null) continue;
                if (!ShouldDisableWorldObject(c.gameObject)) continue;

                if (c.enabled)
                {
                    c.enabled = false;
                    DisabledMapColliders.Add(c);
                    disabledColliders++;
                }
            }

            // "environment/..." や明確な地形名のLODGroupを片っ端からoffにする（Rendererの上位でLODを切る）
            int lodGroupDisabled = 0;
            try
            {
                LODGroup[] lodGroups = UnityEngine.Object.FindObjectsOfType<LODGroup>(true);
                foreach (LODGroup lg in lodGroups)
                {
                    if (lg == null || lg.gameObject == null) continue;
                    if (!ShouldDisableWorldObject(lg.gameObject)) continue;

                    // LODGroup.enabled is reached through reflection. A value that is not a bool
                    // is treated as enabled and overwritten with false. Disabled LOD groups are
                    // counted but not recorded in any collection.
                    PropertyInfo enabledProp = lg.GetType().GetProperty("enabled", BindingFlags.Instance | BindingFlags.Public);
                    if (enabledProp != null && enabledProp.CanWrite)
                    {
                        object curr = enabledProp.GetValue(lg, null);
                        if (!(curr is bool) || (bool)curr)
                        {
                            enabledProp.SetValue(lg, false, null);
                            lodGroupDisabled++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[WorldCleanup] LODGroup disable pass failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Passing false limits this call to the outdoor model root and leaves the generated
            // dungeon root active.
            DisableVanillaPracticeVisualRoots(false, "world cleanup");
            DisablePracticeWeatherAndAmbientEffects("world cleanup");
            nextTerminalInteractionRepairTime = 0f;
            MaintainShipTerminalInteraction();

            // The summary is logged only when at least one terrain, renderer, collider or LOD
            // group changed.
            int total = disabledRenderers + disabledColliders + disabledTerrains + lodGroupDisabled;
            if (total > 0)
            {
                Plugin.Log.LogInfo(string.Format(
                    "Disabled existing terrain/map visuals/colliders. Terrains: {0}, Renderers: {1}, Colliders: {2}, LODGroups: {3}",
                    disabledTerrains,
                    disabledRenderers,
                    disabledColliders,
                    lodGroupDisabled
                ));
            }
        }

        /// <summary>
        /// Sets the property through reflection. When Renderer has no writable forceRenderingOff,
        /// or setting it throws, the call does nothing.
        /// </summary>
        private static void SetRendererForceRenderingOffBestEffort(Renderer renderer, bool value)
        {
            if (renderer == null) return;
            try
            {
                PropertyInfo p = typeof(Renderer).GetProperty("forceRenderingOff", BindingFlags.Instance | BindingFlags.Public);
                if (p != null && p.CanWrite) p.SetValue(renderer, value, null);
            }
            catch { }
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns prefabs and assets outside any scene, so the
        /// loaded-scene check keeps only live scene objects. This pass does not use
        /// ShouldDisableWorldObject, so the only exemption is the "Practice" name prefix. Only the
        /// exact root path, or a path ending with it, matches. For example,
        /// "Environment/Map/ModelsIntroScene" becomes "environment/map/modelsintroscene" and is
        /// deactivated when it is activeSelf.
        /// </summary>
        private static void DisableVanillaPracticeVisualRoots(bool includeGeneratedDungeon, string context)
        {
            int disabled = 0;
            try
            {
                GameObject[] roots = Resources.FindObjectsOfTypeAll<GameObject>();
                foreach (GameObject go in roots)
                {
                    if (go == null || IsPracticeObject(go)) continue;
                    if (!go.scene.IsValid() || !go.scene.isLoaded) continue;
                    // Backslashes are converted to slashes before lowercasing, so object names
                    // containing "\" still compare against the slash-separated patterns.
                    string path = GetHierarchyPath(go).Replace('\\', '/').ToLowerInvariant();
                    bool outdoorWorld = path == "environment/map/modelsintroscene" || path.EndsWith("/environment/map/modelsintroscene");
                    bool dungeonWorld = includeGeneratedDungeon && (path == "systems/levelgeneration/levelgenerationroot" || path.EndsWith("/systems/levelgeneration/levelgenerationroot"));
                    if (!outdoorWorld && !dungeonWorld) continue;
                    // Roots that are already inactive are neither changed nor counted.
                    if (!go.activeSelf)
                    {
                        continue;
                    }
                    go.SetActive(false);
                    disabled++;
                    Plugin.Log.LogInfo("[WorldCleanup][ROOT-OFF] context=" + context + " path=" + GetHierarchyPath(go));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[WorldCleanup][ROOT-OFF-ERROR] context=" + context + " " + ex.GetType().Name + ": " + ex.Message);
            }
            if (disabled > 0) Plugin.Log.LogInfo(string.Format("[WorldCleanup][ROOT-OFF] context={0} disabledRoots={1}", context, disabled));
        }

        /// <summary>
        /// The protection rules return false before any disable rule is tested, so they always win.
        /// For example, "environment/map/playerspawn" is kept because the path contains "player",
        /// while "environment/trees" is disabled by the prefix rule. The checks use substrings of
        /// the whole lowercased path, so a protected word anywhere in an ancestor protects the
        /// object.
        /// </summary>
        private static bool ShouldDisableWorldObject(GameObject obj)
        {
            if (obj == null) return false;
            if (IsPracticeObject(obj)) return false;
            if (ShipTerminalProtectedObjectIds.Contains(obj.GetInstanceID())) return false;

            string path = GetHierarchyPath(obj).ToLowerInvariant();
            string name = Normalize(obj.name ?? "");

            // 船内・プレイヤー・WW本体は消さない
            if (path.Contains("hangarship")) return false;
            if (path.Contains("player")) return false;
            if (path.Contains("terminalscript")) return false;
            if (path.Contains("startofround") || path.Contains("roundmanager")) return false;
            if (path.Contains("networkmanager")) return false;
            if (path.Contains("hudmanager") || path.Contains("systems/ui")) return false;
            if (path.Contains("mapcamera")) return false;

            if (path.StartsWith("environment/") && !path.Contains("hangarship")) return true;
            // Catches a map subtree nested under some other root, such as
            // "world/environment/map/x", which the prefix rule above misses.
            if (path.Contains("environment/map")) return true;

            // Dungeon Generatorの本体ルートも地形・受付屋・BGM等がぶら下がる
            if (path.Contains("systems/levelgeneration/levelgenerationroot")) return true;
            if (path.Contains("levelgenerationroot")) return true;

            // Meteor/陸地/地形名らしいもの
            bool isTerrainName =
                name.Contains("terrain") ||
                name.Contains("ground") ||
                name.Contains("floor") ||
                name.Contains("landscape") ||
                name.Contains("mapterrain") ||
                name.Contains("moonterrain") ||
                name.Contains("outsideground") ||
                name.Contains("outsidefloor");

            // Terrain-like names are disabled wherever they sit, as long as no protected path
            // matched. For example, an object named "Underground" matches "ground".
            if (isTerrainName) return true;

            // earth landmark / environment rocks など
            if (name.Contains("ladder") ||
                name.Contains("rock") ||
                name.Contains("boulder") ||
                name.Contains("stone") ||
                name.Contains("hatch") ||
                name.Contains("entrance") ||
                name.Contains("fireexit") ||
                name.Contains("door") ||
                name.Contains("fence") ||
                name.Contains("pipe") ||
                name.Contains("beam") ||
                name.Contains("cliff"))
            {
                // Structural names such as "Door" or "Rock" are disabled only when the path also
                // hints at world content. A door under "systems/misc" survives, while one under
                // "level/..." does not.
                if (path.Contains("environment") || path.Contains("map") || path.Contains("level") || path.Contains("outside"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks from the object up to its scene root and joins the names root-first with "/". For
        /// example, root "Environment", child "Map" and object "Rock1" give
        /// "Environment/Map/Rock1". Names that themselves contain "/" are not escaped. The walk
        /// runs once per object in every sweep, so its cost grows with hierarchy depth.
        /// </summary>
        private static string GetHierarchyPath(GameObject obj)
        {
            if (obj == null) return "";
            List<string> parts = new List<string>();
            Transform current = obj.transform;
            while (current != null)
            {
                parts.Add(current.name);
                current = current.parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Only the object's own name is tested, with a case-insensitive "Practice" prefix;
        /// ancestors are not checked.
        /// </summary>
        private static bool IsPracticeObject(GameObject obj)
        {
            if (obj == null) return false;
            string name = obj.name ?? "";
            return name.StartsWith("Practice", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when practice is inactive or the input is blank. A leading "p", "ps" or
        /// "practice" marks explicit practice input. Unprefixed text is passed with
        /// returnNullIfUnknown set, so unrecognized words return null instead of the help text.
        /// </summary>
        internal static string HandleShipTerminalPracticeCommand(string rawInput)
        {
            if (!PracticeActive) return null;
            string input = rawInput.Trim();
            if (string.IsNullOrWhiteSpace(input)) return null;

            // The split limit of 2 keeps the argument text whole. For example, "p entity x 3"
            // yields "p" and "entity x 3". A bare "p" becomes "help".
            string[] parts = input.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string first = parts.Length != 0 ? Normalize(parts[0]) : "";
            bool prefixed = first == "p" || first == "ps" || first == "practice";
            string body = prefixed ? (parts.Length >= 2 ? parts[1].Trim() : "help") : input;
            return HandlePracticeCommandBody(body, !prefixed);
        }

        /// <summary>
        /// Splits off the first word, normalizes it, and switches over its aliases, passing the
        /// trimmed remainder to the handler. Some cases branch on the remainder. "data" chooses
        /// entity, item or scrap text, else the index. "delete" with "item" or "items" clears
        /// dropped items, else deletes enemies with "all" as the default, so "del" alone removes
        /// all enemies. "hp" with an argument sets health and without one heals. Unmatched words go
        /// to HandleCompactPracticeCommand; if that returns null, the result is null or the
        /// unknown-command text followed by help.
        /// </summary>
        private static string HandlePracticeCommandBody(string commandText, bool returnNullIfUnknown = false) { if (string.IsNullOrWhiteSpace(commandText)) { commandText = "help"; } string[] parts = commandText.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries); string commandName = Normalize(parts[0]); string rest = parts.Length >= 2 ? parts[1].Trim() : ""; switch (commandName) { case "help": case "h": return GetPracticeTerminalHelpText(); case "jp": case "ja": case "japanese": case "en": case "eng": case "english": return "Language switching has been removed. Use help."; case "regen": case "regenerate": case "arena": RegenerateArenaFromCommand(); return "Practice arena regenerated. The Practice NavMesh inside the red enemy area was also rebuilt."; case "flip": case "front": case "direction": FlipArenaDirectionFromCommand(); return "Practice arena direction flipped and regenerated. If the arena is behind the ship, use flip once more."; case "data": case "dat": if (Normalize(rest) == "entity" || Normalize(rest) == "entities" || Normalize(rest) == "enemy" || Normalize(rest) == "enemies") { return GetEntityDataText(); } if (Normalize(rest) == "item" || Normalize(rest) == "items" || Normalize(rest) == "store" || Normalize(rest) == "stores") { return GetStoreItemDataText(); } if (Normalize(rest) == "scrap" || Normalize(rest) == "scraps") { return GetScrapDataText(); } return GetPracticeDataIndexText(); case "datae": case "entitydata": case "enemydata": return GetEntityDataText(); case "datai": case "itemdata": case "storedata": case "storeitems": return GetStoreItemDataText(); case "datas": case "scrapdata": case "scrapsdata": return GetScrapDataText(); case "dumpenemies": case "dumpenemy": return DumpEnemyTypesToLog(); case "dumpitems": case "dumpitem": return DumpItemsToLog(); case "entity": case "enemy": case "ent": return SpawnEnemyCommand(rest); case "delete": case "del": case "clear": if (Normalize(rest) == "item" || Normalize(rest) == "items") { return DeleteDroppedItemsCommand(); } return DeleteEnemyCommand(string.IsNullOrWhiteSpace(rest) ? "all" : rest); case "deli": case "delitem": case "deleteitem": case "clearitem": case "clearitems": return DeleteDroppedItemsCommand(); case "store": case "sto": case "item": case "scrap": return SpawnPracticeItemCommand(rest); case "reset": case "recall": case "back": return ResetAllEnemiesToRespawnPoint(); case "heal": case "recover": return FullHealLocalPlayerCommand(); case "hp": case "health": if (!string.IsNullOrWhiteSpace(rest)) { return SetLocalPlayerHealthCommand(rest); } return FullHealLocalPlayerCommand(); case "sethp": case "sethealth": case "lowhp": return SetLocalPlayerHealthCommand(rest); case "dmg": case "damage": case "hurt": return DamageLocalPlayerCommand(rest); case "stats": case "stat": return TogglePracticeStatsOverlayCommand(); case "hb": case "hit": case "hitbox": case "hitboxes": return TogglePracticeHitboxOverlayCommand(); case "cmdtest": case "commandtest": return CommandSelfTestCommand(); case "aidiag": case "enemyai": case "enemydiag": return GetEnemyAiDiagnosticCommand(); case "god": case "godmode": case "inv": case "invincible": case "immortal": return ToggleLocalPlayerInvincibleCommand(); case "fixhands": case "freehands": return FixHandsCommand(); case "handstate": case "hands": return GetHandStateCommand(); case "invstate": case "godstate": return GetInvStateCommand(); case "cage": return SetEnemyOnlyCageCommand(rest); case "leash": return SetEnemyLeashCommand(rest); case "rescue": case "autorescue": return SetAutoRescueCommand(rest); case "crit": case "critical": case "critinjury": return SetCriticalInjuryCommand(rest); case "critfix": case "clearcrit": case "criticalfix": return ForceCriticalVisualClearCommand(); case "critfx": case "critvisual": case "criticalvisual": return SetCriticalVisualHealthGateCommand(rest); case "manstate": case "manediag": return GetManeaterStateCommand(); case "maninspect": case "manins": case "manmethods": case "manfields": return GetManeaterInspectCommand(commandName == "manmethods" ? "methods" : commandName == "manfields" ? "fields" : rest); case "manreset": case "manfix": return ResetManeaterStateCommand(); case "manfresh": return SetManeaterHardRefreshCommand(rest); case "manadult": case "adultman": case "manvisualadult": return SetManeaterForceAdultCommand(rest); case "manadultrespawn": case "manadultrefresh": case "adultrespawn": return SetManeaterAdultRespawnCommand(rest); case "jesfix": case "jesterfix": case "jesaggro": case "jesteraggro": return SetJesterPracticeAggroCommand(rest); case "jesreset": case "jesternoreset": return SetJesterPracticeNoResetCommand(rest); case "tulphys": case "tulipphys": return SetTulipPhysicsDiagnosticCommand(rest); case "tulguard": case "tulipguard": return SetTulipBoundaryGuardCommand(rest); case "hideout": case "stealthout": case "outsidehide": return SetHideOutsidePlayersCommand(rest); case "diag": return GetAllDiagnosticStatus(); case "language": case "lang": case "lan": return "Language switching has been removed. Use help."; default: string compactResult = HandleCompactPracticeCommand(commandText, true, true); if (compactResult != null) return compactResult; if (returnNullIfUnknown) return null; return "Unknown Practice command: " + commandText + "\n\n" + GetPracticeTerminalHelpText(); } }
    }
}
