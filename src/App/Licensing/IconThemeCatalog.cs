/*
 * Maps each ribbon icon theme to its icon renderer, steps through themes in a cycle, and converts
 * themes to and from their display names. FindTheme searches the Providers array and falls back to
 * the shared TwoTone renderer, while GetThemeName and TryParseTheme also fall back to TwoTone for
 * values or text they do not recognize. IconSpec is a separate holder for one contour string and
 * three variant strings.
 */
using System;
using IconRenderers;


namespace App.Licensing
{
    public static class IconThemeCatalog
    {

        /// <summary>
        /// Returns the first provider whose Theme equals t; if none matches, it returns
        /// DefaultProvider rather than null.
        /// </summary>
        public static IIconProvider FindTheme(BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme t)
        {
            foreach (var x in Providers)
            {
                if (x.Theme == t)
                {
                    return x;
                }
            }

            return DefaultProvider;
        }

        public static BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme NextTheme(BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme t)
        {
            // Cycling depends on the enum values running 0 to n-1 without gaps. With five members,
            // Blueprint (4) gives (4+1) % 5 = 0, which wraps to FlatLine.
            var n = Enum.GetValues(typeof(BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme)).Length;
            return (BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme)(((int)t + 1) % n);
        }

        public static string GetThemeName(BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme t)
        {
            switch (t)
            {
                case BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme.FlatLine:
                    return "FlatLine";
                case BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme.Duotone:
                    return "Duotone";
                case BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme.TwoTone:
                    return "TwoTone";
                case BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme.SolidGlyph:
                    return "SolidGlyph";
                case BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme.Blueprint:
                    return "Blueprint";
                // Any value outside the five named members, such as (IconTheme)7, is named
                // "TwoTone".
                default:
                    return "TwoTone";
            }
        }

        public static bool TryParseTheme(string s, out BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme t)
        {
            // A null input is treated as empty, and surrounding spaces are ignored, so " duotone "
            // parses to Duotone.
            var k = (s ?? string.Empty).Trim();
            if (k.Equals("FlatLine", StringComparison.OrdinalIgnoreCase))
            {
                t = BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme.FlatLine;
                return true;
            }

            if (k.Equals("Duotone", StringComparison.OrdinalIgnoreCase))
            {
                t = BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme.Duotone;
                return true;
            }

            if (k.Equals("TwoTone", StringComparison.OrdinalIgnoreCase))
            {
                t = BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme.TwoTone;
                return true;
            }

            if (k.Equals("SolidGlyph", StringComparison.OrdinalIgnoreCase))
            {
                t = BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme.SolidGlyph;
                return true;
            }

            if (k.Equals("Blueprint", StringComparison.OrdinalIgnoreCase))
            {
                t = BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme.Blueprint;
                return true;
            }

            // On failure the out value is still set, to TwoTone, so a caller that ignores the
            // return value gets the default theme.
            t = BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme.TwoTone;
            return false;
        }

        /// <summary>
        /// Must stay declared above Providers, because static initializers run in text order and
        /// the array reuses this instance.
        /// </summary>
        private static readonly IIconProvider DefaultProvider = new TwoToneIconRenderer();

        private static readonly IIconProvider[] Providers =
        {
            new FlatLineIconRenderer(),
            new DuotoneIconRenderer(),
            DefaultProvider,
            new SolidGlyphIconRenderer(),
            new BlueprintIconRenderer()
        };

        /// <summary>
        /// Listed in enum order, so ThemeNames[(int)t] matches GetThemeName(t) for each defined
        /// theme.
        /// </summary>
        public static readonly string[] ThemeNames = {
            "FlatLine",
            "Duotone",
            "TwoTone",
            "SolidGlyph",
            "Blueprint"
        };
    }

    /// <summary>
    /// Stores the four strings exactly as passed, without checks; Contour and the three variant
    /// getters hand them back unchanged.
    /// </summary>
    public sealed class IconSpec
    {
        private readonly string _contour;
        
        private readonly string _first;
        private readonly string _second;
        private readonly string _third;

        public IconSpec(string contour, string first, string second, string third)
        {
            _contour = contour;
            _first = first;
            _second = second;
            _third = third;
        }

        public string Contour => _contour;

        public string GetFirstVariant() => _first;
        public string GetSecondVariant() => _second;
        public string GetThirdVariant() => _third;
    }

}
