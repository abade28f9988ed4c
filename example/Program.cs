// The example host: starts the stand-in game, loads the plug-in as the loader would, and maps
// each input line to an action of the game or the player, running 5 frames after each.
using System;
using System.Globalization;
using StandIn;
using UnityEngine.InputSystem;

static class Program
{
    static void Main()
    {
        StandInGame.LoadPlugin(typeof(PracticeSandbox.Plugin));
        StandInGame.RunFrames(1);
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            Console.WriteLine("> " + line.Trim());
            switch (Whole(words) ? words[0] : "")
            {
                case "press": StandInGame.PressKey(Enum.Parse<Key>(words[1], true)); break;
                case "host": StandInGame.Host(); break;
                case "land": StandInGame.Land(); break;
                case "leave": StandInGame.Leave(); break;
                case "wait": StandInGame.RunFrames(int.Parse(words[1])); break;
                case "hit": StandInGame.DamageLocalPlayer(int.Parse(words[1])); break;
                case "kill": StandInGame.KillLocalPlayer(); break;
                case "fall": StandInGame.DropLocalPlayer(); break;
                case "walk": StandInGame.WalkLocalPlayer(Number(words[1]), Number(words[2])); break;
                case "noise": StandInGame.MakeNoiseAtLocalPlayer(); break;
                case "look": foreach (string shown in StandInGame.Look()) Console.WriteLine("screen| " + shown); break;
                default:
                    if (line.TrimStart().StartsWith("/")) StandInGame.TypeInChat(line.Trim().Substring(1));
                    else foreach (string shown in StandInGame.TypeInTerminal(line.Trim()).Split('\n')) Console.WriteLine("terminal| " + shown);
                    break;
            }
            foreach (string tip in StandInGame.TakeTips()) Console.WriteLine("tip| " + tip);
            StandInGame.RunFrames(5);
        }
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    // A line with words is the example's action only when its arguments parse; any other line
    // (such as the plug-in's own `hit`) goes to the terminal or the chat.
    static bool Whole(string[] words) => words[0] switch
    {
        "press" => words.Length == 2 && Enum.TryParse(words[1], true, out Key key) && Enum.IsDefined(key),
        "wait" or "hit" => words.Length == 2 && int.TryParse(words[1], out _),
        "walk" => words.Length == 3 && IsNumber(words[1]) && IsNumber(words[2]),
        _ => true
    };

    static bool IsNumber(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
}
