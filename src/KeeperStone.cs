/*
 * Builds a standing-stone piece by cloning a vanilla sign prefab once into a hidden, inactive
 * container, then replacing its mesh, material and collider with assets read from a bundle
 * embedded in the assembly. The clone is then registered with ZNetScene and the hammer's build
 * table. Harmony postfixes on ObjectDB and ZNetScene startup all call TryRegister, which waits
 * until both singletons exist and then runs the clone, cost, network-registration and hammer
 * steps, each of which skips work already done. The cost comes from a config string parsed into at
 * most four item entries and falls back to a default when no usable entry remains. It is copied
 * onto standing instances as well, so a changed setting reaches stones already built. Static
 * fields keep the bundle, its assets, the clone and the last logged cost summary across calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace AwayFromHome
{
    // ------------------------------------------------------------------
    //  The Keeper Stone build piece.
    //
    //  Clones a vanilla donor piece once, swaps in the bundled stone mesh
    //  and textures, and registers the clone in ZNetScene and the hammer's
    //  build table so it can be built and spawned like any other piece.
    // ------------------------------------------------------------------
    public static class KeeperStone
    {
        /// <summary>
        /// Used as the clone's object name, as the source of PrefabHash, and to recognise standing
        /// instances in ApplyCost, so all three stay in step.
        /// </summary>
        public const string PrefabName = "AFH_KeeperStone";
        public const string DisplayName = "Keeper Stone";
        public const string NameToken = "$afh_stone_name";

        /// <summary>
        /// Looked up in ZNetScene by name; its Piece, renderer and collider are reused and reshaped
        /// rather than built from scratch.
        /// </summary>
        private const string DonorPrefab = "sign_notext";
        private const string BundleName = "awayfromhome_kit";
        private const string MeshAsset = "keeperstone";
        private const string AlbedoAsset = "keeperstone_albedo";
        private const string NormalAsset = "keeperstone_normal";
        private const string EmissiveAsset = "keeperstone_emissive";
        private const string HolderName = "AwayFromHome_PrefabContainer";
        /// <summary>
        /// Multiplies the mesh transform, the ground lift and the collider size together, so
        /// changing it keeps the visual and the collider matched.
        /// </summary>
        private const float StoneScale = 1f;

        /// <summary>
        /// Cached across calls so the bundle is loaded and the donor cloned only once per process;
        /// IsAlive checks let a destroyed object be rebuilt.
        /// </summary>
        private static GameObject _holder;
        private static GameObject _clone;
        private static AssetBundle _bundle;
        private static Mesh _mesh;
        private static Texture2D _albedo;
        private static Texture2D _normal;
        private static Texture2D _emissive;

        /// <summary>
        /// Also caps ParseCost: entries beyond this count are reported and dropped.
        /// </summary>
        public const int MaxCostEntries = 4;
        /// <summary>
        /// Amounts above this are clamped rather than rejected.
        /// </summary>
        private const int MaxCostAmount = 999;
        /// <summary>
        /// Charged when the configured text yields no usable requirement; its own parse problems
        /// are never reported.
        /// </summary>
        private const string DefaultCost = Configuration.DefaultKeeperStoneCost;
        /// <summary>
        /// Last logged summary of input, resulting cost and problems; ApplyCost compares against it
        /// so repeated calls with the same outcome stay quiet.
        /// </summary>
        private static string _costSaid;

        // Lifts the mesh so its lowest point stands on the ground.
        private static float GroundOffset
        {
            get
            {
                // Without a mesh there are no bounds to measure, so no lift is applied.
                if (!IsAlive(_mesh))
                    return 0f;
                // Example: a mesh whose bounds reach down to y = -0.4 gives a lift of 0.4 × 1 =
                // 0.4 m, putting its lowest vertex at the piece origin.
                return -_mesh.bounds.min.y * StoneScale;
            }
        }

        public static int PrefabHash
        {
            get;
            private set;
        }

        private static bool IsAlive(UnityEngine.Object obj)
        {
            // The cast tests for a real null reference, and Unity's overloaded != also reports
            // false for an object that has been destroyed, so both cases count as dead.
            return (object)obj != null && obj != null;
        }

        private static GameObject Holder
        {
            get
            {
                if (IsAlive(_holder))
                    return _holder;
                // The container is deactivated before anything is parented to it, so a clone
                // instantiated under it stays inactive and its components do not start up as a
                // live object in the scene.
                _holder = new GameObject(HolderName);
                _holder.SetActive(false);
                // Keeps the container, and the clone under it, alive across scene loads so the
                // cached _clone stays valid.
                UnityEngine.Object.DontDestroyOnLoad(_holder);
                return _holder;
            }
        }

        public static GameObject PrefabHolder
        {
            get { return Holder; }
        }

        private static bool Headless
        {
            // True when no graphics device exists, as on a dedicated server; used only to choose
            // the wording of log messages about shaders and icons.
            get { return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null; }
        }

        private static bool LoadBundle()
        {
            if (IsAlive(_bundle))
                return IsAlive(_mesh);
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Takes the first manifest resource whose name ends with the bundle name, since
                // embedded resource names carry a namespace prefix.
                string resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(BundleName, StringComparison.Ordinal));
                if (resourceName == null)
                {
                    Plugin.Log.LogError("AwayFromHome: embedded asset bundle 'awayfromhome_kit' not found in the assembly. The Keeper Stone cannot be built.");
                    return false;
                }
                // The stream stays open: the loaded AssetBundle, kept in _bundle for the life of the
                // process, reads its assets from it.
                Stream stream = assembly.GetManifestResourceStream(resourceName);
                _bundle = AssetBundle.LoadFromStream(stream);
                if (!IsAlive(_bundle))
                {
                    Plugin.Log.LogError("AwayFromHome: asset bundle failed to load.");
                    return false;
                }
                _mesh = _bundle.LoadAsset<Mesh>(MeshAsset);
                _albedo = _bundle.LoadAsset<Texture2D>(AlbedoAsset);
                _normal = _bundle.LoadAsset<Texture2D>(NormalAsset);
                _emissive = _bundle.LoadAsset<Texture2D>(EmissiveAsset);
                // The mesh is the only required asset; missing textures only log, and later code
                // keeps the donor's texture or skips the slot.
                if (!IsAlive(_mesh))
                {
                    Plugin.Log.LogError("AwayFromHome: mesh 'keeperstone' missing from the bundle.");
                    return false;
                }
                if (!IsAlive(_albedo))
                    Plugin.Log.LogWarning("AwayFromHome: albedo 'keeperstone_albedo' missing from the bundle - the stone will use the donor's own texture.");
                if (!IsAlive(_normal))
                    Plugin.Log.LogWarning("AwayFromHome: normal map 'keeperstone_normal' missing from the bundle - the stone will render flat. Rebuild the bundle.");
                if (!IsAlive(_emissive))
                    Plugin.Log.LogInfo("AwayFromHome: no emissive mask in the bundle - the rune pulse stays off, so the stone shows its own colours.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("AwayFromHome: loading the asset bundle failed. Reason: {0}", e));
                return false;
            }
        }

        private static bool ObjectDbReady()
        {
            // Treats a resolvable "Wood" item as the sign that ObjectDB's item list is populated;
            // cost building and the hammer lookup both need item prefabs.
            return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("Wood") != null;
        }

        public static void TryRegister()
        {
            try
            {
                // Both singletons are needed: ZNetScene supplies the donor and the prefab
                // registry, ObjectDB supplies items and the hammer. Until both exist the call does
                // nothing and a later postfix retries.
                if (ZNetScene.instance == null || !ObjectDbReady())
                    return;
                BlastFurnaceOres.Apply();
                if (!EnsureClone())
                    return;
                KeeperStore.EnsureTemplate(_clone);
                // EnsureClone already applies the cost on first creation; calling again here also
                // covers later calls where the clone exists and the item list may have been
                // replaced.
                ApplyCost();
                RegisterInZNetScene();
                AddToHammer();
                KeeperStore.HarvestChestLook();
                KeeperStoneRing.HarvestTemplate();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("AwayFromHome: registering the Keeper Stone failed (the mod keeps working, the piece will be missing). Reason: {0}", e));
            }
        }

        private static bool EnsureClone()
        {
            // An existing clone short-circuits everything below, so the donor is copied and
            // restyled only once.
            if (IsAlive(_clone))
                return true;
            if (!LoadBundle())
                return false;
            GameObject donor = ZNetScene.instance.GetPrefab(DonorPrefab);
            if (!IsAlive(donor))
            {
                Plugin.Log.LogError("AwayFromHome: donor prefab 'sign_notext' not found - cannot build the Keeper Stone.");
                return false;
            }
            // Refuses names containing '(' or a space; ApplyCost recognises standing instances by
            // comparing Utils.GetPrefabName against this name.
            if (PrefabName.IndexOf('(') >= 0 || PrefabName.IndexOf(' ') >= 0)
            {
                Plugin.Log.LogError("AwayFromHome: prefab name 'AFH_KeeperStone' contains '(' or a space - refusing to register.");
                return false;
            }
            // Parented to the inactive holder so the clone behaves as a dormant prefab template
            // rather than a world object.
            _clone = UnityEngine.Object.Instantiate(donor, Holder.transform, false);
            _clone.name = PrefabName;
            // Stable hash of the name; used as the ZNetScene key in RegisterInZNetScene.
            PrefabHash = StringExtensionMethods.GetStableHashCode(PrefabName);
            SwapVisual(_clone);
            ConfigurePiece(_clone);
            ApplyCost();
            return true;
        }

        private static void SwapVisual(GameObject go)
        {
            // Takes the first MeshFilter and MeshRenderer found, including inactive children; they
            // may sit on different child objects.
            MeshFilter filter = go.GetComponentInChildren<MeshFilter>(true);
            MeshRenderer renderer = go.GetComponentInChildren<MeshRenderer>(true);
            if (!IsAlive(filter) || !IsAlive(renderer))
            {
                Plugin.Log.LogWarning("AwayFromHome: donor has no MeshFilter/MeshRenderer - the Keeper Stone will look like a sign.");
                return;
            }
            Plugin.Log.LogInfo(string.Format("AwayFromHome: donor renderer transform was pos={0} rot={1} scale={2} (resetting).",
                filter.transform.localPosition, filter.transform.localEulerAngles, filter.transform.localScale));
            filter.sharedMesh = _mesh;
            // Resets the donor's child transform entirely, then lifts it by GroundOffset so the
            // mesh's lowest point meets the piece origin.
            filter.transform.localPosition = new Vector3(0f, GroundOffset, 0f);
            Plugin.Log.LogInfo(string.Format("AwayFromHome: mesh bounds min.y={0:0.00}, so lifting the stone {1:0.00}m to stand its base on the ground.",
                _mesh.bounds.min.y, GroundOffset));
            filter.transform.localRotation = Quaternion.identity;
            filter.transform.localScale = Vector3.one * StoneScale;
            // The root is also reset to unit scale so StoneScale alone sets the stone's size.
            go.transform.localScale = Vector3.one;

            // A new material is only built when at least one texture loaded; otherwise the donor
            // material stays as it is.
            if (IsAlive(_albedo) || IsAlive(_normal) || IsAlive(_emissive))
            {
                // Copying the donor's shared material keeps its shader while leaving the original
                // donor material unchanged.
                Material material = new Material(renderer.sharedMaterial) { name = "AFH_KeeperStone_mat" };
                string bound = Bind(material, _albedo, "_MainTex", "_MainTexture", "_BaseMap", "_BaseColorTexture");
                bound += Bind(material, _normal, "_BumpMap", "_NormalMap", "_NormalTex");
                bound += Bind(material, _emissive, "_EmissionMap", "_EmissiveTex", "_EmissionTex");
                if (IsAlive(_normal) && material.HasProperty("_BumpScale"))
                    material.SetFloat("_BumpScale", 1f);
                if (IsAlive(_emissive))
                {
                    // The keyword turns emission on in shaders that gate it, and a white colour
                    // leaves the mask's own colours unchanged.
                    material.EnableKeyword("_EMISSION");
                    if (material.HasProperty("_EmissionColor"))
                        material.SetColor("_EmissionColor", Color.white);
                }
                NeutraliseDonorSurface(material);
                // Replaces every donor material slot with the single new material.
                renderer.sharedMaterials = new Material[] { material };
                Plugin.Log.LogInfo("AwayFromHome: Keeper Stone material '" + material.shader?.name + "' bound:"
                    + (string.IsNullOrEmpty(bound) ? " NOTHING - none of the expected texture slots exist on this shader" : bound)
                    + (Headless ? " (no graphics device - shaders do not load headlessly, so this says nothing about how a client renders the stone)" : ""));
                DumpMaterial(material);
            }

            BoxCollider collider = go.GetComponentInChildren<BoxCollider>(true);
            if (IsAlive(collider) && IsAlive(_mesh))
            {
                collider.transform.localScale = Vector3.one;
                // Example: bounds centre y = 0.5 and min y = -0.4 give a lift of 0.4. A collider
                // on the root is centred at 0.9, matching the lifted mesh, while a collider on the
                // mesh's own transform stays at 0.5 because it already moves with that transform.
                collider.size = _mesh.bounds.size * StoneScale;
                Vector3 center = _mesh.bounds.center * StoneScale;
                if (collider.transform != filter.transform)
                    center += new Vector3(0f, GroundOffset, 0f);
                collider.center = center;
            }

            go.AddComponent<RuneGlow>();
            // Existence checks avoid stacking a second copy if the donor already carries one of
            // these components.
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

        /// <summary>
        /// Writes the texture into the first property name the shader has and returns a fragment
        /// for the log. Example: with albedo on a shader that has _MainTex, it sets _MainTex and
        /// returns " _MainTex=&lt;texture name&gt;" without trying the other names.
        /// </summary>
        private static string Bind(Material material, Texture2D tex, params string[] props)
        {
            // A missing texture contributes nothing to the log line.
            if (!IsAlive(tex))
                return "";
            foreach (string prop in props)
            {
                if (material.HasProperty(prop))
                {
                    material.SetTexture(prop, tex);
                    return " " + prop + "=" + tex.name;
                }
            }
            // Reached when the shader has none of the names; the texture is left unbound and the
            // log says which names were tried.
            return " [" + tex.name + " HAS NOWHERE TO GO - tried " + string.Join("/", props) + "]";
        }

        private static void NeutraliseDonorSurface(Material material)
        {
            try
            {
                string[] mapsToClear = new string[]
                {
                    "_MetallicGlossMap", "_MetalGlossMap", "_SpecGlossMap", "_GlossMap", "_OcclusionMap",
                    "_ParallaxMap", "_DetailAlbedoMap", "_DetailNormalMap", "_DetailMask", "_StyleTex",
                    "_PaintMask", "_MossTex"
                };
                List<string> cleared = new List<string>();
                foreach (string prop in mapsToClear)
                {
                    // Only slots that exist and actually hold a texture are cleared and listed.
                    if (material.HasProperty(prop) && material.GetTexture(prop) != null)
                    {
                        material.SetTexture(prop, null);
                        cleared.Add(prop);
                    }
                }

                List<string> set = new List<string>();
                // Metallic is zeroed, smoothness set to 0.15 and tint set to white, so the bundled
                // textures alone decide the surface.
                foreach (string prop in new string[] { "_Metallic", "_MetalGloss", "_Metallicness" })
                {
                    if (material.HasProperty(prop))
                    {
                        material.SetFloat(prop, 0f);
                        set.Add(prop + "=0");
                    }
                }
                foreach (string prop in new string[] { "_Glossiness", "_Smoothness", "_Gloss" })
                {
                    if (material.HasProperty(prop))
                    {
                        material.SetFloat(prop, 0.15f);
                        set.Add(prop + "=0.15");
                    }
                }
                foreach (string prop in new string[] { "_Color", "_BaseColor", "_TintColor" })
                {
                    if (material.HasProperty(prop))
                    {
                        material.SetColor(prop, Color.white);
                        set.Add(prop + "=white");
                    }
                }
                foreach (string prop in new string[] { "_ValueNoise", "_ValueNoiseVertex" })
                {
                    if (material.HasProperty(prop))
                    {
                        material.SetFloat(prop, 0f);
                        set.Add(prop + "=0");
                    }
                }

                List<string> tiling = new List<string>();
                // Texture scale and offset are forced to (1,1) and (0,0); any values that differed
                // are logged first so the change can be traced.
                foreach (string prop in new string[] { "_MainTex", "_BumpMap", "_EmissionMap", "_MetallicTex", "_MetallicGlossMap" })
                {
                    if (material.HasProperty(prop))
                    {
                        Vector2 scale = material.GetTextureScale(prop);
                        Vector2 offset = material.GetTextureOffset(prop);
                        if (scale != Vector2.one || offset != Vector2.zero)
                            tiling.Add(string.Format("{0} was scale={1} offset={2}", prop, scale, offset));
                        material.SetTextureScale(prop, Vector2.one);
                        material.SetTextureOffset(prop, Vector2.zero);
                    }
                }
                set.Add(tiling.Count == 0
                    ? "texture tiling already identity"
                    : "texture tiling reset to identity (" + string.Join("; ", tiling.ToArray()) + ")");

                Plugin.Log.LogInfo("AwayFromHome: neutralised the donor's surface - cleared ["
                    + (cleared.Count == 0 ? "nothing" : string.Join(", ", cleared.ToArray()))
                    + "], set ["
                    + (set.Count == 0 ? "nothing" : string.Join(", ", set.ToArray()))
                    + "].");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(string.Format("AwayFromHome: could not neutralise the donor surface (non-fatal, the stone may look glossy). Reason: {0}", e));
            }
        }

        private static void DumpMaterial(Material material)
        {
            try
            {
                Shader shader = material.shader;
                if (shader == null)
                    return;
                List<string> textures = new List<string>();
                List<string> scalars = new List<string>();
                List<string> colours = new List<string>();
                // Walks every property the shader declares and groups the values by type; colour
                // and vector properties are both read through GetColor.
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    string prop = shader.GetPropertyName(i);
                    switch (shader.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Texture:
                            Texture tex = material.GetTexture(prop);
                            textures.Add(prop + "=" + (tex != null ? tex.name : "-")
                                + string.Format("[st {0}/{1}]", material.GetTextureScale(prop), material.GetTextureOffset(prop)));
                            break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            scalars.Add(string.Format("{0}={1:0.##}", prop, material.GetFloat(prop)));
                            break;
                        case ShaderPropertyType.Color:
                        case ShaderPropertyType.Vector:
                            colours.Add(string.Format("{0}={1}", prop, material.GetColor(prop)));
                            break;
                    }
                }
                Plugin.Log.LogInfo("AwayFromHome: shader '" + shader.name + "' textures: " + string.Join(", ", textures.ToArray()));
                Plugin.Log.LogInfo("AwayFromHome: shader '" + shader.name + "' scalars: " + string.Join(", ", scalars.ToArray()));
                Plugin.Log.LogInfo("AwayFromHome: shader '" + shader.name + "' colours: " + string.Join(", ", colours.ToArray()));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(string.Format("AwayFromHome: could not dump the Keeper Stone material (non-fatal, diagnostics only). Reason: {0}", e));
            }
        }

        /// <summary>
        /// Parses "Name:amount, Name:amount" into entries, noting every
        /// rejected or adjusted entry in <paramref name="problems"/>.
        /// </summary>
        public static List<KeyValuePair<string, int>> ParseCost(string text, List<string> problems)
        {
            // Empty or whitespace input yields an empty list without problems, which ApplyCost
            // treats as "no usable entry".
            List<KeyValuePair<string, int>> entries = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrWhiteSpace(text))
                return entries;
            foreach (string part in text.Split(new char[] { ',' }))
            {
                string entry = part.Trim();
                if (entry.Length == 0)
                    continue;
                // The last colon splits name from amount, and colon > 0 rejects an empty name, so
                // ":5" and "Stone" both fail the format check.
                int colon = entry.LastIndexOf(':');
                string name = colon > 0 ? entry.Substring(0, colon).Trim() : "";
                string amountText = colon > 0 ? entry.Substring(colon + 1).Trim() : "";
                int amount;
                // Amounts are parsed with the invariant culture, so the result does not depend on
                // the player's locale.
                if (name.Length == 0 || !int.TryParse(amountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                {
                    problems?.Add("'" + entry + "' is not written Name:amount");
                }
                else if (amount < 1)
                {
                    problems?.Add("'" + entry + "' has an amount below 1");
                }
                else if (entries.Any(p => string.Equals(p.Key, name, StringComparison.Ordinal)))
                {
                    problems?.Add("'" + name + "' is listed twice (the first one counts)");
                }
                else if (entries.Count >= MaxCostEntries)
                {
                    problems?.Add(string.Format("'{0}' is past the {1} items the build panel can show", entry, MaxCostEntries));
                }
                else
                {
                    // Example: "Wood:5, Wood:3, Stone:0, Resin:1500" yields Wood 5 and Resin 999.
                    // It reports Wood as listed twice, Stone as below 1 and Resin as over 999.
                    if (amount > MaxCostAmount)
                    {
                        problems?.Add(string.Format("'{0}' is over {1} (charged as {2})", entry, MaxCostAmount, MaxCostAmount));
                        amount = MaxCostAmount;
                    }
                    entries.Add(new KeyValuePair<string, int>(name, amount));
                }
            }
            return entries;
        }

        private static Piece.Requirement[] BuildCost(string text, List<string> problems)
        {
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int> entry in ParseCost(text, problems))
            {
                // Each parsed name is resolved through ObjectDB; names that resolve to nothing or
                // to a prefab without ItemDrop are reported and dropped.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(entry.Key);
                ItemDrop item = IsAlive(prefab) ? prefab.GetComponent<ItemDrop>() : null;
                if (!IsAlive(item))
                {
                    problems?.Add("'" + entry.Key + "' is not an item this game knows (prefab names are case-sensitive)");
                }
                else
                {
                    // Marked recoverable so the items count as returned when the piece is removed.
                    reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = entry.Value, m_recover = true });
                }
            }
            return reqs.ToArray();
        }

        private static string DescribeCost(Piece.Requirement[] reqs)
        {
            if (reqs.Length != 0)
            {
                // Example: "10 Mushroom, 10 Stone, 5 SurtlingCore", using item prefab names, not
                // display names.
                return string.Join(", ", reqs
                    .Select(r => string.Format("{0} {1}", r.m_amount, r.m_resItem.gameObject.name))
                    .ToArray());
            }
            return "nothing";
        }

        public static void ApplyCost()
        {
            try
            {
                if (!IsAlive(_clone) || !ObjectDbReady())
                    return;
                Piece piece = _clone.GetComponent<Piece>();
                if (!IsAlive(piece))
                    return;

                // A missing config entry falls back to the default text.
                string costText = Configuration.keeperStoneCost != null ? Configuration.keeperStoneCost.Value : DefaultCost;
                List<string> problems = new List<string>();
                Piece.Requirement[] reqs = BuildCost(costText, problems);
                // An empty result, whether from bad syntax or only unknown items, switches to the
                // default cost.
                bool usedDefault = reqs.Length == 0;
                if (usedDefault)
                    reqs = BuildCost(DefaultCost, null);
                piece.m_resources = reqs;

                int updated = 0;
                // Standing pieces with the same prefab name receive the same array, so a changed
                // setting applies to stones already placed.
                foreach (Piece standing in Piece.s_allPieces)
                {
                    if (IsAlive(standing) && standing != piece
                        && Utils.GetPrefabName(standing.gameObject) == PrefabName)
                    {
                        standing.m_resources = reqs;
                        updated++;
                    }
                }

                string said = costText + "|" + DescribeCost(reqs) + "|" + string.Join(";", problems.ToArray());
                // The comparison comes after the resources are set, so repeated calls still update
                // the pieces but skip the logging and the recipe refresh.
                if (said == _costSaid)
                    return;
                _costSaid = said;

                foreach (string problem in problems)
                    Plugin.Log.LogWarning("AwayFromHome: KeeperStoneCost: " + problem + ".");
                if (usedDefault)
                    Plugin.Log.LogWarning("AwayFromHome: KeeperStoneCost '" + costText + "' has no usable entry - charging the default instead (" + DescribeCost(reqs) + ").");
                Plugin.Log.LogInfo("AwayFromHome: a Keeper Stone costs " + DescribeCost(reqs)
                    + (updated > 0 ? string.Format(" ({0} standing stone(s) updated).", updated) : "."));
                // Refreshes the local player's known recipes so the build menu shows the new cost.
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.UpdateKnownRecipesList();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("AwayFromHome: setting the Keeper Stone's cost failed (the stone keeps the cost it had). Reason: {0}", e));
            }
        }

        private static void ConfigurePiece(GameObject go)
        {
            Piece piece = go.GetComponent<Piece>();
            if (!IsAlive(piece))
                piece = go.AddComponent<Piece>();
            piece.m_name = NameToken;
            piece.m_description = "$afh_stone_desc";
            piece.m_enabled = true;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_usage = Piece.UsageTagFlags.Building;
            piece.m_craftingStation = null;
            piece.m_dlc = "";
            // Left empty here; EnsureClone calls ApplyCost immediately after, which fills in the
            // real cost.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_groundPiece = true;
            piece.m_allowedInDungeons = false;
            piece.m_canRotate = true;

            // Reads the renderer from _clone, which EnsureClone has set to this same object before
            // calling.
            MeshRenderer renderer = _clone.GetComponentInChildren<MeshRenderer>(true);
            Sprite icon = IconRenderer.Render(_mesh, renderer != null ? renderer.sharedMaterial : null);
            // Without a rendered icon the piece keeps the donor's icon.
            if (IsAlive(icon))
            {
                piece.m_icon = icon;
                return;
            }
            if (Headless)
            {
                Plugin.Log.LogInfo("AwayFromHome: no build-menu icon rendered, which is expected with no graphics device - a dedicated server has no build menu to draw one in. Clients render their own.");
                return;
            }
            Plugin.Log.LogWarning("AwayFromHome: could not render a build-menu icon - the Keeper Stone will wear the donor's sign icon.");
        }

        private static void RegisterInZNetScene()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_namedPrefabs == null)
                return;
            GameObject existing;
            // An existing entry under this hash is never overwritten: if it is the clone,
            // registration already happened; if it is any other live object, it is a collision and
            // only an error is logged.
            if (scene.m_namedPrefabs.TryGetValue(PrefabHash, out existing))
            {
                if (IsAlive(existing) && existing != _clone)
                    Plugin.Log.LogError("AwayFromHome: prefab hash collision on 'AFH_KeeperStone' - another mod or vanilla object owns it. Refusing to overwrite.");
                return;
            }
            // Added to both the hash lookup and the prefab list, with the list check avoiding a
            // duplicate entry.
            scene.m_namedPrefabs[PrefabHash] = _clone;
            if (!scene.m_prefabs.Contains(_clone))
                scene.m_prefabs.Add(_clone);
            Plugin.Log.LogInfo(string.Format("AwayFromHome: registered '{0}' (hash {1}) in ZNetScene.", PrefabName, PrefabHash));
        }

        private static void AddToHammer()
        {
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            if (!IsAlive(hammer))
                return;
            // The build table sits on the hammer item's shared data; any missing link in the chain
            // ends the step quietly.
            PieceTable table = hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (table == null)
                return;
            // Repeated calls find the clone already in the table and add nothing.
            if (table.m_pieces.Contains(_clone))
                return;
            table.m_pieces.Add(_clone);
            Plugin.Log.LogInfo("AwayFromHome: added 'Keeper Stone' to the hammer's build table.");
        }
    }

    /// <summary>
    /// Hooks ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake so whichever of the two
    /// singletons comes up last completes registration. Earlier calls exit early in TryRegister,
    /// and later calls are absorbed by the steps that skip work already done.
    /// </summary>
    [HarmonyPatch]
    public static class KeeperStoneRegistrationPatch
    {
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        public static void ObjectDB_Awake_Postfix()
        {
            KeeperStone.TryRegister();
        }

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
}
