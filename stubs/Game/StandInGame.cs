// Stand-in for the host's part: the loader's start-up, a game hosted on the ship, landing,
// leaving, and what the local player does (keys, typing, damage, walking). Used by the example
// and the tests. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>
    /// Builds and drives a minimal hosted session as a bare scene graph. Host creates the ship,
    /// terminal, round and time systems, the HUD canvas and one player, and fills in each reference
    /// the game scripts read. It registers that player both in StartOfRound.allPlayerScripts and as
    /// the GameNetworkManager's local controller, and every player helper reaches it through
    /// LocalPlayer. Land only works after Host, because it finds the "Environment" and "Systems"
    /// objects by name, so renaming either in Host breaks it. Each helper returns quietly when its
    /// target is absent, and TakeTips empties the HUD's tip list, so each tip is reported once.
    /// </summary>
    public static class StandInGame
    {
        public static PlayerControllerB LocalPlayer => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        public static bool InGame => StartOfRound.Instance != null;

        /// <summary>As the loader does: a kept GameObject with the plug-in class added to it.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) Time.RunFrame();
        }

        /// <summary>Hosts a new game: the ship with its terminal, the HUD and the local player.</summary>
        public static void Host()
        {
            if (InGame)
            {
                // Leaving takes the menu's frame before the new game exists.
                Leave();
                RunFrames(1);
            }
            GameAssets.EnsureCreated();
            new GameObject("NetworkManager", typeof(NetworkManager));
            GameNetworkManager network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();

            GameObject environment = new GameObject("Environment");
            GameObject ship = Child(environment, "HangarShip", Vector3.zero);
            Solid(Child(ship, "ShipFloor", new Vector3(0f, -0.25f, 0f)), new Vector3(12f, 0.5f, 20f));
            GameObject terminalObject = Child(ship, "Terminal", new Vector3(3f, 1f, 4f));
            Solid(terminalObject, new Vector3(1f, 2f, 1f));
            Terminal terminal = terminalObject.AddComponent<Terminal>();
            terminal.screenText = Child(terminalObject, "ScreenText", Vector3.zero).AddComponent<TMP_InputField>();
            terminal.terminalTrigger = Child(terminalObject, "TerminalTrigger", Vector3.zero).AddComponent<InteractTrigger>();
            terminal.buyableItemsList = GameAssets.StoreItems.ToArray();
            GameObject lighting = Child(environment, "Lighting", new Vector3(0f, 50f, 0f));
            Animator sun = Child(lighting, "SunAnimContainer", Vector3.zero).AddComponent<Animator>();
            sun.AddParameter("timeOfDay", AnimatorControllerParameterType.Float);

            GameObject systems = new GameObject("Systems");
            StartOfRound round = Child(systems, "StartOfRound", Vector3.zero).AddComponent<StartOfRound>();
            round.levels = new[] { GameAssets.Level };
            round.currentLevel = GameAssets.Level;
            round.elevatorTransform = ship.transform;
            RoundManager roundManager = Child(systems, "RoundManager", Vector3.zero).AddComponent<RoundManager>();
            roundManager.currentLevel = GameAssets.Level;
            roundManager.moldManager = Child(systems, "MoldSpreadManager", Vector3.zero).AddComponent<MoldSpreadManager>();
            roundManager.moldManager.moldContainer = Child(systems, "MoldContainer", Vector3.zero).transform;
            Child(systems, "TimeOfDay", Vector3.zero).AddComponent<TimeOfDay>().sunAnimator = sun;

            GameObject canvasObject = Child(Child(systems, "UI", Vector3.zero), "Canvas", new Vector3(0f, 0f, 0f));
            canvasObject.AddComponent<Canvas>();
            HUDManager hud = canvasObject.AddComponent<HUDManager>();
            hud.HUDAnimator = canvasObject.AddComponent<Animator>();
            foreach (string trigger in new[] { "takeDamage", "CriticalHit", "HealFromCritical" }) hud.HUDAnimator.AddParameter(trigger, AnimatorControllerParameterType.Trigger);
            hud.selfRedCanvasGroup = Child(canvasObject, "SelfRed", Vector3.zero).AddComponent<CanvasGroup>();
            hud.selfRedCanvasGroup.alpha = 0f;
            hud.CriticalInjuryAudioSustain = canvasObject.AddComponent<AudioSource>();
            hud.chatTextField = Child(canvasObject, "ChatInput", Vector3.zero).AddComponent<TMP_InputField>();
            TextMeshProUGUI chatText = Child(canvasObject, "ChatText", Vector3.zero).AddComponent<TextMeshProUGUI>();
            chatText.font = GameAssets.HudFont;
            chatText.text = "";
            GameObject sprintMeter = new GameObject("SprintMeter", typeof(RectTransform));
            sprintMeter.transform.SetParent(canvasObject.transform, false);
            sprintMeter.transform.localPosition = new Vector3(100f, 900f, 0f);
            Image sprintImage = sprintMeter.AddComponent<Image>();

            GameObject playerObject = new GameObject("Player");
            playerObject.transform.position = new Vector3(0f, 0.1f, 0f);
            playerObject.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            Child(playerObject, "PlayerModel", Vector3.zero).AddComponent<Animator>().AddParameter("Limp", AnimatorControllerParameterType.Bool);
            PlayerControllerB player = playerObject.AddComponent<PlayerControllerB>();
            player.playerUsername = "Host";
            player.sprintMeterUI = sprintImage;
            round.allPlayerScripts = new[] { player };
            network.localPlayerController = player;
        }

        /// <summary>Lands: the moon's map and the dungeon appear, then the floor hook runs.</summary>
        public static void Land()
        {
            if (!InGame) return;
            GameObject map = Child(GameObject.Find("Environment"), "Map", Vector3.zero);
            Solid(Child(map, "OutsideGround", new Vector3(0f, -6f, 40f)), new Vector3(200f, 1f, 200f));
            Solid(Child(map, "Rock01", new Vector3(30f, -4f, 10f)), new Vector3(4f, 4f, 4f));
            Solid(Child(Child(map, "ModelsIntroScene", Vector3.zero), "Hill", new Vector3(-40f, -4f, 60f)), new Vector3(20f, 6f, 20f));
            Child(map, "MoonTerrain", new Vector3(0f, -6f, 0f)).AddComponent<Terrain>();
            Child(map, "DustStorm", new Vector3(0f, 5f, 40f)).AddComponent<LocalVolumetricFog>();
            GameObject dungeon = Child(Child(GameObject.Find("Systems"), "LevelGeneration", Vector3.zero), "LevelGenerationRoot", new Vector3(0f, -200f, 0f));
            Solid(Child(dungeon, "Tile01", Vector3.zero), new Vector3(20f, 1f, 20f));
            foreach (Item item in GameAssets.DungeonLoot)
                Object.Instantiate(item.spawnPrefab, dungeon.transform.position + Vector3.up, Quaternion.identity).GetComponent<NetworkObject>().Spawn();
            RoundManager.Instance.GeneratedFloorPostProcessing();
        }

        /// <summary>Leaves the game, back to the menu: the scene's objects are destroyed.</summary>
        public static void Leave()
        {
            SceneRegistry.Unload();
        }

        public static void PressKey(Key key) => Keyboard.current.Press(key);

        /// <summary>Types the text into the ship terminal and submits it; returns the screen.</summary>
        public static string TypeInTerminal(string text)
        {
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            if (terminal == null) return "";
            terminal.screenText.text += (terminal.screenText.text.Length > 0 ? "\n" : "") + text;
            terminal.textAdded = text.Length;
            terminal.OnSubmit();
            return terminal.screenText.text;
        }

        /// <summary>Types the text into the chat and submits it.</summary>
        public static void TypeInChat(string text)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null) return;
            if (LocalPlayer != null) LocalPlayer.isTypingChat = true;
            hud.chatTextField.text = text;
            hud.SubmitChat();
        }

        /// <summary>The HUD tips shown since the last call, as "header: body".</summary>
        public static List<string> TakeTips()
        {
            if (HUDManager.Instance == null) return new List<string>();
            List<string> tips = HUDManager.Instance.shownTips.ToList();
            HUDManager.Instance.shownTips.Clear();
            return tips;
        }

        public static void DamageLocalPlayer(int damage) => LocalPlayer?.DamagePlayer(damage);
        /// <summary>
        /// The game kills the local player: an enemy within four units (across the ground) does it
        /// with its own kill, if it has one; otherwise the player just dies.
        /// </summary>
        public static void KillLocalPlayer()
        {
            PlayerControllerB player = LocalPlayer;
            if (player == null) return;
            EnemyAI killer = Object.FindObjectsOfType<EnemyAI>().Where(e => !e.isEnemyDead && Across(e.transform.position, player.transform.position) <= 4f)
                .OrderBy(e => Across(e.transform.position, player.transform.position)).FirstOrDefault();
            if (killer == null || !killer.TryKillPlayerInReach(player)) player.KillPlayer(Vector3.zero);
        }
        public static void DropLocalPlayer() { if (LocalPlayer != null) LocalPlayer.transform.position += Vector3.down * 50f; }
        public static void WalkLocalPlayer(float dx, float dz) { if (LocalPlayer != null) LocalPlayer.transform.position += new Vector3(dx, 0f, dz); }

        /// <summary>An audible noise at the local player: each enemy within 30 units hears it.</summary>
        public static void MakeNoiseAtLocalPlayer()
        {
            if (LocalPlayer == null) return;
            Vector3 position = LocalPlayer.transform.position;
            foreach (EnemyAI enemy in Object.FindObjectsOfType<EnemyAI>())
                if (Vector3.Distance(enemy.transform.position, position) <= 30f) enemy.DetectNoise(position, 1f);
        }

        /// <summary>The screen: HUD texts, the player, live enemies, loose items, Practice objects.</summary>
        public static List<string> Look()
        {
            List<string> lines = new List<string>();
            foreach (TextMeshProUGUI text in Object.FindObjectsOfType<TextMeshProUGUI>())
                if (text.isActiveAndEnabled && text.GetComponentInParent<Canvas>() != null && !string.IsNullOrEmpty(text.text))
                    lines.Add("hud " + text.text.Replace("\n", " "));
            PlayerControllerB player = LocalPlayer;
            if (player != null)
                lines.Add($"player health={player.health} dead={player.isPlayerDead} critical={player.criticallyInjured} pos={player.transform.position}");
            foreach (EnemyAI enemy in Object.FindObjectsOfType<EnemyAI>())
                lines.Add($"enemy {enemy.GetType().Name} '{enemy.enemyType?.enemyName}' state={enemy.currentBehaviourStateIndex} target={(enemy.targetPlayer != null ? enemy.targetPlayer.playerUsername : "none")} pos={enemy.transform.position}");
            foreach (GrabbableObject item in Object.FindObjectsOfType<GrabbableObject>())
                if (!item.isHeld) lines.Add($"item '{item.itemProperties?.itemName}' pos={item.transform.position}");
            foreach (IGrouping<string, GameObject> group in Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith("Practice", StringComparison.OrdinalIgnoreCase)).GroupBy(g => g.name).OrderBy(g => g.Key))
                lines.Add($"object {group.Key} x{group.Count()}");
            return lines;
        }

        static float Across(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        internal static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            GameObject child = new GameObject(name);
            if (parent != null) child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        /// <summary>A visible box of the given size: a renderer and a box collider.</summary>
        internal static GameObject Solid(GameObject obj, Vector3 size)
        {
            obj.AddComponent<MeshRenderer>();
            obj.AddComponent<BoxCollider>().size = size;
            return obj;
        }
    }
}
