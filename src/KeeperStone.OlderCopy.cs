/*
 * Builds a Keeper Stone build piece at runtime by cloning the donor sign prefab, replacing its
 * mesh, textures and collider with assets from a bundle embedded in this assembly, and registering
 * the clone with ZNetScene and the hammer's build table. Harmony postfixes on ObjectDB and
 * ZNetScene startup call TryRegister, which waits until both are ready and then builds the clone
 * once under an inactive holder that survives scene loads. Static fields cache the bundle, its
 * assets and the clone, so later calls skip the build and rerun registration steps that check for
 * existing entries. KeeperStoneHover gives placed stones hover text and E / Shift+E actions, and
 * the lifecycle patches cap stones per player and request a site rescan when one is placed or
 * destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace AwayFromHome
{
    /// <summary>
    /// The Keeper Stone - a Hammer piece that marks a site the keeper may tend.
    /// It is built by cloning vanilla's `sign_notext` and swapping in the mesh and textures
    /// from an asset bundle embedded as a manifest resource in this assembly.
    /// </summary>
    public static class KeeperStone
    {
        /// <summary>
        /// Used as the clone's GameObject name and hashed into PrefabHash; the placement and
        /// lifecycle patches match placed pieces against it through Utils.GetPrefabName, and
        /// EnsureClone refuses to build if it contains '(' or a space.
        /// </summary>
        public const string PrefabName = "AFH_KeeperStone";
        public const string DisplayName = "Keeper Stone";

        /// <summary>
        /// Looked up in ZNetScene; its prefab supplies the components, material, collider and Piece
        /// the stone starts from.
        /// </summary>
        private const string DonorPrefab = "sign_notext";
        /// <summary>
        /// Matched with an ordinal EndsWith against the manifest resource names, so a resource name
        /// with any prefix in front of this still matches.
        /// </summary>
        private const string BundleName = "awayfromhome_kit";
        /// <summary>
        /// Asset names inside the bundle; only the mesh is required, and each of the three textures
        /// may be missing with just a log line.
        /// </summary>
        private const string MeshAsset = "keeperstone";
        private const string AlbedoAsset = "keeperstone_albedo";
        private const string NormalAsset = "keeperstone_normal";
        private const string EmissiveAsset = "keeperstone_emissive";

        /// <summary>Inactive parent for every prefab this mod builds, so the dormant clone stays
        /// hidden.</summary>
        private const string HolderName = "AwayFromHome_PrefabContainer";

        /// <summary>Stone scale relative to the authored mesh. Kept as a named constant so the size
        /// can be changed in one place.</summary>
        private const float StoneScale = 1f;

        /// <summary>
        /// Created lazily by Holder; IsAlive re-checks it because a destroyed Unity object compares
        /// equal to null while this reference stays set.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// The built stone prefab; once it is alive EnsureClone returns at once and the
        /// registration steps reuse this same object.
        /// </summary>
        private static GameObject _clone;
        /// <summary>
        /// Once _bundle is alive LoadBundle never reloads; the assets below are kept for
        /// SwapVisual, GroundOffset, the collider refit and the icon render.
        /// </summary>
        private static AssetBundle _bundle;
        private static Mesh _mesh;
        private static Texture2D _albedo;
        private static Texture2D _normal;
        private static Texture2D _emissive;

        /// <summary>How far to lift the stone so its lowest point sits on the ground rather than on
        /// its own origin, derived from the mesh bounds.</summary>
        private static float GroundOffset =>
            IsAlive(_mesh) ? -_mesh.bounds.min.y * StoneScale : 0f;

        /// <summary>The clone's stable hash.</summary>
        public static int PrefabHash { get; private set; }

        /// <summary>
        /// Checks both the plain reference and Unity's overloaded equality, so a null reference and
        /// a destroyed object both count as dead.
        /// </summary>
        private static bool IsAlive(UnityEngine.Object o) => (object)o != null && o != (UnityEngine.Object)null;

        /// <summary>
        /// Recreates the holder on first use or after it was destroyed, so callers always get a
        /// live parent.
        /// </summary>
        private static GameObject Holder
        {
            get
            {
                if (IsAlive(_holder)) return _holder;
                _holder = new GameObject(HolderName);
                // Deactivated before anything is parented to it; a clone instantiated under an
                // inactive parent stays inactive, so its components do not run Awake as a live
                // piece would.
                _holder.SetActive(false);
                // Keeps the holder, and the clone parented under it, alive across scene changes,
                // which lets EnsureClone keep its early return.
                UnityEngine.Object.DontDestroyOnLoad(_holder);
                return _holder;
            }
        }

        /// <summary>
        /// Exposes the same lazily created holder publicly.
        /// </summary>
        public static GameObject PrefabHolder => Holder;

        /// <summary>True when there is no graphics device (a dedicated server). Shaders do not load
        /// there, so material results say nothing about how a client renders the stone.</summary>
        private static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        /// <summary>Load the texture kit out of this assembly's own embedded resources. Best-effort:
        /// false means the stone cannot be built, never a crash.</summary>
        private static bool LoadBundle()
        {
            // On a repeat call the bundle is already open, so the result depends only on whether
            // the mesh loaded; a bundle without the mesh keeps returning false and is not loaded
            // again.
            if (IsAlive(_bundle)) return IsAlive(_mesh);
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Takes the first resource whose name ends with BundleName; null when none does.
                string resource = System.Linq.Enumerable.FirstOrDefault(
                    assembly.GetManifestResourceNames(),
                    n => n.EndsWith(BundleName, StringComparison.Ordinal));
                if (resource == null)
                {
                    Plugin.Log.LogError($"AwayFromHome: embedded asset bundle '{BundleName}' not found in the assembly. The Keeper Stone cannot be built.");
                    return false;
                }

                // The stream stays open: the bundle reads its assets from it.
                System.IO.Stream s = assembly.GetManifestResourceStream(resource);
                // The stream from the line above is handed to Unity here and not disposed.
                _bundle = AssetBundle.LoadFromStream(s);
                if (!IsAlive(_bundle))
                {
                    Plugin.Log.LogError("AwayFromHome: asset bundle failed to load.");
                    return false;
                }

                // Each asset is fetched by name and checked with IsAlive below, since a missing
                // name gives no usable object.
                _mesh = _bundle.LoadAsset<Mesh>(MeshAsset);
                _albedo = _bundle.LoadAsset<Texture2D>(AlbedoAsset);
                _normal = _bundle.LoadAsset<Texture2D>(NormalAsset);
                _emissive = _bundle.LoadAsset<Texture2D>(EmissiveAsset);
                // Only the mesh is fatal: without it there is nothing to display and GroundOffset
                // would fall back to 0.
                if (!IsAlive(_mesh))
                {
                    Plugin.Log.LogError($"AwayFromHome: mesh '{MeshAsset}' missing from the bundle.");
                    return false;
                }
                if (!IsAlive(_albedo)) Plugin.Log.LogWarning($"AwayFromHome: albedo '{AlbedoAsset}' missing from the bundle - the stone will use the donor's own texture.");
                if (!IsAlive(_normal)) Plugin.Log.LogWarning($"AwayFromHome: normal map '{NormalAsset}' missing from the bundle - the stone will render flat. Rebuild the bundle.");
                if (!IsAlive(_emissive)) Plugin.Log.LogInfo("AwayFromHome: no emissive mask in the bundle - the rune pulse stays off, so the stone shows its own colours.");
                return true;
            }
            catch (Exception e)
            {
                // Any exception ends as false; if _bundle was already set before the throw, later
                // calls take the early return above and report on the mesh alone.
                Plugin.Log.LogError($"AwayFromHome: loading the asset bundle failed. Reason: {e}");
                return false;
            }
        }

        /// <summary>ObjectDB counts as ready once a known item prefab resolves, not merely once the
        /// instance exists.</summary>
        private static bool ObjectDbReady() =>
            ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("Wood") != null;

        /// <summary>Main entry point. Safe to call repeatedly; never throws into the game.</summary>
        public static void TryRegister()
        {
            try
            {
                // EnsureClone reads the donor from ZNetScene and ConfigurePiece and AddToHammer
                // read item prefabs, so until both are ready the call returns silently and a later
                // hook retries.
                if (ZNetScene.instance == null || !ObjectDbReady()) return;

                // Runs on every ready call before the clone is built, so it does not depend on the
                // stone's assets loading.
                BlastFurnaceOres.Apply();

                // A failed build stops here so nothing half-made is registered; the next hook call
                // attempts the build again.
                if (!EnsureClone()) return;

                // Comes after the build so PrefabHash and _clone are set; both steps skip entries
                // already present, so repeated hook calls add no duplicates.
                RegisterInZNetScene();
                AddToHammer();

                // These two run only after a clone exists, on every successful call.
                KeeperStore.HarvestChestLook();

                KeeperStoneRing.HarvestTemplate();
            }
            catch (Exception e)
            {
                // Swallowed so a failure here never propagates into the patched game method.
                Plugin.Log.LogError($"AwayFromHome: registering the Keeper Stone failed (the mod keeps working, the piece will be missing). Reason: {e}");
            }
        }

        /// <summary>Build the mesh-swapped clone once.</summary>
        private static bool EnsureClone()
        {
            // The clone lives under the DontDestroyOnLoad holder, so once built it is reused for
            // every later registration.
            if (IsAlive(_clone)) return true;

            if (!LoadBundle()) return false;

            GameObject donor = ZNetScene.instance.GetPrefab(DonorPrefab);
            if (!IsAlive(donor))
            {
                Plugin.Log.LogError($"AwayFromHome: donor prefab '{DonorPrefab}' not found - cannot build the Keeper Stone.");
                return false;
            }

            // Checked before instantiating so a rejected name never leaves a clone behind under
            // the holder.
            if (PrefabName.IndexOf('(') >= 0 || PrefabName.IndexOf(' ') >= 0)
            {
                Plugin.Log.LogError($"AwayFromHome: prefab name '{PrefabName}' contains '(' or a space - refusing to register.");
                return false;
            }

            // Instantiated under the inactive holder with worldPositionStays false, so the clone
            // keeps the donor's local transform and stays dormant.
            _clone = UnityEngine.Object.Instantiate(donor, Holder.transform, false);
            _clone.name = PrefabName;
            // ZNetScene keys m_namedPrefabs by this hash in RegisterInZNetScene.
            PrefabHash = StringExtensionMethods.GetStableHashCode(PrefabName);

            // SwapVisual runs first so ConfigurePiece renders the icon from the stone's mesh and
            // replaced material rather than the donor's.
            SwapVisual(_clone);
            ConfigurePiece(_clone);

            return true;
        }

        /// <summary>
        /// Takes the first MeshFilter and MeshRenderer anywhere under the clone, inactive children
        /// included, swaps the mesh and resets that transform, copies the donor material with the
        /// stone textures when any loaded, refits the collider, then adds the behaviour components.
        /// </summary>
        private static void SwapVisual(GameObject go)
        {
            MeshFilter mf = go.GetComponentInChildren<MeshFilter>(true);
            MeshRenderer mr = go.GetComponentInChildren<MeshRenderer>(true);
            // Missing either component leaves the donor's visuals and returns before the collider
            // refit and the behaviour components below.
            if (!IsAlive(mf) || !IsAlive(mr))
            {
                Plugin.Log.LogWarning("AwayFromHome: donor has no MeshFilter/MeshRenderer - the Keeper Stone will look like a sign.");
                return;
            }

            // Reset the donor renderer's transform so its offsets do not ride along under the new
            // mesh; logged in case a donor ever ships a transform that needs compensating for.
            Plugin.Log.LogInfo(
                $"AwayFromHome: donor renderer transform was pos={mf.transform.localPosition} " +
                $"rot={mf.transform.localEulerAngles} scale={mf.transform.localScale} (resetting).");
            mf.sharedMesh = _mesh;
            // Example: a mesh with bounds.min.y of -0.4 and StoneScale 1 gives GroundOffset 0.4,
            // so the renderer transform rises 0.4 and the mesh's lowest point lands at the root's
            // origin height.
            mf.transform.localPosition = new Vector3(0f, GroundOffset, 0f);
            Plugin.Log.LogInfo(
                $"AwayFromHome: mesh bounds min.y={_mesh.bounds.min.y:0.00}, so lifting the stone " +
                $"{GroundOffset:0.00}m to stand its base on the ground.");
            // Rotation and scale are reset so only the authored mesh orientation and StoneScale
            // shape the stone.
            mf.transform.localRotation = Quaternion.identity;
            mf.transform.localScale = Vector3.one * StoneScale;
            // The root is forced to unit scale so StoneScale alone sets the size and the collider
            // sizes below match the visual.
            go.transform.localScale = Vector3.one;

            // With no texture loaded the donor's own material is kept as is.
            if (IsAlive(_albedo) || IsAlive(_normal) || IsAlive(_emissive))
            {
                // Works on a copy so the changes below do not touch the donor's shared material.
                Material m = new Material(mr.sharedMaterial) { name = "AFH_KeeperStone_mat" };
                string bound = "";
                // Each Bind tries its slot names in order and returns the one used, or a note that
                // none exist, so the log shows where every texture landed.
                bound += Bind(m, _albedo, "_MainTex", "_MainTexture", "_BaseMap", "_BaseColorTexture");
                bound += Bind(m, _normal, "_BumpMap", "_NormalMap", "_NormalTex");
                bound += Bind(m, _emissive, "_EmissionMap", "_EmissiveTex", "_EmissionTex");
                // Set only when a normal map was loaded, so the stone's map is applied at strength
                // 1 whatever the donor had.
                if (IsAlive(_normal) && m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f);
                if (IsAlive(_emissive))
                {
                    // The keyword and a white emission colour let the emissive mask show untinted.
                    m.EnableKeyword("_EMISSION");
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white);
                }
                // Runs after binding, so its tiling reset also covers the slots just filled.
                NeutraliseDonorSurface(m);
                // Replaces the renderer's whole material list with the single copy.
                mr.sharedMaterials = new[] { m };
                Plugin.Log.LogInfo(
                    $"AwayFromHome: Keeper Stone material '{m.shader?.name}' bound:" +
                    (bound.Length > 0 ? bound : " NOTHING - none of the expected texture slots exist on this shader") +
                    (Headless ? " (no graphics device - shaders do not load headlessly, so this says nothing about how a client renders the stone)" : ""));
                DumpMaterial(m);
            }

            // Refit the donor's BoxCollider to the stone's own bounds.
            BoxCollider box = go.GetComponentInChildren<BoxCollider>(true);
            // Sizes the collider from the mesh bounds times StoneScale after forcing the collider
            // transform to unit scale.
            if (IsAlive(box) && IsAlive(_mesh))
            {
                box.transform.localScale = Vector3.one;
                // Ride the same lift as the visual only when the collider lives on a different
                // transform than the renderer; otherwise that transform already carries it.
                Vector3 center = _mesh.bounds.center * StoneScale;
                // Example: bounds center y 0.5 and GroundOffset 0.4 give a collider on its own
                // transform a center y of 0.9; on the renderer's transform it stays 0.5, as that
                // transform was already lifted.
                if (!ReferenceEquals(box.transform, mf.transform))
                    center += new Vector3(0f, GroundOffset, 0f);
                box.center = center;
                box.size = _mesh.bounds.size * StoneScale;
            }

            // All the other components below are added only when the copy lacks them; RuneGlow is
            // added without that check.
            go.AddComponent<RuneGlow>();
            if (go.GetComponent<KeeperStoneHover>() == null)
                go.AddComponent<KeeperStoneHover>();
            if (go.GetComponent<KeeperStore>() == null)
                go.AddComponent<KeeperStore>();
            if (go.GetComponent<KeeperFeeder>() == null)
                go.AddComponent<KeeperFeeder>();
            if (go.GetComponent<KeeperSupply>() == null)
                go.AddComponent<KeeperSupply>();
            if (go.GetComponent<KeeperStoneRing>() == null)
                go.AddComponent<KeeperStoneRing>();
        }

        /// <summary>Assign <paramref name="tex"/> to the first property in <paramref name="props"/>
        /// the shader actually has, and report which one. Returns "" when the asset is absent.</summary>
        private static string Bind(Material m, Texture2D tex, params string[] props)
        {
            // An absent texture touches no slot and adds nothing to the log.
            if (!IsAlive(tex)) return "";
            foreach (string p in props)
            {
                // The first property the shader has wins; later names in the list are not set even
                // if they exist.
                if (!m.HasProperty(p)) continue;
                m.SetTexture(p, tex);
                return $" {p}={tex.name}";
            }
            // Reached when the shader has none of the listed properties; the texture stays
            // unassigned and the log says so.
            return $" [{tex.name} HAS NOWHERE TO GO - tried {string.Join("/", props)}]";
        }

        /// <summary>Reset the surface terms the donor material carries (metallic, gloss, extra maps,
        /// tint, value noise, tiling) and log what was changed.</summary>
        private static void NeutraliseDonorSurface(Material m)
        {
            // Every write is guarded by HasProperty, so the same code runs on whatever shader the
            // donor uses and only existing properties are changed and logged.
            try
            {
                string[] mapsToClear =
                {
                    "_MetallicGlossMap", "_MetalGlossMap", "_SpecGlossMap", "_GlossMap",
                    "_OcclusionMap", "_ParallaxMap", "_DetailAlbedoMap", "_DetailNormalMap",
                    "_DetailMask", "_StyleTex", "_PaintMask", "_MossTex"
                };
                var cleared = new List<string>();
                foreach (string p in mapsToClear)
                {
                    if (!m.HasProperty(p)) continue;
                    // Slots already empty are skipped so the log lists only maps that were
                    // actually removed.
                    if (m.GetTexture(p) == null) continue;
                    m.SetTexture(p, null);
                    cleared.Add(p);
                }

                var set = new List<string>();
                // Metal terms go to 0, gloss to 0.15, tints to white and value noise to 0, on
                // every listed name the shader has.
                foreach (string p in new[] { "_Metallic", "_MetalGloss", "_Metallicness" })
                    if (m.HasProperty(p)) { m.SetFloat(p, 0f); set.Add($"{p}=0"); }
                foreach (string p in new[] { "_Glossiness", "_Smoothness", "_Gloss" })
                    if (m.HasProperty(p)) { m.SetFloat(p, 0.15f); set.Add($"{p}=0.15"); }
                foreach (string p in new[] { "_Color", "_BaseColor", "_TintColor" })
                    if (m.HasProperty(p)) { m.SetColor(p, Color.white); set.Add($"{p}=white"); }
                foreach (string p in new[] { "_ValueNoise", "_ValueNoiseVertex" })
                    if (m.HasProperty(p)) { m.SetFloat(p, 0f); set.Add($"{p}=0"); }

                var tiled = new List<string>();
                // Scale and offset are reset on every listed slot that exists; only slots that
                // were not already identity are named in the log.
                foreach (string p in new[] { "_MainTex", "_BumpMap", "_EmissionMap", "_MetallicTex", "_MetallicGlossMap" })
                {
                    if (!m.HasProperty(p)) continue;
                    Vector2 sc = m.GetTextureScale(p);
                    Vector2 of = m.GetTextureOffset(p);
                    if (sc != Vector2.one || of != Vector2.zero)
                        tiled.Add($"{p} was scale={sc} offset={of}");
                    m.SetTextureScale(p, Vector2.one);
                    m.SetTextureOffset(p, Vector2.zero);
                }
                set.Add(tiled.Count == 0 ? "texture tiling already identity" : "texture tiling reset to identity (" + string.Join("; ", tiled) + ")");

                Plugin.Log.LogInfo($"AwayFromHome: neutralised the donor's surface - cleared [{(cleared.Count == 0 ? "nothing" : string.Join(", ", cleared))}], set [{(set.Count == 0 ? "nothing" : string.Join(", ", set))}].");
            }
            catch (Exception e)
            {
                // Failure is logged as a warning; the textures already bound stay in place.
                Plugin.Log.LogWarning($"AwayFromHome: could not neutralise the donor surface (non-fatal, the stone may look glossy). Reason: {e}");
            }
        }

        /// <summary>Log every property the final material carries, grouped into textures, scalars
        /// and colours. Diagnostics only.</summary>
        private static void DumpMaterial(Material m)
        {
            try
            {
                // A material without a shader logs nothing.
                Shader sh = m.shader;
                if (sh == null) return;
                var texes = new List<string>();
                var floats = new List<string>();
                var colors = new List<string>();
                // Walks the shader's property table by index and reads each value back from the
                // material by name, sorting the text by property type.
                for (int i = 0, n = sh.GetPropertyCount(); i < n; i++)
                {
                    string name = sh.GetPropertyName(i);
                    switch (sh.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Texture:
                            texes.Add($"{name}={(m.GetTexture(name) != null ? m.GetTexture(name).name : "-")}" +
                                $"[st {m.GetTextureScale(name)}/{m.GetTextureOffset(name)}]");
                            break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            floats.Add($"{name}={m.GetFloat(name):0.##}");
                            break;
                        case ShaderPropertyType.Color:
                        // Vector properties are read with GetColor as well, so they print in
                        // colour form next to the colours.
                        case ShaderPropertyType.Vector:
                            colors.Add($"{name}={m.GetColor(name)}");
                            break;
                    }
                }
                Plugin.Log.LogInfo($"AwayFromHome: shader '{sh.name}' textures: {string.Join(", ", texes)}");
                Plugin.Log.LogInfo($"AwayFromHome: shader '{sh.name}' scalars: {string.Join(", ", floats)}");
                Plugin.Log.LogInfo($"AwayFromHome: shader '{sh.name}' colours: {string.Join(", ", colors)}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"AwayFromHome: could not dump the Keeper Stone material (non-fatal, diagnostics only). Reason: {e}");
            }
        }

        // ------------------------------------------------------------------
        // Build cost and ObjectDB plumbing.

        /// <summary>Look a requirement up by prefab name; a missing prefab drops that row instead of
        /// leaving a null m_resItem.</summary>
        private static Piece.Requirement Req(string item, int amount)
        {
            // Returns null instead of a row so ConfigurePiece can filter the entry out of the
            // cost.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (!IsAlive(prefab))
            {
                Plugin.Log.LogWarning($"AwayFromHome: build material '{item}' not found in ObjectDB - dropping it from the Keeper Stone's cost.");
                return null;
            }
            return new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true };
        }

        private static void ConfigurePiece(GameObject go)
        {
            // Reuses the donor's Piece when present, so any field not set below keeps the donor's
            // value.
            Piece p = go.GetComponent<Piece>();
            if (!IsAlive(p)) p = go.AddComponent<Piece>();

            p.m_name = DisplayName;
            p.m_description = "Marks this ground as a kept site. The keeper visits in turn, so the animals here keep breeding and the fires keep burning while you are elsewhere.";
            p.m_enabled = true;
            p.m_category = Piece.PieceCategory.Misc;
            p.m_usage = Piece.UsageTagFlags.Normal;
            // Clears the crafting station requirement and DLC tag carried over from the donor.
            p.m_craftingStation = null;
            p.m_dlc = "";

            // Example: the cost is 10 Mushroom, 10 MushroomYellow and 5 SurtlingCore; a row whose
            // item is missing comes back null and is dropped, and if all three are missing the
            // array is empty.
            p.m_resources = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(new[]
            {
                Req("Mushroom", 10),
                Req("MushroomYellow", 10),
                Req("SurtlingCore", 5)
            }, r => r != null));

            p.m_groundPiece = true;

            p.m_allowedInDungeons = false;
            p.m_canRotate = true;

            // The build menu shows each piece's own Piece.m_icon, so render one from the stone.
            Sprite icon = IconRenderer.Render(_mesh, go.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial);
            // Only a rendered sprite replaces m_icon; otherwise the donor's icon stays, with an
            // info log on a headless server and a warning elsewhere.
            if (IsAlive(icon)) p.m_icon = icon;
            else if (Headless)
                Plugin.Log.LogInfo("AwayFromHome: no build-menu icon rendered, which is expected with no graphics device - a dedicated server has no build menu to draw one in. Clients render their own.");
            else
                Plugin.Log.LogWarning("AwayFromHome: could not render a build-menu icon - the Keeper Stone will wear the donor's sign icon.");
        }

        /// <summary>Register the clone in ZNetScene's named-prefab dictionary and prefab list, unless
        /// its hash is already taken.</summary>
        private static void RegisterInZNetScene()
        {
            ZNetScene scene = ZNetScene.instance;
            // Without a live scene or its dictionary there is nothing to register into; a later
            // hook retries.
            if (scene == null || scene.m_namedPrefabs == null) return;
            // Any existing entry, the clone itself included, stops the insert; only a different
            // live object is logged as a collision.
            if (scene.m_namedPrefabs.TryGetValue(PrefabHash, out GameObject existing))
            {
                if (IsAlive(existing) && existing != _clone)
                    Plugin.Log.LogError($"AwayFromHome: prefab hash collision on '{PrefabName}' - another mod or vanilla object owns it. Refusing to overwrite.");
                return;
            }
            scene.m_namedPrefabs[PrefabHash] = _clone;
            // The Contains check keeps repeated calls from listing the clone twice.
            if (!scene.m_prefabs.Contains(_clone))
                scene.m_prefabs.Add(_clone);
            Plugin.Log.LogInfo($"AwayFromHome: registered '{PrefabName}' (hash {PrefabHash}) in ZNetScene.");
        }

        /// <summary>Add the piece to the hammer's build table so it appears in the build menu.
        /// Idempotent across multiple scene loads.</summary>
        private static void AddToHammer()
        {
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            if (!IsAlive(hammer)) return;
            // Any missing link in the chain yields null and the add is skipped.
            PieceTable table = hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (table == null) return;
            if (table.m_pieces.Contains(_clone)) return;
            table.m_pieces.Add(_clone);
            Plugin.Log.LogInfo($"AwayFromHome: added '{DisplayName}' to the hammer's build table.");
        }
    }


    /// <summary>Registration hooks: every point at which ObjectDB or ZNetScene may become ready.</summary>
    [HarmonyPatch]
    public static class KeeperStoneRegistrationPatch
    {
        /// <summary>
        /// TryRegister returns quietly until both ZNetScene and ObjectDB are ready, so whichever of
        /// these postfixes runs after both exist does the work.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        public static void ObjectDB_Awake_Postfix()
        {
            KeeperStone.TryRegister();
        }

        /// <summary>
        /// Runs registration again after ObjectDB copies another database; the duplicate checks
        /// inside make repeats add nothing.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        public static void ObjectDB_CopyOtherDB_Postfix()
        {
            KeeperStone.TryRegister();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void ZNetScene_Awake_Postfix()
        {
            KeeperStone.TryRegister();
        }
    }


    /// <summary>Hover text and interaction for the stone: E opens the store, Shift+E the leash
    /// panel.</summary>
    public class KeeperStoneHover : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Looked up once in Awake from this object or a parent; each can be null and every use
        /// checks before touching it.
        /// </summary>
        private ZNetView _nview;
        private KeeperStore _store;
        private KeeperStoneRing _ring;
        private KeeperSupply _supply;

        private void Awake()
        {
            _nview = GetComponentInParent<ZNetView>();
            _store = GetComponentInParent<KeeperStore>();
            _ring = GetComponentInParent<KeeperStoneRing>();
            _supply = GetComponentInParent<KeeperSupply>();
        }

        public string GetHoverName() => KeeperStone.DisplayName;

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            try
            {
                // Without a ZDO there is no owner, store or leash to report, so only the name is
                // shown.
                if (_nview == null || _nview.GetZDO() == null) return KeeperStone.DisplayName;

                string creator = _nview.GetZDO().GetString(ZDOVars.s_creatorName, "");
                var p = transform.position;
                // Horizontal position rounded to whole units, x then z: a stone at (123.6, 40.2,
                // -87.4) shows (124, -87).
                string coords = $"({p.x:0}, {p.z:0})";

                string state;
                // Checked in order: mod switched off, then this stone's ZDO id equal to the
                // keeper's active site, otherwise waiting.
                if (!Configuration.enabled.Value)
                    state = "dormant - Away From Home is switched off on this server";
                else if (KeeperManager.ActiveSiteId != ZDOID.None && _nview.GetZDO().m_uid == KeeperManager.ActiveSiteId)
                    state = $"<color=#7ec8ff>the keeper is here now - {KeeperManager.ActivePhase.ToLowerInvariant()}</color>";
                else
                    state = "waiting its turn in the keeper's rotation";

                string text = $"{KeeperStone.DisplayName}\n{coords}\n{state}";
                if (!string.IsNullOrEmpty(creator))
                    text += $"\nraised by {creator}";
                // The leash is read from the ZDO on each hover and also fed to the siting ring
                // preview below.
                PenArea leash = LivestockPin.PenFor(_nview.GetZDO());
                int storeCount = _store != null ? _store.ItemCount() : 0;
                // An empty store is shown in red.
                text += $"\nstore: {(storeCount > 0 ? $"{storeCount} item(s)" : "<color=#d08080>empty</color>")}   leash: {leash.Describe()}";
                int producers = _supply != null ? _supply.ProducerCount : 0;
                if (producers > 0)
                    text += $"\nsupplying {producers} producer{(producers == 1 ? "" : "s")}";
                text += "\n[E] open the store\n[Shift+E] set the leash";

                // Show the siting ring while the stone is being looked at.
                if (_ring != null) _ring.Show(leash);

                return text;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: Keeper Stone hover text failed (non-fatal). Reason: {e}");
                // On any failure the hover falls back to the plain name.
                return KeeperStone.DisplayName;
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold-repeat calls are ignored so keeping the key down does not reopen the store.
            if (hold) return false;
            try
            {
                if (_nview == null || !_nview.IsValid()) return false;

                // alt is the Shift+E path.
                if (alt)
                {
                    OpenLeashPanel(user);
                    return true;
                }

                // Returns true so the press counts as handled even though only a message is shown.
                if (_store == null || _store.Container == null)
                {
                    ((Character)user).Message(MessageHud.MessageType.Center, "This Keeper Stone has no store.");
                    return true;
                }

                // Plain E is passed to the store's Container, so opening follows the container's
                // own rules.
                return _store.Container.Interact(user, false, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: interacting with the Keeper Stone failed (non-fatal). Reason: {e}");
                return false;
            }
        }

        private void OpenLeashPanel(Humanoid user)
        {
            ZDO zdo = _nview.GetZDO();
            // A creator of 0 means no recorded builder; such a stone matches no player, so only
            // admins can open its leash panel.
            long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
            bool mine = creator != 0 && Player.m_localPlayer != null && creator == Player.m_localPlayer.GetPlayerID();
            // Non-owners who are not admins get a message naming the builder when one is recorded.
            if (!mine && !Configuration.IsAdmin)
            {
                string q = zdo.GetString(ZDOVars.s_creatorName, "");
                ((Character)user).Message(MessageHud.MessageType.Center,
                    string.IsNullOrEmpty(q) ? "This Keeper Stone is not yours." : $"This Keeper Stone belongs to {q}.");
                return;
            }
            KeeperUIManager.ShowLeashPanel(zdo.m_uid, LivestockPin.PenFor(zdo));
        }

        /// <summary>Items are never used on the stone.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }


    /// <summary>Placement and lifecycle hooks.</summary>
    [HarmonyPatch]
    public static class KeeperStoneLifecyclePatch
    {
        /// <summary>Enforces the per-player limit on standing Keeper Stones at placement time.</summary>
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPrefix]
        public static bool Player_PlacePiece_Prefix(Player __instance, Piece piece)
        {
            try
            {
                // Returning true lets the original PlacePiece run; returning false cancels this
                // placement.
                if (piece == null) return true;
                if (Utils.GetPrefabName(piece.gameObject) != KeeperStone.PrefabName) return true;

                int cap = Configuration.maxSitesPerPlayer.Value;
                // A cap of 0 or less turns the limit off.
                if (cap <= 0) return true;
                if (Configuration.adminBypass.Value && Configuration.IsAdmin) return true;

                // Example: cap 3 with 2 standing stones allows this placement; with 3 it is
                // refused and the message reads 3 Keeper Stones standing (limit 3).
                int mine = SiteRegistry.GetMySites().Count;
                if (mine < cap) return true;

                ((Character)__instance).Message(MessageHud.MessageType.Center,
                                $"You already have {mine} Keeper Stone{(mine == 1 ? "" : "s")} standing (limit {cap}). Knock one down to move it.");
                return false;
            }
            catch (Exception e)
            {
                // A failed check lets the placement through rather than blocking the player.
                Plugin.Log.LogError($"AwayFromHome: the Keeper Stone placement limit check failed, allowing the placement. Reason: {e}");
                return true;
            }
        }

        /// <summary>A newly placed stone triggers an immediate site rescan.</summary>
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        [HarmonyPostfix]
        public static void Piece_SetCreator_Postfix(Piece __instance)
        {
            try
            {
                // Only Keeper Stones trigger the rescan; every other piece passes through
                // unchanged.
                if (__instance == null) return;
                if (Utils.GetPrefabName(__instance.gameObject) != KeeperStone.PrefabName) return;
                SiteRegistry.RequestImmediateRescan();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: reacting to a placed Keeper Stone failed (non-fatal). Reason: {e}");
            }
        }

        /// <summary>A destroyed stone triggers an immediate site rescan.</summary>
        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        [HarmonyPostfix]
        public static void WearNTear_Destroy_Postfix(WearNTear __instance)
        {
            try
            {
                // Same filter as for placement, so only a destroyed Keeper Stone requests the
                // rescan.
                if (__instance == null) return;
                if (Utils.GetPrefabName(__instance.gameObject) != KeeperStone.PrefabName) return;
                SiteRegistry.RequestImmediateRescan();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: reacting to a destroyed Keeper Stone failed (non-fatal). Reason: {e}");
            }
        }
    }
}
