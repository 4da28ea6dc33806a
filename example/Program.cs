// The example host: does the part BepInEx and the game do. It starts the stand-in world, loads the
// mod's Plugin as BepInEx loads it, fires Jotunn's vanilla events, then plays typed lines as a player.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using ValheimAICompanion;

public static class Example
{
    public static Plugin Boot(string configDir = null, string worldFile = null)
    {
        Host.Reset();
        Paths.ConfigPath = configDir ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        StandInWorld.Start(worldFile);
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        CreatureManager.InvokeOnVanillaCreaturesAvailable();
        ItemManager.InvokeOnVanillaItemsAvailable();
        Host.Step();
        return plugin;
    }

    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // One typed line: what a player at the keyboard does, or a look at the screen.
    public static void Do(string line)
    {
        string[] w = line.Trim().Split(' ', 2);
        string rest = w.Length > 1 ? w[1].Trim() : "";
        switch (w[0].ToLowerInvariant())
        {
            case "console": Console.instance.TryRunCommand(rest); Host.Step(); break;
            case "press":
                string[] keys = rest.Split('+');
                foreach (string k in keys) Input.SetKey(Key(k), true);
                Host.Step();
                foreach (string k in keys) Input.SetKey(Key(k), false);
                Host.Step(); break;
            case "hold": Input.SetKey(Key(rest), true); Host.Step(); break;
            case "release": Input.SetKey(Key(rest), false); Host.Step(); break;
            case "mouse": string[] m = rest.Split(' '); Input.mousePosition = new Vector3(F(m[0]), F(m[1]), 0f); Host.Step(); break;
            case "click": GUI.Click(rest); Host.Step(); break;
            case "aim": Aim(rest); Host.Step(); break;
            case "wait": Host.Run(F(rest)); break;
            case "screen": Host.Print(GUI.Screen()); if (Host.ShownInWorld() is string world && world != "") Host.Print(world); break;
            case "": break;
            default: Host.Print("? console <line> | press <key>[+<key>] | hold <key> | release <key> | mouse <x> <y> | click <label> | aim <x> <y> <z> | aim <creature> | wait <s> | screen | quit"); break;
        }
    }

    // Makes the local player look at a point, or at the nearest loaded creature of that prefab name.
    static void Aim(string what)
    {
        Player player = Player.m_localPlayer;
        string[] p = what.Split(' ');
        Vector3 target;
        if (p.Length == 3) target = new Vector3(F(p[0]), F(p[1]), F(p[2]));
        else
        {
            Character best = null;
            foreach (Character c in Character.GetAllCharacters())
                if (c != player && (c.gameObject.name.StartsWith(what, StringComparison.OrdinalIgnoreCase) || c.m_name == what) && (best == null ||
                    Vector3.Distance(c.transform.position, player.transform.position) < Vector3.Distance(best.transform.position, player.transform.position))) best = c;
            if (best == null) { Host.Print("No " + what + " is loaded."); return; }
            target = best.GetCenterPoint();
        }
        player.m_lookDir = (target - player.GetEyePoint()).normalized;
    }

    public static void Main(string[] args)
    {
        Host.Printed += System.Console.WriteLine;
        if (args.Length >= 2 && (args[0] == "--server" || args[0] == "--client")) { Networked(args); return; }
        Boot(null, args.Length > 0 ? args[0] : null);
        string line;
        while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit") Do(line);
        StandInWorld.Save();
    }

    // `--server <port> [world file]` or `--client <port>`, then `--speed <n>` if wanted: the world runs in real time (20 frames
    // a second, n times as fast with --speed) so both peers go on; typed lines are read beside it and played between frames,
    // `wait <s>` lets the frames run that long (in game seconds).
    static void Networked(string[] args)
    {
        bool client = args[0] == "--client";
        int at = Array.IndexOf(args, "--speed");
        float speed = at > 0 && at + 1 < args.Length ? F(args[at + 1]) : 1f;
        if (at > 0) args = args[..at];
        StandInNet.Client = client;
        Boot(null, !client && args.Length > 2 ? args[2] : null);
        StandInNet.Start(client, int.Parse(args[1]));
        var lines = new System.Collections.Concurrent.BlockingCollection<string>();
        new System.Threading.Thread(() => { string l; while ((l = System.Console.ReadLine()) != null) lines.Add(l); lines.Add("quit"); }) { IsBackground = true }.Start();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double frame = 0, waitUntil = 0;
        while (true)
        {
            if (clock.Elapsed.TotalSeconds >= waitUntil && lines.TryTake(out string line))
            {
                string[] w = line.Trim().Split(' ', 2);
                if (w[0] == "quit") break;
                if (w[0] == "wait" && w.Length > 1) waitUntil = clock.Elapsed.TotalSeconds + F(w[1]) / speed; else Do(line);
                continue;
            }
            Host.Step(0.05f);
            frame += 0.05 / speed;
            int ahead = (int)((frame - clock.Elapsed.TotalSeconds) * 1000);
            if (ahead > 0) System.Threading.Thread.Sleep(ahead);
        }
        StandInWorld.Save();
    }
}
