namespace StimmigTheme;

// The stylesheets Stimmig's markup is built from: the page's custom properties for both looks, as one text and as a sheet built
// from the palettes, the print sheet's, and a choir's own colours over them.
//
// What the surface looks like is Eltatix's studio look: cream paper faced with teal, warm wood and soft gold for what should catch
// the eye, light teal for calm surfaces.
public static class theme_sheets
{
    /// <summary>
    /// This is the text form of page() for the standard looks, in the same order. The dark block
    /// appears twice, once for the device and once for the setting, and every value must match the
    /// palettes in today.
    /// </summary>
    public const string standard_page =
        "/* The colours are Eltatix's: teal for what leads, cream for the paper, warm wood and soft gold for\n" +
        "   what should catch the eye, light teal for calm surfaces. */\n" +
        "/* Not of the site: its grey for what is said quietly, #5d7a7f, has a contrast of 4.28 to 1 on the paper of\n" +
        "   the page and 4.16 on a folder; this one has 4.6 and more. */\n" +
        ":root {\n" +
        "  --bg: #fbf6ec;\n  --surface: #fffdf8;\n  --raised: #fffdf8;\n  --text: #16363d;\n  --muted: #567378;\n" +
        "  --line: #e7dcc9;\n  --accent: #1b6670;\n  --accent-ink: #ffffff;\n  --fill: #1b6670;\n  --fill-ink: #ffffff;\n" +
        "  --down: #b9532f;\n  --staff: #8a918c;\n  --ink: #17292d;\n  --wood: #b9744a;\n  --gold: #e8b565;\n" +
        "  --mint: #b5dadd;\n  --danger: #b3261e;\n  --good: #17823f;\n" +
        "  --c0: #c0563a;\n  --c1: #a8527c;\n  --c2: #b07d14;\n  --c3: #3e8f5e;\n  --c4: #2b62a8;\n  --c5: #168388;\n" +
        "  /* the two glows behind the page, how strongly a singer's own line is tinted, the shadow under a card */\n" +
        "  --halo-a: color-mix(in srgb, var(--mint) 55%, transparent);\n" +
        "  --halo-b: color-mix(in srgb, var(--gold) 16%, transparent);\n  --band: .09;\n" +
        "  --lit: color-mix(in srgb, var(--gold) 34%, transparent);\n" +
        "  --pen-blue: #1f5fae;\n" +
        "  --card-shadow: 0 10px 26px -22px color-mix(in srgb, var(--accent) 70%, transparent);\n" +
        "  color-scheme: light;\n" +
        "}\n" +
        "/* Dark as the device asks for it, unless the settings say light or dark (data-theme on the root).\n" +
        "   In the dark, what leads is a light teal on text and lines, while what is filled with it (buttons,\n" +
        "   switches) is a deeper teal with white on it: a large bright area would glare. Cards and windows\n" +
        "   stand out from the page by being lighter than it, not by their shadow. */\n" +
        "@media (prefers-color-scheme: dark) {\n" +
        "  :root:not([data-theme=\"light\"]) {\n" +
        "    --bg: #0a1417;\n    --surface: #15282e;\n    --raised: #1b333a;\n    --text: #e9f1ef;\n" +
        "    --muted: #9db6b9;\n    --line: #2e4a52;\n    --accent: #72d3d8;\n    --accent-ink: #06262a;\n" +
        "    --fill: #1f7f89;\n    --fill-ink: #ffffff;\n    --down: #f0906a;\n    --staff: #7b9296;\n" +
        "    --ink: #eef3ee;\n    --wood: #dfa079;\n    --gold: #ecc07a;\n    --mint: #1f4a50;\n" +
        "    --danger: #ff8f80;\n    --good: #62d08c;\n" +
        "    --c0: #f0876c;\n    --c1: #e894bb;\n    --c2: #e8ba62;\n    --c3: #62c783;\n    --c4: #86b5f0;\n" +
        "    --c5: #56c9c9;\n    --halo-a: color-mix(in srgb, #1e5a66 38%, transparent);\n    --halo-b: transparent;\n" +
        "    --band: .13;\n    --lit: color-mix(in srgb, var(--gold) 16%, transparent);\n" +
        "    --pen-blue: #73adff;\n" +
        "    --card-shadow: inset 0 1px 0 rgba(255, 255, 255, .04), 0 14px 30px -20px rgba(0, 0, 0, .8);\n" +
        "    color-scheme: dark;\n" +
        "  }\n" +
        "}\n" +
        ":root[data-theme=\"dark\"] {\n" +
        "  --bg: #0a1417;\n  --surface: #15282e;\n  --raised: #1b333a;\n  --text: #e9f1ef;\n  --muted: #9db6b9;\n" +
        "  --line: #2e4a52;\n  --accent: #72d3d8;\n  --accent-ink: #06262a;\n  --fill: #1f7f89;\n  --fill-ink: #ffffff;\n" +
        "  --down: #f0906a;\n  --staff: #7b9296;\n  --ink: #eef3ee;\n  --wood: #dfa079;\n  --gold: #ecc07a;\n" +
        "  --mint: #1f4a50;\n  --danger: #ff8f80;\n  --good: #62d08c;\n" +
        "  --c0: #f0876c;\n  --c1: #e894bb;\n  --c2: #e8ba62;\n  --c3: #62c783;\n  --c4: #86b5f0;\n  --c5: #56c9c9;\n" +
        "  --halo-a: color-mix(in srgb, #1e5a66 38%, transparent);\n  --halo-b: transparent;\n  --band: .13;\n" +
        "  --lit: color-mix(in srgb, var(--gold) 16%, transparent);\n" +
        "  --pen-blue: #73adff;\n" +
        "  --card-shadow: inset 0 1px 0 rgba(255, 255, 255, .04), 0 14px 30px -20px rgba(0, 0, 0, .8);\n" +
        "  color-scheme: dark;\n" +
        "}\n";

    /// The print sheet's rules as one text: the paper's colours and ink, the everyday accent and voices for a sheet printed in
    /// colour, and black throughout for one printed in black and white.
    public const string standard_print =
        ".print-sheet {\n" +
        "  box-sizing: border-box;\n" +
        "  position: relative;\n" +
        "  overflow: hidden;\n" +
        "  flex: none;\n" +
        "  background: #ffffff;\n" +
        "  color: #000000;\n" +
        "  --ink: #111111;\n  --staff: #5c625e;\n  --text: #000000;\n  --muted: #444444;\n" +
        "  --accent: #1b6670;\n" +
        "  --surface: #ffffff;\n" +
        "  --band: .12;\n" +
        "  --c0: #c0563a;\n  --c1: #a8527c;\n  --c2: #b07d14;\n  --c3: #3e8f5e;\n  --c4: #2b62a8;\n  --c5: #168388;\n" +
        "}\n" +
        ".print-sheet.bw {\n  --accent: #000000;\n" +
        "  --c0: #000000;\n  --c1: #000000;\n  --c2: #000000;\n  --c3: #000000;\n  --c4: #000000;\n  --c5: #000000;\n" +
        "}\n";

    /// The page's stylesheet for a theme: the everyday look on the root, and the dark look where the device asks for it unless the
    /// settings say light, and where the settings say dark.
    public static Style.sheet page(theme looks)
    {
        // This is built once and shared by both dark rules, so the device's dark and the settings'
        // dark cannot differ. color-scheme is declared so that form controls follow the look.
        Style.css_part[] css = [.. colours(looks.dark), .. effects(looks.dark, declare_scheme: true)];
        // Both dark selectors are more specific than :root, so they win wherever they match,
        // whatever their order. With data-theme="light" neither matches, and only the root's
        // everyday values apply.
        return Style.css.sheet(
        [
            Style.css.note("The colours are Eltatix's: teal for what leads, cream for the paper, warm wood and soft gold for\nwhat should catch the eye, light teal for calm surfaces."),
            Style.css.note("Not of the site: its grey for what is said quietly, #5d7a7f, has a contrast of 4.28 to 1 on the paper of\nthe page and 4.16 on a folder; this one has 4.6 and more."),
            Style.css.rule(":root", [.. colours(looks.light),
                Style.css.note("the two glows behind the page, how strongly a singer's own line is tinted, the shadow under a card"),
                .. effects(looks.light, declare_scheme: true)]),
            Style.css.note("Dark as the device asks for it, unless the settings say light or dark (data-theme on the root).\nIn the dark, what leads is a light teal on text and lines, while what is filled with it (buttons,\nswitches) is a deeper teal with white on it: a large bright area would glare. Cards and windows\nstand out from the page by being lighter than it, not by their shadow."),
            Style.css.media("(prefers-color-scheme: dark)",
                [Style.css.rule(":root:not([data-theme=\"light\"])", css)]),
            Style.css.rule(":root[data-theme=\"dark\"]", css),
        ]);
    }

    /// The print sheet's rules for a theme: Eltatix's paper colours whatever the screen's look, with the everyday look's accent and
    /// voices for a sheet printed in colour, and the paper's text colour throughout for one printed in black and white.
    public static Style.sheet print(theme looks)
    {
        // The paper colours come from the theme whatever the screen's look, and the accent and
        // voices always come from the everyday look, even when the page is dark.
        paper_colours paper = looks.print;
        return Style.css.sheet(
        [
            Style.css.rule(".print-sheet",
            [
                Style.css.declare("box-sizing", Style.css.keyword("border-box")),
                Style.css.declare("position", Style.css.keyword("relative")),
                Style.css.declare("overflow", Style.css.keyword("hidden")),
                Style.css.declare("flex", Style.css.keyword("none")),
                Style.css.declare("background", paper.paper),
                Style.css.declare("color", paper.text),
                Style.css.custom("ink", paper.ink),
                Style.css.custom("staff", paper.staff),
                Style.css.custom("text", paper.text),
                Style.css.custom("muted", paper.muted),
                Style.css.custom("accent", looks.light.accent),
                Style.css.custom("surface", paper.paper),
                Style.css.custom("band", Style.css.number(paper.band)),
                .. voices(looks.light.voices)
            ]),
            Style.css.rule(".print-sheet.bw",
            [
                Style.css.custom("accent", paper.text),
                .. voices([.. looks.light.voices.Select(voice => paper.text)])
            ]),
        ]);
    }

    /// A choir's own look over the theme above: the declarations of each look it changes, over the same names, and its image when
    /// it has one, which is shown in place of the mark. The root's rule is there whatever it holds.
    public static Style.sheet overrides(choir_scheme scheme, Style.css_value? image)
    {
        theme looks = scheme.looks();
        // A look that equals the standard one emits nothing, so the base sheet's values stand and
        // the override stays short.
        bool changes_light = !scheme.light.same(choir_scheme.standard.light);
        bool changes_dark = !scheme.dark.same(choir_scheme.standard.dark);
        // The image swaps what is shown: choir-image-shown becomes block and choir-mark-shown
        // becomes none, as a pair.
        List<Style.css_part> root =
        [
            .. !changes_light ? Enumerable.Empty<Style.css_part>()
                : colours(looks.light).AsEnumerable().Concat(effects(looks.light, declare_scheme: false)),
            .. image == null ? Enumerable.Empty<Style.css_part>()
                : new Style.css_part[] {
                    Style.css.custom("choir-image", image),
                    Style.css.custom("choir-image-shown", Style.css.keyword("block")),
                    Style.css.custom("choir-mark-shown", Style.css.keyword("none")),
                }
        ];
        // The root rule is emitted even when empty. Dark rules come only with a changed dark look,
        // and they leave out color-scheme because the base sheet already declares it.
        return Style.css.sheet(
        [
            Style.css.rule(":root", [.. root]),
            .. changes_dark
                ? new Style.css_part[]
                {
                    Style.css.media("(prefers-color-scheme: dark)",
                        [Style.css.rule(":root:not([data-theme=\"light\"])",
                            [.. colours(looks.dark), .. effects(looks.dark, declare_scheme: false)])]),
                    Style.css.rule(":root[data-theme=\"dark\"]",
                        [.. colours(looks.dark), .. effects(looks.dark, declare_scheme: false)]),
                }
                : [],
            // A sheet printed in colour takes the choir's everyday accent.
            .. changes_light ? new Style.css_part[] { Style.css.rule(".print-sheet", [Style.css.custom("accent", looks.light.accent)]) } : [],
        ]);
    }

    /// One palette as custom properties, as a rule's declarations, without the scheme the form controls take.
    public static Style.declaration[] custom_properties(palette look)
    {
        // The explicit cast throws InvalidCastException for any part that is not a declaration.
        // With declare_scheme false, color-scheme is never among them.
        List<Style.declaration> css = [.. colours(look).Select(part => (Style.declaration)part)];
        css.AddRange(effects(look, declare_scheme: false).Select(part => (Style.declaration)part));
        return [.. css];
    }

    /// The page's colours, one custom property each, and the voices' after them.
    private static Style.css_part[] colours(palette look)
    {
        // The order follows standard_page, so the built sheet and the text read alike.
        var css = new List<Style.css_part>
        {
            Style.css.custom("bg", look.bg),
            Style.css.custom("surface", look.surface),
            Style.css.custom("raised", look.raised),
            Style.css.custom("text", look.text),
            Style.css.custom("muted", look.muted),
            Style.css.custom("line", look.line),
            Style.css.custom("accent", look.accent),
            Style.css.custom("accent-ink", look.accent_ink),
            Style.css.custom("fill", look.fill),
            Style.css.custom("fill-ink", look.fill_ink),
            Style.css.custom("down", look.down),
            Style.css.custom("staff", look.staff),
            Style.css.custom("ink", look.ink),
            Style.css.custom("wood", look.wood),
            Style.css.custom("gold", look.gold),
            Style.css.custom("mint", look.mint),
            Style.css.custom("danger", look.danger),
            Style.css.custom("good", look.good),
        };
        // The voices come last, after the named colours.
        css.AddRange(voices(look.voices));
        return [.. css];
    }

    /// The look's own properties that are not plain colours: the two glows behind the page, how strongly a singer's own line is
    /// tinted, the lit gold, the pen blue, the shadow under a card, and, where asked, the scheme the form controls take.
    private static Style.css_part[] effects(palette look, bool declare_scheme)
    {
        // lit always mixes var(--gold), so it follows whichever gold is in effect, including a
        // choir's.
        var css = new List<Style.css_part>
        {
            Style.css.custom("halo-a", look.halo_a),
            Style.css.custom("halo-b", look.halo_b),
            Style.css.custom("band", Style.css.number(look.band)),
            Style.css.custom("lit", Style.css.colour_mix(Style.css.variable("gold", null), look.lit, Style.css.keyword("transparent"))),
            Style.css.custom("pen-blue", look.pen_blue),
            Style.css.custom("card-shadow", look.card_shadow),
        };
        // Only the full page sheet asks for this; overrides and custom_properties rely on the base
        // sheet's scheme.
        if (declare_scheme)
            css.Add(Style.css.declare("color-scheme", Style.css.keyword(look.scheme)));
        return [.. css];
    }

    /// Every voice a look names, as the custom properties `--c0`, `--c1` and on.
    private static Style.css_part[] voices(Style.colour[] colours)
    {
        // Voices are named by position. A look with fewer voices than the base sheet leaves the
        // higher --cN of the base in effect.
        var css = new List<Style.css_part>();
        for (int which = 0; which < colours.Length; which++)
            css.Add(Style.css.custom($"c{which}", colours[which]));
        return [.. css];
    }
}
