using Style;

namespace StimmigTheme;

/// The surface colours. One set per mode; the two sets are exact
/// mirrors, laid out by the same member names in the same order, so
/// any consumer (SCSS or another language) reads them back by name.
public sealed record palette(
    colour bg, colour surface, colour raised, colour text, colour muted,
    colour line, colour accent, colour accent_ink, colour fill,
    colour fill_ink, colour down, colour staff, colour ink, colour wood,
    colour gold, colour mint, colour danger, colour good,
    colour[] voices,         // one entry per voice
    css_value halo_a,        // the two ambient halos at the body
    css_value halo_b,
    double band,             // staff-strip strength
    double lit,              // staff lighting
    colour pen_blue,         // editing pen colour
    css_value card_shadow,   // shadow for cards
    string scheme            // CSS color-scheme token
);

/// <summary>
/// The reduced set for printing on paper. It carries no accent, voice, halo or shadow members, so
/// printed output draws only on these six values.
/// </summary>
public sealed record paper_colours(
    colour paper, colour text, colour ink, colour staff,
    colour muted, double band);

/// One record, both modes — the consumer decides which to read. The
/// in-code source of truth for the palettes; the SCSS emits to the same names.
public sealed record theme(palette light, palette dark, paper_colours print)
{
    /// <summary>
    /// Built once, on first use of the type, and shared by every reader. The field cannot be
    /// reassigned, so a different scheme means building another theme instead of replacing this
    /// one.
    /// </summary>
    public static readonly theme standard = new(today.light(), today.dark(), today.paper());
}
