using Stimmig;

/// The page's part of engraving: the score read from a MusicXML file, engraved at the page's width with every
/// part shown and rests folded, and written as an SVG with the page's stylesheet, so a browser shows it as the
/// page would. The music signs need a SMuFL font named Bravura.
static class engrave_page
{
    // The page's look for the classes the engraving uses; tapping areas and tools stay invisible.
    const string style = "<style>line,.tie,.hairpin,.bracket{stroke:#000;fill:none}.staffline{stroke:#777}"
        + ".stem,.barline,.ledger{stroke-width:1.2}.volta,.loopmark line{stroke:#000}.cursor{stroke:#c00;stroke-width:2}"
        + ".mus{font-family:Bravura}text{font-family:sans-serif}.beam,.ink,.multirest rect{fill:#000}"
        + ".hit,.halo,.ahit,.mhit,.grab,.playhead,.linetool,.partools{fill:transparent;stroke:none}"
        + ".ahit{stroke:transparent;stroke-width:8}.plabel{font-weight:bold}.barnum{fill:#666}.section rect{fill:none;stroke:#000}.mine-band{fill:#f4efe0}</style>";

    public static void write(string file, string svg_file, int width = 800)
    {
        music_score score = music_xml.parse(File.ReadAllText(file));
        engrave_options options = engrave_options.all_of(score);
        options.fold_rests = true;
        engraving made = score_layout.engrave(score, width, options, new estimated_widths());
        int opened = made.svg.IndexOf('>') + 1;
        File.WriteAllText(svg_file, made.svg[..opened] + style + made.svg[opened..]);
        Console.WriteLine($"{made.systems.Count} Zeilen, {made.width}×{made.height} px: {svg_file}");
    }
}
