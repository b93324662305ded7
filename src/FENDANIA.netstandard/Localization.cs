/*
 * Looks up strings in the assembly's FENDANIA.Resources.Strings resources and formats them with
 * the given arguments in the current culture. The static Localization class forwards every call to
 * one shared manager.
 */
using System.Globalization;
using System.Resources;

namespace FENDANIA
{
    public class LocalizationManager
    {
        private static readonly ResourceManager resources = new ResourceManager("FENDANIA.Resources.Strings", typeof(LocalizationManager).Assembly);

        public string GetText(string key, params object[] args)
        {
            // A key with no resource entry is used as the format itself, so any braces in the key
            // still act as placeholders.
            return string.Format(CultureInfo.CurrentCulture, resources.GetString(key) ?? key, args);
        }
    }

    public static class Localization
    {
        private static readonly LocalizationManager manager = new LocalizationManager();

        public static string GetText(string key, params object[] args)
        {
            return manager.GetText(key, args);
        }
    }
}
