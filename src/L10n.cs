/*
 * Chooses between a Chinese and an English string by the game's current language. IsChinese falls
 * back to English when the language list is missing, the index is out of range or the lookup
 * throws.
 */
namespace AutoPlaceMiner;

// Render user-facing text for the current DSP language. New custom text must
// pass Chinese first and English second through this helper.
internal static class L10n
{
    public static bool IsChinese
    {
        get
        {
            try
            {
                int i = Localization.CurrentLanguageIndex;
                var langs = Localization.Languages;
                if (langs == null || i < 0 || i >= langs.Length) return false;
                int lcId = langs[i].lcId;
                return lcId == 2052 || lcId == 1028; // zh-CN, zh-TW
            }
            catch { return false; }
        }
    }

    public static string T(string chinese, string english) => IsChinese ? chinese : english;
}
