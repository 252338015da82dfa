namespace Stimmig;

// Eine Silbe, so wie sie eingegeben ist - für set_bar_lyrics, mit der Angabe,
// ob das Wort danach weiterläuft.
internal sealed record typed_syllable(string text, bool continues);
