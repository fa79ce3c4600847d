// The start: does what the loader and the game do (config folder, the plugin on an object, a room and a
// level), then runs frames and plays the user's part from a script, printing the plugin's log.
//   wait S | press KEY | hold KEY S | click TEXT | type FIELD TEXT | screen | join ACTOR NAME | leave ACTOR
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using REPOCinema;
using UnityEngine;

var script = File.ReadAllLines(args.Length > 0 ? args[0] : "examples/Host/viewer-menu.txt");
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "repocinema-host-" + Environment.ProcessId, "BepInEx", "config");
var cfg = Path.Combine(Paths.ConfigPath, REPOCinemaPlugin.Guid + ".cfg");

// This PC is player 2 in a lobby hosted by player 1; the Steam user stays the stand-in's ordinary user.
PhotonDriver.CreateRoom("Lobby", 2, Steamworks.SteamClient.Name, 1, (1, "Host"));
new GameObject("BepInEx_Manager").AddComponent<REPOCinemaPlugin>();
GameDriver.SetUpLevel("Lobby");
EngineDriver.Seconds(1);
var before = File.ReadAllLines(cfg);

foreach (var line in script.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
{
    Console.WriteLine("> " + line);
    var w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    float Num(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
    KeyCode Key() => Enum.Parse<KeyCode>(w[1], true);
    switch (w[0])
    {
        case "wait": EngineDriver.Seconds(Num(1)); break;
        case "press": EngineDriver.Press(Key()); EngineDriver.Frame(); break;
        case "hold": EngineDriver.Hold(Key(), true); EngineDriver.Seconds(Num(2)); EngineDriver.Hold(Key(), false); break;
        case "click":
            var text = line.Substring(6).Trim();
            EngineDriver.ClickGui(EngineDriver.ScreenTexts.FirstOrDefault(t => t.Trim() == text) ?? text);
            EngineDriver.Frame();
            if (!EngineDriver.ClickTaken) Console.WriteLine("  (nothing to click: " + text + ")");
            EngineDriver.Frame();
            break;
        case "type": EngineDriver.Type(w[1], w.Length > 2 ? w[2] : ""); EngineDriver.Frame(); break;
        case "screen": foreach (var t in EngineDriver.ScreenTexts) Console.WriteLine("  | " + t); break;
        case "join":
            PhotonDriver.Join(int.Parse(w[1]), w[2]);
            GameDriver.AddPlayer(int.Parse(w[1]), "76561198000001" + w[1].PadLeft(3, '0'), new Vector3(int.Parse(w[1]), 0, 2));
            break;
        case "leave": PhotonDriver.Leave(int.Parse(w[1])); break;
        default: Console.WriteLine("  (unknown command)"); break;
    }
}

Console.WriteLine("Settings changed in " + cfg + ":");
foreach (var l in File.ReadAllLines(cfg).Except(before).Where(l => l.Contains(" = ")))
    Console.WriteLine("  " + l);
