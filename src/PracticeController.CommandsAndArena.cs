/*
 * Turns typed practice commands into actions and builds the practice arena that some of those
 * commands regenerate or flip. HandleCompactPracticeCommand is the one dispatcher. It tries
 * word-plus-argument forms first, then diagnostics and data words, then fixed words and prefixes.
 * Last, it reads a name and a count and tries an enemy spawn before an item spawn. Arena building
 * goes through TryCreatePracticeArenaSafely, which can clear the previous arena, then lays out a
 * platform, walls, an enemy zone, AI nodes and a nav mesh relative to the ship, and only then sets
 * ArenaCreated. The static fields hold the arena geometry and the registered objects that
 * clearing, respawning and enemy placement read later.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TMPro;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        // Command coverage: this static class handles in-practice commands coming from Terminal.ParsePlayerSentence
        // and Chat/Terminal command wrappers. It intentionally keeps the command parser compact and data-driven.

        internal static Vector3 PracticeAreaCenter = Vector3.zero;
        /// <summary>
        /// Set on each arena build to 46 units ahead of the ship, at the platform's center height.
        /// It stays at zero until the first build.
        /// </summary>
        internal static Vector3 EnemyAreaCenter = Vector3.zero;
        private const float ManeaterPracticeAttackSpeed = 26f;
        // Platform thickness / top Y
        private const float PlatformThickness = 0.6f;

        // The platform is generated from the ship's world position, with its top placed below the ship floor.
        // Enemies use the Y below the platform top for spawn/AI height.
        private const float PlatformTopOffsetFromShip = -2.05f;
        // Enemy spawn/hunting area setting.
        private const float EnemyAreaNearEdgeFromShip = 20f;
        // Player respawn distance in front of the ship.
        private const float PlayerRespawnDistanceFromShip = 14f;
        ///////
        // Practice arena
        ///////

        internal static bool PracticeActive = false;
        /// <summary>
        /// Set true only after a full build returns without throwing, and reset to false when the
        /// old arena is cleared, so a rebuild that throws leaves it false.
        /// GetPracticePlayerRespawnPosition reads it to choose between arena and ship-based
        /// placement.
        /// </summary>
        internal static bool ArenaCreated = false;
        /// <summary>
        /// Every object built for the arena must be added here through RegisterArenaObject, because
        /// ClearArenaObjects only removes what this list holds.
        /// </summary>
        private static readonly List<GameObject> ArenaObjects = new List<GameObject>();
        private static readonly List<GameObject> PracticeSpawnedUtilityObjects = new List<GameObject>();
        /// <summary>
        /// Each successful arena build re-arms the loose item cleanup: the done flag goes back to
        /// false and the due time is set five realtime seconds after the build.
        /// </summary>
        private static bool initialLooseItemCleanupDone = false;
        private static float initialLooseItemCleanupAt = 0f;
        /// <summary>
        /// Both are overwritten on every build: 60 gives the 120 by 120 platform and 26 gives the
        /// 52 by 52 enemy zone.
        /// </summary>
        internal static float PracticeAreaHalfSize = 60f;
        internal static float EnemyAreaHalfSize = 26f;
        /// <summary>
        /// Horizontal unit axes of the arena, copied from the practice forward and right computed
        /// at build time. Respawn placement uses EnemyAreaForward once ArenaCreated is true.
        /// </summary>
        private static Vector3 EnemyAreaForward = Vector3.forward;
        private static Vector3 EnemyAreaRight = Vector3.right;
        /// <summary>
        /// Picks whether the arena extends along the ship's right or its left. The flip command
        /// toggles it and rebuilds, and the value persists for later builds.
        /// </summary>
        private static bool UseInvertedShipRightAsFront = false;

        /// <summary>
        /// Realtime before which a non-forced arena build is refused. Every attempt that gets past
        /// the active and cooldown checks moves it two seconds ahead.
        /// </summary>
        private static float nextArenaAttemptTime = 0f;

        /// <summary>
        /// Emptied together with ArenaObjects whenever the arena is cleared.
        /// </summary>
        private static readonly List<Collider> EnemyBoundaryWallColliders = new List<Collider>();
        /// <summary>
        /// Returns the reply text for a command, or null when returnNullIfUnknown is set and the
        /// input is not handled. Matching runs in a fixed order: argument switch, AI diagnostics,
        /// data words, fixed words and prefixes, then the name-and-count spawn fallback. An earlier
        /// match always wins over a later one.
        /// </summary>
        internal static string HandleCompactPracticeCommand(string rawInput, bool returnNullIfUnknown, bool allowDataCommands = true)
        {
            // Device-agnostic Practice command entry point.
            // Terminal uses this through Terminal.ParsePlayerSentence, while Chat uses this through
            // the HUD chat submit before it is sent, so /... and terminal- can share command behavior.
            // Both entries keep help/data/dump*; allowDataCommands=false leaves them to the caller.
            if (!PracticeActive)
            {
                // Returning null instead of a message lets the caller treat the input as not a
                // practice command.
                return returnNullIfUnknown ? null : "Practice mode is not active.";
            }

            string raw = rawInput.Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return returnNullIfUnknown ? null : "Empty command.";
            }

            // The whole line is matched through normalized, while firstToken and firstArg split at
            // the first space. For "sethp 10", firstToken is the normalized "sethp" and firstArg
            // is "10".
            string normalized = Normalize(raw);
            string[] firstParts = raw.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string firstToken = firstParts.Length > 0 ? Normalize(firstParts[0]) : "";
            string firstArg = firstParts.Length >= 2 ? firstParts[1].Trim() : "";

            // Numeric player-state commands must be checked before the generic count parser.
            // Use firstToken/normalized so " sethp 10", "sethp 10", and " hp 10" all work the same.
            if (!string.IsNullOrWhiteSpace(firstArg))
            {
                // This switch runs only when text follows the first word. A bare "hp" skips it and
                // later heals fully, while "hp 10" lands here and sets HP to 10. In the same way,
                // "delete" alone clears all enemies below, but "delete mas" is handled here by
                // argument.
                switch (firstToken)
                {
                    case "hp":
                    case "health":
                    case "sethp":
                    case "sethealth":
                    case "lowhp":
                        return SetLocalPlayerHealthCommand(firstArg);
                    case "dmg":
                    case "damage":
                    case "hurt":
                        return DamageLocalPlayerCommand(firstArg);
                    case "entity":
                    case "enemy":
                    case "ent":
                        return SpawnEnemyCommand(firstArg);
                    // With an argument these spawn an item. A bare "store" is instead answered by
                    // the store data listing further down when data commands are allowed.
                    case "store":
                    case "sto":
                    case "item":
                    case "scrap":
                        return SpawnPracticeItemCommand(firstArg);
                    case "delete":
                    case "del":
                    case "clear":
                        return DeleteEnemyCommand(firstArg);
                    // Delegate state/debug commands with arguments to the full command parser.
                    case "cage":
                    case "leash":
                    case "rescue":
                    case "autorescue":
                    case "crit":
                    case "critical":
                    case "critinjury":
                    case "critfx":
                    case "critvisual":
                    case "criticalvisual":
                    case "maninspect":
                    case "manins":
                    case "manmethods":
                    case "manfields":
                    case "manfresh":
                    case "manadult":
                    case "adultman":
                    case "manvisualadult":
                    case "manadultrespawn":
                    case "manadultrefresh":
                    case "adultrespawn":
                    case "jesfix":
                    case "jesterfix":
                    case "jesaggro":
                    case "jesteraggro":
                    case "tulphys":
                    case "tulipphys":
                    case "tulguard":
                    case "tulipguard":
                    case "hideout":
                    case "stealthout":
                    case "outsidehide":
                        return HandlePracticeCommandBody(raw, false);
                }
            }

            // AI diagnostics must work even when they go through the compact parser first.
            if (firstToken == "aidig" || firstToken == "aisig")
            {
                return GetEnemyAiDiagnosticCommand();
            }

            // When data commands are disallowed, these words are not answered here and fall
            // through to the later branches.
            if (allowDataCommands)
            {
                if (normalized == "help" || normalized == "h")
                {
                    return GetPracticeTerminalHelpText();
                }
                else if (normalized == "data" || normalized == "dat")
                {
                    return GetPracticeDataIndexText();
                }
                else if (normalized == "datae" || normalized == "entitydata" || normalized == "enemydata")
                {
                    return GetEntityDataText();
                }
                else if (normalized == "datai" || normalized == "itemdata" || normalized == "items" || normalized == "store" || normalized == "stores")
                {
                    return GetStoreItemDataText();
                }
                else if (normalized == "datas" || normalized == "scrapdata" || normalized == "scrap" || normalized == "scraps")
                {
                    return GetScrapDataText();
                }
                else if (normalized == "dumpenemies" || normalized == "dumpenemy")
                {
                    return DumpEnemyTypesToLog();
                }
                else if (normalized == "dumpitems" || normalized == "dumpitem")
                {
                    return DumpItemsToLog();
                }
            }

            // From here the whole normalized text is compared, exactly or by prefix. Bare words
            // such as "delete" or "hp" reach this chain because the switch above needs an
            // argument.
            if (normalized == "regen" || normalized == "regenerate" || normalized == "arena")
            {
                // Forced rebuild: ignoreDelay skips the two second cooldown and clearOldArena
                // removes the previous arena first.
                RegenerateArenaFromCommand();
                return "Practice arena regenerated.";
            }
            else if (normalized == "flip" || normalized == "front" || normalized == "direction")
            {
                FlipArenaDirectionFromCommand();
                return "Practice arena direction flipped and regenerated.";
            }
            else if (normalized == "delete" || normalized == "del" || normalized == "clear" || normalized == "deleteall" || normalized == "delall")
            {
                return DeleteAllEnemiesAndCorpses();
            }
            else if (normalized == "deli" || normalized == "deleteitem" || normalized == "deleteitems" || normalized == "delitem" || normalized == "clearitem" || normalized == "clearitems")
            {
                return DeleteDroppedItemsCommand();
            }
            else if (normalized == "reset" || normalized == "recall" || normalized == "back")
            {
                return ResetAllEnemiesToRespawnPoint();
            }
            else if (normalized == "heal" || normalized == "recover")
            {
                return FullHealLocalPlayerCommand();
            }
            else if (normalized == "hp" || normalized == "health")
            {
                // Without a number, "hp" or "health" means a full heal. With a number, the switch
                // above has already sent them to SetLocalPlayerHealthCommand.
                return FullHealLocalPlayerCommand();
            }
            else if (normalized.StartsWith("sethp ", StringComparison.Ordinal) ||
                     normalized.StartsWith("sethealth ", StringComparison.Ordinal) ||
                     normalized.StartsWith("lowhp ", StringComparison.Ordinal) ||
                     normalized.StartsWith("hp ", StringComparison.Ordinal) ||
                     normalized.StartsWith("health ", StringComparison.Ordinal))
            {
                // The argument is cut from raw, not normalized, by the length of the matched word
                // plus its space, so it is passed as typed. Examples: "sethealth 25" cuts 10
                // characters to give "25", and "hp 10" cuts 3 to give "10". Math.Min keeps
                // Substring from running past the end.
                string hpArg = normalized.StartsWith("sethealth ", StringComparison.Ordinal)
                    ? raw.Substring(Math.Min(raw.Length, 10)).Trim()
                    : normalized.StartsWith("sethp ", StringComparison.Ordinal)
                        ? raw.Substring(Math.Min(raw.Length, 6)).Trim()
                        : normalized.StartsWith("lowhp ", StringComparison.Ordinal)
                            ? raw.Substring(Math.Min(raw.Length, 6)).Trim()
                            : normalized.StartsWith("health ", StringComparison.Ordinal)
                                ? raw.Substring(Math.Min(raw.Length, 7)).Trim()
                                : raw.Substring(Math.Min(raw.Length, 3)).Trim();
                return SetLocalPlayerHealthCommand(hpArg);
            }
            else if (normalized.StartsWith("dmg ", StringComparison.Ordinal) ||
                     normalized.StartsWith("damage ", StringComparison.Ordinal) ||
                     normalized.StartsWith("hurt ", StringComparison.Ordinal))
            {
                // Cut lengths are 7 for "damage ", 5 for "hurt " and 4 for "dmg ". For example,
                // "hurt 40" yields "40".
                string dmgArg = normalized.StartsWith("damage ", StringComparison.Ordinal)
                    ? raw.Substring(Math.Min(raw.Length, 7)).Trim()
                    : raw.Substring(Math.Min(raw.Length, normalized.StartsWith("hurt ", StringComparison.Ordinal) ? 5 : 4)).Trim();
                return DamageLocalPlayerCommand(dmgArg);
            }
            else if (normalized == "stats" || normalized == "stat")
            {
                return TogglePracticeStatsOverlayCommand();
            }
            else if (normalized == "hb" || normalized == "hit" || normalized == "hitbox" || normalized == "hitboxes")
            {
                return TogglePracticeHitboxOverlayCommand();
            }
            else if (normalized == "cmdtest" || normalized == "commandtest")
            {
                return CommandSelfTestCommand();
            }
            else if (normalized == "aidiag" || normalized == "enemyai" || normalized == "enemydiag")
            {
                return GetEnemyAiDiagnosticCommand();
            }
            else if (normalized == "god" || normalized == "godmode" || normalized == "inv" || normalized == "invincible" || normalized == "immortal")
            {
                return ToggleLocalPlayerInvincibleCommand();
            }
            else if (normalized == "fixhands" || normalized == "freehands")
            {
                return FixHandsCommand();
            }
            else if (normalized == "handstate" || normalized == "hands")
            {
                return GetHandStateCommand();
            }
            else if (normalized == "invstate" || normalized == "godstate")
            {
                return GetInvStateCommand();
            }
            else if (normalized == "manstate" || normalized == "manediag")
            {
                return GetManeaterStateCommand();
            }
            else if (normalized == "maninspect" || normalized == "manins" || normalized == "manmethods" || normalized == "manfields")
            {
                // The bare words choose the inspection mode: manmethods maps to "methods",
                // manfields to "fields", and maninspect or manins to an empty argument.
                string maninspectArg = normalized == "manmethods" ? "methods" : (normalized == "manfields" ? "fields" : "");
                return GetManeaterInspectCommand(maninspectArg);
            }
            else if (normalized == "manfresh" || normalized.StartsWith("manfresh ", StringComparison.Ordinal))
            {
                // Cuts the 8 characters of "manfresh", so the bare word passes an empty argument.
                string manfreshArg = normalized == "manfresh" ? "" : raw.Substring(Math.Min(raw.Length, 8)).Trim();
                return SetManeaterHardRefreshCommand(manfreshArg);
            }
            else if (normalized == "manadult" || normalized.StartsWith("manadult ", StringComparison.Ordinal) ||
                     normalized == "adultman" || normalized.StartsWith("adultman ", StringComparison.Ordinal) ||
                     normalized == "manvisualadult" || normalized.StartsWith("manvisualadult ", StringComparison.Ordinal))
            {
                // "manadult" and "adultman" both have 8 letters and "manvisualadult" has 14. The
                // length check gives an empty argument when nothing follows the word.
                int prefixLen = normalized.StartsWith("manvisualadult", StringComparison.Ordinal) ? 14 : 8;
                string manadultArg = raw.Length > prefixLen ? raw.Substring(prefixLen).Trim() : "";
                return SetManeaterForceAdultCommand(manadultArg);
            }
            else if (normalized == "manadultrespawn" || normalized.StartsWith("manadultrespawn ", StringComparison.Ordinal) ||
                     normalized == "manadultrefresh" || normalized.StartsWith("manadultrefresh ", StringComparison.Ordinal) ||
                     normalized == "adultrespawn" || normalized.StartsWith("adultrespawn ", StringComparison.Ordinal))
            {
                // "manadultrespawn" and "manadultrefresh" are 15 characters and "adultrespawn" is
                // 12. These branches sit before the maninspect and cage prefix checks, so none of
                // them is swallowed by a shorter prefix later.
                int prefixLen = normalized.StartsWith("manadultrefresh", StringComparison.Ordinal) ? 15 : (normalized.StartsWith("adultrespawn", StringComparison.Ordinal) ? 12 : 15);
                string manadultArg = raw.Length > prefixLen ? raw.Substring(prefixLen).Trim() : "";
                return SetManeaterAdultRespawnCommand(manadultArg);
            }
            else if (normalized == "crit" || normalized.StartsWith("crit ", StringComparison.Ordinal) ||
                     normalized == "critical" || normalized.StartsWith("critical ", StringComparison.Ordinal) ||
                     normalized == "critinjury" || normalized.StartsWith("critinjury ", StringComparison.Ordinal))
            {
                // The longer names are tested first because they also start with "crit".
                // "critinjury 1" cuts 10 characters and "critical 1" cuts 8, while plain "crit"
                // cuts 4.
                int prefixLen = normalized.StartsWith("critinjury", StringComparison.Ordinal) ? 10 : (normalized.StartsWith("critical", StringComparison.Ordinal) ? 8 : 4);
                string critArg = raw.Length > prefixLen ? raw.Substring(prefixLen).Trim() : "";
                return SetCriticalInjuryCommand(critArg);
            }
            else if (normalized == "critfix" || normalized == "clearcrit" || normalized == "criticalfix")
            {
                return ForceCriticalVisualClearCommand();
            }
            else if (normalized == "jesfix" || normalized.StartsWith("jesfix ", StringComparison.Ordinal) ||
                     normalized == "jesterfix" || normalized.StartsWith("jesterfix ", StringComparison.Ordinal) ||
                     normalized == "jesaggro" || normalized.StartsWith("jesaggro ", StringComparison.Ordinal) ||
                     normalized == "jesteraggro" || normalized.StartsWith("jesteraggro ", StringComparison.Ordinal))
            {
                // Longest name first, so "jesteraggro" (11) is not cut as "jesaggro" (8) or
                // "jesfix" (6). "jesterfix" cuts 9.
                int prefixLen = normalized.StartsWith("jesteraggro", StringComparison.Ordinal) ? 11 : (normalized.StartsWith("jesterfix", StringComparison.Ordinal) ? 9 : (normalized.StartsWith("jesaggro", StringComparison.Ordinal) ? 8 : 6));
                string jesArg = raw.Length > prefixLen ? raw.Substring(prefixLen).Trim() : "";
                return SetJesterPracticeAggroCommand(jesArg);
            }
            else if (normalized == "jesreset" || normalized.StartsWith("jesreset ", StringComparison.Ordinal) ||
                     normalized == "jesternoreset" || normalized.StartsWith("jesternoreset ", StringComparison.Ordinal))
            {
                // jesreset and jesternoreset are not in the argument switch, so they reach this
                // branch with or without an argument.
                int prefixLen = normalized.StartsWith("jesternoreset", StringComparison.Ordinal) ? 14 : 8;
                string jesArg = raw.Length > prefixLen ? raw.Substring(prefixLen).Trim() : "";
                return SetJesterPracticeNoResetCommand(jesArg);
            }
            else if (normalized == "critfx" || normalized.StartsWith("critfx ", StringComparison.Ordinal) ||
                     normalized == "critvisual" || normalized.StartsWith("critvisual ", StringComparison.Ordinal) ||
                     normalized == "criticalvisual" || normalized.StartsWith("criticalvisual ", StringComparison.Ordinal))
            {
                // Cut lengths are 14 for "criticalvisual", 10 for "critvisual" and 6 for "critfx",
                // tested longest first because all share the "crit" start.
                int prefixLen = normalized.StartsWith("criticalvisual", StringComparison.Ordinal) ? 14 : (normalized.StartsWith("critvisual", StringComparison.Ordinal) ? 10 : 6);
                string critArg = raw.Length > prefixLen ? raw.Substring(prefixLen).Trim() : "";
                return SetCriticalVisualHealthGateCommand(critArg);
            }
            else if (normalized.StartsWith("maninspect", StringComparison.Ordinal) || normalized.StartsWith("manins", StringComparison.Ordinal))
            {
                // Only prefixed forms not matched exactly above arrive here. The argument is
                // whatever follows the first 10 characters for maninspect or the first 6 for
                // manins.
                string maninspectArg = normalized.StartsWith("maninspect", StringComparison.Ordinal)
                    ? raw.Substring(Math.Min(raw.Length, 10)).Trim()
                    : raw.Substring(Math.Min(raw.Length, 6)).Trim();
                return GetManeaterInspectCommand(maninspectArg);
            }
            else if (normalized == "diag")
            {
                return GetAllDiagnosticStatus();
            }
            else if (normalized.StartsWith("cage", StringComparison.Ordinal))
            {
                // Any normalized text starting with "cage" matches. The argument is whatever
                // follows the four letters, and it is empty for the bare word.
                string arg = raw.Length > 4 ? raw.Substring(4).Trim() : "";
                return SetEnemyOnlyCageCommand(arg);
            }
            else if (normalized.StartsWith("leash", StringComparison.Ordinal))
            {
                string arg = raw.Length > 5 ? raw.Substring(5).Trim() : "";
                return SetEnemyLeashCommand(arg);
            }
            else if (normalized.StartsWith("rescue", StringComparison.Ordinal) || normalized.StartsWith("autorescue", StringComparison.Ordinal))
            {
                // "autorescue" cuts 10 characters and "rescue" cuts 6. "autorescue" does not start
                // with "rescue", so each word reaches its own cut.
                string arg = normalized.StartsWith("autorescue", StringComparison.Ordinal)
                    ? raw.Substring(Math.Min(raw.Length, 10)).Trim()
                    : raw.Substring(Math.Min(raw.Length, 6)).Trim();
                return SetAutoRescueCommand(arg);
            }
            else if (normalized.StartsWith("tulphys", StringComparison.Ordinal) || normalized.StartsWith("tulipphys", StringComparison.Ordinal))
            {
                string arg = normalized.StartsWith("tulipphys", StringComparison.Ordinal)
                    ? raw.Substring(Math.Min(raw.Length, 9)).Trim()
                    : raw.Substring(Math.Min(raw.Length, 7)).Trim();
                // "tulipphys" cuts 9 characters and "tulphys" cuts 7.
                return SetTulipPhysicsDiagnosticCommand(arg);
            }
            else if (normalized.StartsWith("tulguard", StringComparison.Ordinal) || normalized.StartsWith("tulipguard", StringComparison.Ordinal))
            {
                string arg = normalized.StartsWith("tulipguard", StringComparison.Ordinal)
                    ? raw.Substring(Math.Min(raw.Length, 10)).Trim()
                    : raw.Substring(Math.Min(raw.Length, 8)).Trim();
                // "tulipguard" cuts 10 characters and "tulguard" cuts 8.
                return SetTulipBoundaryGuardCommand(arg);
            }
            else if (normalized == "diaglog" || normalized == "diagpath")
            {
                return "Diagnostic log: " + PracticeDiagnosticFile.LogPath;
            }
            else if (normalized.StartsWith("hideout", StringComparison.Ordinal) || normalized.StartsWith("stealthout", StringComparison.Ordinal) || normalized.StartsWith("outsidehide", StringComparison.Ordinal))
            {
                // Cut lengths are 11 for "outsidehide", 10 for "stealthout" and 7 for "hideout".
                string arg = normalized.StartsWith("outsidehide", StringComparison.Ordinal)
                    ? raw.Substring(Math.Min(raw.Length, 11)).Trim()
                    : raw.Substring(Math.Min(raw.Length, normalized.StartsWith("stealthout", StringComparison.Ordinal) ? 10 : 7)).Trim();
                return SetHideOutsidePlayersCommand(arg);
            }
            else if (firstParts.Length == 1 && (normalized == "jes2" || normalized == "jester2"))
            {
                return "jes2 has been removed. Use jes.";
            }

            // Compact syntax: name + count. Examples: "mas 3", "gbar2", "jes1".
            ParsedCommand pc = ParseCompactNameAndCount(raw);
            // An empty name means the fallback parser found no command word to try.
            if (string.IsNullOrWhiteSpace(pc.Name))
            {
                return returnNullIfUnknown ? null : "Unknown command: " + rawInput;
            }

            // Enemy definitions are tried before items, so a name known as both spawns the enemy.
            TryResolveEnemyTypes();
            EnemyDefinition enemy = FindEnemyDefinition(pc.Name);
            if (enemy != null)
            {
                // Rebuilds the command with the enemy's primary alias and the parsed count. For
                // example, "mas3" read as name "mas" and count 3 goes through the normal spawn
                // command as that alias followed by 3.
                return SpawnEnemyCommand(string.Format("{0} {1}", enemy.PrimaryAlias, pc.Count));
            }

            string itemResult = SpawnPracticeItemCommand(string.Format("{0} {1}", pc.Name, pc.Count));
            // Only a reply starting with "Unknown item" (any case) counts as a miss. Any other
            // reply, including other failures, is returned as the answer.
            if (!itemResult.StartsWith("Unknown item", StringComparison.OrdinalIgnoreCase))
            {
                return itemResult;
            }

            return returnNullIfUnknown ? null : "Unknown command: " + rawInput;
        }

        /// <summary>
        /// Fixed guide text. The words it lists are the aliases matched by
        /// HandleCompactPracticeCommand and its spawn fallback.
        /// </summary>
        private static string GetPracticeTerminalHelpText()
        {
            return "PRACTICE SANDBOX COMMANDS\n\n" +
                   "During Practice, enter commands either in the normal in-game chat (/ to open it) or in the ship Terminal.\n" +
                   "The same commands work in both places without a p prefix.\n\n" +
                   "ENEMIES\n" +
                   "mas      = spawn 1 masked\n" +
                   "mas3     = spawn 3 masked\n" +
                   "thu      = spawn 1 thumper\n" +
                   "dog      = spawn 1 eyeless dog\n" +
                   "old      = spawn 1 Old Bird\n" +
                   "jes      = spawn Jester and progress normal box -> crank -> pop -> chase\n" +
                   "data     = show data categories\n" +
                   "datae    = show entity spawn commands / aliases, including special and internal entities\n\n" +
                   "ITEMS\n" +
                   "sho      = spawn 1 shovel\n" +
                   "shot     = spawn 1 shotgun\n" +
                   "gbar     = spawn 1 gold bar\n" +
                   "datai    = show store / purchasable item aliases\n" +
                   "datas    = show scrap + special / system item aliases\n\n" +
                   "PLAYER\n" +
                   "heal     = fully heal and clear Critical Injury effects\n" +
                   "sethp 10 / hp 10 = set HP to 10\n" +
                   "dmg 40 / hurt 40 = subtract 40 HP\n" +
                   "stats    = toggle HP/ST/HB/INV display (default ON)\n" +
                   "hb / hit = toggle hitbox visualization (default OFF)\n" +
                   "god      = toggle invincible mode\n\n" +
                   "REMOVE / RESET\n" +
                   "deli     = delete dropped items only\n" +
                   "delete / del = delete spawned enemies and corpses\n" +
                   "reset    = move all enemies back to the enemy spawn area\n\n" +
                   "The same commands can be used in the Terminal:\n" +
                   "help                  = show this command guide\n" +
                   "data                  = show data categories\n" +
                   "datae                 = show entity spawn commands / aliases\n" +
                   "datai                 = show store item aliases\n" +
                   "datas                 = show scrap + special item aliases\n" +
                   "mas 2                 = spawn 2 masked\n" +
                   "gbar 2                = spawn 2 gold bars\n" +
                   "delete / deli / reset / heal / god\n\n" +
                   "During Practice, Practice commands take priority over conflicting vanilla Terminal commands.\n";
        }

        /// <summary>
        /// Calls a parameterless instance method by name if the runtime type has one. A null
        /// instance, a missing method or any exception thrown while invoking ends the call
        /// silently.
        /// </summary>
        private static void InvokeNoArgIfExists(object instance, string methodName)
        {
            if (instance == null) return;
            try
            {
                // AccessTools.Method also finds non-public methods, and Type.EmptyTypes restricts
                // the match to the overload with no parameters.
                MethodInfo method = AccessTools.Method(instance.GetType(), methodName, Type.EmptyTypes);
                method?.Invoke(instance, null);
            }
            catch (Exception)
            {
            }
        }

        ///////
        // Practice arena generation
        ///////

        internal static void RegenerateArenaFromCommand()
        {
            // Forced rebuild: skips the cooldown and clears the old arena.
            Plugin.Log.LogInfo("Regenerating practice arena from command.");
            TryCreatePracticeArenaSafely("practice regenerate command", true, true);
        }

        private static void FlipArenaDirectionFromCommand()
        {
            // The flag is toggled first and the arena is then rebuilt with the cooldown skipped,
            // so the new orientation shows at once.
            UseInvertedShipRightAsFront = !UseInvertedShipRightAsFront;
            Plugin.Log.LogInfo(string.Format("Practice arena direction flipped. UseInvertedShipRightAsFront: {0}", UseInvertedShipRightAsFront));
            TryCreatePracticeArenaSafely("practice flip command", true, true);
        }

        private static void TryCreatePracticeArenaSafely(string reason, bool ignoreDelay, bool clearOldArena)
        {
            // Builds are refused outside practice, even when forced.
            if (!PracticeActive)
            {
                Plugin.Log.LogInfo("[Diag][Arena] TryCreatePracticeArenaSafely ignored because PracticeActive=false. reason=" + reason);
                return;
            }

            // Only non-forced calls are held back by the cooldown. Commands pass ignoreDelay=true
            // and always get through.
            if (!ignoreDelay && Time.realtimeSinceStartup < nextArenaAttemptTime)
            {
                Plugin.Log.LogInfo(string.Format("[Diag][Arena] TryCreatePracticeArenaSafely cooldown blocked. reason={0} now={1:F2} nextArenaAttempt={2:F2}", reason, Time.realtimeSinceStartup, nextArenaAttemptTime));
                return;
            }

            Plugin.Log.LogInfo(string.Format("[Diag][Arena] TryCreatePracticeArenaSafely entered. reason={0} ignoreDelay={1} clearOldArena={2}", reason, ignoreDelay, clearOldArena));
            // The cooldown is stamped before the build is tried, so an attempt that fails or
            // throws still blocks non-forced retries for two seconds.
            nextArenaAttemptTime = Time.realtimeSinceStartup + 2f;

            try
            {
                // The local player must exist because GetShipTransform falls back to the player's
                // transform when the ship elevator is unavailable.
                if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
                {
                    Plugin.Log.LogWarning("Cannot create practice arena yet. Local player is not ready. Reason: " + reason);
                    LogArenaDiagnosticState("Arena creation blocked: local player not ready, reason=" + reason);
                    return;
                }

                // Without clearing, newly built objects are added to ArenaObjects next to the
                // existing ones.
                if (clearOldArena)
                {
                    ClearArenaObjects();
                    ArenaCreated = false;
                }

                Plugin.Log.LogInfo("Trying to create practice arena. Reason: " + reason);
                // Existing map visuals and colliders are disabled before the arena geometry is
                // placed. Enemy types are resolved after it.
                DisableExistingMapVisualsAndColliders();
                TryCreatePracticeArenaInFrontOfShip();
                TryResolveEnemyTypes();
                LogArenaDiagnosticState("Arena creation completed before flag set, reason=" + reason);
                // Reached only if every step above returned. An exception skips it and jumps to
                // the catch below.
                ArenaCreated = true;
                initialLooseItemCleanupDone = false;
                // Loose item cleanup is due five realtime seconds after this build.
                initialLooseItemCleanupAt = Time.realtimeSinceStartup + 5f;
                Plugin.Log.LogInfo("Practice arena created successfully.");
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown, so a command that triggered the build still
                // returns its normal reply.
                Plugin.Log.LogError(string.Format("Failed to create practice arena. Reason: {0}. Error: {1}", reason, ex));
            }
        }

        /// <summary>
        /// Removes the practice nav mesh and every registered arena object, then empties both
        /// tracking lists.
        /// </summary>
        private static void ClearArenaObjects()
        {
            ClearPracticeNavMesh();
            // Iterates over a snapshot array. Entries Unity has already destroyed compare equal to
            // null and are skipped.
            foreach (GameObject obj in ArenaObjects.ToArray())
            {
                if (obj == null) continue;
                TryDespawnOrDestroyObject(obj);
            }

            ArenaObjects.Clear();
            EnemyBoundaryWallColliders.Clear();
            Plugin.Log.LogInfo("Old practice arena objects cleared.");
        }

        /// <summary>
        /// Null objects are not recorded, so ArenaObjects only holds objects that existed when
        /// registered.
        /// </summary>
        private static void RegisterArenaObject(GameObject obj)
        {
            if (obj != null) ArenaObjects.Add(obj);
        }

        private static void RegisterUtilityObject(GameObject obj)
        {
            if (obj != null) PracticeSpawnedUtilityObjects.Add(obj);
        }

        /// <summary>
        /// Lays out the arena from the ship's position and flattened axes, publishes the centers
        /// and axes to the static fields, then creates geometry, AI nodes and nav mesh in that
        /// order.
        /// </summary>
        private static void TryCreatePracticeArenaInFrontOfShip()
        {
            Plugin.Log.LogInfo("TryCreatePracticeArenaInFrontOfShip started.");

            Transform shipTransform = GetShipTransform();
            Vector3 shipPos = shipTransform.position;

            Vector3 shipForward = FlattenDirection(shipTransform.forward, Vector3.forward);
            Vector3 shipRight = FlattenDirection(shipTransform.right, Vector3.right);

            // The arena runs along the ship's right, or its left when flipped. If the ship's right
            // is world +X, practiceForward is +X, or −X when flipped.
            Vector3 practiceForward = UseInvertedShipRightAsFront ? -shipRight : shipRight;
            practiceForward = FlattenDirection(practiceForward, Vector3.forward);

            // Cross(up, forward) gives the horizontal right axis for Unity's left-handed frame.
            // For forward (0,0,1) it is (1,0,0), and for forward (1,0,0) it is (0,0,−1).
            Vector3 practiceRight = Vector3.Cross(Vector3.up, practiceForward);
            practiceRight = FlattenDirection(practiceRight, Vector3.right);

            EnemyAreaForward = practiceForward;
            EnemyAreaRight = practiceRight;

            PracticeAreaHalfSize = 60f; // 120x120 platform
            EnemyAreaHalfSize = 26f;

            // If ship y is 10, the platform top is 7.95 and enemyAreaY is 7.65. A 0.6-thick
            // platform centered at 7.65 has its top exactly at 7.95.
            float platformTopY = shipPos.y + PlatformTopOffsetFromShip;
            float enemyAreaY = platformTopY - 0.3f;

            // The platform center is 55 units ahead, so the 120-unit platform spans from 5 units
            // behind the ship to 115 units ahead.
            PracticeAreaCenter = shipPos + practiceForward * 55f;
            PracticeAreaCenter.y = enemyAreaY;

            // The enemy zone center is 46 units ahead with half size 26, so it spans from 20 to 72
            // units ahead. The 20 is the near-edge distance logged from EnemyAreaNearEdgeFromShip.
            EnemyAreaCenter = shipPos + practiceForward * 46f;
            EnemyAreaCenter.y = enemyAreaY;

            // LookRotation aligns local Z with practiceForward and local X with practiceRight, so
            // the cube scales below use X for width and Z for length.
            Quaternion arenaRotation = Quaternion.LookRotation(practiceForward, Vector3.up);

            Plugin.Log.LogInfo(string.Format("Ship position: {0}", shipPos));
            Plugin.Log.LogInfo(string.Format("Raw ship forward: {0}", shipForward));
            Plugin.Log.LogInfo(string.Format("Raw ship right: {0}", shipRight));
            Plugin.Log.LogInfo(string.Format("Using practice forward: {0}", practiceForward));
            Plugin.Log.LogInfo(string.Format("Using practice right: {0}", practiceRight));
            Plugin.Log.LogInfo(string.Format("UseInvertedShipRightAsFront: {0}", UseInvertedShipRightAsFront));
            Plugin.Log.LogInfo(string.Format("Practice platform center: {0}", PracticeAreaCenter));
            Plugin.Log.LogInfo(string.Format("Enemy activity center: {0}", EnemyAreaCenter));
            Plugin.Log.LogInfo(string.Format("Enemy near edge distance from ship: {0}", EnemyAreaNearEdgeFromShip));
            Plugin.Log.LogInfo(string.Format("Platform top Y: {0}", platformTopY));

            // Every arena object must be registered in ArenaObjects so ClearArenaObjects() can remove it.
            CreatePracticePlatform(
                PracticeAreaCenter,
                120f,
                120f,
                PlatformThickness,
                arenaRotation
            );

            // The walls sit on the platform edges, using the same 120 by 120 size, axes and
            // rotation as the platform.
            CreateOuterBoundaryWalls(
                PracticeAreaCenter,
                120f,
                120f,
                PlatformThickness,
                practiceForward,
                practiceRight,
                arenaRotation
            );

            // The 52 by 52 size equals twice EnemyAreaHalfSize, centered on EnemyAreaCenter.
            CreateEnemyActivityZone(
                EnemyAreaCenter,
                52f,
                52f,
                PlatformThickness,
                practiceForward,
                practiceRight,
                arenaRotation
            );

            CreateEnemyCenterMarker(EnemyAreaCenter, PlatformThickness);
            // The dedicated practice terminal was removed. Item/enemy data is inspected in-game with data / datae / datai / datas.

            CreatePracticeAINodes(EnemyAreaCenter, 52f, 52f);
            // Built after the platform, walls and zone are placed, using the same arena rotation.
            BuildPracticeNavMesh(arenaRotation);
            TryRefreshRoundManagerAINodes();
            RebuildEnemyOnlyCageIfEnabled();

            Plugin.Log.LogInfo("Practice arena created in front of ship. Dedicated terminal marker was removed.");
        }

        /// <summary>
        /// Projects a direction onto the horizontal plane and normalizes it. If the horizontal
        /// length is below 0.1 (squared 0.01), as for a nearly vertical vector, the flattened
        /// fallback is used instead, and then world forward.
        /// </summary>
        private static Vector3 FlattenDirection(Vector3 source, Vector3 fallback)
        {
            Vector3 direction = source;
            direction.y = 0f;

            if (direction.sqrMagnitude < 0.01f)
            {
                direction = fallback;
                direction.y = 0f;
            }

            if (direction.sqrMagnitude < 0.01f)
            {
                direction = Vector3.forward;
            }

            return direction.normalized;
        }

        /// <summary>
        /// Prefers the ship elevator transform. Otherwise it uses the local player's transform,
        /// which requires GameNetworkManager and its local player to be present.
        /// </summary>
        private static Transform GetShipTransform()
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null)
            {
                return StartOfRound.Instance.elevatorTransform;
            }

            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            return player.transform;
        }

        /// <summary>
        /// Places respawn 14 units ahead of the ship, 1.5 above the platform top once an arena
        /// exists, or 1.5 above the ship when none does. The 14 units fall between the platform's
        /// back edge at −5 and the enemy zone's near edge at 20.
        /// </summary>
        private static Vector3 GetPracticePlayerRespawnPosition()
        {
            try
            {
                Transform shipTransform = GetShipTransform();
                // Before an arena exists there is no stored arena axis, so the flattened ship
                // forward is used instead.
                Vector3 forward = ArenaCreated ? EnemyAreaForward : FlattenDirection(shipTransform.forward, Vector3.forward);
                Vector3 respawnPosition = shipTransform.position + forward * PlayerRespawnDistanceFromShip;
                respawnPosition.y = ArenaCreated ? GetPlatformTopY() + 1.5f : shipTransform.position.y + 1.5f;
                return respawnPosition;
            }
            catch
            {
                // Any exception while reading the ship or player yields a point 2 units above the
                // arena center. That center is the zero vector before the first build.
                return PracticeAreaCenter + Vector3.up * 2f;
            }
        }


        /// <summary>
        /// Builds a solid color material, setting both _Color and _BaseColor so the tint applies
        /// whichever property the found shader exposes.
        /// </summary>
        private static Material CreateVisibleMaterial(string materialName, Color color, bool emissive)
        {
            // Shader.Find returns null for shaders that are not loaded, so the ?? chain takes the
            // first one available.
            Shader shader =
                Shader.Find("Unlit/Color") ??
                Shader.Find("Universal Render Pipeline/Unlit") ??
                Shader.Find("HDRP/Unlit") ??
                Shader.Find("Standard");

            Material material = new Material(shader);
            material.name = materialName;

            // Unlit/Color and many custom shaders use _Color.
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }

            // Some URP/HDRP unlit shaders use _BaseColor.
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            material.color = color;

            if (emissive)
            {
                // Emission is 1.8 times the color. The platform blue (0.04, 0.18, 0.95) becomes
                // about (0.072, 0.324, 1.71), which pushes it above 1 so it glows.
                Color emission = color * 1.8f;

                if (material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", emission);
                }

                // The _EMISSION keyword is enabled even when the shader has no _EmissionColor
                // property.
                material.EnableKeyword("_EMISSION");
            }

            return material;
        }

        /// <summary>
        /// Builds an alpha-blended material that works with the legacy transparent shaders and the
        /// Standard shader in transparent mode.
        /// </summary>
        private static Material CreateTransparentMaterial(string materialName, Color color)
        {
            Shader shader =
                Shader.Find("Legacy Shaders/Transparent/Diffuse") ??
                Shader.Find("Unlit/Transparent") ??
                Shader.Find("Standard");

            Material material = new Material(shader);
            material.name = materialName;

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }

            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            material.color = color;

            // For Standard shader transparent mode.
            if (material.HasProperty("_Mode"))
            {
                // For the Standard shader, _Mode 3 is Transparent. The blend factors and keywords
                // below apply that mode, because setting _Mode alone does not change rendering.
                material.SetFloat("_Mode", 3f);
            }

            if (material.HasProperty("_SrcBlend"))
            {
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }

            if (material.HasProperty("_DstBlend"))
            {
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }

            if (material.HasProperty("_ZWrite"))
            {
                // Depth writes are off so surfaces behind the transparent one still draw.
                material.SetInt("_ZWrite", 0);
            }

            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 3000 is Unity's Transparent queue, which draws after opaque geometry.
            material.renderQueue = 3000;

            return material;
        }

        private static void ApplyMaterial(GameObject obj, Material material)
        {
            // Objects without a Renderer are left unchanged.
            Renderer renderer = obj.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.material = material;
            }
        }

        private static void CreatePracticePlatform(Vector3 center, float width, float length, float thickness, Quaternion rotation)
        {
            // A primitive cube is one unit on each side and comes with a BoxCollider. Scaling it
            // makes a solid slab players can stand on.
            GameObject platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
            platform.name = "Practice Wide Blue Platform";
            platform.transform.position = center;
            platform.transform.rotation = rotation;
            platform.transform.localScale = new Vector3(width, thickness, length);

            ApplyMaterial(
                platform,
                CreateVisibleMaterial(
                    "PracticePlatformBlue",
                    new Color(0.04f, 0.18f, 0.95f, 1f),
                    true
                )
            );

            // Registered so ClearArenaObjects removes it on the next rebuild.
            RegisterArenaObject(platform);
        }

        private static void CreateOuterBoundaryWalls(
            Vector3 center,
            float width,
            float length,
            float floorThickness,
            Vector3 forward,
            Vector3 right,
            Quaternion rotation)
        {
            // The walls are 1.75 units tall and 0.8 units thick.
            float wallThickness = 0.8f;
            float wallHeight = 1.75f;

            // The wall center sits half the floor thickness plus half the wall height above the
            // platform center, so the wall's bottom meets the platform top. For example, 7.65 +
            // 0.3 + 0.875 = 8.825.
            float wallY = center.y + (floorThickness / 2f) + (wallHeight / 2f);

            Vector3 wallCenter = new Vector3(center.x, wallY, center.z);

            // The front and back walls sit at ±length/2 along forward and span the full width on
            // local X. The side walls sit at ±width/2 along right and span the full length on
            // local Z. Each wall is centered on its edge, so 0.4 of its thickness lies outside the
            // platform, and the walls overlap at the corners.
            CreateSolidWall(
                "Practice Outer Boundary Wall",
                wallCenter + forward * (length / 2f),
                new Vector3(width, wallHeight, wallThickness),
                rotation,
                new Color(0.65f, 0.02f, 0.95f, 1f)
            );

            CreateSolidWall(
                "Practice Outer Boundary Wall",
                wallCenter - forward * (length / 2f),
                new Vector3(width, wallHeight, wallThickness),
                rotation,
                new Color(0.65f, 0.02f, 0.95f, 1f)
            );

            CreateSolidWall(
                "Practice Outer Boundary Wall",
                wallCenter + right * (width / 2f),
                new Vector3(wallThickness, wallHeight, length),
                rotation,
                new Color(0.65f, 0.02f, 0.95f, 1f)
            );

            CreateSolidWall(
                "Practice Outer Boundary Wall",
                wallCenter - right * (width / 2f),
                new Vector3(wallThickness, wallHeight, length),
                rotation,
                new Color(0.65f, 0.02f, 0.95f, 1f)
            );
        }
    }
}
