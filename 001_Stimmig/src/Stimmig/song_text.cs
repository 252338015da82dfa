using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.StaticFiles;
using Photino.NET;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Threading.RateLimiting;

namespace Stimmig;

/// <summary>Der Liedtext einer Partitur - und die Suche nach den Zeilen, auf die alle Wörter einer Frage zutreffen.</summary>
internal static class song_text
{
    /// <summary>Wie viel Liedtext je Stück höchstens gesammelt wird.</summary>
    private const int most = 40000;

    /// <summary>Der Text ohne Leerraum an beiden Enden.</summary>
    private static string trimmed(string text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && char.IsWhiteSpace(text[start])) { start++; }
        while (end > start && char.IsWhiteSpace(text[end - 1])) { end--; }
        return text[start..end];
    }

    /// <summary>Die Zeilen des score-partwise-Texts: je Stimme werden die Silben einer Strophe zu einer Zeile zusammengesetzt.<br />Steht dieselbe Zeile in mehreren Stimmen, wird sie nur einmal gesammelt.</summary>
    public static List<string> lines(xml_document document)
    {
        var lines = new List<string>();
        var seen = new HashSet<string>();
        var size = 0;
        foreach (var part in document.root.children("part"))
        {
            var verses = new Dictionary<string, List<string>>();
            foreach (var lyric in part.descendants("lyric"))
            {
                // Text elements of one lyric are joined before trimming; an empty result is
                // skipped and adds no space.
                var text = trimmed(string.Concat(lyric.children("text").Select(said => said.text)));
                if (text.Length == 0) { continue; }
                // A lyric without a number attribute counts as verse "1".
                var label = lyric.attribute("number") ?? "1";
                if (!verses.ContainsKey(label)) { verses[label] = new List<string>(); }
                verses[label].Add(text);
                var syllable_element = lyric.child("syllabic");
                var syllable = syllable_element is not null ? trimmed(syllable_element.text) : null;
                // Only "begin" and "middle" join to the next syllable. For example "Hal"(begin)
                // "le"(middle) "lu"(middle) "ja"(end) gives "Halleluja ", while a missing syllabic
                // also adds a space.
                if (syllable != "begin" && syllable != "middle") { verses[label].Add(" "); }
            }
            // Ordinal order, so verse "10" comes before "2".
            foreach (var label in verses.Keys.OrderBy(label => label, StringComparer.Ordinal).ToList())
            {
                var line = trimmed(string.Concat(verses[label]));
                // Duplicates are compared folded, across all parts. A line that would pass the
                // 40000 limit is skipped, but a shorter later line may still fit.
                if (line.Length == 0 || size + line.Length > most || seen.Contains(fold(line))) { continue; }
                seen.Add(fold(line));
                lines.Add(line);
                size += line.Length;
            }
        }
        return lines;
    }

    /// <summary>Kleinschreibung und ohne Akzente, Zeichen für Zeichen.</summary>
    public static string fold(string text)
    {
        var folded = "";
        foreach (var character in text)
        {
            // If lower-casing yields more than one char, the original char is kept.
            var low = character.ToString().ToLowerInvariant();
            var ch = low.Length == 1 ? low[0] : character;
            folded += library_rules.without_accent(ch);
        }
        return folded;
    }

    /// <summary>Die Wörter der Frage, durch Leerraum getrennt; höchstens acht.</summary>
    public static List<string> asked(string query)
    {
        var words = new List<string>();
        var folded = fold(query);
        var start = -1;
        // The loop runs to Length inclusive so the last word is closed; words after the eighth are
        // ignored.
        for (var index = 0; index <= folded.Length && words.Count < 8; index++)
        {
            var separator = index == folded.Length || char.IsWhiteSpace(folded[index]);
            if (!separator && start < 0) { start = index; }
            else if (separator && start >= 0) { words.Add(folded[start..index]); start = -1; }
        }
        return words;
    }

    /// <summary>Der Treffer eines Stücks: keiner, wenn nicht jedes Wort im Titel oder im Liedtext steht; stehen alle im Titel, ohne Ausschnitt.<br />Sonst die Zeile mit den meisten Wörtern, die auch eines trägt, das nicht im Titel steht - als Ausschnitt um dieses Wort, mit Stelle und Länge der Markierung.</summary>
    public static found_piece? found(string id, List<string> words, string title, string subtitle, List<string> lines)
    {
        var head = fold(title + " " + subtitle);
        var folded = lines.Select(fold).ToList();
        // An empty query never matches; every word must occur in the title or in some line.
        if (words.Count == 0 || !words.All(word => head.Contains(word, StringComparison.Ordinal) || folded.Any(line => line.Contains(word, StringComparison.Ordinal)))) { return null; }
        // All words in the title means a hit with no excerpt, offset 0 and length 0.
        if (words.All(word => head.Contains(word, StringComparison.Ordinal))) { return new found_piece(id, null, 0, 0); }
        var best = -1;
        var hits = -1;
        for (var index = 0; index < lines.Count; index++)
        {
            var counted = words.Count(word => folded[index].Contains(word, StringComparison.Ordinal));
            // Only lines with a word missing from the title compete; strict > keeps the earliest
            // line on ties. Such a line always exists here, so best is never -1 below.
            if (counted > hits && words.Any(word => folded[index].Contains(word, StringComparison.Ordinal) && !head.Contains(word, StringComparison.Ordinal))) { best = index; hits = counted; }
        }
        var sought = words.First(word => folded[best].Contains(word, StringComparison.Ordinal) && !head.Contains(word, StringComparison.Ordinal));
        var line = lines[best];
        var start = folded[best].IndexOf(sought, StringComparison.Ordinal);
        // Roughly 40 chars before the word and 60 after, then widened out to the nearest spaces.
        // For example, start 100 and a 5-char word give 60..165 before widening.
        var excerpt_start = Math.Max(0, start - 40);
        var end = Math.Min(line.Length, start + sought.Length + 60);
        while (excerpt_start > 0 && line[excerpt_start - 1] != ' ') { excerpt_start--; }
        while (end < line.Length && line[end] != ' ') { end++; }
        // The mark offset is relative to the excerpt and adds 2 for the leading "… ". For example,
        // start 100 and excerpt_start 58 give 44.
        return new found_piece(id, (excerpt_start > 0 ? "… " : "") + line[excerpt_start..end] + (end < line.Length ? " …" : ""), start - excerpt_start + (excerpt_start > 0 ? 2 : 0), sought.Length);
    }
}
