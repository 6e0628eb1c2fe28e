// Stand-in for the game's Localization: turns "$key" tokens into the current language's words.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    public static Localization instance { get; set; } = new Localization();

    // Key (without the '$') to the word in the current language.
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // Each "$key" that has a translation is replaced; the rest of the text stays as it is.
    public string Localize(string text)
        => Regex.Replace(text, @"\$\w+", m => m_translations.TryGetValue(m.Value.Substring(1), out string s) ? s : m.Value);

    // Localizes the text of every text component at or below root.
    public void Localize(Transform root)
    {
        foreach (Component c in root.gameObject.GetComponentsInChildren<Component>(true))
        {
            var p = c.GetType().GetProperty("text");
            if (p != null && p.CanWrite && p.GetValue(c) is string s) p.SetValue(c, Localize(s));
        }
    }
}
