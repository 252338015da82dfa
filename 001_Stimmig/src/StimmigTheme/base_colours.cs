using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Style;

namespace StimmigTheme;

// The three colours a page is made from: the colour of what is behind the
// content, the colour of the content and the colour that marks what can be
// acted on.
public sealed record base_colours(colour paper, colour text, colour accent)
{
    // Whether two sets of base colours are the same ones, colour by colour.
    public bool same(base_colours other) =>
        paper.same(other.paper) && text.same(other.text) && accent.same(other.accent);

    // The three colours as they were given, in the forms a colour is read
    // in, or null when one of them is no colour or is not solid.
    public static base_colours read(string paper, string text, string accent)
    {
        var reading_paper = Style.colour.read(paper);
        var reading_text = Style.colour.read(text);
        var reading_accent = Style.colour.read(accent);

        // read rather than parse, so a word that is no colour gives null instead of an error.
        // Opacity is kept in thousandths, so rgba(0, 0, 0, 0.9996) counts as solid while #ff000080
        // does not.
        return reading_paper == null || reading_text == null || reading_accent == null ||
               reading_paper.opacity != 1000 || reading_text.opacity != 1000 ||
               reading_accent.opacity != 1000
            ? null
            : new base_colours(reading_paper, reading_text, reading_accent);
    }
}
