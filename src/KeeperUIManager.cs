/*
 * Draws the plug-in's two windows with Unity's immediate-mode GUI from one hidden object that Init
 * creates. The admin window opens and closes on Configuration.menuKey, for admins only; it lists
 * every Keeper Stone the site registry knows and asks the server to remove one. The leash window
 * opens from a stone's alternate use and edits the pen's shape, size and yaw; while it is open the
 * stone's ring draws the edited pen (LeashPanelSite, LeashPanelPen), and Apply sends it through
 * SiteRegistry.RequestSetLeash. Both windows open where the configuration says, write back where
 * they are dragged to, and take the accent colour. InputFocusPatch keeps the player still while
 * either is open.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace AwayFromHome
{
    public class KeeperUIManager : MonoBehaviour
    {
        private const int AdminWindowId = 0x41464801;
        private const int LeashWindowId = 0x41464802;
        private const float AdminWidth = 440f;
        private const float AdminHeight = 360f;
        private const float LeashWidth = 380f;
        private const float LeashHeight = 250f;

        private static readonly string[] ShapeNames = { "$afh_ui_circle", "$afh_ui_square", "$afh_ui_rectangle" };

        private static KeeperUIManager _instance;
        private static bool _adminOpen;
        private static ZDOID _leashSite = ZDOID.None;

        /// <summary>
        /// The pen being edited, as half extents like PenArea's; nothing reaches the stone until
        /// Apply.
        /// </summary>
        private static PenShape _shape;
        private static float _halfX;
        private static float _halfZ;
        private static float _yaw;

        private static Rect _adminRect;
        private static Rect _leashRect;
        private static Vector2 _scroll;
        private static string _status = "";
        /// <summary>
        /// Text typed into a size field that does not parse yet (such as "12."), kept so the field
        /// does not snap back while the player is still typing.
        /// </summary>
        private static readonly Dictionary<string, string> _typed = new Dictionary<string, string>();
        private static GUIStyle _windowStyle;
        private static GUIStyle _accentStyle;

        /// <summary>
        /// The stone whose leash window is open, or ZDOID.None while it is closed.
        /// </summary>
        public static ZDOID LeashPanelSite => _leashSite;

        /// <summary>True while either window is open; InputFocusPatch reads it.</summary>
        public static bool IsOpen => _adminOpen || _leashSite != ZDOID.None;

        /// <summary>
        /// Called once from Plugin.Awake, after Configuration.Init. The object survives scene
        /// loads, so the windows work in every world of the session.
        /// </summary>
        public static void Init()
        {
            if (_instance != null) return;
            GameObject go = new GameObject("AwayFromHome_UI");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<KeeperUIManager>();
            // The server's answer to a removal or leash request is shown in whichever window is
            // open.
            SiteRegistry.OnReply += () =>
                _status = (SiteRegistry.LastReplyOk ? "" : AFHText.L("$afh_ui_refused") + " ") + SiteRegistry.LastReply;
        }

        /// <summary>
        /// Opens the leash window for a stone, starting from its saved pen; a pen of none starts
        /// as a circle of size 0.
        /// </summary>
        public static void ShowLeashPanel(ZDOID site, PenArea pen)
        {
            _leashSite = site;
            _shape = pen.IsNone ? PenShape.Circle : pen.Shape;
            _halfX = pen.IsNone ? 0f : pen.HalfX;
            _halfZ = pen.IsNone ? 0f : pen.HalfZ;
            _yaw = pen.IsNone ? 0f : pen.Yaw;
            _typed.Clear();
            _status = "";
            _leashRect = OpenAt(Configuration.leashWindowX.Value, Configuration.leashWindowY.Value,
                LeashWidth, LeashHeight, Screen.height / 2f + 40f);
        }

        /// <summary>The pen as currently edited in the window, around the given centre.</summary>
        public static PenArea LeashPanelPen(Vector3 centre)
        {
            return new PenArea(_shape, centre, _halfX, _halfZ, _yaw);
        }

        public static void CloseLeashPanel()
        {
            _leashSite = ZDOID.None;
            _typed.Clear();
        }

        /// <summary>
        /// A non-admin's key press does nothing at all: players have no menu of their own.
        /// The leash window closes once its stone is gone.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(Configuration.menuKey.Value) && (_adminOpen || Configuration.IsAdmin))
            {
                _adminOpen = !_adminOpen;
                if (_adminOpen)
                {
                    _status = "";
                    _adminRect = OpenAt(Configuration.adminWindowX.Value, Configuration.adminWindowY.Value,
                        AdminWidth, AdminHeight, (Screen.height - AdminHeight) / 2f);
                }
            }
            // Admin rights lost while the window is open (a reconnect, say) close it.
            if (_adminOpen && !Configuration.IsAdmin) _adminOpen = false;
            if (_leashSite != ZDOID.None && (ZDOMan.instance == null || ZDOMan.instance.GetZDO(_leashSite) == null))
            {
                CloseLeashPanel();
            }
        }

        private void OnGUI()
        {
            if (!IsOpen) return;
            // Styles are built here because GUI.skin can be read only during OnGUI; the colour is
            // read every time, so a changed config entry shows at once.
            Color accent = Configuration.menuAccentColour.Value;
            if (_windowStyle == null)
            {
                _windowStyle = new GUIStyle(GUI.skin.window);
                _accentStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
            }
            _windowStyle.normal.textColor = accent;
            _windowStyle.onNormal.textColor = accent;
            _accentStyle.normal.textColor = accent;
            Color oldBackground = GUI.backgroundColor;
            GUI.backgroundColor = accent;
            if (_adminOpen)
            {
                _adminRect = Remember(GUILayout.Window(AdminWindowId, _adminRect, DrawAdmin, AFHText.L("$afh_ui_admin_title"), _windowStyle),
                    _adminRect, Configuration.adminWindowX, Configuration.adminWindowY);
            }
            if (_leashSite != ZDOID.None)
            {
                _leashRect = Remember(GUILayout.Window(LeashWindowId, _leashRect, DrawLeash, AFHText.L("$afh_ui_leash_title"), _windowStyle),
                    _leashRect, Configuration.leashWindowX, Configuration.leashWindowY);
            }
            GUI.backgroundColor = oldBackground;
        }

        private static void DrawAdmin(int id)
        {
            IReadOnlyList<SiteRecord> sites = SiteRegistry.GetAllKnownSites();
            GUILayout.Label(AFHText.L("$afh_ui_count", sites.Count.ToString()), _accentStyle);
            // The removal is sent after the loop, since on a listen server it can change the list
            // being drawn.
            SiteRecord remove = null;
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(AdminHeight - 130f));
            if (sites.Count == 0) GUILayout.Label(AFHText.L("$afh_ui_nostones"));
            for (int i = 0; i < sites.Count; i++)
            {
                SiteRecord s = sites[i];
                string owner = string.IsNullOrEmpty(s.OwnerName) ? AFHText.L("$afh_ui_unknown") : s.OwnerName;
                GUILayout.BeginHorizontal();
                GUILayout.Label("[" + i + "] " + owner + ": " + s.Label);
                if (GUILayout.Button(AFHText.L("$afh_ui_remove", i.ToString()), GUILayout.Width(110f))) remove = s;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            if (remove != null)
            {
                // Only a request: the stone goes when the server agrees, and its reply shows
                // below.
                _status = AFHText.L("$afh_ui_removing", remove.Label);
                SiteRegistry.RequestAdminRemove(remove.Id);
            }
            GUILayout.Label(_status);
            if (GUILayout.Button(AFHText.L("$afh_ui_close"))) _adminOpen = false;
            GUI.DragWindow();
        }

        private static void DrawLeash(int id)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(_leashSite);
            Vector3 centre = zdo != null ? zdo.GetPosition() : Vector3.zero;
            GUILayout.Label(AFHText.L("$afh_ui_stoneat", AFHText.N(centre.x, "0"), AFHText.N(centre.z, "0")), _accentStyle);

            int shape = GUILayout.Toolbar((int)_shape, System.Array.ConvertAll(ShapeNames, n => AFHText.L(n)));
            if (shape != (int)_shape)
            {
                _shape = (PenShape)shape;
                _typed.Clear();
            }
            // Sizes are capped as the server caps them; a square's and rectangle's sides are
            // shown whole, a circle's radius as it is stored.
            float max = Configuration.maxLeashMeters.Value;
            if (_shape == PenShape.Circle)
            {
                _halfX = Field(AFHText.L("$afh_ui_radius"), _halfX, max);
            }
            else
            {
                _halfX = Field(AFHText.L(_shape == PenShape.Square ? "$afh_ui_side" : "$afh_ui_width"), _halfX * 2f, max * 2f) / 2f;
                if (_shape == PenShape.Rectangle) _halfZ = Field(AFHText.L("$afh_ui_depth"), _halfZ * 2f, max * 2f) / 2f;
                _yaw = Field(AFHText.L("$afh_ui_yaw"), _yaw, 180f);
            }
            if (_shape != PenShape.Rectangle) _halfZ = _halfX;

            GUILayout.Label(LeashPanelPen(centre).DescribeLocal() + "   " + AFHText.L("$afh_ui_sizehint"));
            GUILayout.Label(_status);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(AFHText.L("$afh_ui_apply")))
            {
                _status = AFHText.L("$afh_ui_leashsent");
                SiteRegistry.RequestSetLeash(_leashSite, (int)_shape, _halfX, _halfZ, _yaw);
            }
            if (GUILayout.Button(AFHText.L("$afh_ui_close"))) CloseLeashPanel();
            GUILayout.EndHorizontal();
            GUI.DragWindow();
        }

        /// <summary>
        /// One row of a label, a slider in half-metre steps and a text field named after the
        /// label; the field accepts any number, clamped to 0..max.
        /// </summary>
        private static float Field(string name, float value, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(60f));
            float slid = GUILayout.HorizontalSlider(value, 0f, max, GUILayout.Width(180f));
            if (!Mathf.Approximately(slid, value))
            {
                value = Mathf.Round(slid * 2f) / 2f;
                _typed.Remove(name);
            }
            string shown = _typed.TryGetValue(name, out string kept) ? kept : value.ToString("0.#", CultureInfo.InvariantCulture);
            GUI.SetNextControlName(name);
            string typed = GUILayout.TextField(shown, 6, GUILayout.Width(60f));
            if (typed != shown)
            {
                _typed[name] = typed;
                if (float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                {
                    value = Mathf.Clamp(parsed, 0f, max);
                }
            }
            GUILayout.EndHorizontal();
            return value;
        }

        /// <summary>
        /// -1 in a position entry centres the window across; down it opens at defaultY.
        /// </summary>
        private static Rect OpenAt(float x, float y, float width, float height, float defaultY)
        {
            return new Rect(x >= 0f ? x : (Screen.width - width) / 2f, y >= 0f ? y : defaultY, width, height);
        }

        /// <summary>Writes a dragged window's new corner back to its two entries.</summary>
        private static Rect Remember(Rect now, Rect before, ConfigEntry<float> x, ConfigEntry<float> y)
        {
            if (now.x != before.x || now.y != before.y)
            {
                x.Value = now.x;
                y.Value = now.y;
            }
            return now;
        }
    }
}
