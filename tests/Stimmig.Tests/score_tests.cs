/*
 * Reads the shared choir score and a MuseScore sample through the site's parsers and checks what
 * they yield: parts, bars, notes, lyrics, chords, marks and repeats. It also covers the text
 * report of choir_check, cue text that choir_notation writes back as MusicXML, blank scores from
 * new_score, and the zip and base64 helpers. The choir text is built from the note and sung
 * helpers, so every duration is quarters times divisions 2. Several tests compare a whole report
 * before and after a round trip instead of single fields. The zip helpers work on Uint8Array, so
 * bytes and plain copy between it and byte[] for the .NET side.
 */
using System.IO.Compression;
using System.Text;
using StimmigServer;
using TypedArrays;

namespace Stimmig.Tests;

public class score_tests
{
    /// A note of the test scores: pitch, duration in quarters (divisions 2), type, then whatever follows the type.
    static string note(string step, int octave, int quarters, string type, string more = "", int alter = 0, string tie = "") =>
        $"<note><pitch><step>{step}</step>{(alter != 0 ? $"<alter>{alter}</alter>" : "")}<octave>{octave}</octave></pitch>" +
        $"<duration>{quarters * 2}</duration>{(tie != "" ? $"<tie type=\"{tie}\"/>" : "")}<voice>1</voice><type>{type}</type>{more}</note>";

    /// <summary>
    /// Every lyric is verse 1, which is why verse_numbers comes out as ["1"].
    /// </summary>
    static string sung(string syllabic, string text) => $"<lyric number=\"1\"><syllabic>{syllabic}</syllabic><text>{text}</text></lyric>";

    /// Two sung parts in 3/4, G major: a tempo with words, a chord, a dynamic, a tie over the barline, a repeat with two
    /// endings and a final bar.
    internal static readonly string choir = $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <score-partwise version="4.0">
          <work><work-title>Kyrie</work-title></work>
          <part-list>
            <score-part id="P1"><part-name>Sopran</part-name><part-abbreviation>S.</part-abbreviation></score-part>
            <score-part id="P2"><part-name>Alt</part-name><part-abbreviation>A.</part-abbreviation></score-part>
          </part-list>
          <part id="P1">
            <measure number="1"><barline location="left"><repeat direction="forward"/></barline>
              <attributes><divisions>2</divisions><key><fifths>1</fifths></key><time><beats>3</beats><beat-type>4</beat-type></time><clef><sign>G</sign><line>2</line></clef></attributes>
              <direction placement="above"><direction-type><words>Andante</words></direction-type><direction-type><metronome><beat-unit>quarter</beat-unit><per-minute>80</per-minute></metronome></direction-type><sound tempo="80"/></direction>
              <harmony><root><root-step>G</root-step></root><kind>major</kind></harmony>
              <direction placement="below"><direction-type><dynamics><p/></dynamics></direction-type></direction>
              {note("G", 4, 1, "quarter", sung("begin", "Ky"))}{note("A", 4, 1, "quarter", sung("middle", "ri"))}{note("B", 4, 1, "quarter", "<notations><tied type=\"start\"/></notations>" + sung("end", "e"), tie: "start")}
            </measure>
            <measure number="2"><barline location="left"><ending number="1" type="start"/></barline>
              {note("B", 4, 1, "quarter", "<notations><tied type=\"stop\"/></notations>", tie: "stop")}{note("C", 5, 1, "quarter", sung("single", "e"))}{note("D", 5, 1, "quarter", sung("single", "lei"))}
              <barline location="right"><ending number="1" type="stop"/><repeat direction="backward"/></barline>
            </measure>
            <measure number="3"><barline location="left"><ending number="2" type="start"/></barline>
              {note("G", 4, 3, "half", "<dot/>" + sung("single", "son"))}
              <barline location="right"><bar-style>light-heavy</bar-style><ending number="2" type="discontinue"/></barline>
            </measure>
          </part>
          <part id="P2">
            <measure number="1"><attributes><divisions>2</divisions><key><fifths>1</fifths></key><time><beats>3</beats><beat-type>4</beat-type></time><clef><sign>G</sign><line>2</line></clef></attributes>
              {note("E", 4, 1, "quarter", sung("begin", "Ky"))}{note("F", 4, 1, "quarter", sung("middle", "ri"), 1)}{note("G", 4, 1, "quarter", sung("end", "e"))}
            </measure>
            <measure number="2">{note("G", 4, 3, "half", "<dot/>" + sung("single", "e"))}</measure>
            <measure number="3">{note("D", 4, 3, "half", "<dot/>" + sung("single", "son"))}</measure>
          </part>
        </score-partwise>
        """;

    [Fact]
    public void a_score_is_read_with_its_parts_measures_notes_lyrics_chords_directions_and_repeats()
    {
        var score = music_xml.parse(choir);
        Assert.Equal(["Sopran", "Alt"], score.parts.Select(part => part.name));
        // The trailing period of "S." and "A." is dropped.
        Assert.Equal(["S", "A"], score.parts.Select(part => part.abbreviation));
        Assert.All(score.parts, part => Assert.Equal(part_sound.voice, part.sound));
        Assert.Equal(3, score.measures.Count);
        // Counted in quarters: three bars of 3/4 give 9.
        Assert.Equal(9, score.duration);
        // Time and key are written only in measure 1 and carry on to measure 3.
        Assert.Equal(new time_signature(3, 4), score.measures[2].time);
        Assert.Equal(1, score.measures[2].fifths);
        Assert.Equal(80, score.tempo);
        // Chords belong to the score's measure, not to a part; a G root with kind major is named
        // "G".
        Assert.Equal("G", Assert.Single(score.measures[0].chords).name);
        var first = score.parts[0].measures[0];
        // MIDI numbers with C4 as 60: G4 67, A4 69, B4 71.
        Assert.Equal([67, 69, 71], first.events.Select(sung => sung.heads[0].midi));
        Assert.Equal(["Ky", "ri", "e"], first.events.Select(sung => sung.lyrics[0].text));
        // The alto's F with alter 1 is named Fis.
        Assert.Equal("Fis", score.parts[1].measures[0].events[1].heads[0].name);
        Assert.Contains(first.marks, mark => mark.kind == mark_kind.dynamic && mark.value == "p");
        // The tie starts on the last B of measure 1 and stops on the first B of measure 2, across
        // the barline.
        Assert.True(first.events[2].heads[0].tie_start && score.parts[0].measures[1].events[0].heads[0].tie_stop);
        // A forward repeat on the left of measure 1, a backward repeat on the right of measure 2,
        // and the light-heavy bar style of measure 3.
        Assert.True(score.measures[0].repeat_start && score.measures[1].repeat_end && score.measures[2].final);
        Assert.Equal([1], score.measures[1].volta!.numbers);
        // The ending of measure 3 has type discontinue, and it still gives volta 2.
        Assert.Equal([2], score.measures[2].volta!.numbers);
        Assert.Equal(["1"], score.verse_numbers);
    }

    [Fact]
    public void a_text_that_is_not_a_score_is_refused()
    {
        // Broken XML gets the parser's detail in parentheses after the message; well-formed XML
        // that is not score-partwise gets the bare message.
        Assert.StartsWith(music_xml.not_a_score + " (", Assert.Throws<FormatException>(() => music_xml.parse("<score-partwise><part>")).Message);
        Assert.Equal(music_xml.not_a_score, Assert.Throws<FormatException>(() => music_xml.parse("<score-timewise version=\"4.0\"/>")).Message);
    }

    [Fact]
    public void the_check_reports_a_choir_score_with_its_notes_and_words()
    {
        var report = choir_check.report(choir);
        Assert.StartsWith("STIMMIG CHECK\nTitle: Kyrie\n", report);
        Assert.Contains("\nErrors: none\nWarnings: none\n", report);
        // Sopran has 3 + 3 + 1 = 7 notes; the tied B in measure 2 has no lyric, so 6 syllables:
        // Ky, ri, e, e, lei, son.
        Assert.Contains("\n  Sopran (S): clef G, 7 notes, G4 to D5, 6 syllables\n", report);
        // Begin, middle and end syllables are joined by hyphens, single ones stand apart.
        Assert.Contains("\nS 1: Ky-ri-e e lei son\n", report);
        Assert.EndsWith("\nRESULT: Stimmig reads this file as above.\n", report);
        // from and to choose the measures listed.
        var second = choir_check.report(choir, 2, 2);
        Assert.Contains("\nm2", second);
        Assert.DoesNotContain("\nm1", second);
        Assert.DoesNotContain("\nm3", second);
    }

    [Fact]
    public void the_check_names_errors_and_refuses_a_text_that_is_no_score()
    {
        // The alto loses its third measure and its name, so the parts differ in length and part 2
        // is nameless.
        var uneven = choir.Replace($"<measure number=\"3\">{note("D", 4, 3, "half", "<dot/>" + sung("single", "son"))}</measure>", "").Replace("<part-name>Alt</part-name>", "");
        var report = choir_check.report(uneven);
        // Only one error is counted, and the nameless part is called Stimme 2 in its line.
        Assert.Contains("\nErrors: 1\n  - the parts have different numbers of measures (Sopran (S) 3, Stimme 2 (A) 2)", report);
        Assert.Contains("\n  - part 2 has no name (<part-name>)\n", report);
        Assert.EndsWith("RESULT: fix the errors: Stimmig refuses the file or loses what they name.\n", report);
        // A text the parser refuses gives only the heading and the result line.
        Assert.Equal($"STIMMIG CHECK\nRESULT: Stimmig refuses this file: {music_xml.not_a_score}\n", choir_check.report("<score-timewise/>"));
    }

    [Fact]
    public void sung_cues_are_written_as_music_xml_that_reads_back_as_the_same_score()
    {
        var report = choir_check.report(choir);
        // The cue text is the section between this heading and the next heading that starts with
        // ==.
        var cues = report.Split("== Notes as Stimmig reads them ==\n")[1].Split("\n\n==")[0];
        var written = choir_notation.written(cues);
        // Equal reports mean the written MusicXML kept title, parts, notes, lyrics and repeats as
        // the check reads them.
        Assert.Equal(report, choir_check.report(written));
    }

    [Fact]
    public void bad_cue_text_is_refused_with_its_problems()
    {
        // The cue text has no time line before m1, and T is not one of the declared parts, so each
        // problem comes back as one line of the message, prefixed with its line number.
        var refused = Assert.Throws<FormatException>(() => choir_notation.written("title: Kyrie\nparts: S=Sopran\nm1\nS: G4/4 Q4/4\nT: G4/4"));
        var problems = refused.Message.Split('\n');
        Assert.Contains(problems, problem => problem.StartsWith("line 4: "));
        Assert.Contains(problems, problem => problem.StartsWith("line 5: 'T: G4/4' is no line of a voice"));
        Assert.Contains("line 1: the piece has no time: a line 'time: 4/4' before the first measure", problems);
    }

    [Fact]
    public void a_blank_score_reads_back_with_its_parts_bars_signatures_and_tempo()
    {
        // Title, parts with clef names, 6/8 time, two flats, 4 measures and tempo 72, as the
        // assertions below read them back; an unknown clef name comes out as G.
        var text = new_score.empty("Neu & frisch", [new("Sopran", "S", "treble"), new("Bass", "B", "bass"), new("Alt", "A", "unbekannt")], 6, 8, -2, 4, 72);
        var score = music_xml.parse(text);
        Assert.Equal(["Sopran", "Bass", "Alt"], score.parts.Select(part => part.name));
        Assert.Equal(["G", "F", "G"], score.parts.Select(part => part.clef.sign));
        Assert.Equal(4, score.measures.Count);
        // A 6/8 measure lasts 3 quarters.
        Assert.All(score.measures, measure => Assert.Equal((new time_signature(6, 8), -2, 3d), (measure.time, measure.fifths, measure.duration)));
        Assert.Equal(72, score.tempo);
        // Each bar of each part holds one whole-measure rest.
        Assert.All(score.parts, part => Assert.All(part.measures, measure => Assert.True(Assert.Single(measure.events).measure_rest)));
        Assert.True(score.measures[3].final);
        // The ampersand of the title is escaped in the written XML.
        Assert.Contains("<work-title>Neu &amp; frisch</work-title>", text);
    }

    /// <summary>
    /// Two parts on two staves, the second an instrument marked as a piano; the tempo of 1.5 beats
    /// a second reads back as 90 per minute.
    /// </summary>
    const string muse_score_file = """
        <museScore version="3.02"><Score><Division>480</Division><metaTag name="workTitle">Halleluja</metaTag>
          <Part><Staff id="1"><defaultClef>G</defaultClef></Staff><trackName>Sopran</trackName>
            <Instrument><longName>Sopran</longName><shortName>S.</shortName><instrumentId>voice.soprano</instrumentId></Instrument></Part>
          <Part><Staff id="2"/><trackName>Klavier</trackName><Instrument><instrumentId>keyboard.piano</instrumentId></Instrument></Part>
          <Staff id="1">
            <Measure><voice><KeySig><accidental>1</accidental></KeySig><TimeSig><sigN>2</sigN><sigD>4</sigD></TimeSig>
              <Tempo><tempo>1.5</tempo><text/></Tempo><Dynamic><subtype>mf</subtype></Dynamic>
              <Chord><durationType>quarter</durationType><Lyrics><syllabic>begin</syllabic><text>Hal</text></Lyrics><Note><pitch>67</pitch><tpc>15</tpc></Note></Chord>
              <Chord><durationType>quarter</durationType><Lyrics><syllabic>end</syllabic><text>le</text></Lyrics><Note><pitch>66</pitch><tpc>20</tpc></Note></Chord>
            </voice></Measure>
            <Measure><endRepeat>2</endRepeat><voice><Chord><durationType>half</durationType><Lyrics><text>lu</text></Lyrics><Note><pitch>67</pitch><tpc>15</tpc></Note></Chord><BarLine><subtype>end</subtype></BarLine></voice></Measure>
          </Staff>
          <Staff id="2">
            <Measure><voice><Clef><concertClefType>F</concertClefType></Clef><Rest><durationType>measure</durationType><duration>2/4</duration></Rest></voice></Measure>
            <Measure><voice><Chord><durationType>half</durationType><Note><pitch>43</pitch><tpc>15</tpc></Note><Note><pitch>50</pitch><tpc>16</tpc></Note></Chord></voice></Measure>
          </Staff>
        </Score></museScore>
        """;

    [Fact]
    public void a_muse_score_file_becomes_music_xml_that_reads_as_its_score()
    {
        // The converter takes the file's bytes and gives MusicXML bytes, or null.
        var converted = muse_score.to_music_xml(Encoding.UTF8.GetBytes(muse_score_file));
        var score = music_xml.parse(Encoding.UTF8.GetString(converted!));
        Assert.Equal(["Sopran", "Klavier"], score.parts.Select(part => part.name));
        // The sound follows the instrumentId: voice for the first part, piano for the second.
        Assert.Equal([part_sound.voice, part_sound.piano], score.parts.Select(part => part.sound));
        Assert.Equal((new time_signature(2, 4), 1, 90d), (score.measures[0].time, score.measures[0].fifths, score.tempo));
        var sung = score.parts[0].measures.SelectMany(measure => measure.events).ToList();
        Assert.Equal([67, 66, 67], sung.Select(note => note.heads[0].midi));
        Assert.Equal(["Hal", "le", "lu"], sung.Select(note => note.lyrics[0].text));
        // The third lyric has no syllabic and is read as single.
        Assert.Equal(["begin", "end", "single"], sung.Select(note => note.lyrics[0].syllabic));
        Assert.Contains(score.parts[0].measures[0].marks, mark => mark.kind == mark_kind.dynamic && mark.value == "mf");
        // The clef of the second part comes from the Clef element in its measure, not from
        // defaultClef.
        Assert.Equal("F", score.parts[1].clef.sign);
        // One Chord with two Notes becomes one event with two heads.
        Assert.Equal([43, 50], score.parts[1].measures[1].events[0].heads.Select(head => head.midi));
        // endRepeat on the second measure marks it as the end of a repeat.
        Assert.True(score.measures[1].repeat_end);
        Assert.Contains("Errors: none", choir_check.report(Encoding.UTF8.GetString(converted!)));
        // Anything but a MuseScore file with staves gives null.
        Assert.Null(muse_score.to_music_xml(Encoding.UTF8.GetBytes("<museScore><Score/></museScore>")));
        Assert.Null(muse_score.to_music_xml(Encoding.UTF8.GetBytes(choir)));
        Assert.Null(muse_score.to_music_xml([1, 2, 3]));
    }

    /// <summary>
    /// Copies element by element, since the zip helpers take Uint8Array; plain copies back.
    /// </summary>
    static Uint8Array bytes(byte[] from)
    {
        var made = new Uint8Array(from.Length);
        for (int at = 0; at < from.Length; at++) made[at] = from[at];
        return made;
    }

    static byte[] plain(Uint8Array from) => Enumerable.Range(0, from.length).Select(at => (byte)from[at]).ToArray();

    [Fact]
    public void a_stored_zip_opens_here_and_in_dotnet_with_its_entries_bytes_and_checksums()
    {
        var score = Encoding.UTF8.GetBytes(choir);
        // Stored entries are kept uncompressed (method 0 below); the names include a folder and a
        // non-ASCII letter.
        var archive = zip.stored([new("Noten/Kyrie.musicxml", bytes(score)), new("Übung.txt", bytes(Encoding.UTF8.GetBytes("singen")))]);
        var entries = zip.entries(archive)!;
        Assert.Equal(["Noten/Kyrie.musicxml", "Übung.txt"], entries.Select(entry => entry.name));
        Assert.Equal(score, plain(zip.packed(archive, entries[0])!));
        Assert.Equal(0, entries[0].method);
        // 0xCBF43926 is the standard CRC-32 check value for the ASCII digits 1 to 9.
        Assert.Equal(unchecked((int)0xCBF43926), zip.crc32(bytes(Encoding.ASCII.GetBytes("123456789"))));
        // .NET's own ZipArchive reading the same bytes checks the format, names included.
        using var opened = new ZipArchive(new MemoryStream(plain(archive)));
        Assert.Equal(["Noten/Kyrie.musicxml", "Übung.txt"], opened.Entries.Select(entry => entry.FullName));
        using var read = new StreamReader(opened.Entries[1].Open());
        Assert.Equal("singen", read.ReadToEnd());
        // A .NET archive opens here too, its squeezed bytes as they are stored.
        var made = new MemoryStream();
        // leaveOpen true keeps made usable after the archive is disposed and has written its
        // directory.
        using (var packing = new ZipArchive(made, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(packing.CreateEntry("a.txt").Open())) writer.Write(new string('a', 1000));
        var squeezed = Assert.Single(zip.entries(bytes(made.ToArray()))!);
        // Method 8 is deflate; size is the unpacked length of the 1000 letters.
        Assert.Equal((8, 1000), (squeezed.method, squeezed.size));
        // packed hands back the deflated bytes as stored, without unpacking them.
        Assert.Equal(squeezed.packed_size, zip.packed(bytes(made.ToArray()), squeezed)!.length);
    }

    [Fact]
    public void zip_refuses_what_is_not_an_archive_and_base64_reads_with_breaks_and_padding()
    {
        Assert.Null(zip.entries(bytes(Encoding.ASCII.GetBytes("kein zip, nur text"))));
        var archive = zip.stored([new("a", bytes([1, 2, 3]))]);
        var entry = zip.entries(archive)![0];
        // With the header position moved or the packed size past the end of the archive, packed
        // gives null.
        Assert.Null(zip.packed(archive, entry with { header = 5 }));
        Assert.Null(zip.packed(archive, entry with { packed_size = 1000 }));
        // InsertLineBreaks breaks the text with CRLF every 76 characters.
        var text = Convert.ToBase64String(plain(archive), Base64FormattingOptions.InsertLineBreaks);
        Assert.Equal(plain(archive), plain(zip.from_base64(text)!));
        // A line break inside the text and padding at its end still decode, here to "ab".
        Assert.Equal("ab"u8.ToArray(), plain(zip.from_base64("YW\r\nI=")!));
        // Five characters leave one over, and one character cannot make a whole byte, so this is
        // refused.
        Assert.Null(zip.from_base64("YWJjZ"));
    }
}
