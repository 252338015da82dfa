/*
 * Turns the plain-text notation into a MusicXML 4.0 partwise score through three passes that
 * written() runs in order. read() parses settings, measure headers and voice lines into measures
 * of notes and ready-made direction strings. settle() then walks each voice to link ties, slurs
 * and lyrics, set accidentals, check measure lengths and place beams and tuplet brackets.
 * document() prints the XML. All passes add to one shared list of problems, and each later pass
 * runs only while that list is empty, because settle() indexes every voice of every measure and
 * the time that read() has checked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

// Notation — the text Stimmig reads and writes out as MusicXML.
//
// Everything up to the first measure is settings, one per line:
//
//     title: Sanctus
//     composer: Wolfgang Amadeus Mozart
//     key: 3            `3` sharps, `-2` flats, 0 for none
//     time: 4/4
//     parts: S=Sopran, A=Alt, T=Tenor, B=Bass
//     clefs: B=F
//     unfinished: yes   when the piece breaks off before its end
//
// and every measure is its number and one line per voice:
//
//     m1
//     S: G4/8"Ho-" A4/8"-san-" B4/4"-na" [<] C5/2 [/]
//     B: R
//
// Tokens are separated by spaces; a line that begins with % is left out.
// A token in [ ] is a direction: dynamics ([p], [ff] …), hairpins ([<], [>],
// ended by [/]), the tempo in the first voice ([tempo Andante q=72]),
// words ([w dolce]), [entry 2], a change of clef ([clef F]) at the start of
// a measure, repeat signs ([segno], [coda], [fine], [tocoda], [dc al Fine],
// [ds al Coda]) and chord symbols ([chord F7], [chord C/E]).
// Every other token is a note: pitch, '/', length (1 2 4 8 16 32 or 64),
// dots, 't' for a triplet ('t5', 't5:4'), '~' for a tie, '(' and ')' for
// slurs, marks behind '!' (!staccato, !accent, !breath, !fermata) and the
// words under it between quotes, one verse after another separated by '|'.
// A pitch is a letter C to B, # ## b bb or n, and the octave (C4 is middle C);
// the pitches of a chord are joined by '+'. 'r' is a rest, 'R' a measure of
// rest, and a leading 'g' or 'gs' makes a grace note.
//
// A measure line may add: pickup, short, key=1, time=3/4, |:, :|, :|x3,
// ending=1,2, /ending, /ending-open, ||, |. and mark=A.
//
// Every problem is reported with its line, and nothing is written while
// there is one.
internal sealed class notation_reader
{
    string text;
    /// <summary>
    /// Messages take the form 'line N: …'; written() throws them all at once, so parsing goes on
    /// past a bad line and collects the rest.
    /// </summary>
    readonly System.Collections.Generic.List<string> problems;
    /// <summary>
    /// Voice ids in the order of 'parts:'. This order gives the MusicXML ids P1, P2 …, and it makes
    /// the first id the only voice allowed to carry [tempo].
    /// </summary>
    readonly System.Collections.Generic.List<string> part_ids;
    /// <summary>
    /// part_names and clefs are keyed by voice id. meta holds the title and credit settings, and a
    /// later line of the same name overwrites an earlier one.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, string> part_names,
                                                                   clefs,
                                                                   meta;
    readonly System.Collections.Generic.List<notation_measure> measures;
    /// <summary>
    /// For each voice id, the line on which its open hairpin began, or 0 when none is open. Line
    /// numbers start at 1, so 0 cannot be a real start. The map outlives single measures, so a
    /// hairpin may run across bar lines.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, int> open_hairpins;
    /// <summary>
    /// Set by 'unfinished:'. settle() then drops ties, slurs and hairpins that are still open at
    /// the end instead of reporting them.
    /// </summary>
    bool unfinished;
    /// <summary>
    /// Key from 'key:' in fifths, 0 when the setting is missing or bad; a measure may override it
    /// with key=.
    /// </summary>
    int fifths;
    /// <summary>
    /// Beats and beat type from 'time:'. It stays null when the setting is absent or rejected, and
    /// the first measure must then carry time=.
    /// </summary>
    int[] time;
    public notation_reader(string text)
    {
        this.text = text;
        this.problems = new System.Collections.Generic.List<string>();
        this.part_ids = new System.Collections.Generic.List<string>();
        this.part_names = new System.Collections.Generic.Dictionary<string, string>();
        this.clefs = new System.Collections.Generic.Dictionary<string, string>();
        this.meta = new System.Collections.Generic.Dictionary<string, string>();
        this.measures = new System.Collections.Generic.List<notation_measure>();
        this.open_hairpins = new System.Collections.Generic.Dictionary<string, int>();
    }

    void problem(int line, string message)
    {
        this.problems.Add(
            $"line {line}: {message}");
    }

    public string written()
    {
        // settle() is skipped after a read problem because it reads measures[0], every voice's
        // list and the time without checks. The second test catches what settle() itself adds.
        // Problems leave as one FormatException whose message has one line per problem.
        this.read();
        if (this.problems.Count == 0)
            this.settle();
        if (this.problems.Count > 0)
            throw new System.FormatException(string.Join(
                "\n", this.problems));
        return this.document();
    }

    void read()
    {
        // Both CRLF and a lone CR become LF, so line_number counts the same lines whatever the
        // line endings.
        string[] lines = this.text.Replace("\r\n", "\n")
                                  .Replace('\r', '\n')
                                  .Split('\n');
        notation_measure measure = null;
        for (int index = 0; index < lines.Length; index++)
        {
            int line_number = index + 1;
            string said = loose.trimmed(lines[index]);
            // Blank lines and % lines are skipped but still counted, so reported line numbers
            // match the text.
            if (said.Length == 0 || said[0] == '%')
                continue;
            int colon = said.IndexOf(':');
            // An 'm' followed by a digit starts a measure anywhere in the text, which is why
            // 'parts:' refuses voice ids of that shape. Later voice lines go to this newest
            // measure.
            if (said.Length > 1 && said[0] == 'm' && said[1] >= '0'
                    && said[1] <= '9')
            {
                measure = this.header(line_number, said);
                this.measures.Add(measure);
                continue;
            }
            // Settings are read only before the first measure. After it, a 'name: value' line is a
            // voice line only when its name is a declared voice id; anything else is reported.
            if (measure == null && colon > 0
                    && !said.StartsWith("|", System.StringComparison.Ordinal))
            {
                string name = said.Substring(0, colon).Trim();
                string value = loose.trimmed(said.Substring(colon + 1));
                this.setting(
                    line_number, name, value);
            }
            else if (measure != null && colon > 0
                     && this.part_ids.Contains(said.Substring(0, colon).Trim()))
            {
                string part = said.Substring(0, colon).Trim();
                // A voice may have several lines in one measure; they append to the same list in
                // order.
                if (!measure.voices.ContainsKey(part))
                    measure.voices[part] = new
                        System.Collections.Generic.List<notation_item>();
                this.voice(line_number, part, said.Substring(colon + 1),
                           measure.voices[part]);
            }
            else
                this.problem(
                    line_number,
                    measure == null
                        ? "'" + said + "' is neither a setting ('name: value') nor a measure ('m1')"
                        : $"'{said}' is no line of a voice: it begins with one of {string.Join(", ", this.part_ids)} and ':'");
        }
        if (this.part_ids.Count == 0)
            this.problem(1, "the piece names no voices: a line 'parts: S=Sopran, A=Alt' before the first measure");
        if (this.time == null)
        {
            if (this.measures.Count == 0
                || this.measures[0].time == null)
                this.problem(1, "the piece has no time: a line 'time: 4/4' before the first measure");
        }
        if (this.measures.Count == 0)
            this.problem(1, "the piece has no measures: a line 'm1' and a line for each voice");
        // Every measure must hold every voice, since settle(), length_of() and measure_xml() read
        // measure.voices[part] without checking.
        foreach (notation_measure written in this.measures)
            foreach (string part in this.part_ids)
                if (!written.voices.ContainsKey(part))
                    this.problem(written.line, $"m{written.number} has no line for {part} (write 'R' for a measure of rest)");
    }

    void setting(int line, string key, string value)
    {
        // Unknown names are reported, not ignored. 'parts' and 'clefs' take comma lists, and each
        // entry is checked on its own, so one bad entry does not hide the others.
        switch (key)
        {
            case "title" : case "subtitle" : case "composer" :
            case "lyricist" : case "arranger" :
                this.meta[key] = value;
                break;
            case "parts":
                foreach (string added in value.Split(','))
                {
                    int equals_at = added.IndexOf('=');
                    string id = equals_at > 0 ? added.Substring(0, equals_at).Trim()
                                        : "",
                           name_of = equals_at > 0
                                     ? loose.trimmed(added.Substring(equals_at + 1))
                                     : "";
                    // An id must be non-empty, contain no space and not look like 'm1', because
                    // read() would take a line 'm1: …' for a measure header. Example: 'S=Sopran'
                    // gives id S and name Sopran; 'Sopran' without '=' is refused.
                    if (id.Length == 0 || name_of.Length == 0
                        || id.Contains(' ') || id[0] == 'm' && id.Length > 1
                             && id[1] >= '0' && id[1] <= '9')
                        this.problem(line, "'" + loose.trimmed(added)
                            + "' is no voice: an id, '=' and a name, as 'S=Sopran'");
                    else if (this.part_ids.Contains(id))
                        this.problem(line, "the voice " + id
                            + " is named twice");
                    else
                    {
                        this.part_ids.Add(id);
                        this.part_names[id] = name_of;
                    }
                }
                break;
            case "clefs":
                foreach (string written in value.Split(','))
                {
                    int equals_at = written.IndexOf('=');
                    string id = equals_at > 0 ? written.Substring(0, equals_at).Trim() : "",
                           clef = equals_at > 0
                                  ? written.Substring(equals_at + 1).Trim() : "";
                    // The id must already be in part_ids, so 'clefs:' works only below 'parts:'.
                    if (!this.part_ids.Contains(id))
                        this.problem(line, "'" + loose.trimmed(written)
                            + "': the clefs come after 'parts:' and name a voice of it");
                    else if (System.Array.IndexOf(notation_rules.clefs,
                                                  clef) < 0)
                        this.problem(line, "'" + clef + "' is no clef: "
                            + string.Join(", ", notation_rules.clefs));
                    else
                        this.clefs[id] = clef;
                }
                break;
            case "key":
                this.fifths = this.key_of(line, value);
                break;
            case "unfinished":
                // Any other word, including 'no', leaves the piece finished. The comparison is
                // exact and case-sensitive.
                this.unfinished = value == "yes" || value == "ja"
                                  || value == "true";
                break;
            case "time":
                this.time = this.time_of(line, value);
                break;
            default:
                this.problem(line, "'" + key
                    + "' is no setting: title, subtitle, composer, lyricist, arranger, parts, clefs, key, time, unfinished");
                break;
        }
    }

    int key_of(int line, string value)
    {
        // A leading '+' is dropped here because whole() accepts only '-'. So '+3', '3' and '-2'
        // are all read, and anything outside -7..7 is reported and falls back to 0.
        int? fifths = notation_reader.whole(
            value.StartsWith("+", System.StringComparison.Ordinal)
                ? value.Substring(1) : value);
        if (fifths == null || fifths < -7 || fifths > 7)
        {
            this.problem(line, "'" + value
                + "' is no key: the number of sharps (1 to 7) or flats (-1 to -7), 0 for none");
            return 0;
        }
        return fifths.Value;
    }

    int[] time_of(int line, string value)
    {
        int slash = value.IndexOf('/');
        int? beats = slash > 0
                     ? notation_reader.whole(value.Substring(0, slash)) : null,
             kind = slash > 0
                    ? notation_reader.whole(value.Substring(slash + 1)) : null;
        // Both sides of the slash must be whole numbers, and the beat type must be in the listed
        // set. Example: '6/8' gives {6, 8}; '3/' and '0/4' are reported and give null.
        if (beats == null || kind == null || beats <= 0
            || System.Array.IndexOf(
                new[]{1, 2, 4, 8, 16, 32}, kind.Value) < 0)
        {
            this.problem(line, "'" + value
                + "' is no time: beats, '/', and 2, 4 or 8, as 3/4");
            return null;
        }
        return new[]{beats.Value, kind.Value};
    }

    /// <summary>
    /// Parses an optional '-' and then one to six ASCII digits; the six-digit cap keeps the sum
    /// well inside int range. A '+', inner spaces or empty text give null. Example: ' -12 ' gives
    /// -12, and '1e3' gives null.
    /// </summary>
    static int? whole(string text)
    {
        string said = text.Trim();
        bool minus = said.StartsWith("-", System.StringComparison.Ordinal);
        string digits = minus ? said.Substring(1) : said;
        if (digits.Length == 0 || digits.Length > 6)
            return null;
        int positive = 0;
        foreach (char at in digits)
        {
            if (at < '0' || at > '9')
                return null;
            positive = positive * 10 + (at - '0');
        }
        return minus ? -positive : positive;
    }

    notation_measure header(int line, string said)
    {
        // Words are split on single spaces with empty ones dropped. The first word is 'm' plus the
        // number, which is kept as text so measure_xml() writes it exactly as given.
        System.Collections.Generic.List<string> head = said
            .Split(' ').Where(word => word.Length > 0).ToList();
        notation_measure measure = new notation_measure(
            line, head[0].Substring(1));
        // The number must be a whole number; its order and uniqueness among measures are not
        // checked.
        if (notation_reader.whole(measure.number) == null)
            this.problem(line, "'" + head[0]
                + "' is no measure: 'm' and its number, as m12");
        foreach (string next in head.Skip(1).ToList())
        {
            if (next == "pickup")
                measure.pickup = true;
            else if (next == "short")
                measure.short_allowed = true;
            else if (next.StartsWith("key=", System.StringComparison.Ordinal))
                measure.fifths = this.key_of(line, next.Substring(4));
            else if (next.StartsWith("time=", System.StringComparison.Ordinal))
                measure.time = this.time_of(line, next.Substring(5));
            else if (next == "|:")
                measure.repeat_start = true;
            else if (next == ":|")
                measure.repeat_end = true;
            else if (next.StartsWith(":|x", System.StringComparison.Ordinal)
                     && notation_reader.whole(next.Substring(3))
                        .GetValueOrDefault() > 1)
            {
                measure.repeat_end = true;
                measure.times = notation_reader.whole(
                    next.Substring(3)).GetValueOrDefault(2);
            }
            else if (next.StartsWith("ending=", System.StringComparison.Ordinal)
                     && next.Length > 7 && next.Substring(7).Split(',').All(
                        number => notation_reader.whole(number)
                                  .GetValueOrDefault() > 0))
                measure.ending = next.Substring(7);
            else if (next == "/ending")
                measure.ending_stop = "stop";
            else if (next == "/ending-open")
                measure.ending_stop = "discontinue";
            else if (next == "||")
                measure.bar_style = "light-light";
            else if (next == "|.")
                measure.bar_style = "light-heavy";
            else if (next.StartsWith("mark=", System.StringComparison.Ordinal)
                     && next.Length > 5)
                measure.mark = next.Substring(5);
            else
                this.problem(line, "'" + next
                    + "' is no word of a measure: pickup, short, key=, time=, |:, :|, :|x3, ending=1, /ending, /ending-open, ||, |., mark=");
        }
        return measure;
    }

    // The tokens of a line, separated by spaces, but not where they
    // stand between two quotes — nor between the brackets of a
    // direction, where a direction's spaces keep it one word
    // ("[tempo Andante q=72]").
    static System.Collections.Generic.List<string> tokens(string line)
    {
        System.Collections.Generic.List<string> done
            = new System.Collections.Generic.List<string>();
        string word = "";
        bool quoted = false;
        bool bracketed = false;
        foreach (char at in line)
        {
            // The quote character itself stays in the word, so note() later finds the lyrics at
            // the first '"'. A '[' or ']' inside quotes does not change the bracket state.
            if (at == '"')
                quoted = !quoted;
            else if (!quoted && at == '[')
                bracketed = true;
            else if (!quoted && at == ']')
                bracketed = false;
            // Inside quotes or brackets a space becomes part of the word. Example: 'C5/4"Ho ly" [w
            // dolce]' gives two tokens.
            if (!quoted && !bracketed && loose.is_space(at))
            {
                if (word.Length > 0)
                    done.Add(word);
                word = "";
            }
            else
                word += at;
        }
        if (word.Length > 0)
            done.Add(word);
        return done;
    }

    void voice(int line, string id,
               string said, System.Collections.Generic.List<notation_item> items)
    {
        // Tokens that begin with '[' are directions and must end with ']'; every other token goes
        // to note(). A rejected token adds nothing to the voice.
        foreach (string token in notation_reader.tokens(said))
            if (token.StartsWith("[", System.StringComparison.Ordinal))
                if (!token.EndsWith("]", System.StringComparison.Ordinal))
                    this.problem(line, "'" + token + "' has no ']'");
                else
                {
                    string direction = this.direction(line, id,
                        loose.trimmed(token.Substring(1, token.Length - 2)));
                    if (direction != null)
                    {
                        // Directions become items of the voice in the order written, so they print
                        // between the notes where they stand.
                        items.Add(new notation_item(null, direction));
                        string inner = loose.trimmed(
                            token.Substring(1, token.Length - 2));
                        // Hairpin bookkeeping runs only for accepted directions. A new [<] or [>]
                        // while one is open is reported and then replaces it. An ending token with
                        // none open is reported, and it clears the entry either way.
                        int open = open_hairpins.GetValueOrDefault(id);
                        if (inner == "<" || inner == ">")
                        {
                            if (open > 0)
                                this.problem(line, $"{id}: a hairpin begins while the one begun on line {open} is not ended with [/]");
                            this.open_hairpins[id] = line;
                        }
                        else if (inner == "/" || inner == "/<" || inner == "/>")
                        {
                            if (open == 0)
                                this.problem(line, id + ": [/] ends no hairpin");
                            this.open_hairpins[id] = 0;
                        }
                    }
                }
            else
            {
                notation_event note_ = this.note(line, token);
                if (note_ != null)
                    items.Add(new notation_item(note_, null));
            }
    }

    string direction(int line, string id,
                     string said)
    {
        // The text is split at the first space into a keyword and its argument: 'tempo Andante
        // q=72' gives head 'tempo' and rest 'Andante q=72'. Dynamics are matched against the whole
        // text before that split.
        int word = said.IndexOf(' ');
        string head = word > 0 ? said.Substring(0, word) : said,
               rest = word > 0 ? loose.trimmed(said.Substring(word + 1)) : "";
        if (notation_rules.dynamics.Contains(said))
            return "<direction placement=\"below\"><direction-type><dynamics><"
                + said + "/></dynamics></direction-type></direction>";
        switch (head)
        {
            case "<":
                return "<direction placement=\"below\"><direction-type><wedge type=\"crescendo\"/></direction-type></direction>";
            case ">":
                return "<direction placement=\"below\"><direction-type><wedge type=\"diminuendo\"/></direction-type></direction>";
            case "/<" : case "/>" : case "/":
                return "<direction placement=\"below\"><direction-type><wedge type=\"stop\"/></direction-type></direction>";
            case "tempo":
                // Only the first voice of 'parts:' may carry a tempo, so the score gets a single
                // tempo line.
                if (id != this.part_ids[0])
                    this.problem(line, "[tempo …] stands in the first voice, " + this.part_ids[0] + ": Stimmig reads the tempo there");
                else
                    return this.tempo(line, rest);
                return null;
            case "w":
                return rest.Length > 0
                    ? notation_reader.word(notation_reader.words(rest,
                                " font-style=\"italic\""))
                    : this.bad(line, said);
            case "entry":
                // [entry N] needs a positive whole number and prints it as a rehearsal mark above
                // the staff.
                return notation_reader.whole(rest).GetValueOrDefault() > 0
                    ? notation_reader.word(
                        "<direction-type><rehearsal>" + rest
                        + "</rehearsal></direction-type>")
                    : this.bad(line, said);
            case "clef":
                // A clef change is accepted only before the first note of this voice in the newest
                // measure, the one being read; directions before it are allowed. The change is
                // written as an inline attributes element among the notes.
                if (System.Array.IndexOf(notation_rules.clefs, rest) < 0)
                    return this.bad(line, said);
                {
                    notation_measure here = this.measures[this.measures.Count - 1];
                    System.Collections.Generic.List<notation_item> already
                        = here.voices.GetValueOrDefault(id);
                    if (already != null
                        && already.Any(item => item.note != null))
                    {
                        this.problem(line,
                            "[clef " + rest + "] stands inside a measure; Stimmig changes the clef from the next measure: write it at the start of the measure after");
                        return null;
                    }
                    return "<attributes>" + notation_reader.clef_xml(rest)
                        + "</attributes>";
                }
            case "segno":
                return notation_reader.word("<direction-type><segno/></direction-type>", "<sound segno=\"segno\"/>");
            case "coda":
                return notation_reader.word("<direction-type><coda/></direction-type>", "<sound coda=\"coda\"/>");
            case "fine":
                return notation_reader.word(notation_reader.words("Fine"), "<sound fine=\"yes\"/>");
            case "tocoda":
                return notation_reader.word(notation_reader.words("To Coda"), "<sound tocoda=\"coda\"/>");
            // [dc al Fine] becomes the words 'D.C. al Fine' with a da capo sound; a bare [dc]
            // gives just 'D.C.'.
            case "dc":
                return notation_reader.word(notation_reader.words(("D.C. " + rest).Trim()), "<sound dacapo=\"yes\"/>");
            case "ds":
                return notation_reader.word(notation_reader.words(("D.S. " + rest).Trim()), "<sound dalsegno=\"segno\"/>");
            case "chord":
                return this.chord(line, rest);
        }
        // Keywords not listed in the switch get the same report as malformed ones.
        return this.bad(line, said);
    }

    string bad(int line, string said)
    {
        this.problem(line, "'[" + said
            + "]' is no direction: [p] … [ff], [<], [>], [/], [tempo Andante q=72], [w dolce], [entry 2], [clef F], [segno], [coda], [fine], [tocoda], [dc al Fine], [ds al Coda], [chord F7]");
        return null;
    }

    // [tempo] words: the pace of the piece and its metronome mark at the
    // end: "[tempo Allegro con brio q=152]", "[tempo q=72]" or
    // "[tempo Andante]".
    // The words — Andante, Allegro — and the metronome mark (_q=72_,
    // _h=60_, _q.=66_, _e=96_) are shown; the mark also sets the sound's
    // tempo in quarters per minute.
    string tempo(int line, string said)
    {
        // The last word counts as the metronome mark only when it contains '='; the words before
        // it are the shown text. Example: 'Allegro con brio q=152' gives text 'Allegro con brio'
        // and mark 'q=152'.
        System.Collections.Generic.List<string> words = said.Split(' ')
            .Where(word => word.Length > 0).ToList();
        string mark = words.Count > 0
                        && words[words.Count - 1].Contains('=')
                      ? words[words.Count - 1] : null;
        string text = String.Join(" ",
            mark != null ? words.Take(words.Count - 1).ToList() : words);
        string direction = text.Length > 0
            ? "<direction-type><words>" + xml.escaped(text)
                + "</words></direction-type>" : "",
            sound = "";
        if (mark != null)
        {
            int bind = mark.IndexOf('=');
            string unit = mark.Substring(0, bind);
            int? beats = notation_reader.whole(mark.Substring(bind + 1));
            // Each unit maps to its MusicXML beat-unit, a flag for a dot, and its length in
            // sixteenths: a dotted quarter is 6, a quarter 4.
            System.Collections.Generic.Dictionary<string, (string, bool, int)>
                units = new System.Collections.Generic.Dictionary<string, (string, bool, int)>{
                    {"w", ("whole", false, 16)},
                    {"h.", ("half", true, 12)}, {"h", ("half", false, 8)},
                    {"q.", ("quarter", true, 6)}, {"q", ("quarter", false, 4)},
                    {"e.", ("eighth", true, 3)}, {"e", ("eighth", false, 2)}};
            if (!units.ContainsKey(unit) || beats.GetValueOrDefault() <= 0)
            {
                this.problem(line, "'" + mark
                    + "' is no metronome mark: q=84, h=60, q.=72, e=120");
                return null;
            }
            direction += "<direction-type><metronome><beat-unit>"
                + units[unit].Item1 + "</beat-unit>"
                + (units[unit].Item2 ? "<beat-unit-dot/>" : "")
                + "<per-minute>" + beats + "</per-minute></metronome></direction-type>";
            // pulses is the mark in sixteenths per minute. Dividing by 4 gives quarters per
            // minute, and the remainder adds .25, .5 or .75. Examples: q.=66 gives 396 and then
            // 99; e=95 gives 190 and then 47.5; e.=75 gives 225 and then 56.25.
            int pulses = beats.GetValueOrDefault() * units[unit].Item3;
            sound = "<sound tempo=\""
                + (pulses / 4) + (pulses % 4 == 2 ? ".5"
                 : pulses % 4 == 3 ? ".75"
                 : pulses % 4 == 1 ? ".25" : "")
                + "\"/>";
        }
        // This happens when there is neither text nor mark, as in an empty [tempo].
        if (direction.Length == 0)
        {
            this.problem(line, "[tempo] says nothing: [tempo Andante], [tempo q=72] or [tempo Andante q=72]");
            return null;
        }
        return "<direction placement=\"above\">" + direction + sound
            + "</direction>";
    }

    string chord(int line, string said)
    {
        string alter_xml(string name_of, int alter)
        {
            return alter == 0 ? ""
                              : $"<{name_of}-alter>{alter}</{name_of}-alter>";
        }
        // The symbol is split at the first '/'. The part before it is root plus kind, and the part
        // after it must be a bare root with no kind. Example: 'C/E' gives root C with bass E,
        // 'F#m7' gives F with alter 1 and kind 'm7', and 'C/Em' is refused.
        int slash = said.IndexOf('/');
        string name = slash >= 0 ? said.Substring(0, slash) : said,
               bass = slash >= 0 ? said.Substring(slash + 1) : null;
        (string letter, int alter, string kind)? root
            = notation_reader.root_of(name),
             bass_root = bass == null ? null
                                    : notation_reader.root_of(bass);
        if (root == null || bass != null && (bass_root == null
                                             || bass_root.Value.kind.Length > 0))
        {
            this.problem(line, "'[chord " + said
                + "]' is no chord symbol: a root C to B with # or b, what it is (m, 7, maj7, m7, dim, aug, sus4, 6 …), and a bass behind '/'");
            return null;
        }
        // A kind for which chord_symbols.kind_of gives null is written as 'other', with its text
        // kept in the text attribute so the printed symbol is not lost.
        string musicxml_kind = chord_symbols.kind_of(root.Value.kind),
               kind_xml = musicxml_kind != null
                          ? $"<kind text=\"{xml.escaped_attribute(root.Value.kind)}\">{musicxml_kind}</kind>"
                          : "<kind text=\"" + xml.escaped_attribute(root.Value.kind) + "\">other</kind>",
               bass_xml = bass_root == null ? ""
                                          : $"<bass><bass-step>{bass_root.Value.letter}</bass-step>{alter_xml("bass", bass_root.Value.alter)}</bass>";
        return $"<harmony><root><root-step>{root.Value.letter}</root-step>{alter_xml("root", root.Value.alter)}</root>{kind_xml}{bass_xml}</harmony>";
    }

    public static string clef_xml(string clef)
    {
        // Any name other than F, G8, C3 and C4, including G, gives the treble clef. This makes it
        // the default for voices without an entry in 'clefs:'.
        switch (clef)
        {
            case "F":
                return "<clef><sign>F</sign><line>4</line></clef>";
            case "G8":
                return "<clef><sign>G</sign><line>2</line><clef-octave-change>-1</clef-octave-change></clef>";
            case "C3":
                return "<clef><sign>C</sign><line>3</line></clef>";
            case "C4":
                return "<clef><sign>C</sign><line>4</line></clef>";
            default:
                return "<clef><sign>G</sign><line>2</line></clef>";
        }
    }

    // One note — a pitch or a chord of pitches, a rest, a grace note, a
    // tuplet — or a measure of rest, _R_: length, dots, ties, slurs, marks, words.
    notation_event note(int line, string token)
    {
        notation_event event_ = new notation_event(line);
        int prefix = 0;
        // 'gs' must be tested before 'g' because it begins with 'g'; 'gs' marks a slashed grace
        // note. Pitch letters are upper-case, so a lower-case g can only be this prefix.
        if (token.StartsWith("gs", System.StringComparison.Ordinal))
        {
            event_.slash = event_.grace = true;
            prefix = 2;
        }
        else if (token.StartsWith("g", System.StringComparison.Ordinal))
        {
            event_.grace = true;
            prefix = 1;
        }
        // The lyrics start at the first quote and must end with a quote; the text between them is
        // the lyric, with verses split on '|'. Example: 'A4/8"-san-"' gives body 'A4/8' and words
        // '-san-'.
        int quote = token.IndexOf('"');
        string body = quote < 0 ? token.Substring(prefix)
                                : token.Substring(prefix, quote - prefix);
        string said = quote >= 0 ? token.Substring(quote + 1) : null;
        if (said != null)
        {
            if (!said.EndsWith("\"", System.StringComparison.Ordinal) || said.Length == 0)
            {
                this.problem(line, "'" + token + "': the words of a note stand between two quotes at its end");
                return null;
            }
            said = said.Substring(0, said.Length - 1);
        }
        // The body splits at the first '/' into pitch and length, and the length splits at the
        // first '!' into length and marks. Example: 'C5/4.t~!accent' gives pitch C5, length '4.t~'
        // and marks '!accent'.
        int slash = body.IndexOf('/');
        string pitch = slash >= 0 ? body.Substring(0, slash) : body,
               mark = slash >= 0 ? body.Substring(slash + 1) : "",
               taken = "";
        int bang = mark.IndexOf('!');
        if (bang >= 0)
        {
            taken = mark.Substring(bang);
            mark = mark.Substring(0, bang);
        }
        // After the digits the order is fixed: dots, then an optional tuplet, then '~', '(' and
        // ')' in any order. Any other character left over rejects the token.
        int digits = 0;
        while (digits < mark.Length && mark[digits] >= '0' && mark[digits] <= '9')
            digits++;
        string units = mark.Substring(0, digits);
        string more = mark.Substring(digits);
        while (more.StartsWith(".", System.StringComparison.Ordinal))
        {
            event_.dots += 1;
            more = more.Substring(1);
        }
        if (more.StartsWith("t", System.StringComparison.Ordinal))
        {
            int count = 1;
            while (count < more.Length && (more[count] >= '0' && more[count] <= '9'
                   || more[count] == ':'))
                count++;
            string groups = more.Substring(1, count - 1);
            more = more.Substring(count);
            int colon = groups.IndexOf(':');
            // A plain 't' is three in the time of two, and 't5:4' states both numbers. Without a
            // colon, 't5' to 't7' take 4, 't2' and 't4' take 3, and 't9' takes 8. Other counts,
            // such as 't3' or 't8', give null and are reported, as is an actual count of 1 or
            // less.
            int? actual = groups.Length == 0 ? 3
                       : notation_reader.whole(
                            colon >= 0 ? groups.Substring(0, colon) : groups),
                 normal = groups.Length == 0 ? 2
                       : (colon >= 0
                          ? notation_reader.whole(groups.Substring(colon + 1))
                          : actual == 2 ? 3 : actual == 4 ? 3
                          : actual >= 5 && actual <= 7 ? 4
                          : actual == 9 ? 8 : (int?)null);
            if (actual.GetValueOrDefault() <= 1 || normal.GetValueOrDefault() <= 0)
            {
                this.problem(line, "'" + token
                    + "': a tuplet is 't' (three in the time of two), 't5' or 't5:4'");
                return null;
            }
            event_.actual = actual.GetValueOrDefault(3);
            event_.normal = normal.GetValueOrDefault(2);
        }
        foreach (char at in more)
            if (at == '~')
                event_.tie = true;
            else if (at == '(')
                event_.slurs.Add("start");
            else if (at == ')')
                event_.slurs.Add("stop");
            else
            {
                this.problem(line, "'" + token
                    + "' is no note: pitch, '/', length (1 2 4 8 16 32), dots, t for a triplet, ~ ( ), !fermata, \"words\"");
                return null;
            }
        foreach (string name in taken.Split('!').Where(n => n.Length > 0)
                                     .ToList())
            if (notation_rules.articulation_names.ContainsKey(name))
                event_.articulations.Add(name);
            else
            {
                this.problem(line, $"'!{name}' in '{token}' is no mark of a note Stimmig shows: !staccato, !accent, !breath, !fermata");
                return null;
            }
        // R is handled before the length check because it has no length. It becomes a rest flagged
        // as a whole-measure rest, and length_of() later fills in its ticks.
        if (pitch == "R")
        {
            if (slash >= 0 || event_.grace || event_.tie
                || event_.slurs.Count > 0 || said != null)
            {
                this.problem(line, "'" + token + "': R is a measure of rest, and has no length, tie, slur or words");
                return null;
            }
            event_.measure_rest = event_.rest = true;
            return event_;
        }
        // A grace note may leave out its length and is then drawn as an eighth; every other note
        // needs one of the known lengths.
        if (units.Length == 0 && !event_.grace
            || units.Length > 0 && !notation_rules.types.ContainsKey(units))
        {
            this.problem(line, "'" + token
                + "' is no note: its length stands behind '/', 1 2 4 8 16 32 or 64, as C4/4 or r/8.");
            return null;
        }
        event_.type = units.Length > 0 ? notation_rules.types[units] : "eighth";
        if (pitch == "r")
            event_.rest = true;
        else
            foreach (string written in pitch.Split('+'))
            {
                notation_head head = notation_reader.head(written);
                if (head != null)
                    event_.heads.Add(head);
                else
                {
                    this.problem(line, $"'{token}' is no note: '{written}' is no pitch, which is a letter C to B, # ## b bb or n, and the octave (C4 is middle C)");
                    return null;
                }
            }
        if (event_.rest && (event_.tie || event_.slurs.Count > 0 || event_.grace))
        {
            this.problem(line, "'" + token + "': a rest has no tie, slur or grace");
            return null;
        }
        // A '~' behind the length ties every pitch of the chord. A '~' behind a single pitch, as
        // in 'C4~+E4/2', ties only that pitch, through head().
        if (event_.tie)
            foreach (notation_head head in event_.heads)
                head.tie = true;
        if (event_.grace && (said != null || event_.actual > 0
                             || event_.heads.Any(head => head.tie)
                             || event_.slurs.Count > 0
                             || event_.articulations.Count > 0))
        {
            this.problem(line, "'" + token + "': a grace note has no words, tuplet, tie, slur or mark (Stimmig would lose them)");
            return null;
        }
        // Grace notes get no ticks and are left out of every sum. With d dots the type is
        // multiplied by (2^(d+1)-1)/2^d, which is 3/2 for one dot, 7/4 for two and 15/8 for three.
        // A tuplet then scales by normal/actual, and the result must be a whole number of ticks.
        // Example: a triplet eighth of E ticks gets E·2/3.
        if (!event_.grace)
        {
            int whole = notation_rules.type_ticks[event_.type] * ((1 << event_.dots + 1) - 1),
                dot_divisor = 1 << event_.dots;
            if (event_.dots > 3 || whole % dot_divisor != 0
                || event_.actual > 0 && whole / dot_divisor * event_.normal % event_.actual != 0)
            {
                this.problem(line, "'" + token + "' has a length that cannot be written");
                return null;
            }
            event_.ticks = event_.actual > 0
                ? whole / dot_divisor * event_.normal / event_.actual
                : whole / dot_divisor;
        }
        // An empty verse stays as a null entry so later verses keep their number; '"a||c"' fills
        // verses 1 and 3.
        if (said != null)
            foreach (string verse in said.Split('|'))
                event_.verses.Add(loose.trimmed(verse).Length > 0
                                  ? loose.trimmed(verse) : null);
        if (event_.rest && event_.verses.Any(verse => verse != null))
        {
            this.problem(line, "'" + token + "': a rest has no words, Stimmig would lose them");
            return null;
        }
        return event_;
    }

    /// <summary>
    /// Reads a letter, at most one accidental and a single octave digit 0..8, plus an optional
    /// trailing '~'. '##' and 'bb' are tried before '#' and 'b' so a double sign is not read as a
    /// single one, and 'n' gives alter 0 like no sign. Example: 'Bb3' gives letter 6, alter -1,
    /// octave 3; 'C10' is refused.
    /// </summary>
    static notation_head head(string written)
    {
        bool tied = written.EndsWith("~", System.StringComparison.Ordinal);
        if (tied)
            written = written.Substring(0, written.Length - 1);
        if (written.Length < 2 || "CDEFGAB".IndexOf(written[0]) < 0)
            return null;
        int letter = "CDEFGAB".IndexOf(written[0]);
        string rest_of = written.Substring(1);
        int alter = 0;
        foreach ((string mark, int by) in new[]{("##", 2), ("bb", -2),
                                                ("#", 1), ("b", -1), ("n", 0)})
            if (rest_of.StartsWith(mark, System.StringComparison.Ordinal))
            {
                alter = by;
                rest_of = rest_of.Substring(mark.Length);
                break;
            }
        if (rest_of.Length != 1 || rest_of[0] < '0' || rest_of[0] > '8')
            return null;
        return new notation_head(letter, alter, rest_of[0] - '0')
                { tie = tied };
    }

    void settle()
    {
        // The key and time of every measure are resolved first by carrying the last stated value
        // forward. keys[at] and signatures[at] then hold the values in force at measure at.
        System.Collections.Generic.List<int> keys
            = new System.Collections.Generic.List<int>();
        System.Collections.Generic.List<int[]> signatures
            = new System.Collections.Generic.List<int[]>();
        int key = this.fifths;
        int[] signature = this.time ?? this.measures[0].time;
        foreach (notation_measure measure in this.measures)
        {
            key = measure.fifths.GetValueOrDefault(key);
            signature = measure.time ?? signature;
            keys.Add(key);
            signatures.Add(signature);
        }
        // Each voice is walked once through all measures, and the state below carries across bar
        // lines within that voice.
        foreach (string part in this.part_ids)
        {
            // hanging holds the pitches whose tie waits for the next sounding note. hung_line is
            // the line they came from, and new_tie is the last note that set them.
            System.Collections.Generic.List<notation_head> hanging
                = new System.Collections.Generic.List<notation_head>();
            int hung_line = 0;
            notation_event new_tie = null;
            System.Collections.Generic.List<int> open_slurs
                = new System.Collections.Generic.List<int>();
            // slur_at remembers the note that opened each slur number, both for the report and for
            // removing the start in an unfinished piece.
            System.Collections.Generic.Dictionary<int, notation_event> slur_at
                = new System.Collections.Generic.Dictionary<int, notation_event>();
            // hanging_verse[v] is true when the last syllable of verse v ended with '-', so the
            // next syllable must begin with '-'.
            System.Collections.Generic.List<bool> hanging_verse
                = new System.Collections.Generic.List<bool>();
            // ending_verse, ending and ending_line hold the tie and lyric state from just before
            // the first ending. ending_waits stays true while a tie restored from there has not
            // met its note, and it suppresses the tie reports.
            System.Collections.Generic.List<bool> ending_verse = null;
            System.Collections.Generic.List<notation_head> ending
                = new System.Collections.Generic.List<notation_head>();
            int ending_line = 0;
            bool ending_waits = false;
            for (int at = 0; at < this.measures.Count; at++)
            {
                notation_measure measure = this.measures[at];
                System.Collections.Generic.Dictionary<int, int> written
                    = new System.Collections.Generic.Dictionary<int, int>();
                // At an ending whose first number is 1 ('1' or '1,2') the state is saved. At any
                // later ending it is restored, so each ending starts where the first one did. A
                // tie still open at the end of the previous ending is reported first.
                if (measure.ending != null
                    && measure.ending.Split(',')[0].Trim() == "1")
                {
                    ending_verse = hanging_verse.ToList();
                    ending = hanging.ToList();
                    ending_line = hung_line;
                }
                else if (measure.ending != null && ending_verse != null)
                {
                    hanging_verse = ending_verse.ToList();
                    if (hanging.Count > 0 && !ending_waits)
                        this.problem(hung_line,
                            $"m{measure.number} {part}: the tie at the end of the ending before leads into the next ending");
                    hanging = ending.ToList();
                    hung_line = ending_line;
                    ending_waits = hanging.Count > 0;
                }
                foreach (notation_item item in measure.voices[part])
                if (item.note != null)
                {
                    notation_event event_ = item.note;
                    // A measure rest ends any waiting tie and skips the rest of the steps, since
                    // it has no heads, slurs or words.
                    if (event_.measure_rest)
                    {
                        if (hanging.Count > 0 && !ending_waits)
                            this.problem(event_.line, $"m{measure.number} {part}: the tie from line {hung_line} ends on a rest");
                        hanging = new System.Collections.Generic.List<notation_head>();
                        ending_waits = false;
                        continue;
                    }
                    if (!event_.grace && !event_.rest)
                    {
                        // Each waiting pitch must reappear in this note with the same letter and
                        // semitone, and the match gets tie_stop. A missing match is reported
                        // unless the tie was restored at an ending.
                        foreach (notation_head waiting in hanging)
                        {
                            notation_head add = event_.heads.FirstOrDefault(
                                found => found.semitone == waiting.semitone && found.letter == waiting.letter);
                            if (add != null)
                                add.tie_stop = true;
                            else if (!ending_waits)
                                this.problem(event_.line, $"m{measure.number} {part}: the tie from {waiting.written} (line {hung_line}) has no {waiting.written} after it");
                        }
                        hanging = event_.heads.Where(head => head.tie).ToList();
                        hung_line = event_.line;
                        new_tie = event_;
                        ending_waits = false;
                    }
                    else if (!event_.grace && hanging.Count > 0)
                    {
                        if (!ending_waits)
                            this.problem(event_.line, $"m{measure.number} {part}: the tie from line {hung_line} ends on a rest");
                        hanging = new System.Collections.Generic.List<notation_head>();
                        ending_waits = false;
                    }
                    // In every measure but the first, the first sounding note that continues a tie
                    // gets no accidental on its tied pitches, and those pitches are not recorded
                    // for the measure.
                    bool tied_over = at > 0 && event_ == notation_reader.first_note(
                        measure.voices[part]);
                    foreach (notation_head head in event_.heads)
                    {
                        if (tied_over && head.tie_stop)
                            continue;
                        // position is the staff step, octave·7 + letter. A pitch gets a sign when
                        // its alter differs from the last one written at that position in this
                        // measure, or from the key if none was written. Example: with key alter 0
                        // for F, a first F#4 gets a sign and a second F#4 in the same measure
                        // none.
                        int position = head.octave * 7 + head.letter,
                            last_alter;
                        int expect = written.TryGetValue(position, out last_alter)
                            ? last_alter
                            : notation_rules.key_alter(keys[at], head.letter);
                        if (head.alter != expect)
                            head.accidental = notation_rules.accidental_name(head.alter);
                        written[position] = head.alter;
                    }
                    // Stops are moved before starts, so a note that ends one slur and begins
                    // another frees the number first and may reuse it.
                    System.Collections.Generic.List<string> first
                        = event_.slurs.Where(kind => kind == "stop").ToList();
                    first.AddRange(event_.slurs.Where(kind => kind == "start").ToList());
                    event_.slurs.Clear();
                    event_.slurs.AddRange(first);
                    // A start takes the lowest free number from 1, and a stop closes the most
                    // recently opened slur. Example: '(' '(' ')' gives start 1, start 2, stop 2.
                    for (int start = 0; start < event_.slurs.Count; start++)
                        if (event_.slurs[start] == "start")
                        {
                            int number = 1;
                            while (open_slurs.Contains(number))
                                number++;
                            open_slurs.Add(number);
                            slur_at[number] = event_;
                            event_.slurs[start] = $"start {number}";
                        }
                        else if (open_slurs.Count == 0)
                            this.problem(event_.line, $"m{measure.number} {part}: ')' closes no slur");
                        else
                        {
                            event_.slurs[start] = $"stop {open_slurs[open_slurs.Count - 1]}";
                            open_slurs.RemoveAt(open_slurs.Count - 1);
                        }
                    for (int verse = 0; verse < event_.verses.Count; verse++)
                    {
                        while (hanging_verse.Count <= verse)
                            hanging_verse.Add(false);
                        string syllable = event_.verses[verse];
                        // A null verse adds an empty syllabic entry and a false extend so both
                        // lists stay aligned by verse index; the hanging state of that verse is
                        // left as it was.
                        if (syllable == null)
                        {
                            event_.syllabic.Add("");
                            event_.extend.Add(false);
                            continue;
                        }
                        // A trailing '_' asks for an extender line, a trailing '-' says the word
                        // goes on, and a leading '-' says it continues; a lone '-' stays as text.
                        // Example: 'Ho-', '-san-', '-na' give begin, middle, end.
                        bool extend = syllable.EndsWith("_", System.StringComparison.Ordinal);
                        if (extend)
                            syllable = syllable.Substring(0, syllable.Length - 1);
                        bool goes_on = syllable.EndsWith("-", System.StringComparison.Ordinal)
                                           && syllable.Length > 1;
                        if (goes_on)
                            syllable = syllable.Substring(0, syllable.Length - 1);
                        bool continues_word = syllable.StartsWith("-", System.StringComparison.Ordinal)
                                         && syllable.Length > 1;
                        if (continues_word)
                            syllable = syllable.Substring(1);
                        if (continues_word && !hanging_verse[verse])
                            this.problem(event_.line, $"m{measure.number} {part}: '-{syllable}' continues a word, but the syllable before it in verse {verse + 1} has no '-' at its end");
                        else if (!continues_word && hanging_verse[verse])
                            this.problem(event_.line, $"m{measure.number} {part}: '{syllable}' in verse {verse + 1} follows a syllable that ends with '-': write '-{syllable}' where it is the rest of that word, or take the '-' away");
                        event_.verses[verse] = syllable;
                        event_.syllabic.Add(hanging_verse[verse]
                            ? goes_on ? "middle" : "end"
                              : goes_on ? "begin" : "single");
                        event_.extend.Add(extend);
                        hanging_verse[verse] = goes_on;
                    }
                }
                // Tuplet brackets are found per measure and voice, so no bracket crosses a bar
                // line.
                notation_reader.tuplets_of(measure.voices[part]);
            }
            // The last item of the voice is a grace note only when the last measure ends with one,
            // and that case is reported.
            notation_event ends_here
                = this.measures[this.measures.Count - 1].voices.ContainsKey(part)
                  ? this.measures[this.measures.Count - 1].voices[part].LastOrDefault(
                        item => item.note != null)?.note : null;
            if (ends_here != null && ends_here.grace)
                this.problem(ends_here.line, part + ": grace notes behind the last note of a voice are lost in Stimmig");
            // A tie only restored from an ending and never met is dropped rather than reported.
            if (ending_waits)
                hanging = new System.Collections.Generic.List<notation_head>();
            // In an unfinished piece an open tie at the end is removed from its pitches and from
            // the note that set it. Otherwise it is reported at the line where it began.
            if (hanging.Count > 0 && this.unfinished)
            {
                foreach (notation_head head in hanging)
                    head.tie = false;
                new_tie.tie = false;
            }
            else if (hanging.Count > 0)
                this.problem(hung_line, part + ": the tie at its last note leads nowhere");
            if (open_slurs.Count > 0 && this.unfinished)
            {
                foreach (int number in open_slurs)
                    slur_at[number].slurs.Remove($"start {number}");
            }
            else if (open_slurs.Count > 0)
                this.problem(slur_at[open_slurs[0]].line, part + ": a slur begun here is not closed with ')'");
        }
        // Hairpins still open after the last measure get a closing wedge in that measure when the
        // piece is unfinished. Otherwise they are reported at their starting line.
        foreach ((string id, int line) in this.open_hairpins.Where(
                    found => found.Value > 0).ToList())
            if (this.unfinished && this.measures.Count > 0
                    && this.measures[this.measures.Count - 1].voices.ContainsKey(id))
                this.measures[this.measures.Count - 1].voices[id].Add(new notation_item(null,
                    "<direction placement=\"below\"><direction-type><wedge type=\"stop\"/></direction-type></direction>"));
            else
                this.problem(line, id + ": the hairpin begun here is not ended with [/]; Stimmig leaves out a hairpin without an end");
        for (int at = 0; at < this.measures.Count; at++)
        {
            // Lengths are checked with the time in force at each measure. A pickup shorter than
            // the bar is shifted by the missing part, so its beats line up with a full bar.
            // Example: a one-quarter pickup in 3/4 gets an offset of two quarters.
            this.length_of(this.measures[at], signatures[at]);
            int ticks = signatures[at][0] * 4 * notation_rules.quarter / signatures[at][1],
                offset = this.measures[at].pickup
                         && this.measures[at].length < ticks
                         ? ticks - this.measures[at].length : 0;
            foreach (string part in this.part_ids)
                notation_reader.beams_of(
                    this.measures[at].voices[part], signatures[at], offset);
        }
    }

    static notation_event first_note(
        System.Collections.Generic.List<notation_item> items)
    {
        return items.Select(item => item.note)
                    .FirstOrDefault(sung => sung != null && !sung.grace);
    }

    void length_of(notation_measure measure,
                   int[] signature)
    {
        // The length of a full measure is beats·4·quarter/beat type; both 3/4 and 6/8 give three
        // quarters.
        int per_measure = signature[0] * 4 * notation_rules.quarter / signature[1];
        System.Collections.Generic.Dictionary<string, int> each
            = new System.Collections.Generic.Dictionary<string, int>();
        foreach (string part in this.part_ids)
        {
            System.Collections.Generic.List<notation_event> sung
                = measure.voices[part].Where(item => item.note != null)
                         .Select(item => item.note).ToList();
            // A voice holding R is left out of the comparison, and R must be the only note in it.
            if (sung.Any(event_ => event_.measure_rest))
            {
                if (sung.Count > 1)
                    this.problem(measure.line, $"m{measure.number} {part}: R stands alone in its measure");
                continue;
            }
            each[part] = sung.Where(event_ => !event_.grace)
                             .Sum(event_ => event_.ticks);
        }
        // All voices with notes must be equally long. When they are not, the measure keeps no
        // length and the time check is skipped.
        if (each.Values.Distinct().Count() > 1)
        {
            this.problem(measure.line, $"m{measure.number}: the voices are not equally long: {string.Join(", ", each.Select((System.Collections.Generic.KeyValuePair<string, int> entry) => entry.Key + " " + notation_rules.quarters(entry.Value)))} quarters");
            return;
        }
        // When every voice rests with R there is no length to take, so pickup and short measures
        // like that are refused.
        if (each.Count == 0 && measure.pickup)
        {
            this.problem(measure.line, "m" + measure.number + " is a pickup in which no voice sings: leave the measure out");
            return;
        }
        if (each.Count == 0 && measure.short_allowed)
        {
            this.problem(measure.line, "m" + measure.number + " is shortened and every voice rests: write the rests of one voice with their lengths (r/4) so that the measure is as long as in the PDF");
            return;
        }
        // With every voice at R the measure takes its full length. Otherwise it must not exceed
        // the time, and it may fall short only when marked pickup or short. Example: in 3/4 a
        // quarter plus a half fits, while a lone half is reported.
        int sung_ticks = each.Count > 0 ? each.Values.First() : per_measure;
        if (sung_ticks > per_measure)
            this.problem(measure.line, $"m{measure.number} is {notation_rules.quarters(sung_ticks)} quarters long, the time {signature[0]}/{signature[1]} has {notation_rules.quarters(per_measure)}");
        else if (sung_ticks < per_measure && !measure.pickup && !measure.short_allowed)
            this.problem(measure.line, $"m{measure.number} is {notation_rules.quarters(sung_ticks)} quarters long, the time {signature[0]}/{signature[1]} has {notation_rules.quarters(per_measure)}: a note is missing, or the measure is a pickup ('pickup') or shortened in the PDF ('short')");
        measure.length = sung_ticks;
        // Each R gets the measure's length, which note_xml() writes as its duration.
        foreach (string part in this.part_ids)
            foreach (notation_item item in measure.voices[part])
            {
                notation_event sung = item.note;
                if (sung != null && sung.measure_rest)
                    sung.ticks = sung_ticks;
            }
    }

    // The beams of a measure: notes that fall within the same beat
    // (a dotted quarter in 3/8, 6/8, 9/8 …, else a quarter) are beamed
    // together, one beam per level of their lengths.
    static void beams_of(
        System.Collections.Generic.List<notation_item> items,
        int[] signature, int offset)
    {
        // The beat is a dotted quarter when the beat type is 8 and the beat count divides by 3,
        // and a quarter otherwise. Notes join a group only when both their first and last tick
        // fall in one beat. Rests, types without beams, a new beat and notes crossing a beat close
        // the group.
        int beat_ticks = signature[1] == 8 && signature[0] % 3 == 0 ? notation_rules.quarter * 3 / 2 : notation_rules.quarter;
        System.Collections.Generic.List<notation_event> group
            = new System.Collections.Generic.List<notation_event>();
        void close()
        {
            // Each note gets one beam per level its type reaches. At each level a note is begin,
            // continue or end according to its neighbours, or a hook when it stands alone at that
            // level. Example: eighth, sixteenth, sixteenth give begin, continue, end at level 1,
            // and begin, end on the sixteenths at level 2. A group of one gets no beams.
            if (group.Count > 1)
                for (int level = 1; level <= 4; level++)
                    for (int at = 0; at < group.Count; at++)
                        if (notation_rules.beam_levels[group[at].type] >= level)
                        {
                            bool goes_on = at > 0
                                && !(notation_rules.beam_levels[group[at - 1].type] < level),
                                 goes_on_after
                                 = at < group.Count - 1
                                   && !(notation_rules.beam_levels[group[at + 1].type] < level);
                            group[at].beams[level] = goes_on & goes_on_after ? "continue"
                                : goes_on ? "end"
                                : goes_on_after ? "begin"
                                : at == 0 ? "forward hook" : "backward hook";
                        }
            group = new System.Collections.Generic.List<notation_event>();
        }
        // at_tick starts at the pickup offset. group_beat -1 matches no beat, so the first note
        // only closes the empty group.
        int at_tick = offset, group_beat = -1;
        foreach (notation_item item in items)
        {
            notation_event event_ = item.note;
            if (event_ == null || event_.grace)
                continue;
            bool beamed = !event_.rest
                          && notation_rules.beam_levels.ContainsKey(event_.type);
            int beat = at_tick / beat_ticks;
            if (!beamed || beat != group_beat
                || (at_tick + event_.ticks - 1) / beat_ticks != beat)
                close();
            if (beamed && (at_tick + event_.ticks - 1) / beat_ticks == beat)
            {
                group.Add(event_);
                group_beat = beat;
            }
            at_tick += event_.ticks;
        }
        close();
    }

    // The brackets of tuplets: the notes of one tuplet in a row form a
    // group, which is closed when its notes fill the tuplet, when the
    // tuplet changes, at a note of no tuplet and at the end of the measure.
    static void tuplets_of(
        System.Collections.Generic.List<notation_item> items)
    {
        System.Collections.Generic.List<notation_event> open
            = new System.Collections.Generic.List<notation_event>();
        int written = 0, shortest = 0;
        foreach (notation_item item in items)
        {
            notation_event event_ = item.note;
            if (event_ == null || event_.grace)
                continue;
            if (event_.actual == 0 || open.Count > 0
                 && (open[0].actual != event_.actual
                     || open[0].normal != event_.normal))
                notation_reader.close_tuplet(ref open, ref written, ref shortest);
            if (event_.actual == 0)
                continue;
            open.Add(event_);
            // plain_ticks is the note's length without the tuplet ratio, for example 6720 × 3 / 2 =
            // 10080 for a triplet eighth.
            int plain_ticks = event_.ticks * event_.actual / event_.normal;
            written += plain_ticks;
            shortest = shortest == 0 ? plain_ticks : System.Math.Min(shortest, plain_ticks);
            // A group is full when its unscaled lengths reach actual times its shortest note.
            // Example: a triplet quarter and then a triplet eighth are two and one eighths, the
            // shortest is one, and 3 ≥ 3 closes the group after two notes.
            if (written >= event_.actual * shortest)
                notation_reader.close_tuplet(ref open, ref written, ref shortest);
        }
        notation_reader.close_tuplet(ref open, ref written, ref shortest);
    }

    string document()
    {
        // The greatest length that divides every note of the piece,
        // in ticks, of which a quarter has 20160.
        int scale = notation_rules.quarter;
        // Starting from one quarter, taking the gcd with every sounding note gives the largest
        // unit that all durations are whole multiples of, so quarter/scale divisions per quarter
        // is a whole number. Example: eighths and triplet eighths together give a sixth of a
        // quarter, which is 6 divisions.
        foreach (notation_measure measure in this.measures)
            foreach (System.Collections.Generic.List<notation_item> items in
                     measure.voices.Values)
                foreach (notation_item item in items)
                {
                    notation_event sung = item.note;
                    if (sung != null && !sung.grace)
                        scale = notation_rules.gcd(scale, sung.ticks);
                }
        System.Collections.Generic.List<string> lines
            = new System.Collections.Generic.List<string>{
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>",
                "<!DOCTYPE score-partwise PUBLIC \"-//Recordare//DTD MusicXML 4.0 Partwise//EN\" \"http://www.musicxml.org/dtds/partwise.dtd\">",
                "<score-partwise version=\"4.0\">"};
        string title, subtitle;
        if (this.meta.TryGetValue("title", out title))
            lines.Add("  <work><work-title>" + xml.escaped(title) + "</work-title></work>");
        if (this.meta.TryGetValue("subtitle", out subtitle))
            lines.Add("  <movement-title>" + xml.escaped(subtitle) + "</movement-title>");
        System.Collections.Generic.List<string> creators
            = new[]{"composer", "lyricist", "arranger"}
                .Where(kind => this.meta.ContainsKey(kind))
                .Select(kind =>
                    $"<creator type=\"{kind}\">{xml.escaped(this.meta[kind])}</creator>").ToList();
        if (creators.Count > 0)
            lines.Add("  <identification>" + string.Join("", creators) + "</identification>");
        lines.Add("  <part-list>");
        // Voices get the ids P1, P2 … in the order of 'parts:', with the voice id as the
        // abbreviation.
        for (int at = 0; at < this.part_ids.Count; at++)
        {
            lines.Add($"    <score-part id=\"P{at + 1}\"><part-name>{xml.escaped(this.part_names[this.part_ids[at]])}</part-name><part-abbreviation>{xml.escaped(this.part_ids[at])}</part-abbreviation></score-part>");
        }
        lines.Add("  </part-list>");
        // The score is partwise: one voice writes all of its measures before the next voice
        // starts.
        for (int part = 0; part < this.part_ids.Count; part++)
        {
            string id = this.part_ids[part];
            lines.Add($"  <part id=\"P{part + 1}\">");
            for (int at = 0; at < this.measures.Count; at++)
                this.measure_xml(lines, this.measures[at], at, part, id, notation_rules.quarter / scale);
            lines.Add("  </part>");
        }
        lines.Add("</score-partwise>");
        return string.Join("\n", lines) + "\n";
    }

    void measure_xml(System.Collections.Generic.List<string> lines,
                     notation_measure measure, int at, int part, string id,
                     int divisions)
    {
        // A pickup measure is marked implicit, so it is not counted in the measure numbering.
        lines.Add($"    <measure number=\"{measure.number}\"{(measure.pickup ? " implicit=\"yes\"" : "")}>");
        System.Collections.Generic.List<string> left = new System.Collections.Generic.List<string>();
        if (measure.ending != null)
            left.Add($"<ending number=\"{measure.ending}\" type=\"start\">{string.Join(", ", measure.ending.Split(',').Select(number => number + "."))}</ending>");
        if (measure.repeat_start)
            left.Add("<bar-style>heavy-light</bar-style><repeat direction=\"forward\"/>");
        if (left.Count > 0)
            lines.Add("      <barline location=\"left\">"
                      + string.Join("", left) + "</barline>");
        string attributes = "";
        // The first measure carries divisions, key, time and clef; later measures carry only a key
        // or time they change. Clef changes come from [clef] items instead.
        if (at == 0)
            attributes += $"<divisions>{divisions}</divisions>";
        if (at == 0 || measure.fifths != null)
            attributes += $"<key><fifths>{measure.fifths ?? this.fifths}</fifths></key>";
        if (at == 0 || measure.time != null)
        {
            int[] signature = measure.time ?? this.time;
            attributes += $"<time><beats>{signature[0]}</beats><beat-type>{signature[1]}</beat-type></time>";
        }
        if (at == 0)
            attributes += notation_reader.clef_xml(
                this.clefs.GetValueOrDefault(id) ?? "G");
        if (attributes.Length > 0)
            lines.Add("      <attributes>" + attributes + "</attributes>");
        // Rehearsal marks from mark= go into the first voice only, so each appears once.
        if (part == 0 && measure.mark != null)
            lines.Add("      <direction placement=\"above\"><direction-type><rehearsal>"
                      + xml.escaped(measure.mark) + "</rehearsal></direction-type></direction>");
        // This equals scale from document(), so ticks divided by it give durations in divisions.
        int ticks_per_division = notation_rules.quarter / divisions;
        foreach (notation_item item in measure.voices[id])
            lines.Add("      " + (item.direction
                ?? notation_reader.note_xml(item.note, ticks_per_division)));
        System.Collections.Generic.List<string> right = new System.Collections.Generic.List<string>();
        // A closing repeat always uses light-heavy, overriding '||' or '|.' on the same measure.
        if (measure.repeat_end)
            right.Add("<bar-style>light-heavy</bar-style>");
        else if (measure.bar_style != null)
            right.Add("<bar-style>" + measure.bar_style + "</bar-style>");
        if (measure.ending_stop != null)
        {
            // /ending closes the bracket with the number of the nearest measure at or before this
            // one that began an ending, or 1 if none did.
            string number = this.measures.Take(at + 1)
                .LastOrDefault(found => found.ending != null)?.ending ?? "1";
            right.Add($"<ending number=\"{number}\" type=\"{measure.ending_stop}\"/>");
        }
        if (measure.repeat_end)
            right.Add("<repeat direction=\"backward\"" + (measure.times != 2 ? $" times=\"{measure.times}\"" : "") + "/>");
        if (right.Count > 0)
            lines.Add("      <barline location=\"right\">"
                      + string.Join("", right) + "</barline>");
        lines.Add("    </measure>");
    }

    // One note as MusicXML: a <note> for every pitch of a chord, the
    // later ones marked <chord/>; beams, slurs, tuplets, marks and words
    // stand with the first.
    static string note_xml(notation_event sung, int scale)
    {
        if (sung.measure_rest)
            return $"<note><rest measure=\"yes\"/><duration>{sung.ticks / scale}</duration><voice>1</voice></note>";
        System.Collections.Generic.List<string> notes
            = new System.Collections.Generic.List<string>();
        // A rest writes one <note>; a chord writes one per pitch.
        int count = sung.rest ? 1 : sung.heads.Count;
        for (int at = 0; at < count; at++)
        {
            notation_head sounding = sung.rest ? null : sung.heads[at];
            System.Collections.Generic.List<string> parts
                = new System.Collections.Generic.List<string>();
            // Elements are added in the order MusicXML's note element requires: grace, chord,
            // pitch or rest, duration, tie, voice, type, dot, accidental, time-modification, beam,
            // notations, lyric. Grace notes get no duration.
            if (sung.grace)
                parts.Add(sung.slash ? "<grace slash=\"yes\"/>" : "<grace/>");
            if (at > 0)
                parts.Add("<chord/>");
            parts.Add(sounding != null
                ? $"<pitch><step>{"CDEFGAB"[sounding.letter]}</step>{(sounding.alter != 0 ? $"<alter>{sounding.alter}</alter>" : "")}<octave>{sounding.octave}</octave></pitch>"
                : "<rest/>");
            if (!sung.grace)
                parts.Add($"<duration>{sung.ticks / scale}</duration>");
            // The stop is written before the start, so a pitch tied on both sides gets both.
            if (sounding != null && sounding.tie_stop)
                parts.Add("<tie type=\"stop\"/>");
            if (sounding != null && sounding.tie)
                parts.Add("<tie type=\"start\"/>");
            parts.Add("<voice>1</voice>");
            parts.Add("<type>" + sung.type + "</type>");
            for (int dot = 0; dot < sung.dots; dot++)
                parts.Add("<dot/>");
            if (sounding != null && sounding.accidental != null)
                parts.Add("<accidental>" + sounding.accidental + "</accidental>");
            if (sung.actual > 0)
                parts.Add($"<time-modification><actual-notes>{sung.actual}</actual-notes><normal-notes>{sung.normal}</normal-notes></time-modification>");
            if (at == 0)
                foreach (System.Collections.Generic.KeyValuePair<int, string> beam
                         in sung.beams.OrderBy(found => found.Key).ToList())
                    parts.Add($"<beam number=\"{beam.Key}\">{beam.Value}</beam>");
            System.Collections.Generic.List<string> notations
                = new System.Collections.Generic.List<string>();
            if (sounding != null && sounding.tie_stop)
                notations.Add("<tied type=\"stop\"/>");
            if (sounding != null && sounding.tie)
                notations.Add("<tied type=\"start\"/>");
            if (at == 0)
            {
                foreach (string slur in sung.slurs)
                {
                    // Slur entries read 'start N' or 'stop N', as settle() rewrote them.
                    string[] said = slur.Split(' ');
                    notations.Add($"<slur type=\"{said[0]}\" number=\"{said[1]}\"/>");
                }
                // The tuplet text is 'start', 'stop' or 'start stop'; the last writes both
                // elements for a group of one.
                if (sung.tuplet != null)
                    foreach (string kind in sung.tuplet.Split(' '))
                        notations.Add("<tuplet type=\"" + kind + "\"/>");
                // Fermata is left out of the articulations and written as its own element in
                // notations, where MusicXML places it.
                System.Collections.Generic.List<string> marks = sung.articulations
                    .Where(name => name != "fermata")
                    .Select(name => "<" + notation_rules.articulation_names[name] + "/>")
                    .ToList();
                if (marks.Count > 0)
                    notations.Add("<articulations>" + string.Join("", marks) + "</articulations>");
                if (sung.articulations.Contains("fermata"))
                    notations.Add("<fermata type=\"upright\"/>");
            }
            if (notations.Count > 0)
                parts.Add("<notations>" + string.Join("", notations) + "</notations>");
            if (at == 0)
                for (int verse = 0; verse < sung.verses.Count; verse++)
                {
                    string syllable = sung.verses[verse];
                    // Null verses are skipped, but later verses keep their number because it is
                    // the index plus one.
                    if (syllable != null)
                        parts.Add($"<lyric number=\"{verse + 1}\"><syllabic>{sung.syllabic[verse]}</syllabic><text>{xml.escaped(syllable)}</text>{(sung.extend[verse] ? "<extend/>" : "")}</lyric>");
                }
            notes.Add("<note>" + string.Join("", parts) + "</note>");
        }
        return string.Join("", notes);
    }

    internal static string word(string types, string sound = "")
    {
        // Wraps direction-type elements and an optional sound element in a direction placed above
        // the staff.
        return "<direction placement=\"above\">" + types + sound
            + "</direction>";
    }

    /// <summary>
    /// The style is inserted as raw attribute text, such as ' font-style="italic"'; only the value
    /// is escaped.
    /// </summary>
    internal static string words(string value, string style = "")
    {
        return $"<direction-type><words{style}>{xml.escaped(value)}</words></direction-type>";
    }

    internal static (string letter, int alter, string kind)? root_of(string text)
    {
        // Only the second character is read as '#' or 'b', and whatever follows is the kind. Empty
        // text or a first letter outside C to B gives null. Example: 'Bbm' gives B, -1, 'm'.
        if (text.Length == 0 || "CDEFGAB".IndexOf(text[0]) < 0)
            return null;
        int alter = text.Length > 1 && text[1] == '#' ? 1
                  : text.Length > 1 && text[1] == 'b' ? -1 : 0;
        return (text.Substring(0, 1), alter,
                text.Substring(alter != 0 ? 2 : 1));
    }

    static void close_tuplet(
        ref System.Collections.Generic.List<notation_event> open,
        ref int written, ref int shortest)
    {
        // The first note of the group becomes start and the last becomes stop, or 'start stop'
        // when the group has one note. All three running values are then reset through ref, so the
        // caller begins a new group; on an empty group only the reset happens.
        if (open.Count > 0)
        {
            open[0].tuplet = "start";
            open[open.Count - 1].tuplet
                = open.Count == 1 ? "start stop" : "stop";
        }
        open = new System.Collections.Generic.List<notation_event>();
        written = 0;
        shortest = 0;
    }
}
