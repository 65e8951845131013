// The start: plays BepInEx's part (config folder, a GameObject with Plugin added) and the game's part
// (prefabs, ObjectDB/ZNetScene wake, ZNet starts as a server with a local player), then reads lines from
// standard input or the file given as argument. `afh_…` lines go to the game console; the verbs below drive
// the world and time through the stand-ins. Every line's console output and new log lines are printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

internal static class Program
{
    private static readonly List<GameObject> Objects = new List<GameObject>();
    private static readonly List<ZDOID> Ids = new List<ZDOID>();   // to find an object again once its zone reloaded
    private static int _logShown, _hudShown;

    private static int Main(string[] args)
    {
        StandIn.Log.Quiet = true;
        StandIn.Plugins.Load<AwayFromHome.Plugin>();
        StandIn.GameWorld.Start();
        StandIn.Frames.Step();
        Flush();
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            System.Console.WriteLine("> " + line);
            if (line == "quit") break;
            try { Run(line); }
            catch (Exception e) { System.Console.WriteLine("error: " + e.Message); }
            Flush();
        }
        StandIn.Net.Shutdown();
        Flush();
        return 0;
    }

    private static void Run(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = w.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
        switch (w[0])
        {
            case "place":
            case "spawn":
                GameObject go = w[0] == "place"
                    ? StandIn.GameWorld.Place(w[1], float.Parse(w[2]), float.Parse(w[3]))
                    : StandIn.GameWorld.Spawn(w[1], float.Parse(w[2]), float.Parse(w[3]));
                if (go == null) { System.Console.WriteLine("not placed"); break; }
                if (w.Length > 4)
                {
                    go.GetComponent<Piece>().SetCreator(long.Parse(w[4]));
                    go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creatorName, w.Length > 5 ? w[5] : w[4]);
                }
                Objects.Add(go);
                Ids.Add(go.GetComponent<ZNetView>().GetZDO().m_uid);
                System.Console.WriteLine("#" + Objects.Count + " " + go.name + " at " + go.transform.position);
                break;
            case "put":
                Inventory inv = Find(w[1]) is GameObject c && c.GetComponentInChildren<Container>() is Container box
                    ? box.GetInventory() : Player.m_localPlayer.GetInventory();
                inv.AddItem(w[2], int.Parse(w[3]), 1, 0, 0, "");
                System.Console.WriteLine(inv.ToString());
                break;
            case "show":
                GameObject shown = Find(w[1]);
                System.Console.WriteLine(shown.name + " at " + shown.transform.position + ": "
                    + shown.GetComponent<ZNetView>()?.GetZDO() + " " + shown.GetComponentInChildren<Container>()?.GetInventory()
                    + shown.GetComponent<Smelter>()?.GetHoverText() + shown.GetComponent<Tameable>()?.GetHoverText());
                break;
            case "zone":
                Vector2s zone = ZoneSystem.GetZone(new Vector3(float.Parse(w[1]), 0f, float.Parse(w[2])));
                System.Console.WriteLine("zone " + zone + (ZoneSystem.instance.IsZoneLoaded(zone) ? " loaded" : " not loaded"));
                break;
            case "hover":
                System.Console.WriteLine(Find(w[1]).GetComponentInChildren<Hoverable>()?.GetHoverText());
                break;
            case "interact":
                System.Console.WriteLine("interact: " + Find(w[1]).GetComponentInChildren<Interactable>()
                    ?.Interact(Player.m_localPlayer, false, w.Length > 2 && w[2] == "alt"));
                break;
            case "destroy":
                ZNetScene.instance.Destroy(Find(w[1]));
                break;
            case "key":
                StandIn.Keys.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                StandIn.Frames.Step();
                break;
            case "gui":
                StandIn.Frames.Step();
                System.Console.WriteLine(StandIn.Gui.Dump());
                break;
            case "click":
                StandIn.Gui.Click(rest);
                StandIn.Frames.Step();
                break;
            case "type":
                StandIn.Gui.Type(w[1], string.Join(" ", w.Skip(2)));
                StandIn.Frames.Step();
                break;
            case "tick":
                StandIn.Frames.Advance(float.Parse(w[1]));
                break;
            case "wait":
                System.Threading.Thread.Sleep((int)(float.Parse(w[1]) * 1000f));
                break;
            case "admin":
                StandIn.Sync.IsAdmin = w[1] == "on";
                break;
            case "config":
                BepInEx.Configuration.ConfigEntryBase entry = AwayFromHome.Plugin.Instance.Config[
                    AwayFromHome.Plugin.Instance.Config.Keys.First(k => k.Key == w[1])];
                entry.SetSerializedValue(w[2]);
                System.Console.WriteLine(entry.Definition + " = " + entry.GetSerializedValue());
                break;
            case "peer":
                StandIn.Net.AddPeer(long.Parse(w[1]), w.Length > 2 ? w[2] : "Peer" + w[1]);
                break;
            default:
                System.Console.WriteLine(global::Console.Run(line));
                break;
        }
    }

    private static GameObject Find(string id)
    {
        return id.StartsWith("#") && int.TryParse(id.Substring(1), out int n) && n >= 1 && n <= Objects.Count
            ? (Objects[n - 1] != null ? Objects[n - 1] : ZNetScene.instance.FindInstance(Ids[n - 1])) : null;
    }

    private static void Flush()
    {
        for (; _logShown < StandIn.Log.Lines.Count; _logShown++)
            System.Console.WriteLine("  log: " + StandIn.Log.Lines[_logShown]);
        for (; MessageHud.instance != null && _hudShown < MessageHud.instance.m_shown.Count; _hudShown++)
            System.Console.WriteLine("  hud: " + MessageHud.instance.m_shown[_hudShown]);
    }
}
