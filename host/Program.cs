// The start: plays BepInEx's part (config folder, a GameObject with Plugin added, other plug-ins listed by
// leading `plugin` lines) and the game's part (prefabs, ObjectDB/ZNetScene wake, ZNet starts as a server with
// a local player), reading lines from standard input or the file given as argument. `afh_…` lines go to the game console; the verbs below drive
// the world and time through the stand-ins. Every line's console output and new log lines are printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Objects and Ids are parallel lists: the object made by a place or spawn line sits at index
    /// n-1 for its "#n" handle, and its ZDO id sits at the same index.
    /// </summary>
    private static readonly List<GameObject> Objects = new List<GameObject>();
    private static readonly List<ZDOID> Ids = new List<ZDOID>();   // to find an object again once its zone reloaded
    /// <summary>
    /// These count the log lines and HUD messages that Flush has already printed, so each call
    /// prints only the new ones.
    /// </summary>
    private static int _logShown, _hudShown;

    private static int Main(string[] args)
    {
        StandIn.Log.Quiet = true;
        StandIn.Plugins.Load<AwayFromHome.Plugin>();
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
        string line;
        bool started = false;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and '#' lines are skipped before the start check, so comments placed
            // above the plugin lines do not start the world early.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // StartWorld always returns true, so the world starts at most once, and it starts
            // before the first non-plugin line is echoed and run.
            if (!started && !line.StartsWith("plugin ")) started = StartWorld();
            System.Console.WriteLine("> " + line);
            // "quit" is echoed but not run, and it ends the reading; the world is still shut down
            // and flushed below.
            if (line == "quit") break;
            // An exception from one line prints only its message, and the loop goes on to the next
            // line after flushing.
            try { Run(line); }
            catch (Exception e) { System.Console.WriteLine("error: " + e.Message); }
            Flush();
        }
        // A script made only of plugin lines, or of nothing, still starts the world, so Shutdown
        // always runs on a started world.
        if (!started) StartWorld();
        StandIn.Net.Shutdown();
        Flush();
        return 0;
    }

    // The world starts at the first line that is not 'plugin', as the chainloader loads every plug-in first.
    private static bool StartWorld()
    {
        StandIn.GameWorld.Start();
        // One frame is stepped and its output flushed before the first command line is echoed.
        StandIn.Frames.Step();
        Flush();
        return true;
    }

    private static void Run(string line)
    {
        // The verb and its arguments are split on single spaces with empty entries dropped; rest
        // keeps everything after the first space, so verbs such as click, plugin and config can
        // take text that contains spaces.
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
                // An optional fifth word is an owner id and a sixth word is a name; without a
                // sixth word the id text is used as the name, so "place X 10 20 42" passes 42 and
                // "42".
                if (w.Length > 4) StandIn.GameWorld.GiveTo(go, long.Parse(w[4]), w.Length > 5 ? w[5] : w[4]);
                Objects.Add(go);
                // The ZDO id is kept so that Find can get the object again through ZNetScene after
                // a reload has replaced the instance.
                Ids.Add(go.GetComponent<ZNetView>().GetZDO().m_uid);
                // The handle is the 1-based count, so the third object placed is printed as "#3".
                System.Console.WriteLine("#" + Objects.Count + " " + go.name + " at " + go.transform.position);
                break;
            case "put":
                // A first word that is not a known handle, or whose object has no Container in it
                // or its children, sends the items to the local player; the word is still
                // required, as w[2] and w[3] follow it.
                Inventory inv = Find(w[1]) is GameObject c && c.GetComponentInChildren<Container>() is Container box
                    ? box.GetInventory() : Player.m_localPlayer.GetInventory();
                inv.AddItem(w[2], int.Parse(w[3]), 1, 0, 0, "");
                System.Console.WriteLine(inv.ToString());
                break;
            case "show":
                GameObject shown = Find(w[1]);
                System.Console.WriteLine(shown.name + " at " + shown.transform.position + ": "
                    + shown.GetComponent<ZNetView>()?.GetZDO() + " " + shown.GetComponentInChildren<Container>()?.GetInventory()
                    + (shown.GetComponentInChildren<Container>()?.IsInUse() == true ? " (open)" : "")
                    + shown.GetComponent<Smelter>()?.GetHoverText() + shown.GetComponent<Tameable>()?.GetHoverText());
                if (shown.GetComponent<Smelter>() is Smelter converts)
                    System.Console.WriteLine("  converts " + string.Join(", ", converts.m_conversion.Select(c => c.m_from.name + "->" + c.m_to.name)));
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
                // When GameWorld.Remove does not handle the object, the object is destroyed
                // through ZNetScene instead.
                if (!StandIn.GameWorld.Remove(Find(w[1]))) ZNetScene.instance.Destroy(Find(w[1]));
                break;
            case "key":
                // The key name is parsed without regard to case; one frame is stepped so the press
                // is seen during that frame.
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
                // wait sleeps in real time, with seconds turned into milliseconds (0.5 gives 500
                // ms), whereas tick advances the game clock.
                System.Threading.Thread.Sleep((int)(float.Parse(w[1]) * 1000f));
                break;
            case "admin":
                StandIn.Sync.IsAdmin = w[1] == "on";
                break;
            case "outline":
                GameObject outline = GameObject.Find("AFH_LeashOutline");
                System.Console.WriteLine(outline == null || outline.transform.childCount == 0 ? "no leash outline shown"
                    : "leash outline: " + string.Join(" ", Enumerable.Range(0, 4)
                        .Select(q => outline.transform.GetChild(q * outline.transform.childCount / 4).position)));
                break;
            case "plugin":
                // The name is rest without the id word; with no third word, the id is also used as
                // the name.
                System.Console.WriteLine("plug-in listed: " + StandIn.Plugins.Register(w[1], w.Length > 2 ? rest.Substring(w[1].Length).Trim() : w[1]));
                break;
            case "hammer":
                foreach (GameObject piece in ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces)
                    System.Console.WriteLine(piece.name + ": " + Localization.instance.Localize(piece.GetComponent<Piece>().m_name));
                break;
            case "config":
                BepInEx.Configuration.ConfigEntryBase entry = AwayFromHome.Plugin.Instance.Config.Keys
                    .Where(d => d.Key == w[1]).Select(d => AwayFromHome.Plugin.Instance.Config[d]).First();
                // The new value is everything after the key word, so it may contain spaces.
                if (w.Length > 2) entry.SetSerializedValue(rest.Substring(w[1].Length).Trim());
                System.Console.WriteLine(entry.Definition + " = " + entry.GetSerializedValue());
                break;
            case "peer":
                StandIn.Net.AddPeer(long.Parse(w[1]), w.Length > 2 ? w[2] : "Peer" + w[1]);
                if (w.Length > 3 && w[3] == "admin") ZNet.instance.m_adminList.Add(w[1]);
                break;
            case "send":
                // With "5/7" the call comes from peer 5 but claims sender 7; with a plain "5" both
                // values are 5, because the last part is also the first.
                string[] from = w[1].Split('/');   // uid, or uid/claimed sender
                long sender = long.Parse(from[0]);
                // The replies already received are counted first, so only the replies that this
                // send produces are printed.
                int seen = StandIn.Net.Received(sender).Count;
                StandIn.Net.SendAs(sender, long.Parse(from[from.Length - 1]), w[2], w.Skip(3).Select(Arg).ToArray());
                StandIn.Frames.Step();
                // A site reply is read as a bool and then a string, in that order, from its
                // parameters.
                foreach (ZRoutedRpc.RoutedRPCData got in StandIn.Net.Received(sender).Skip(seen))
                    if (got.m_methodHash == "AwayFromHome_SiteReply".GetStableHashCode())
                        System.Console.WriteLine("reply to " + sender + ": " + (got.m_parameters.ReadBool() ? "OK" : "FAILED") + " - " + got.m_parameters.ReadString());
                break;
            case "sent":
                ZDOID sentId = Find(w[2]).GetComponent<ZNetView>().GetZDO().m_uid;
                System.Console.WriteLine(w[2] + (ZNet.instance.GetPeer(long.Parse(w[1])).m_sentZDOs.Contains(sentId) ? " was" : " was not") + " synced to " + w[1]);
                break;
            case "ground":
                StandIn.GameWorld.Ground(float.Parse(w[1]), float.Parse(w[2]), w.Length > 3 ? float.Parse(w[3]) : 0f);
                System.Console.WriteLine("ground at " + StandIn.GameWorld.GroundHeight(float.Parse(w[1]), float.Parse(w[2])));
                break;
            case "level":
                Find(w[1]).GetComponent<TerrainComp>().ApplyLevel(float.Parse(w[2]));
                break;
            case "reload":
                // The zone system makes the object anew from its ZDO on the next frame.
                ZNetScene.instance.RemoveInstance(Find(w[1]).GetComponent<ZNetView>().GetZDO());
                StandIn.Frames.Step();
                break;
            case "client":
                // "client on" clears IsSourceOfTruth and "client off" sets it; any other word is
                // parsed as a peer id for StartClient.
                if (w[1] == "on" || w[1] == "off") StandIn.Sync.IsSourceOfTruth = w[1] == "off";
                else StandIn.Net.StartClient(long.Parse(w[1]));
                break;
            default:
                // global:: picks the game's Console class rather than System.Console.
                System.Console.WriteLine(global::Console.Run(line));
                break;
        }
    }

    /// <summary>A routed-call argument: #n is that object's ZDO id, x,y,z a position, a number with a point a float, else an int or a string.</summary>
    private static object Arg(string a)
    {
        // The handle is tried first, so "#2" becomes a ZDOID only when that handle exists;
        // otherwise it falls through and ends up as a string.
        if (Find(a) is GameObject go) return go.GetComponent<ZNetView>().GetZDO().m_uid;
        string[] xyz = a.Split(',');
        if (xyz.Length == 3) return new Vector3(float.Parse(xyz[0]), float.Parse(xyz[1]), float.Parse(xyz[2]));
        // A number needs a point to become a float ("3.0" gives 3f and "3" gives int 3), and it is
        // parsed in the invariant culture.
        if (a.Contains('.') && float.TryParse(a, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f)) return f;
        return int.TryParse(a, out int i) ? i : a;
    }

    private static GameObject Find(string id)
    {
        // The handle must be '#' followed by 1 to Count; when the kept object is destroyed, it is
        // looked up again by its ZDO id, and that lookup may also give null.
        return id.StartsWith("#") && int.TryParse(id.Substring(1), out int n) && n >= 1 && n <= Objects.Count
            ? (Objects[n - 1] != null ? Objects[n - 1] : ZNetScene.instance.FindInstance(Ids[n - 1])) : null;
    }

    private static void Flush()
    {
        for (; _logShown < StandIn.Log.Lines.Count; _logShown++)
            System.Console.WriteLine("  log: " + StandIn.Log.Lines[_logShown]);
        // Nothing is printed while MessageHud.instance is null; the counter keeps its place until
        // the HUD exists.
        for (; MessageHud.instance != null && _hudShown < MessageHud.instance.m_shown.Count; _hudShown++)
            System.Console.WriteLine("  hud: " + MessageHud.instance.m_shown[_hudShown]);
    }
}
