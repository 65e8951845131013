// Stand-in for the game's Localization (not the real game): one word table for the selected language.
// Localize swaps each $word for its entry (unknown words stay as written).
// SetupLanguage starts the table afresh with the game's own words (key names), as a
// language switch does, so words added by plug-ins are gone until they add them again.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class Localization
{
    private static Localization m_instance;

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    private static readonly Regex Word = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)");

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        m_translations["KEY_Use"] = "E";
        m_translations["KEY_AltPlace"] = "Shift";
        return true;
    }

    public void AddWord(string key, string text)
    {
        m_translations[key] = text;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Word.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string s) ? s : m.Value);
    }
}
