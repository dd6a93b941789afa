// Stands in for the game's text lookup that 013's language-pack loader (LanguageManager.cs) sits in:
// bod is the game's key -> text table; a key missing there is looked up in the loaded packs, else shown as is.
// The clan level rules and the banner keys come from RecoveryBootstrap.LocalText first, as in the game.
using System.Collections;

internal partial class LanguageManager
{
    public static Hashtable bod = Loaded(new Hashtable(), "default");

    // Each table loaded (the Russian one, "default", at the start; a language's own at a change) takes the runtime's names.
    static Hashtable Loaded(Hashtable table, string language)
    {
        CCNetcodeRuntime.Names.Add(table, language);
        return table;
    }

    public static string GetText(string key)
    {
        string text = key == null ? null : RecoveryBootstrap.LocalText(key) ?? bod[key] as string;
        if (text == null && key != null) text = Translate(key);
        return text ?? key;
    }

    public static string GetTextFormat(string key, params object[] args)
    {
        return string.Format(GetText(key), args);
    }

    public static void ChangeLang(string lang, bool save)
    {
        SetLanguage(lang);
        bod = Loaded(new Hashtable(), lang);
    }
}
