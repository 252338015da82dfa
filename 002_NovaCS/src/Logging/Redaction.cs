using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace NovaCS.Logging;

/// <summary>
///     Transforms a value without the code at the site knowing about the type.
///
///     <para>
///         The anonymized token is deterministic: the same value and the
///         same category in another process - and across restarts, with a
///         configured key - yield the same token, without a lookup store.
///     </para>
/// </summary>
internal static class Redaction
{
    /// <summary>What is written in the place of a censored value.</summary>
    public const string Censored = "***";

    /// <summary>The marking each type carries, looked up once per type.</summary>
    private static readonly ConcurrentDictionary<Type, LogHole?> TypeMarkings = new();

    /// <summary>
    ///     What the redaction of a value looks like where the value is
    ///     filled in at a site.
    ///
    ///     A marking on the runtime type of the value counts as well as the
    ///     one in the template: a contract that is marked as sensitive is
    ///     redacted at every place it is filled into, without having to be
    ///     marked again there. The stricter one wins: a weaker marking at
    ///     the place does not lift the one on the type.
    /// </summary>
    public static LogHole Effective(LogHole hole, Type type)
    {
        // Redact writes a Censor or Never hole as '***' whatever the type says, so the type is not
        // looked up. The result per type, null included, is cached for the life of the process.
        // Under contention GetOrAdd may run MarkingOf more than once for the same type.
        if (hole.Sensitivity is Sensitivity.Censor or Sensitivity.Never ||
            TypeMarkings.GetOrAdd(type, MarkingOf) is not { } marked)
        {
            return hole;
        }

        var (sensitivity, first, last) = LogMarkingRules.Stricter(
            (hole.Sensitivity, hole.ShowFirstChars, hole.ShowLastChars),
            (marked.Sensitivity, marked.ShowFirstChars, marked.ShowLastChars));
        // When nothing changes, the site's own hole instance is returned and nothing is allocated.
        if (sensitivity == hole.Sensitivity && first == hole.ShowFirstChars && last == hole.ShowLastChars)
        {
            return hole;
        }

        // The category follows the marking that won. The type's category is used only when the
        // type raised the sensitivity.
        return hole with {
            Sensitivity = sensitivity,
            ShowFirstChars = first,
            ShowLastChars = last,
            Category = sensitivity > hole.Sensitivity ? marked.Category : hole.Category
        };
    }

    /// <summary>
    ///     The markings a type itself carries: on the type, on the interfaces
    ///     and base types, on the generic definition, on the element of an
    ///     array and on the generic arguments. The stricter wins.
    ///
    ///     A contract is often a record in another project and cannot be
    ///     marked there: the marking is then written on the <em>assembly</em>
    ///     ('[assembly: LoggingOf("T:Name")]') and appears here like the ones
    ///     on the type itself.
    /// </summary>
    private static LogHole? MarkingOf(Type type)
    {
        LogHole? strictest = null;

        // An array carries no marking of its own that talks of the element:
        // the element is searched too. Each type is visited once, so a type
        // that refers to itself ends.
        void Mark(Type each, HashSet<Type> seen)
        {
            if (!seen.Add(each)) {
                return;
            }

            // The array's own base type and interfaces are still walked below, after its element.
            if (each.IsArray && each.GetElementType() is { } element) {
                Mark(element, seen);
            }

            // Attributes and the assembly lookup use the generic definition, so one marking on it
            // covers every construction. The arguments are visited on their own further down.
            var definition = each.IsGenericType ? each.GetGenericTypeDefinition() : each;

            // The attributes on the type, inherited ones too.
            foreach (var attribute in definition.GetCustomAttributes(typeof(LoggingAttribute), true)
                         .OfType<LoggingAttribute>())
            {
                Keep(attribute.Sensitivity, attribute.ShowFirstChars, attribute.ShowLastChars,
                    definition, ref strictest);
            }

            // A marking on the assembly is how a type that cannot be marked
            // is marked all the same:
            // '[assembly: LoggingOf("T:Orders.OrderPlaced")]'.
            if (definition.FullName is { } full) {
                // Nested types are written with '.' instead of '+'. A generic definition keeps its
                // backtick and arity, as in 'T:Ns.Box`1'.
                var own = "T:" + full.Replace('+', '.');
                // The assembly attributes are read again for every type visited; only the end
                // result per root type is cached.
                foreach (var attribute in definition.Assembly
                             .GetCustomAttributes(typeof(LoggingOfAttribute), false)
                             .OfType<LoggingOfAttribute>())
                {
                    if (attribute.Declaration == own) {
                        Keep(attribute.Sensitivity, attribute.ShowFirstChars, attribute.ShowLastChars,
                            definition, ref strictest);
                    }
                }
            }

            if (each.BaseType is { } parent) {
                Mark(parent, seen);
            }
            foreach (var interface_ in each.GetInterfaces()) {
                Mark(interface_, seen);
            }
            // The generic arguments count too.
            if (each.IsGenericType) {
                foreach (var argument in each.GetGenericArguments()) {
                    Mark(argument, seen);
                }
            }
        }

        Mark(type, new HashSet<Type>());
        return strictest;
    }

    private static void Keep(
        Sensitivity sensitivity, int first, int last,
        Type definition, ref LogHole? strictest)
    {
        // The first marking found is only checked by Valid. Later ones are merged with Stricter.
        var (asked, after, behind) = strictest is { } set
            ? LogMarkingRules.Stricter(
                (set.Sensitivity, set.ShowFirstChars, set.ShowLastChars), (sensitivity, first, last))
            : LogMarkingRules.Valid(sensitivity, first, last);
        // The category is set by the first marking found and is not replaced. The name follows the
        // type that last made the result stricter.
        strictest = strictest is not null && asked == strictest.Sensitivity &&
            after == strictest.ShowFirstChars && behind == strictest.ShowLastChars
            ? strictest
            : new(definition.Name, null, 0, asked, after, behind,
                strictest?.Category ??
                    (definition.FullName ?? definition.Name).Replace('+', '.'));
    }

    /// <summary>
    ///     Redacts a value the way its marking asks: censored, masked or as
    ///     an anonymous token. <see cref="SensitiveMode"/> decides whether
    ///     anything escapes at all.
    ///
    ///     The settings are the ones of the event, and the token is
    ///     remembered in their lookup store, if there is one.
    /// </summary>
    /// <param name="now">
    ///     The snapshot of the event: lookup store, key and first-key helper
    ///     all come from the same one.
    /// </param>
    public static object? Redact(
        LogHole hole, object? value, Settings now, LogHub hub, DateTimeOffset time)
    {
        if (value is null || hole.Sensitivity == Sensitivity.None) {
            return value;
        }

        // CensorAll overrides every marking, including masks and tokens.
        if (now.Mode == SensitiveMode.CensorAll || hole.Sensitivity is Sensitivity.Censor or Sensitivity.Never) {
            return Censored;
        }

        var text = LogSite.Text(value);
        if (hole.Sensitivity == Sensitivity.Mask) {
            return Mask(text, hole.ShowFirstChars, hole.ShowLastChars);
        }

        // Without a key no token is made. The warning is written only when FirstWithoutKey says
        // so, not for every value.
        if (now.Key is null) {
            if (now.FirstWithoutKey()) {
                hub.Note(Level.Warn, "NovaCS.Logging",
                    "no key is configured for anonymized values (SensitiveOptions.Key): they are written as ***",
                    null);
            }
            return Censored;
        }

        // The category falls back to the hole's name, so the same text under two names gives two
        // different tokens.
        var token = Token(now.Key, hole.Category ?? hole.Name, text);
        if (now.LookupStore is { } lookup) {
            // A store that does not work must not sink the log. The count is
            // enough as an indicator for the next time somebody looks.
            try
            {
                lookup.Remember(token, text, time);
            }
            catch (Exception)
            {
                hub.Failed();
                // A token reaches the log only when the store took it, or when there is no store.
                return Censored;
            }
        }
        return token;
    }

    /// <summary>
    ///     Fixed length: the hidden part says nothing about how many
    ///     characters the value had. A value with nothing to hide, or not
    ///     longer than twice the kept characters, is censored - masking it
    ///     would write out too much of it.
    /// </summary>
    public static string Mask(string text, int first, int last) =>
        first < 0 || last < 0 || first == 0 && last == 0 || text.Length <= 2L * ((long)first + last)
            ? Censored
            : string.Concat(
                text.AsSpan(0, first),
                "****".AsSpan(),
                text.AsSpan(text.Length - last));

    /// <summary>
    ///     Deterministic token. The key is the environment's secret;
    ///     without it the token is another form of the plain text - a hash
    ///     of the email address is pseudonymous, not anonymous.
    /// </summary>
    public static string Token(byte[] key, string category, string text)
    {
        // This is HMAC-SHA256 over the UTF-8 of the category followed by the text. The token keeps
        // the first 6 bytes as 12 lower-case hex digits, which is 48 bits of the hash.
        var hash = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(category + text));
        return $"anon:{category}:{Convert.ToHexStringLower(hash, 0, 6)}";
    }
}
