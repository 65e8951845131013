using UnityEngine;
using UnityEngine.Rendering;

namespace AwayFromHome
{
    /// <summary>
    /// Renders a 3D model into a real icon texture headlessly: a temporary
    /// camera on a private high layer, drawn into a RenderTexture, read back
    /// and wrapped as a Sprite. No gameplay object exists while it renders, so
    /// nothing can latch onto the renderer or repeat it.
    /// </summary>
    public static class IconRenderer
    {
        /// <summary>
        /// Model, light and camera all sit on this layer; the culling masks below draw only this
        /// layer, so objects on other layers stay out of the icon and the light touches nothing
        /// else.
        /// </summary>
        private const int Layer = 30;
        /// <summary>
        /// Icon edge in pixels, used for the RenderTexture, both readbacks, the composite and the
        /// sprite rect, so the pixel counts line up in Compose.
        /// </summary>
        private const int Size = 128;

        /// <summary>
        /// The two readbacks (black, white) are COMPOSED into one alpha-keyed
        /// icon, rejected when it covers effectively nothing or is implausibly
        /// dark: a mesh rendering blank produces an empty or flat result, and
        /// these gates keep it from being used as the icon.
        /// </summary>
        private const float MinCoverage = 0.02f;   // below: effectively empty
        /// <summary>
        /// At 128×128 = 16384 pixels, 2% coverage is about 328 pixels above the 0.05 alpha mark.
        /// </summary>
        private const float MinLuminance = 0.02f;  // below: implausibly dark/empty

        /// <summary>
        /// Set by every Compose run, rejected or not, so TryRender's warning reports the figures of
        /// the attempt that failed.
        /// </summary>
        public static float LastCoverage { get; private set; }
        public static float LastLuminance { get; private set; }

        /// <summary>
        /// Renders the mesh with the given material. Returns null when the mesh
        /// cannot be rendered: no mesh, no GPU, or every path rendered empty.
        /// Also leaves a short note of which render path won in LastPath.
        /// Paths are tried in order, first PASSING sprite wins: the piece's
        /// material, then an UNLIT fallback.
        /// </summary>
        public static Sprite Render(Mesh mesh, Material material)
        {
            if (mesh == null)
            {
                LastPath = "no mesh";
                return null;
            }
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                // No GPU: keep the static icon and say why.
                LastPath = "headless - skipped";
                return null;
            }

            // Paths, in order, first PASSING sprite wins. Each is gated
            // (auto-rejects empty).
            Sprite sprite = TryRender(mesh, material, "piece material");
            if (sprite != null) return sprite;

            // Built only after the piece material rendered empty, as a new Material each time this
            // point is reached, and destroyed once it has been tried.
            Material unlit = BuildUnlitMaterial(material);
            if (unlit != null)
            {
                sprite = TryRender(mesh, unlit, "unlit fallback");
                Object.DestroyImmediate(unlit);
                if (sprite != null) return sprite;
            }

            return null;
        }

        /// <summary>
        /// A simple fallback material: the first available of a few built-in
        /// shaders, with the source's texture copied across, named so it shows
        /// up clearly in a log. Used only when the piece material renders empty.
        /// </summary>
        private static Material BuildUnlitMaterial(Material source)
        {
            const string shaderName = "Unlit/Texture";
            // Try the most likely candidates first, with a standard shader last.
            string[] candidates =
            {
                shaderName,
                "Legacy Shaders/Diffuse",
                "Sprites/Default",
                "Standard"
            };
            Shader shader = null;
            foreach (string name in candidates)
            {
                shader = Shader.Find(name);
                if (shader != null) break;
            }
            // None of the candidate shaders exists, so the unlit path is skipped and Render
            // returns null.
            if (shader == null) return null;

            var mat = new Material(shader) { name = "AFH_IconFallback" };

            // Carry over whatever texture the source material has, so the
            // fallback keeps the art.
            if (source != null)
            {
                // Texture slot names differ between shaders; the first non-null texture found is
                // copied, then the loop stops.
                foreach (string prop in new[] { "_MainTex", "_BaseMap", "_MainTexture", "_BaseColorTexture" })
                {
                    if (!source.HasProperty(prop)) continue;
                    var tex = source.GetTexture(prop);
                    if (tex == null) continue;
                    // If the fallback shader has neither slot, nothing is copied and it renders
                    // untextured.
                    if (mat.HasProperty("_MainTex"))
                    {
                        mat.SetTexture("_MainTex", tex);
                        break;
                    }
                    if (mat.HasProperty("_BaseMap"))
                    {
                        mat.SetTexture("_BaseMap", tex);
                        break;
                    }
                }
            }
            return mat;
        }

        private static Sprite TryRender(Mesh mesh, Material material, string label)
        {
            if (material == null) return null;
            GameObject camGo = null;
            GameObject modelGo = null;
            GameObject lightGo = null;
            RenderTexture rt = null;
            // Saved so the finally block can put back whatever render target was active; Shoot
            // changes it.
            RenderTexture previousRt = RenderTexture.active;
            Texture2D onBlack = null;
            Texture2D onWhite = null;
            try
            {
                Bounds bounds = mesh.bounds;
                // Bounding-sphere radius of the mesh; the floor keeps a point-sized mesh from
                // giving a zero-sized camera.
                float radius = Mathf.Max(bounds.extents.magnitude, 0.01f);

                modelGo = new GameObject("AFH_IconModel") { layer = Layer };
                var filter = modelGo.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                var renderer = modelGo.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // Mesh centre, turned by the yaw below, put on the camera's target far out of the world.
                modelGo.transform.position = new Vector3(0f, 20000f, 0f) - Quaternion.Euler(0f, 30f, 0f) * bounds.center;
                // A 30° yaw gives a three-quarter view instead of a face-on one.
                modelGo.transform.rotation = Quaternion.Euler(0f, 30f, 0f);

                lightGo = new GameObject("AFH_IconLight") { layer = Layer };
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1.25f;
                // Limited to the icon layer so this light changes no lighting elsewhere.
                light.cullingMask = 1 << Layer;
                lightGo.transform.rotation = Quaternion.Euler(35f, -35f, 0f);

                Vector3 center = new Vector3(0f, 20000f, 0f);
                camGo = new GameObject("AFH_IconCam") { layer = Layer };
                var cam = camGo.AddComponent<Camera>();
                cam.orthographic = true;
                // Orthographic half-height just over the bounding radius, so the whole mesh fits
                // with a 5% margin whatever its size.
                cam.orthographicSize = radius * 1.05f;
                cam.cullingMask = 1 << Layer;
                // SolidColor, rendered TWICE (black then white): where nothing
                // is drawn the two readbacks differ by exactly the background,
                // so Compose can key it out and keep real edge alpha.
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.nearClipPlane = 0.01f;
                // The camera is 3 radii out, so the mesh's far side is at most 4 radii away and 8
                // leaves room. Example: radius 2 puts the camera 6 m out and the far plane at 16
                // m.
                cam.farClipPlane = radius * 8f;
                // Disabled so it draws only on the explicit Render calls in Shoot, never alongside
                // the game's cameras.
                cam.enabled = false;
                cam.renderingPath = RenderingPath.Forward;
                // HDR and MSAA off so the render matches the plain 8-bit ARGB32 target that
                // ReadPixels copies.
                cam.allowHDR = false;
                cam.allowMSAA = false;
                // Pitching the -Z offset 12° about X lifts the camera above the centre, so the
                // icon looks slightly down on the model.
                camGo.transform.position = center + Quaternion.Euler(12f, 0f, 0f) * new Vector3(0f, 0f, -radius * 3f);
                camGo.transform.LookAt(center);

                // 24 depth bits so the mesh's own faces sort correctly.
                rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                cam.targetTexture = rt;
                // Readbacks HELD until the composite is computed.
                onBlack = Shoot(cam, rt, Color.black);
                onWhite = Shoot(cam, rt, Color.white);
                Texture2D tex = Compose(onBlack, onWhite);
                if (tex == null)
                {
                    Plugin.Log.LogWarning($"AwayFromHome: icon render via {label} drew {LastCoverage:P1} coverage at {LastLuminance:F3} luminance - rejecting it.");
                    return null;
                }
                LastPath = label;
                Plugin.Log.LogInfo($"AwayFromHome: rendered the Keeper Stone's icon via {label} ({LastCoverage:P1} coverage, {LastLuminance:F2} luminance).");
                var sprite = Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
                // HideAndDontSave keeps the sprite out of scene saving and unloading, so it
                // outlives the temporary objects destroyed below.
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: rendering the Keeper Stone's icon via {label} failed (non-fatal). Reason: {e}");
                return null;
            }
            finally
            {
                // The previous target is restored before the temporary texture is released, so
                // nothing is left pointing at it.
                RenderTexture.active = previousRt;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                // The readbacks can go: Compose copied their pixels into a separate texture that
                // the sprite keeps.
                if (onBlack != null) Object.DestroyImmediate(onBlack);
                if (onWhite != null) Object.DestroyImmediate(onWhite);
                if (camGo != null) Object.DestroyImmediate(camGo);
                if (modelGo != null) Object.DestroyImmediate(modelGo);
                if (lightGo != null) Object.DestroyImmediate(lightGo);
            }
        }

        /// <summary>One render + readback, cleared to the given colour via
        /// the camera's own backgroundColor (alpha forced 1 so the readback
        /// is opaque). The returned texture belongs to the caller.</summary>
        private static Texture2D Shoot(Camera cam, RenderTexture rt, Color background)
        {
            cam.backgroundColor = new Color(background.r, background.g, background.b, 1f);
            cam.Render();
            // ReadPixels copies from RenderTexture.active, so the target is made active after
            // rendering and before the read.
            RenderTexture.active = rt;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: false, linear: false);
            tex.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
            // Left readable because Compose calls GetPixels on it.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tex;
        }

        /// <summary>The colour/alpha channel separation. Per pixel, black and
        /// white renders satisfy: black = a*c, white = a*c + (1-a). So from the
        /// white minus black difference: a = 1 - (white-black), and c = black/a,
        /// un-premultiplying the colour back out. Then the coverage and
        /// luminance gates run on the composited icon. Null when either fails
        /// or either readback is gone.</summary>
        private static Texture2D Compose(Texture2D onBlack, Texture2D onWhite)
        {
            if (onBlack == null || onWhite == null) return null;
            var black = onBlack.GetPixels();
            var white = onWhite.GetPixels();
            if (black.Length != white.Length) return null;

            var composed = new Color[black.Length];
            int opaque = 0;
            float lumSum = 0f;
            for (int i = 0; i < black.Length; i++)
            {
                // Example: black (0.2, 0.1, 0.1) and white (0.7, 0.6, 0.6) differ by 0.5, so alpha
                // is 0.5 and the colour is (0.4, 0.2, 0.2).
                float greyDelta = (white[i].r - black[i].r + (white[i].g - black[i].g) + (white[i].b - black[i].b)) / 3f;
                float alpha = Mathf.Clamp01(1f - greyDelta);
                // Below about one 8-bit step (1/255) the pixel is background; this also avoids
                // dividing by an alpha near zero below.
                if (alpha <= 0.004f)
                {
                    composed[i] = new Color(0f, 0f, 0f, 0f);
                    continue;
                }
                // Un-premultiplies the colour; the Clamp01 calls below absorb rounding overshoot
                // past 1.
                Color colour = black[i] / alpha;
                composed[i] = new Color(Mathf.Clamp01(colour.r), Mathf.Clamp01(colour.g), Mathf.Clamp01(colour.b), alpha);
                // Only pixels over 5% alpha count toward coverage and luminance, so faint edge
                // haze alone cannot pass the gates.
                if (alpha > 0.05f)
                {
                    opaque++;
                    // Weighted luma of the un-premultiplied colour, with green counting most.
                    lumSum += 0.2126f * composed[i].r + 0.7152f * composed[i].g + 0.0722f * composed[i].b;
                }
            }
            LastCoverage = (float)opaque / black.Length;
            // With no counted pixel, luminance is 0 and fails the second gate as well.
            LastLuminance = opaque > 0 ? lumSum / opaque : 0f;
            if (LastCoverage < MinCoverage) return null;     // nothing drawn
            if (LastLuminance < MinLuminance) return null;   // implausibly empty

            var icon = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: false, linear: false)
            {
                name = "AFH_KeeperStone_icon",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            icon.hideFlags = HideFlags.HideAndDontSave;
            icon.SetPixels(composed);
            icon.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return icon;
        }

        /// <summary>Which render path produced the current icon.</summary>
        public static string LastPath { get; private set; } = "not attempted";
    }
}
