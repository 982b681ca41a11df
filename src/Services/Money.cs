/*
 * Turns a balance held in micro-dollars into a localized credits string. It divides by one
 * million, rounds to four decimals, picks two to four display decimals and formats with the UI
 * culture. A small per-language plural rule then chooses between the singular and plural resource
 * strings.
 */
using System;
using System.Globalization;

namespace QuataLix.Services
{
    /// <summary>Formatting of credit balances held in micro-dollars.</summary>
    internal static class Money
    {
        public const long MicroPerUsd = 1000000L;

        public static string FormatCredits(long microUsd)
        {
            var credits = (decimal)microUsd / MicroPerUsd;
            // Amounts too small to show at four decimals still display as the smallest visible unit.
            var rounded = credits != 0m && Math.Abs(credits) < 0.0001m
                ? (credits < 0m ? -0.0001m : 0.0001m)
                : Math.Round(credits, 4, MidpointRounding.AwayFromZero);
            var magnitude = Math.Abs(rounded);

            var decimals = 2;
            if (magnitude < 0.1m)
            {
                // Only amounts under 0.1 get extra decimals, until rounding stops changing the
                // value. For example, 0.0125 rounds to 0.01 at two and to 0.012 at three, so it
                // shows four. At 0.1 and above, two decimals always apply.
                while (decimals < 4 && Math.Round(rounded, decimals) != rounded)
                {
                    decimals++;
                }
            }

            var culture = LocalizationService.Instance.UiCulture();
            var amount = rounded.ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), culture);
            // The plural choice uses the value as shown, so 1.004 displays as 1.00 and takes the
            // singular form in Spanish.
            var displayed = Math.Round(magnitude, decimals, MidpointRounding.AwayFromZero);
            var key = IsPluralOne(culture.TwoLetterISOLanguageName, displayed) ? "Credits_AmountOne" : "Credits_AmountOther";
            return string.Format(culture, Loc.GetOr(key, "{0} Lannetec Credits"), amount);
        }

        private static bool IsPluralOne(string language, decimal magnitude)
        {
            switch (language)
            {
                case "es":
                    return magnitude == 1m;
                case "fr":
                case "pt":
                    return decimal.Truncate(magnitude) <= 1m;
                case "hi":
                    return decimal.Truncate(magnitude) == 0m || magnitude == 1m;
                default:
                    // Every other language, English included, uses the Credits_AmountOther key.
                    return false;
            }
        }
    }
}
