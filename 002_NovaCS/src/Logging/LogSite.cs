using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace NovaCS.Logging;

/// <summary>
/// One place in the code that writes one message, built once at start-up by
/// the generated code.
///
/// A site knows its own level. <see cref="IsEnabled"/> is the question at each
/// place it writes from, so a change of the settings since the last time is
/// picked up without asking the entries.
/// </summary>
public sealed class LogSite
{
    private readonly LogHub hub;
    private readonly string[] parts;
    private readonly LogHole[] holes;

    /// <summary>The hub version, the capturing bit and the threshold, as last seen.</summary>
    private long cache;

    /// <summary>Part of the cache: somebody, somewhere, is capturing.</summary>
    private const long CapturingBit = 256;

    /// <param name="hub">
    ///     The shared hub when none is given; a test passes its own.
    /// </param>
    public LogSite(
        Level level, string tag, SourceLocation location, string[] parts, LogHole[] holes, LogHub? hub = null)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(holes);

        // Values from Off up are refused, as are values below Trace, so a site's own level is
        // always one an event can carry.
        if (level < Level.Trace || level >= Level.Off) {
            throw new ArgumentOutOfRangeException(
                nameof(level), "a site writes at a level from Trace to Fatal");
        }
        if (tag.Length == 0) {
            throw new ArgumentException("a site has a tag", nameof(tag));
        }
        // Parts and holes alternate, starting and ending with a part that may be empty. For
        // example, 'a {X} b' gives the parts 'a ' and ' b' and one hole.
        if (parts.Length != holes.Length + 1) {
            throw new ArgumentException("a template has one more part than holes", nameof(parts));
        }

        // Each hole is checked once here. After that, only masked holes keep characters: 0 to 64
        // at each end, and at least one in all.
        foreach (var hole in holes) {
            Validate(hole);
        }

        this.hub = hub ?? LogHub.Shared;
        // These are copies. A caller that changes its arrays afterwards changes neither the
        // template nor the holes already checked.
        this.parts = (string[])parts.Clone();
        this.holes = (LogHole[])holes.Clone();
        Level = level;
        Tag = tag;
        Location = location;
        // The template is built from the copies, after the checks, so it always matches the holes
        // the site writes with.
        Template = TemplateOf(this.parts, this.holes);
    }

    private static void Validate(LogHole hole)
    {
        if (hole is null || string.IsNullOrEmpty(hole.Name)) {
            throw new ArgumentException("a hole has a name", nameof(hole));
        }
        if (hole.ShowFirstChars < 0 || hole.ShowLastChars < 0) {
            throw new ArgumentException(
                $"the hole '{hole.Name}' shows fewer than no characters", nameof(hole));
        }
        if ((hole.ShowFirstChars > 0 || hole.ShowLastChars > 0) &&
            hole.Sensitivity != Sensitivity.Mask) {
            throw new ArgumentException(
                $"the hole '{hole.Name}' shows characters but is not masked", nameof(hole));
        }
        if (hole.ShowFirstChars > LogMarkingRules.MostShown || hole.ShowLastChars > LogMarkingRules.MostShown) {
            throw new ArgumentException(
                $"the hole '{hole.Name}' shows more than {LogMarkingRules.MostShown} characters at an end", nameof(hole));
        }
        // Mask would write '***' for this hole anyway, so the site has to say Censor instead.
        if (hole.Sensitivity == Sensitivity.Mask && hole.ShowFirstChars == 0 && hole.ShowLastChars == 0) {
            throw new ArgumentException(
                $"the masked hole '{hole.Name}' shows no character: censor it", nameof(hole));
        }
    }

    public Level Level { get; }

    /// <summary>The tag the threshold of the site is looked up by.</summary>
    public string Tag { get; }

    /// <summary>The template, without the values that fill it in.</summary>
    public string Template { get; }

    public SourceLocation Location { get; }

    /// <summary>The plain parts of the template, one more than the holes.</summary>
    public IReadOnlyList<string> Parts => parts;

    public IReadOnlyList<LogHole> Holes => holes;

    /// <summary>
    ///     Writes there at its level?
    ///
    ///     What runs first at each place it writes from. It reads the cache
    ///     and refreshes it only when the hub version changed, so a change
    ///     of the settings since the last time is picked up here.
    /// </summary>
    public bool IsEnabled
    {
        get {
            // The cache packs three things into one long: the hub version from bit 16 up, the
            // capturing bit (256) and the threshold in the low byte. For example, version 3,
            // capturing and threshold 2 give 3 << 16 | 256 | 2 = 196866. Volatile.Read of a long
            // is atomic even in a 32-bit process, so the three always come from the same refresh.
            var now = Volatile.Read(ref cache);
            if ((int)(now >> 16) != hub.Version)
            {
                now = Refresh();
            }
            // The capture check is not cached, because captures belong to the current async flow
            // and another flow's answer would not hold here. It runs only while the cached bit
            // says the hub is capturing.
            return (int)Level >= (int)(now & 0xFF) ||
                (now & CapturingBit) != 0 && LogCapture.Accepts(hub, Level);
        }
    }

    /// <summary>The same, at another level than the own one.</summary>
    public bool IsEnabledAt(Level level)
    {
        // Levels under the site's own, and from Off up, count as off without touching the cache.
        if (level < Level || level >= Level.Off) {
            return false;
        }

        var now = Volatile.Read(ref cache);
        if ((int)(now >> 16) != hub.Version)
        {
            now = Refresh();
        }
        return level >= (Level)(now & 0xFF) ||
            (now & CapturingBit) != 0 && LogCapture.Accepts(hub, level);
    }

    /// <summary>
    ///     Hub version, whether somebody is capturing, and the threshold of the tag.
    /// </summary>
    private long Refresh()
    {
        // The version is read before the threshold. If the settings move in between, the cache
        // keeps the older version and the next check refreshes again.
        var version = hub.Version;
        var now = (long)version << 16 |
            (hub.Capturing ? CapturingBit : 0) |
            (byte)hub.ThresholdFor(Tag);
        Volatile.Write(ref cache, now);
        return now;
    }

    /// <summary>Writes at the level of the site, one value for each hole.</summary>
    public void Write(Exception? exception) =>
        Emit(Level, exception, default);

    public void Write<T0>(Exception? exception, T0 v0)
    {
        object? value = v0;
        // With one value the span points at the local, so no array is allocated; a value type is
        // still boxed.
        Emit(Level, exception, new ReadOnlySpan<object?>(ref value));
    }

    public void Write<T0, T1>(Exception? exception, T0 v0, T1 v1)
    {
        // A stack buffer of exactly the hole count is passed as a span, so no array is made per
        // call. The values are boxed into object? here.
        InlineArray2<object?> values = default;
        values[0] = v0;
        values[1] = v1;
        Emit(Level, exception, values);
    }

    public void Write<T0, T1, T2>(Exception? exception, T0 v0, T1 v1, T2 v2)
    {
        InlineArray3<object?> values = default;
        values[0] = v0;
        values[1] = v1;
        values[2] = v2;
        Emit(Level, exception, values);
    }

    public void Write<T0, T1, T2, T3>(Exception? exception, T0 v0, T1 v1, T2 v2, T3 v3)
    {
        InlineArray4<object?> values = default;
        values[0] = v0;
        values[1] = v1;
        values[2] = v2;
        values[3] = v3;
        Emit(Level, exception, values);
    }

    public void Write<T0, T1, T2, T3, T4>(
        Exception? exception, T0 v0, T1 v1, T2 v2, T3 v3, T4 v4)
    {
        InlineArray5<object?> values = default;
        values[0] = v0;
        values[1] = v1;
        values[2] = v2;
        values[3] = v3;
        values[4] = v4;
        Emit(Level, exception, values);
    }

    public void Write<T0, T1, T2, T3, T4, T5>(
        Exception? exception, T0 v0, T1 v1, T2 v2, T3 v3, T4 v4, T5 v5)
    {
        InlineArray6<object?> values = default;
        values[0] = v0;
        values[1] = v1;
        values[2] = v2;
        values[3] = v3;
        values[4] = v4;
        values[5] = v5;
        Emit(Level, exception, values);
    }

    /// <summary>
    /// The params array is used as it is, and its length must still equal the number of holes.
    /// </summary>
    public void WriteValues(Exception? exception, params object?[] values) =>
        Emit(Level, exception, values);

    /// <summary>A site whose level is known only at the call goes here.</summary>
    public void WriteAt(Level level, Exception? exception) =>
        Emit(level, exception, default);

    public void WriteAt<T0>(Level level, Exception? exception, T0 v0)
    {
        object? value = v0;
        Emit(level, exception, new ReadOnlySpan<object?>(ref value));
    }

    public void WriteAt<T0, T1>(Level level, Exception? exception, T0 v0, T1 v1)
    {
        InlineArray2<object?> values = default;
        values[0] = v0;
        values[1] = v1;
        Emit(level, exception, values);
    }

    public void WriteAt<T0, T1, T2>(Level level, Exception? exception, T0 v0, T1 v1, T2 v2)
    {
        InlineArray3<object?> values = default;
        values[0] = v0;
        values[1] = v1;
        values[2] = v2;
        Emit(level, exception, values);
    }

    public void WriteAt<T0, T1, T2, T3>(Level level, Exception? exception, T0 v0, T1 v1, T2 v2, T3 v3)
    {
        InlineArray4<object?> values = default;
        values[0] = v0;
        values[1] = v1;
        values[2] = v2;
        values[3] = v3;
        Emit(level, exception, values);
    }

    public void WriteAt<T0, T1, T2, T3, T4>(
        Level level, Exception? exception, T0 v0, T1 v1, T2 v2, T3 v3, T4 v4)
    {
        InlineArray5<object?> values = default;
        values[0] = v0;
        values[1] = v1;
        values[2] = v2;
        values[3] = v3;
        values[4] = v4;
        Emit(level, exception, values);
    }

    public void WriteAt<T0, T1, T2, T3, T4, T5>(
        Level level, Exception? exception, T0 v0, T1 v1, T2 v2, T3 v3, T4 v4, T5 v5)
    {
        InlineArray6<object?> values = default;
        values[0] = v0;
        values[1] = v1;
        values[2] = v2;
        values[3] = v3;
        values[4] = v4;
        values[5] = v5;
        Emit(level, exception, values);
    }

    public void WriteAtValues(Level level, Exception? exception, params object?[] values) =>
        Emit(level, exception, values);

    /// <summary>
    /// The threshold is not checked here. The decision is left to IsEnabled before the call, and to
    /// the hub, which gets the tag's level.
    /// </summary>
    private void Emit(Level level, Exception? exception, ReadOnlySpan<object?> values)
    {
        // A wrong count throws before anything is redacted or dispatched. Write(exception) with no
        // values fits only a site without holes.
        if (values.Length != holes.Length) {
            throw new ArgumentException(
                $"the site has {holes.Length} holes and was given {values.Length} values", nameof(values));
        }
        // WriteAt takes its level from the caller, so the level is checked again here.
        if (level < Level.Trace || level >= Level.Off) {
            throw new ArgumentOutOfRangeException(
                nameof(level), "an event has a level from Trace to Fatal");
        }

        // One snapshot for the whole event: a redacted event does not fall
        // apart because somebody changed the settings half way through.
        var now = hub.Current;
        var tagLevel = now.LevelFor(Tag);
        // One time for the whole event: the event and every lookup store entry for its tokens
        // carry the same instant.
        var time = now.Clock.GetUtcNow();

        var properties = new LogProperty[holes.Length];
        for (var at = 0; at < holes.Length; at++)
        {
            // A marking on the runtime type of a value counts as well as the
            // one in the template: a contract that is marked as sensitive does
            // not have to be marked again at every place it is filled into.
            var effective = values[at]?.GetType() is { } type
                ? Redaction.Effective(holes[at], type)
                : holes[at];
            // A null value keeps the template's hole and comes back unredacted, rendered as
            // 'null'.
            var value = Redaction.Redact(effective, values[at], now, hub, time);
            // The property carries the effective sensitivity, so sinks see a stricter marking that
            // the type added.
            properties[at] = new LogProperty(effective.Name, value, effective.Sensitivity);
        }

        // The message is rendered only from the redacted values in the properties.
        var e = new LogEvent(time, level, Tag, Template, Render(properties), properties, exception, Location);
        hub.Dispatch(e, now, tagLevel);
    }

    private string Render(LogProperty[] properties)
    {
        var message = new StringBuilder(parts[0]);
        for (var at = 0; at < holes.Length; at++)
        {
            var hole = holes[at];
            // A redacted hole keeps its characters as they are: the format of
            // the hole is only applied to a value that is not redacted.
            var format = properties[at].Sensitivity == Sensitivity.None ? hole.Format : null;
            var text = Text(properties[at].Value, format);
            // Alignment works as in composite formatting: positive pads on the left, negative on
            // the right. For example, 5 turns "42" into "   42". It applies to redacted text too,
            // so '***' is padded like any other value.
            if (hole.Alignment > 0) {
                text = text.PadLeft(hole.Alignment);
            } else if (hole.Alignment < 0) {
                text = text.PadRight(-hole.Alignment);
            }
            message.Append(text).Append(parts[at + 1]);
        }
        return message.ToString();
    }

    /// <summary>Invariant: the message is the same everywhere.</summary>
    internal static string Text(object? value, string? format = null) => value switch {
        null => "null",
        IFormattable formattable => formattable.ToString(format, CultureInfo.InvariantCulture),
        var other => other.ToString() ?? ""
    };

    /// <summary>A plain part of a template, with the braces doubled like in <see cref="string.Format(string,object[])"/>.</summary>
    internal static string Escaped(string text) => text.Replace("{", "{{").Replace("}", "}}");

    private static string TemplateOf(string[] parts, LogHole[] holes)
    {
        // Braces in the parts are doubled, so only holes appear as single braces. A hole comes out
        // as {Name}, {Name,-8} or {Name,-8:x}.
        var template = new StringBuilder(Escaped(parts[0]));
        for (var at = 0; at < holes.Length; at++)
        {
            var hole = holes[at];
            template.Append('{').Append(hole.Name);
            if (hole.Alignment != 0) {
                template.Append(',').Append(hole.Alignment.ToString(CultureInfo.InvariantCulture));
            }
            if (hole.Format is not null) {
                template.Append(':').Append(hole.Format);
            }
            template.Append('}').Append(Escaped(parts[at + 1]));
        }
        return template.ToString();
    }

    /// <summary>
    ///     The parts of a template, and its holes.
    ///
    ///     Holes like '{Name}', '{Name,12}', '{Name:000}', and doubled braces
    ///     as the text of the part. A broken template is refused with a
    ///     <see cref="FormatException"/>.
    /// </summary>
    private static string[] Parse(string template, out LogHole[] holes)
    {
        ArgumentNullException.ThrowIfNull(template);

        var parts = new List<string>();
        var marked = new List<LogHole>();
        var text = new StringBuilder();
        var at = 0;

        while (at < template.Length)
        {
            var c = template[at];
            // Doubled braces are checked first, so '{{' is text and not the start of a hole. For
            // example, 'a{{b}}' gives the part 'a{b}'.
            if (c == '{' && at + 1 < template.Length && template[at + 1] == '{' ||
                c == '}' && at + 1 < template.Length && template[at + 1] == '}')
            {
                text.Append(c);
                at += 2;
                continue;
            }
            if (c == '}') {
                throw new FormatException($"the template has a '}}' that closes nothing at {at}: {template}");
            }
            if (c != '{')
            {
                text.Append(c);
                at++;
                continue;
            }

            // A hole ends at the first '}', so its format can never contain one.
            var close = template.IndexOf('}', at + 1);
            if (close < 0) {
                throw new FormatException($"the template has a '{{' that is not closed at {at}: {template}");
            }
            var body = template[(at + 1)..close];
            if (body.Contains('{')) {
                throw new FormatException($"the template has a '{{' inside a hole at {at}: {template}");
            }

            // '{Name:000}' - the part after the first ':' is the format, and
            // it is left as it is: the name is what comes before a ',' or a ':'.
            var colon = body.IndexOf(':');
            var format = colon < 0 ? null : body[(colon + 1)..];
            var named = colon < 0 ? body : body[..colon];

            // The alignment is looked for only before the ':', so a ',' in the format stays part
            // of the format. For example, '{N:#,0}' has no alignment.
            var comma = named.IndexOf(',');
            var alignment = 0;
            // NumberStyles.Integer allows blanks around the number and a sign, so '{Id, -8}'
            // aligns left in 8 characters.
            if (comma >= 0 && !int.TryParse(
                    named.AsSpan(comma + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out alignment)) {
                throw new FormatException($"the alignment of a hole is not a number at {at}: {template}");
            }

            // The name is trimmed, so '{ }' has no name and is refused.
            var name = (comma < 0 ? named : named[..comma]).Trim();
            if (name.Length == 0) {
                throw new FormatException($"a hole has no name at {at}: {template}");
            }

            parts.Add(text.ToString());
            text.Clear();
            // A parsed hole carries no sensitivity and keeps no characters.
            marked.Add(new LogHole(name, format, alignment, Sensitivity.None, 0, 0, null));
            at = close + 1;
        }

        // The last part is added even when it is empty, which keeps parts one longer than holes.
        parts.Add(text.ToString());
        holes = marked.ToArray();
        return parts.ToArray();
    }
}
