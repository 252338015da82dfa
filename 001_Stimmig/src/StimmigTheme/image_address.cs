namespace StimmigTheme;

/// An image's address as a CSS value, `url("...")`. An address that is empty, or that has a character which would end the quotes
/// or the stylesheet it stands in, is refused.
public sealed class image_address : Style.css_value
{
    public readonly string text;

    public image_address(string text)
    {
        // An empty text would give url(""), which is refused here.
        if (text.Length == 0)
            throw new Style.style_error("an address is empty");
        for (int at = 0; at < text.Length; at++)
        {
            int character = text[at];
            // Control characters, DEL, a quote, a backslash and '<' are refused. A single bad
            // character rejects the whole address.
            if (character < 32 || character == 127 || character == '"' || character == '\\' || character == '<')
                throw new Style.style_error("an address has a character that would end the quotes it stands in");
        }
        this.text = text;
    }

    public string to_css() => "url(\"" + text + "\")";

    public override string ToString() => to_css();
}
