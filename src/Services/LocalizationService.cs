using System;
using System.Linq;

namespace QuataLix.Services
{
    /// <summary>Singleton service that provides localized strings from WinUI .resw files.</summary>
    public class LocalizationService
    {
        /// <summary>
        /// Process-wide shared instance; the constructor is private, so this is the only one.
        /// </summary>
        public static readonly LocalizationService Instance = new();

        /// <summary>
        /// Languages the launcher can display, in picker order.
        /// </summary>
        public static readonly LanguageInfo[] SupportedLanguages =
        [
            new("en-US", "English"),
            new("es-ES", "Español"),
            new("fr-FR", "Français"),
            new("it-IT", "Italiano"),
            new("de-DE", "Deutsch"),
            new("pt-BR", "Português (Brasil)"),
            new("zh-CN", "简体中文"),
            new("zh-HK", "廣東話"),
            new("tr-TR", "Türkçe"),
            new("ja-JP", "日本語"),
            new("ko-KR", "한국어"),
            new("ru-RU", "Русский"),
            new("hi-IN", "हिन्दी"),
        ];

        private readonly Microsoft.Windows.ApplicationModel.Resources.ResourceManager? _manager;

        /// <summary>
        /// Pinned language context, set by <see cref="ApplyLanguage"/> when the saved preference
        /// changes. Null follows the Windows system language (default lookups).
        /// </summary>
        private Microsoft.Windows.ApplicationModel.Resources.ResourceContext? _context;

        private LocalizationService()
        {
            // Where MRT Core cannot be created every lookup takes its fallback. Off Windows it is not
            // tried: the failed WinRT start leaves a finalizer that ends the process at the next GC.
            if (OperatingSystem.IsWindows())
                try { _manager = new Microsoft.Windows.ApplicationModel.Resources.ResourceManager(); }
                catch { }
        }

        /// <summary>Gets a localized string by resource key.</summary>
        public string Get(string key)
        {
            try
            {
                // Without a pinned context a fresh default context is built per call, so lookups
                // follow the current system language.
                var context = _context ?? _manager.CreateResourceContext();
                var resourceKey = $"Resources/{key}";
                var value = _manager.MainResourceMap.TryGetValue(resourceKey, context)?.ValueAsString;
                // A missing or empty resource shows the key in brackets, so untranslated strings
                // stand out in the interface instead of rendering blank.
                return string.IsNullOrEmpty(value) ? $"[{key}]" : value;
            }
            catch
            {
                // Resource lookup failures never escape; the caller always gets a displayable
                // string.
                return $"[{key}]";
            }
        }

        /// <summary>Gets a localized string with a fallback if not found.</summary>
        public string GetOr(string key, string fallback)
        {
            try
            {
                var context = _context ?? _manager.CreateResourceContext();
                var resourceKey = $"Resources/{key}";
                var value = _manager.MainResourceMap.TryGetValue(resourceKey, context)?.ValueAsString;
                // An empty resource value counts as missing, so the fallback is used for it as
                // well.
                return string.IsNullOrEmpty(value) ? fallback : value;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// The effective language: explicit preference, else the first Windows preferred
        /// language, else en-US.
        /// </summary>
        public string ResolveEffectiveLanguage()
        {
            var saved = GetSavedLanguage();
            if (!string.IsNullOrEmpty(saved))
            {
                return saved;
            }

            try
            {
                // Any failure reading the Windows language list falls through to en-US rather than
                // throwing. Off Windows it is not read (see the constructor).
                if (OperatingSystem.IsWindows() && Windows.Globalization.ApplicationLanguages.Languages.Count > 0)
                {
                    var first = Windows.Globalization.ApplicationLanguages.Languages[0];
                    if (!string.IsNullOrEmpty(first))
                    {
                        return first;
                    }
                }
            }
            catch
            {
            }

            return "en-US";
        }

        /// <summary>
        /// Culture for locale-sensitive amount formatting: the effective language if it is
        /// supported, else the first supported language with the same primary subtag, else en-US.
        /// </summary>
        public System.Globalization.CultureInfo UiCulture()
        {
            var tag = ResolveEffectiveLanguage();
            var supported = SupportedLanguages.Select(l => l.BCP47Tag).ToList();
            // Exact tag first, then primary subtag: "es-MX" maps to "es-ES", and "zh-TW" maps to
            // "zh-CN" because it is listed before "zh-HK".
            var match = supported.FirstOrDefault(t =>
                string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))
                ?? supported.FirstOrDefault(t =>
                    string.Equals(t.Split('-')[0], tag.Split('-')[0], StringComparison.OrdinalIgnoreCase));
            // An unsupported language such as "nl-NL" has no match at either step and formats as
            // en-US.
            return System.Globalization.CultureInfo.GetCultureInfo(match ?? "en-US");
        }

        /// <summary>Gets the saved language code from settings, or null if using system default.</summary>
        public string? GetSavedLanguage()
        {
            return SettingsStore.GetString("language");
        }

        /// <summary>Saves the language preference.</summary>
        public void SaveLanguage(string bcp47Tag)
        {
            SettingsStore.SaveString("language", bcp47Tag);
        }

        /// <summary>
        /// Applies a language preference to subsequent lookups by pinning a resource context
        /// with the given language qualifier.
        /// </summary>
        public void ApplyLanguage(string bcp47Tag)
        {
            try
            {
                var context = _manager.CreateResourceContext();
                // Only lookups made after this see the new language; strings already shown keep
                // their text.
                context.QualifierValues["Language"] = bcp47Tag;
                // The context is replaced only after the qualifier is set, so a failure leaves the
                // previous language in effect.
                _context = context;
            }
            catch
            {
            }
        }
    }

    /// <summary>Convenience static accessor for localized strings.</summary>
    public static class Loc
    {
        public static string Get(string key) => LocalizationService.Instance.Get(key);
        public static string GetOr(string key, string fallback) => LocalizationService.Instance.GetOr(key, fallback);
    }
}
