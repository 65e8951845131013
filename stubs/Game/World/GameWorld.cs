// Stand-in driver for the game's world (not the real game): makes the prefabs the plug-in meets (hammer and
// its build table, items, stations, a chest, a sign whose Standard shader declares its usual properties, a
// tame boar, a trader, the terrain compiler), wakes ObjectDB and ZNetScene with them the way the game does
// (so patches on their Awake fire), starts a server with a local player, and places, spawns, hovers and uses
// objects through the game's own calls.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace StandIn
{
    public static partial class GameWorld
    {
        /// <summary>Inactive holder: prefabs below it never wake, as templates should not.</summary>
        private static GameObject s_root;

        public static readonly List<GameObject> ItemPrefabs = new List<GameObject>();
        public static readonly List<GameObject> ScenePrefabs = new List<GameObject>();
        public static PieceTable HammerTable { get; private set; }
        public static Player LocalPlayer => Player.m_localPlayer;

        public static void SeedPrefabs()
        {
            if (s_root != null) return;
            s_root = new GameObject("_WorldPrefabs");
            s_root.SetActive(false);
            // Prefabs are the game's assets: they outlive a world, as the plug-in's kept references expect.
            Object.DontDestroyOnLoad(s_root);

            GameObject hammer = MakeItem("Hammer", "$item_hammer", 1, ItemDrop.ItemType.Tool);
            HammerTable = hammer.AddComponent<PieceTable>();
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = HammerTable;
            foreach (string name in new[] { "Stone", "Wood", "FineWood", "Resin", "SurtlingCore", "Coal", "CopperOre", "Copper",
                         "TinOre", "Tin", "IronScrap", "Iron", "BlackMetalScrap", "BlackMetal", "FlametalOre", "Flametal" })
                MakeItem(name, "$item_" + name.ToLower(), name == "SurtlingCore" ? 20 : 50, ItemDrop.ItemType.Material);
            MakeItem("Mushroom", "$item_mushroom", 50, ItemDrop.ItemType.Consumable).GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 15f;
            MakeItem("Raspberry", "$item_raspberries", 50, ItemDrop.ItemType.Consumable).GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 7f;

            GameObject sign = MakePiece("sign_notext", "$piece_sign", "Wood", 1);
            GameObject visual = new GameObject("visual");
            visual.transform.SetParent(sign.transform, false);
            visual.AddComponent<MeshFilter>();
            Shader standard = Shader.Find("Standard").AddProperty("_Color", ShaderPropertyType.Color)
                .AddProperty("_MainTex", ShaderPropertyType.Texture).AddProperty("_Glossiness", ShaderPropertyType.Range)
                .AddProperty("_Metallic", ShaderPropertyType.Range).AddProperty("_BumpScale", ShaderPropertyType.Float)
                .AddProperty("_BumpMap", ShaderPropertyType.Texture).AddProperty("_EmissionColor", ShaderPropertyType.Color)
                .AddProperty("_EmissionMap", ShaderPropertyType.Texture);
            visual.AddComponent<MeshRenderer>().sharedMaterial = new Material(standard);

            Container chest = MakePiece("piece_chest_wood", "$piece_chestwood", "Wood", 10).AddComponent<Container>();
            chest.m_name = "$piece_chestwood";
            chest.m_width = 5;
            chest.m_height = 2;

            GameObject bench = MakePiece("piece_workbench", "$piece_workbench", "Wood", 10);
            CraftingStation station = bench.AddComponent<CraftingStation>();
            station.m_name = "$piece_workbench";
            station.m_rangeBuild = 20f;
            station.m_areaMarker = new GameObject("AreaMarker");
            station.m_areaMarker.transform.SetParent(bench.transform, false);
            CircleProjector ring = station.m_areaMarker.AddComponent<CircleProjector>();
            ring.m_radius = 20f;
            ring.m_prefab = new GameObject("segment");
            ring.m_prefab.transform.SetParent(s_root.transform, false);

            Station("smelter", "$piece_smelter", "Coal", 10, 20, 30f, 2, "CopperOre:Copper", "TinOre:Tin", "IronScrap:Iron");
            Station("charcoal_kiln", "$piece_charcoalkiln", null, 25, 0, 15f, 0, "Wood:Coal", "FineWood:Coal");
            Station("blastfurnace", "$piece_blastfurnace", "Coal", 10, 20, 30f, 2, "BlackMetalScrap:BlackMetal", "FlametalOre:Flametal");

            GameObject boar = MakePrefab("Boar");
            boar.AddComponent<Character>().m_name = "$enemy_boar";
            MonsterAI ai = boar.AddComponent<MonsterAI>();
            ai.m_consumeItems.Add(Drop("Mushroom"));
            ai.m_consumeItems.Add(Drop("Raspberry"));
            Tameable tame = boar.AddComponent<Tameable>();
            tame.m_fedDuration = 600f;
            tame.m_tamingTime = 1800f;
            tame.m_startsTamed = true;

            GameObject haldor = MakePrefab("Haldor");
            haldor.AddComponent<Trader>().m_name = "$npc_haldor";
            haldor.AddComponent<SnapToGround>().m_offset = 0.1f;

            MakePrefab("_TerrainCompiler").AddComponent<TerrainComp>();
        }

        /// <summary>
        /// The game's start: ObjectDB and ZNetScene wake with the prefabs (before the server, so their patches
        /// see a full scene), the hud, console and ground of the 5x5 zones round the origin appear, a server
        /// starts when none runs, and the local player spawns with the hammer in hand.
        /// </summary>
        public static Player Start(long playerId = 1, string name = "Host")
        {
            SeedPrefabs();
            if (ObjectDB.instance == null)
            {
                GameObject db = new GameObject("_GameMain");
                db.SetActive(false);
                db.AddComponent<ObjectDB>().m_items = new List<GameObject>(ItemPrefabs);
                db.SetActive(true);
            }
            if (ZNetScene.instance == null)
            {
                GameObject scene = new GameObject("_ZNetScene");
                scene.SetActive(false);
                scene.AddComponent<ZNetScene>().m_prefabs.AddRange(ScenePrefabs);
                scene.AddComponent<Ticker>();
                scene.SetActive(true);
            }
            else
            {
                foreach (GameObject prefab in ScenePrefabs)
                {
                    if (ZNetScene.instance.m_prefabs.Contains(prefab)) continue;
                    ZNetScene.instance.m_prefabs.Add(prefab);
                    ZNetScene.instance.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
                }
                if (ZNetScene.instance.GetComponent<Ticker>() == null) ZNetScene.instance.gameObject.AddComponent<Ticker>();
            }
            if (ZoneSystem.instance == null) new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            if (MessageHud.instance == null) new GameObject("_Hud").AddComponent<MessageHud>();
            if (global::Console.instance == null) new GameObject("_Console").AddComponent<global::Console>();
            if (Heightmap.FindHeightmap(Vector3.zero) == null)
                for (int x = -2; x <= 2; x++)
                    for (int z = -2; z <= 2; z++)
                        Ground(x * Heightmap.ZoneSize, z * Heightmap.ZoneSize);
            if (ZNet.instance == null) Net.StartServer();

            if (Player.m_localPlayer != null) Object.Destroy(Player.m_localPlayer.gameObject);
            GameObject go = new GameObject("Player");
            go.SetActive(false);
            go.AddComponent<ZNetView>().m_persistent = false;
            Player player = go.AddComponent<Player>();
            go.AddComponent<PlayerController>();
            go.SetActive(true);
            player.SetPlayerID(playerId, name);
            player.SetLocalPlayer();
            player.m_buildPieces = HammerTable;
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            if (zdo != null)
            {
                zdo.Set(ZDOVars.s_playerID, playerId);
                zdo.Set("playerName", name);
            }
            player.GetInventory().AddItem("Hammer", 1);
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) player.AddKnownItem(item);
            return player;
        }

        /// <summary>Ground (a heightmap) for the zone at x, z.</summary>
        public static Heightmap Ground(float x, float z, float height = 0f)
        {
            Heightmap hmap = Heightmap.FindHeightmap(new Vector3(x, 0f, z));
            if (hmap != null) return hmap;
            GameObject go = new GameObject("Heightmap");
            go.SetActive(false);
            go.transform.position = new Vector3(x, 0f, z);
            hmap = go.AddComponent<Heightmap>();
            hmap.m_baseHeight = height;
            go.SetActive(true);
            return hmap;
        }

        public static float GroundHeight(float x, float z)
        {
            Vector3 at = new Vector3(x, 0f, z);
            Heightmap hmap = Heightmap.FindHeightmap(at);
            return hmap != null ? hmap.GetHeight(at) : 0f;
        }

        /// <summary>Gives the local player items (learning them, as picking them up does).</summary>
        public static ItemDrop.ItemData Give(string item, int amount)
        {
            ItemDrop.ItemData added = LocalPlayer.GetInventory().AddItem(item, amount);
            if (added != null) LocalPlayer.AddKnownItem(added);
            return added;
        }

        /// <summary>The local player builds the piece prefab at x, z (paying for it). Null when refused.</summary>
        public static GameObject Place(string prefab, float x, float z, float yaw = 0f)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || LocalPlayer == null) return null;
            return LocalPlayer.TryPlacePiece(piece, new Vector3(x, GroundHeight(x, z), z), Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>Makes the piece that player's, as placing it would: its creator, and its creator's name unless null.</summary>
        public static GameObject GiveTo(GameObject piece, long uid, string name)
        {
            piece.GetComponent<Piece>().SetCreator(uid);
            if (name != null) piece.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creatorName, name);
            return piece;
        }

        /// <summary>Makes a scene or item prefab at x, z on the ground; items lie there as a stack.</summary>
        public static GameObject Spawn(string prefab, float x, float z, int stack = 1)
        {
            GameObject template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (template == null && ObjectDB.instance != null) template = ObjectDB.instance.GetItemPrefab(prefab);
            if (template == null) return null;
            GameObject go = Object.Instantiate(template, new Vector3(x, GroundHeight(x, z), z), Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.m_itemData.m_stack = Mathf.Max(1, stack);
                drop.Save();
            }
            return go;
        }

        /// <summary>What the hud shows when the crosshair rests on the object.</summary>
        public static string Hover(GameObject go)
        {
            Hoverable hover = go != null ? go.GetComponentInParent<Hoverable>() : null;
            return hover != null ? hover.GetHoverText() : "";
        }

        /// <summary>The local player's use key (alt: the alternate use) on the object.</summary>
        public static bool Interact(GameObject go, bool alt = false, bool hold = false)
        {
            return LocalPlayer != null && LocalPlayer.Interact(go, hold, alt);
        }

        /// <summary>The hammer's remove on a piece.</summary>
        public static bool Remove(GameObject go)
        {
            WearNTear wear = go != null ? go.GetComponent<WearNTear>() : null;
            if (wear == null) return false;
            wear.Remove();
            return true;
        }

        private static GameObject MakePrefab(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(s_root.transform, false);
            go.AddComponent<ZNetView>();
            ScenePrefabs.Add(go);
            return go;
        }

        private static GameObject MakeItem(string name, string token, int stack, ItemDrop.ItemType type)
        {
            GameObject go = MakePrefab(name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_dropPrefab = go;
            ItemPrefabs.Add(go);
            return go;
        }

        private static ItemDrop Drop(string name) => ItemPrefabs.Find(p => p.name == name).GetComponent<ItemDrop>();

        private static GameObject MakePiece(string name, string token, string material, int amount)
        {
            GameObject go = MakePrefab(name);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = Drop(material), m_amount = amount } };
            go.AddComponent<WearNTear>();
            HammerTable.m_pieces.Add(go);
            return go;
        }

        /// <summary>A station turning each "Ore:Product" pair's ore into its product.</summary>
        private static void Station(string name, string token, string fuel, int maxOre, int maxFuel, float secPerProduct,
            int fuelPerProduct, params string[] conversions)
        {
            GameObject go = MakePiece(name, token, "Stone", 20);
            go.GetComponent<Piece>().m_resources = new[]
            {
                new Piece.Requirement { m_resItem = Drop("Stone"), m_amount = 20 },
                new Piece.Requirement { m_resItem = Drop("SurtlingCore"), m_amount = 5 }
            };
            Smelter smelter = go.AddComponent<Smelter>();
            smelter.m_name = token;
            smelter.m_fuelItem = fuel != null ? Drop(fuel) : null;
            smelter.m_maxOre = maxOre;
            smelter.m_maxFuel = maxFuel;
            smelter.m_secPerProduct = secPerProduct;
            smelter.m_fuelPerProduct = fuelPerProduct;
            foreach (string pair in conversions)
            {
                string[] parts = pair.Split(':');
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop(parts[0]), m_to = Drop(parts[1]) });
            }
        }

        /// <summary>The game puts new objects on the ground once per frame.</summary>
        private sealed partial class Ticker : MonoBehaviour
        {
            private void Update() => SnapToGround.SnappAll();
        }
    }
}
