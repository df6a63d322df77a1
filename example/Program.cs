// The start. A plug-in has no main: the game and its mod loader call it. Neither can run here, so
// this program plays their part: it boots the game stand-in, which loads every plug-in under
// <BepInEx>/plugins through the stand-in chainloader and then the Treehouse lobby, and then takes
// host actions from standard input, one a line, printing the log and its own answers.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <BepInEx folder>");
            return 2;
        }
        GameHost.Boot(Path.GetFullPath(args[0]));
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            if (words[0] == "quit") break;
            try { Act(words); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
            {
                Console.WriteLine("> bad argument in '" + line.Trim() + "': " + e.Message);
            }
        }
        return 0;
    }

    static float Num(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

    static void Act(string[] w)
    {
        switch (w[0])
        {
            case "lobby":
                GameHost.Lobby();
                break;
            case "door":
                if (!GameHost.WalkThrough(w[1])) Console.WriteLine("> no door for " + w[1]);
                break;
            case "phase":
                GameHost.StartPhase((GameControl.GamePhase)Enum.Parse(typeof(GameControl.GamePhase), w[1], true));
                break;
            case "wait":
                EngineLoop.Run(Num(w[1]));
                break;
            case "key":
                Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                EngineLoop.Step();
                break;
            case "player":
                GameHost.PutPlayer(int.Parse(w[1], CultureInfo.InvariantCulture), Num(w[2]), Num(w[3]));
                break;
            case "place":
                bool ok = GameHost.CanPlace(Num(w[1]), Num(w[2]), Num(w[3]), Num(w[4]));
                Console.WriteLine("> place " + string.Join(" ", w, 1, 4) + ": " + (ok ? "allowed" : "refused"));
                break;
            case "show":
                foreach (var l in GameHost.Describe(w[1])) Console.WriteLine("> " + l);
                break;
            default:
                Console.WriteLine("> unknown action '" + w[0] + "' (lobby, door, phase, wait, key, player, place, show, quit)");
                break;
        }
    }
}
