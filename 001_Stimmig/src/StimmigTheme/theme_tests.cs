using System.Text.Json;
using StimmigTheme;
using Style;
using TypedArrays;
using static StimmigTheme.derivation;
using static StimmigTheme.readability;
using static StimmigTheme.theme_sheets;

namespace StimmigTheme
{
    /// the choir's own colours: a light set for the sheet and a dark one for
    /// the screen, and every other shade runs out of them.
    public sealed record choir_scheme(base_colours light, base_colours dark)
    {
        public static readonly choir_scheme standard = new choir_scheme(
            new base_colours(colour.parse("#fbf6ec"), colour.parse("#16363d"),
                colour.parse("#1b6670")),
            new base_colours(colour.parse("#0a1417"), colour.parse("#e9f1ef"),
                colour.parse("#72d3d8")));

        /// <summary>
        /// Standard only when both the light and the dark set match.
        /// </summary>
        public bool is_standard =>
            light.same(standard.light) && dark.same(standard.dark);

        /// <summary>
        /// Print always keeps the standard print appearance, whatever the choir's colours.
        /// </summary>
        public theme looks() =>
            new theme(derivation.look(light, false), derivation.look(dark, true),
                theme.standard.print);
    }

    /// derives every shade of a palette from the paper, text and accent colour.
    public static class derivation
    {
        static readonly colour white = new colour(255, 255, 255, 1d);
        static readonly colour black = new colour(0, 0, 0, 1d);

        // the standard colours keep the hand-made standard palette.
        public static palette look(base_colours colours, bool dark)
        {
            // Exact standard colours return the hand-made palette instead of a derived one.
            if (colours.same(dark ? choir_scheme.standard.dark
                    : choir_scheme.standard.light))
                return dark ? theme.standard.dark : theme.standard.light;

            return derived(colours, dark);
        }

        public static palette derived(base_colours colours, bool dark)
        {
            // The standard palette of the same mode supplies every shade this method does not
            // derive.
            palette basis = dark ? theme.standard.dark : theme.standard.light;
            colour paper = colours.paper;
            colour text = colours.text;
            colour accent = colours.accent;

            colour surface = dark ? paper.mix(accent, 89d) : paper.mix(white, 30d);
            // In the light look cards and windows share one ground.
            colour raised = dark ? paper.mix(accent, 83d) : surface;

            var halo = dark
                ? css.colour_mix(accent.darken(40d), 38d, css.keyword("transparent"))
                : css.colour_mix(accent.mix(white, 29d), 55d,
                    css.keyword("transparent"));

            // Argument order must match the palette constructor. The accent ink is white where
            // white reaches 4.5 on the accent, else the accent darkened by 55; shades not derived
            // here come from basis.
            return new palette(
                paper,
                surface,
                raised,
                text,
                quiet(text, paper, new[] { paper, surface, raised }),
                dark ? paper.mix(accent, 70d) : paper.mix(text, 86d),
                accent,
                white.contrast(accent) >= readability.needed ? white : accent.darken(55d),
                filled(accent),
                white,
                basis.down,
                dark ? paper.mix(text, 45d) : paper.mix(text, 48d),
                dark ? text.mix(white, 85d) : text.mix(black, 80d),
                basis.wood,
                basis.gold,
                basis.mint,
                basis.danger,
                basis.good,
                basis.voices,
                halo,
                basis.halo_b,
                basis.band,
                basis.lit,
                basis.pen_blue,
                basis.card_shadow,
                basis.scheme);
        }

        // the first mix of text into paper that still reads on every ground.
        static colour quiet(colour text, colour paper, colour[] grounds)
        {
            // Tries shares 70, 72 up to 98, fifteen in all. It asks for 4.6 against paper, surface
            // and raised, a little above the 4.5 the check demands; if none qualifies, the full
            // text colour is used.
            for (int share = 70; share < 100; share += 2)
            {
                colour made = text.mix(paper, share);

                if (grounds.All(ground => made.contrast(ground) >= 4.6))
                    return made;
            }

            return text;
        }

        // the lightest darkening of the accent that carries white writing.
        static colour filled(colour accent)
        {
            // Amount 0 is tried first, so an accent that already carries white is kept unchanged;
            // if no amount up to 99 reaches 4.5, black is returned.
            for (int amount = 0; amount < 100; amount++)
            {
                if (white.contrast(accent.darken(amount)) >= readability.needed)
                    return accent.darken(amount);
            }

            return black;
        }
    }

    /// checks every ink of a theme against its ground, 4.5 to 1.
    public static class readability
    {
        public const double needed = 4.5;

        public static List<string> failures(theme looks)
        {
            var found = new List<string>();
            // Light failures are always listed before dark ones.
            check(looks.light, "Hell", found);
            check(looks.dark, "Dunkel", found);
            return found;
        }

        static void check(palette look, string named, List<string> found)
        {
            void pair(string what, colour ink, colour ground)
            {
                double measured = ink.contrast(ground);

                if (measured < needed)
                {
                    found.Add($"{named}: {what} hat {ratio(measured)} zu 1, " +
                        "nötig sind 4,5 zu 1.");
                }
            }

            pair("der Text auf dem Papier", look.text, look.bg);
            pair("der Text auf einer Karte", look.text, look.surface);
            pair("der Text in einem Fenster", look.text, look.raised);
            pair("der leise Text auf dem Papier", look.muted, look.bg);
            pair("der leise Text auf einer Karte", look.muted, look.surface);
            pair("der leise Text in einem Fenster", look.muted, look.raised);
            pair("die Akzentfarbe als Schrift auf dem Papier", look.accent, look.bg);
            pair("die Akzentfarbe als Schrift auf einer Karte", look.accent,
                look.surface);
            pair("die Akzentfarbe als Schrift in einem Fenster", look.accent,
                look.raised);
            pair("die Schrift auf der Akzentfarbe", look.accent_ink, look.accent);
            pair("die Schrift auf einem Knopf", look.fill_ink, look.fill);
            pair("eine Warnung auf einer Karte", look.down, look.surface);
            pair("eine Zwischenüberschrift auf dem Papier",
                look.wood.mix(look.text, 75d), look.bg);
        }

        // two decimals, cut rather than rounded, with a German comma.
        static string ratio(double value)
        {
            // Flooring means a failing 4.499 shows as "4,49", never as a passing-looking "4,50".
            // Leftovers below ten get a leading zero: 4.05 gives 405, shown as "4,05".
            int hundredths = (int)Math.Floor(value * 100d);
            int rest = hundredths % 100;
            return $"{hundredths / 100},{(rest < 10 ? "0" : "")}{rest}";
        }
    }

    /// an image to be carried inline, with its media type.
    public sealed record inline_image(string type, Uint8Array bytes);

    /// the choir's colours and tab icon written into the offline edition's page.
    public static class offline_edition
    {
        const string alphabet =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

        static string opening(string rest) => "<" + rest;

        public static readonly string colours_mark =
            opening("style id=\"choirColours\"></style>");

        public static readonly string icon_mark = opening("link rel=\"icon\" ");

        static readonly string[] types = { "image/png", "image/jpeg", "image/webp" };

        /// the choir's colours inline, so that the HTML document carries them
        /// itself, and the icon, if any, as the tab icon.
        public static string customised(string page, choir_scheme scheme,
            inline_image image)
        {
            // only the three image kinds the site keeps are inlined.
            if (image != null && !types.Contains(image.type))
            {
                // A null image is allowed and means no new icon; any other type fails before the
                // page is touched.
                throw new InvalidOperationException(
                    "an image of the type '" + image.type +
                    "' is none the site keeps");
            }

            string icon = image == null ? null
                : $"data:{image.type};base64,{base64(image.bytes)}";

            var block = theme_sheets.overrides(scheme, icon == null
                    ? null : css.keyword("none")).render();

            // An empty block returns the page untouched, so an icon given alongside it is not
            // written either.
            if (block.Length == 0)
                return page;

            int colours_at = page.IndexOf(colours_mark, StringComparison.Ordinal);
            int icon_at = page.IndexOf(icon_mark, StringComparison.Ordinal);
            // The link ends at the first '>' after its mark, so an attribute value holding '>'
            // would cut it short.
            int icon_close = icon_at < 0 ? -1
                : page.IndexOf(">", icon_at, StringComparison.Ordinal);

            // neither place may be missing or mixed up: the icon link comes
            // before the stylesheet.
            if (colours_at < 0 || icon_close < 0 || icon_at > colours_at)
            {
                throw new InvalidOperationException(
                    "the offline edition has no place for the colours or for " +
                    "the icon of its tab");
            }

            // Without an image the page's existing icon link is kept byte for byte, up to its
            // first closing bracket.
            var tab = icon == null
                ? page.Substring(icon_at, icon_close + 1 - icon_at)
                : $"{icon_mark}href=\"{icon}\" type=\"{image.type}\" " +
                  "id=\"tabIcon\">";

            // Splices in order: page up to the icon link, the new or kept link, the text between
            // that link and the colour mark, the filled style element, then the rest. The slices
            // assume icon_at lies before colours_at, which the check above enforces.
            return page.Substring(0, icon_at) + tab +
                page.Substring(icon_close + 1, colours_at - (icon_close + 1)) +
                "<style id=\"choirColours\">\n" +
                block +
                "</style>" +
                page.Substring(colours_at + colours_mark.Length);
        }

        /// the image carried over from another edition: only a data: link of
        /// one of the kept image kinds comes back, anything else as nothing.
        public static string carried(string icon)
        {
            if (icon == null)
                return null;

            foreach (var type in types)
            {
                if (icon.StartsWith($"data:{type};base64,", StringComparison.Ordinal))
                    return icon;
            }

            return null;
        }

        // RFC 4648 base64, with padding.
        public static string base64(Uint8Array bytes)
        {
            var output = new System.Collections.Generic.List<string>();
            int count = bytes.length;
            int at = 0;

            for (; at + 2 < count; at += 3)
            {
                // Three bytes fill 24 bits, read out as four 6-bit indexes into the alphabet.
                int value = (bytes[at] << 16) | (bytes[at + 1] << 8) | bytes[at + 2];

                output.Add(
                    $"{alphabet[(value >> 18) & 63]}{alphabet[(value >> 12) & 63]}" +
                    $"{alphabet[(value >> 6) & 63]}{alphabet[value & 63]}");
            }

            if (at < count)
            {
                bool two = at + 1 < count;
                // Tail of one or two bytes: one byte gives two characters and "==", two give three
                // and "=". Five bytes therefore become "xxxx" plus "xxx=", eight characters; no
                // bytes give an empty string.
                int value = (bytes[at] << 16) | (two ? bytes[at + 1] << 8 : 0);

                output.Add(
                    $"{alphabet[(value >> 18) & 63]}{alphabet[(value >> 12) & 63]}" +
                    $"{(two ? alphabet[(value >> 6) & 63] : '=')}=");
            }

            return string.Join("", output);
        }
    }
}
