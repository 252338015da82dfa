/*
 * Converts MuseScore .mscx bytes to MusicXML bytes and returns null for anything that is not a
 * usable score, while muse_score_converter does the actual conversion; it also offers lookups of
 * duration names and dynamic marks.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace StimmigServer;

// Turns a MuseScore file (.mscx) into MusicXML, or null when it is no such file.
internal static class muse_score
{
    private static readonly string[] durations = { "long", "breve", "whole", "half", "quarter", "eighth", "16th", "32nd", "64th", "128th" };

    private static readonly HashSet<string> dynamics = new()
    {
        "pppp", "ppp", "pp", "p", "mp", "mf", "f", "ff", "fff", "ffff",
        "fp", "sf", "sfz", "sff", "sffz", "sfp", "sfpp", "rfz", "rf", "fz",
    };

    public static byte[]? to_music_xml(byte[] mscx)
    {
        try
        {
            // DTDs are ignored and no resolver is set, so no external entities are fetched.
            using var reader = XmlReader.Create(new MemoryStream(mscx), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            var root = XDocument.Load(reader).Root;
            // The Score element is used when present, otherwise the root itself, and at least one
            // Staff is required.
            if (root == null || root.Name.LocalName != "museScore" || (root.Element("Score") ?? root) is not { } score || !score.Elements("Staff").Any())
            {
                return null;
            }
            var converted = new muse_score_converter(score).run();
            using var buffer = new MemoryStream();
            using (var writer = XmlWriter.Create(buffer, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
            {
                converted.Save(writer);
            }
            return buffer.ToArray();
        }
        catch (Exception caught) when (caught is XmlException or FormatException or InvalidOperationException or OverflowException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Position in durations, longest first: "quarter" gives 4, and an unknown name gives -1.
    /// </summary>
    public static int duration_index(string type) => Array.IndexOf(durations, type);

    public static bool is_dynamic(string name) => dynamics.Contains(name);
}
