namespace StimmigTheme;

/// The two looks Stimmig comes in, in the accents Eltatix's own face uses: a lagoon teal for what leads, a warm cream for the
/// paper, a wood tone and a soft gold for what should catch the eye, a light teal for calm surfaces.
///
/// Not of the site: its grey for what is said quietly, #5d7a7f, has a contrast of 4.28 to 1 on the paper of the page and 4.16 on a
/// folder; these keep `muted` at 4.6 and more. In the dark it is what leads that is light, and it is
/// what is filled with it that stays dark. The page and the cards differ only in darkness: a card shows where it starts by being
/// lighter than the page it stands on.
///
/// Whatever is used for what leads comes with the ink to be read on it: what is filled is a teal with white on it in both looks,
/// while the light teal that leads in the dark takes a dark ink.
internal static class today
{
    /// The everyday look, which is what anyone gets unless the device asks for the dark or the settings override it.
    public static palette light()
    {
        // Surface and raised share one colour here, so in the everyday look a card is not lighter
        // than the panel it stands on. The values below are repeated as text in
        // theme_sheets.standard_page and must change together.
        Style.colour panel = Style.colour.parse("#fffdf8");
        // One teal serves both as what leads and as what is filled, so both inks are the same
        // white.
        Style.colour lagoon = Style.colour.parse("#1b6670");
        Style.colour on_lagoon = Style.colour.parse("#ffffff");
        // The six voices become --c0 to --c5, and the print sheet's black-and-white rule blacks
        // out as many. Both glows refer to var(--mint) and var(--gold), so a choir that changes
        // those colours changes the glows too. lit is a percentage of gold mixed into transparent:
        // 34 gives color-mix(in srgb, var(--gold) 34%, transparent). The negative spread of -22px
        // keeps the shadow within the card's outline, so it only shows beneath it.
        return new palette(
            bg: Style.colour.parse("#fbf6ec"), surface: panel, raised: panel, text: Style.colour.parse("#16363d"),
            muted: Style.colour.parse("#567378"), line: Style.colour.parse("#e7dcc9"),
            accent: lagoon, accent_ink: on_lagoon, fill: lagoon, fill_ink: on_lagoon,
            down: Style.colour.parse("#b9532f"), staff: Style.colour.parse("#8a918c"), ink: Style.colour.parse("#17292d"),
            wood: Style.colour.parse("#b9744a"), gold: Style.colour.parse("#e8b565"), mint: Style.colour.parse("#b5dadd"),
            danger: Style.colour.parse("#b3261e"), good: Style.colour.parse("#17823f"),
            voices: [Style.colour.parse("#c0563a"), Style.colour.parse("#a8527c"), Style.colour.parse("#b07d14"),
                     Style.colour.parse("#3e8f5e"), Style.colour.parse("#2b62a8"), Style.colour.parse("#168388")],
            halo_a: Style.css.colour_mix(Style.css.variable("mint", null), 55, Style.css.keyword("transparent")),
            halo_b: Style.css.colour_mix(Style.css.variable("gold", null), 16, Style.css.keyword("transparent")),
            band: 0.09, lit: 34,
            pen_blue: Style.colour.parse("#1f5fae"),
            card_shadow: Style.css.spaced(Style.css.number(0), Style.css.px(10), Style.css.px(26), Style.css.px(-22),
                                         Style.css.colour_mix(Style.css.variable("accent", null), 70, Style.css.keyword("transparent"))),
            scheme: "light");
    }

    /// The dark look. What is filled keeps white on a deeper teal because a large bright fill would glare, and what should catch
    /// the eye is warm against calm surfaces the way it is by day.
    ///
    /// The page glows faintly in a teal gentler than the one that leads. The shadow under a card starts with a faint top light,
    /// rather than being only a dark drop that would make each card sink into the page.
    public static palette dark()
    {
        // Only the first glow remains, as a fixed teal rather than mint, and the second is
        // transparent. The inset shadow is listed first, so the top light is drawn above the dark
        // drop. band rises to 0.13 and lit falls to 16.
        return new palette(
            bg: Style.colour.parse("#0a1417"), surface: Style.colour.parse("#15282e"), raised: Style.colour.parse("#1b333a"),
            text: Style.colour.parse("#e9f1ef"), muted: Style.colour.parse("#9db6b9"), line: Style.colour.parse("#2e4a52"),
            accent: Style.colour.parse("#72d3d8"), accent_ink: Style.colour.parse("#06262a"),
            fill: Style.colour.parse("#1f7f89"), fill_ink: Style.colour.parse("#ffffff"),
            down: Style.colour.parse("#f0906a"), staff: Style.colour.parse("#7b9296"), ink: Style.colour.parse("#eef3ee"),
            wood: Style.colour.parse("#dfa079"), gold: Style.colour.parse("#ecc07a"), mint: Style.colour.parse("#1f4a50"),
            danger: Style.colour.parse("#ff8f80"), good: Style.colour.parse("#62d08c"),
            voices: [Style.colour.parse("#f0876c"), Style.colour.parse("#e894bb"), Style.colour.parse("#e8ba62"),
                     Style.colour.parse("#62c783"), Style.colour.parse("#86b5f0"), Style.colour.parse("#56c9c9")],
            halo_a: Style.css.colour_mix(Style.colour.parse("#1e5a66"), 38, Style.css.keyword("transparent")),
            halo_b: Style.css.keyword("transparent"),
            band: 0.13, lit: 16,
            pen_blue: Style.colour.parse("#73adff"),
            card_shadow: Style.css.listed(
                Style.css.spaced(Style.css.keyword("inset"), Style.css.number(0), Style.css.px(1), Style.css.number(0), new Style.colour(255, 255, 255, 0.04)),
                Style.css.spaced(Style.css.number(0), Style.css.px(14), Style.css.px(30), Style.css.px(-20), new Style.colour(0, 0, 0, 0.8))),
            scheme: "dark");
    }

    /// The paper colours, which stay Eltatix's whatever the choir's scheme says: white paper, black text, a near-black ink for the
    /// notes, a grey for the staff and for what is said quietly, and how strongly a singer's own line is tinted on paper.
    public static paper_colours paper()
    {
        // band is 0.12 here, against 0.09 on the everyday page.
        return new paper_colours(
            paper: Style.colour.parse("#ffffff"), text: Style.colour.parse("#000000"),
            ink: Style.colour.parse("#111111"), staff: Style.colour.parse("#5c625e"),
            muted: Style.colour.parse("#444444"), band: 0.12);
    }
}
