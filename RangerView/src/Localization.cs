/*
 * Picks one of three given strings by a language code read once from the current user's registry
 * and then cached; a missing key, a non-string value or any other code gives English.
 */
// The three languages the app is shipped in, picked once from the registry.
internal static class Localization
{
    private static string language;

    public static string Localize(string en, string pt, string ru)
    {
        if (language == null)
        {
            object lang;
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\RangerConverter"))
                lang = key == null ? null : key.GetValue("Language");
            language = lang as string ?? "en";
        }
        if (language == "pt") return pt;
        if (language == "ru") return ru;
        return en;
    }
}
