/*
 * The plug-in's text as the local reader sees it: $afh_ tokens through the game's Localization,
 * with {0}, {1} ... filled from the arguments.
 */
using System.Globalization;

namespace AwayFromHome
{
    public static class AFHText
    {
        public static string L(string token, params string[] args)
        {
            string text = Localization.instance.Localize(token);
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        public static string N(float value, string format)
        {
            return value.ToString(format, CultureInfo.CurrentCulture);
        }

        /// <summary>KeeperManager's phase name (Idle, Loading, Claiming, Holding) as local text.</summary>
        public static string Phase(string phase)
        {
            return L("$afh_phase_" + (phase ?? "idle").ToLowerInvariant());
        }

        /// <summary>The server's reply text, with any token in it translated here.</summary>
        public static string FromWire(string message)
        {
            return Localization.instance.Localize(message);
        }
    }
}
