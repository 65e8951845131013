/*
 * The English text of every $afh_ token, given to the game's Localization at load and again
 * whenever the game sets up a language (AFHLocalizationPatches).
 */
using System.Collections.Generic;
using HarmonyLib;

namespace AwayFromHome
{
    public static class AFHLocalization
    {
        /// <summary>
        /// The keys lack the '$' that callers put on tokens passed to Localize; the {0} and {1}
        /// slots are filled by string.Format in AFHText.L, so text with slots must match the number
        /// of arguments its callers pass.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "afh_stone_name", "Keeper Stone" },
            { "afh_stone_desc", "Keeps this site running while you are away." },
            { "afh_hover_dormant", "Dormant (the keeper is disabled)" },
            { "afh_hover_here", "The keeper is here: {0}" },
            { "afh_hover_waiting", "Waiting for the keeper's next visit" },
            { "afh_hover_raised", "Raised by {0}" },
            { "afh_hover_store", "Store: {0}" },
            { "afh_hover_items", "{0} item(s)" },
            { "afh_hover_empty", "empty" },
            { "afh_hover_leash", "Leash: {0}" },
            { "afh_hover_herdoutside", "{0} animal(s) outside the leash" },
            { "afh_hover_supplying_one", "Supplying 1 producer" },
            { "afh_hover_supplying", "Supplying {0} producers" },
            { "afh_hover_open", "Open store" },
            { "afh_hover_setleash", "Set leash" },
            { "afh_msg_nostore", "This stone has no store." },
            { "afh_msg_notyours", "This Keeper Stone is not yours." },
            { "afh_msg_belongs", "This Keeper Stone belongs to {0}." },
            { "afh_msg_limit", "You have {0} of {1} Keeper Stones already." },
            { "afh_pen_none", "none" },
            { "afh_pen_square", "square {0} m" },
            { "afh_pen_rect", "{0} x {1} m" },
            { "afh_pen_circle", "circle r {0} m" },
            { "afh_phase_idle", "idle" },
            { "afh_phase_loading", "loading" },
            { "afh_phase_claiming", "claiming" },
            { "afh_phase_holding", "holding" },
            { "afh_ui_admin_title", "Keeper Stones - admin" },
            { "afh_ui_count", "{0} Keeper Stone(s) server-wide" },
            { "afh_ui_nostones", "No Keeper Stones standing anywhere on this server." },
            { "afh_ui_unknown", "unknown" },
            { "afh_ui_remove", "Remove [{0}]" },
            { "afh_ui_removing", "Requested removal of the stone at {0}." },
            { "afh_ui_close", "Close" },
            { "afh_ui_refused", "Refused:" },
            { "afh_ui_leash_title", "Keeper Stone leash" },
            { "afh_ui_stoneat", "Keeper Stone at ({0}, {1})" },
            { "afh_ui_circle", "Circle" },
            { "afh_ui_square", "Square" },
            { "afh_ui_rectangle", "Rectangle" },
            { "afh_ui_radius", "Radius" },
            { "afh_ui_side", "Side" },
            { "afh_ui_width", "Width" },
            { "afh_ui_depth", "Depth" },
            { "afh_ui_yaw", "Yaw" },
            { "afh_ui_sizehint", "(size 0 = no leash)" },
            { "afh_ui_apply", "Apply" },
            { "afh_ui_leashsent", "Leash change sent..." },
        };

        public static void Setup()
        {
            // This adds the words to whatever table Localization.instance holds at load time.
            AddWords(Localization.instance);
        }

        internal static void AddWords(Localization localization)
        {
            // The whole table is walked, so a new token needs only a new dictionary entry here.
            foreach (KeyValuePair<string, string> word in English) localization.AddWord(word.Key, word.Value);
        }
    }

    /// <summary>
    /// The class attribute has no target; each method names its own patched method.
    /// </summary>
    [HarmonyPatch]
    public static class AFHLocalizationPatches
    {
        // A language switch starts the game's table afresh, so the tokens are given again.
        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        [HarmonyPostfix]
        private static void Localization_SetupLanguage_Postfix(Localization __instance)
        {
            // __instance is the Localization that has just been set up, so the words go into that
            // table once its language has loaded.
            AFHLocalization.AddWords(__instance);
        }
    }
}
