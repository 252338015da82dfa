/*
 * Tests how a hub redacts the values it logs: markings on holes, on types through Logging and the
 * assembly's LoggingOf, tokens and the store that remembers them, CensorAll, and a missing key or
 * a failing store. It also covers the rules by which LogMarkingRules and LogHoleTable combine
 * markings. Most tests build a private hub through Hub. One uses Log.Configure, so the class sits
 * in the shared collection.
 */
using System.Security.Cryptography;
using System.Text;
using NovaCS.Logging;
using NovaCS.Tests;
using Xunit;

[assembly: LoggingOf("T:NovaCS.Tests.RedactionTests.Account", Sensitivity.Mask, ShowLastChars = 3)]

namespace NovaCS.Tests;

[Collection("LogHub.Shared")]
public class RedactionTests
{
    static readonly byte[] Key = Encoding.UTF8.GetBytes("a test key of 32 bytes, not less");

    /// <summary>
    /// Marked Censor as a type, so a hole holding one is censored even though the hole itself has
    /// no marking.
    /// </summary>
    [Logging(Sensitivity.Censor)]
    sealed record Secret(string Text);

    /// <summary>
    /// Marked by the assembly's LoggingOf as a mask that keeps the last three characters. The mask
    /// works on the ToString text, so DE0012345678 shows as ****678.
    /// </summary>
    sealed record Account(string Number)
    {
        public override string ToString() => Number;
    }

    sealed class MemoryStore : ILookupStore
    {
        public Dictionary<string, string> Remembered { get; } = new();
        public void Remember(string token, string text, DateTimeOffset time) => Remembered[token] = text;
    }

    sealed class BrokenStore : ILookupStore
    {
        public void Remember(string token, string text, DateTimeOffset time) => throw new IOException("store down");
    }

    static (LogHub Hub, ListSink Sink) Hub(SensitiveMode mode = SensitiveMode.AsMarked, byte[]? key = null, ILookupStore? store = null)
    {
        var hub = new LogHub();
        var sink = new ListSink();
        hub.Configure(new LogOptions { Sinks = { sink }, Sensitive = { Key = key, Mode = mode, LookupStore = store } });
        return (hub, sink);
    }

    /// <summary>
    /// Parts are an empty start, one space between holes and an empty end, so a message is the
    /// values joined by single spaces.
    /// </summary>
    static LogSite Site(LogHub hub, params LogHole[] holes) =>
        new(Level.Info, "Pay", LoggingTests.Here, ["", .. holes.Skip(1).Select(_ => " "), ""], holes, hub);

    /// <summary>
    /// The token the hub should write: HMAC-SHA256 under Key over the UTF-8 bytes of category then
    /// text, with its first six bytes as twelve lower-case hex digits after anon:category:.
    /// </summary>
    static string Token(string category, string text) =>
        $"anon:{category}:{Convert.ToHexStringLower(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(category + text)), 0, 6)}";

    [Fact]
    public void Each_hole_is_written_as_its_marking_and_its_value_type_say_and_a_token_is_remembered()
    {
        var store = new MemoryStore();
        var (hub, sink) = Hub(key: Key, store: store);
        var site = Site(hub, new("status"), new("card", Sensitivity: Sensitivity.Mask, ShowFirstChars: 2, ShowLastChars: 2),
            new("email", Sensitivity: Sensitivity.Anonymize, Category: "Email"), new("pin", Sensitivity: Sensitivity.Censor),
            new("password", Sensitivity: Sensitivity.Never), new("secret"), new("account"));

        // LogDeclassified lets the status through as written, while pin, password and Secret each
        // become ***.
        site.WriteValues(null, LogDeclassified.Value("paid", "a status is public"), "4111222233334444", "ada@example.org", 1234, "hunter2",
            new Secret("s3cret"), new Account("DE0012345678"));

        var token = Token("Email", "ada@example.org");
        Assert.Equal($"paid 41****44 {token} *** *** *** ****678", sink.Messages.Single());
        Assert.Equal("ada@example.org", store.Remembered[token]);
        // The event records each hole's effective marking, including the Censor and Mask that come
        // from the types.
        Assert.Equal([Sensitivity.None, Sensitivity.Mask, Sensitivity.Anonymize, Sensitivity.Censor, Sensitivity.Never, Sensitivity.Censor, Sensitivity.Mask],
            sink.Events[0].Properties.Select(property => property.Sensitivity));
    }

    [Fact]
    public void LogRedact_makes_the_same_token_under_a_category_and_one_without_a_category_over_the_text_alone()
    {
        Log.Configure(new LogOptions { Sinks = { new ListSink() }, Sensitive = { Key = Key } });

        Assert.Equal(Token("Email", "ada@example.org"), LogRedact.Value("ada@example.org", Sensitivity.Anonymize, 0, 0, "Email"));
        // A null category tokenizes as the empty category, so only the text goes into the hash.
        Assert.Equal(Token("", "ada@example.org"), LogRedact.Text("ada@example.org", Sensitivity.Anonymize, 0, 0, null));
        Assert.Equal("****.org", LogRedact.Text("ada@example.org", Sensitivity.Mask, 0, 4, null));
        // A None marking still censors a Secret, because the type's marking is stricter and wins.
        Assert.Equal("***", LogRedact.Text(new Secret("s3cret"), Sensitivity.None, 0, 0, null));
    }

    [Fact]
    public void CensorAll_censors_masks_and_tokens_and_a_mask_that_would_show_half_censors_too()
    {
        var mask = new LogHole("card", Sensitivity: Sensitivity.Mask, ShowFirstChars: 2, ShowLastChars: 2);
        var (all, censored) = Hub(SensitiveMode.CensorAll, Key);
        Site(all, mask, new("email", Sensitivity: Sensitivity.Anonymize)).Write(null, "4111222233334444", "ada@example.org");
        var (marked, sink) = Hub(key: Key);
        // Eight characters with two shown at each end would show half of them, so this mask
        // censors.
        Site(marked, mask).Write(null, "41112222");

        Assert.Equal(["*** ***"], censored.Messages);
        Assert.Equal(["***"], sink.Messages);
    }

    [Fact]
    public void Without_a_key_or_with_a_broken_store_a_token_is_censored()
    {
        var (keyless, warned) = Hub();
        var site = Site(keyless, new LogHole("email", Sensitivity: Sensitivity.Anonymize));
        site.Write(null, "ada@example.org");
        site.Write(null, "bob@example.org");
        var (broken, sink) = Hub(key: Key, store: new BrokenStore());
        Site(broken, new LogHole("email", Sensitivity: Sensitivity.Anonymize)).Write(null, "ada@example.org");

        // Without a key the hub warns once at Warn, then writes *** for each anonymized value.
        Assert.Equal(["no key is configured for anonymized values (SensitiveOptions.Key): they are written as ***", "***", "***"], warned.Messages);
        Assert.Equal(Level.Warn, warned.Events[0].Level);
        Assert.Equal(["***"], sink.Messages);
        // A store that throws counts as a sink failure, and the token is censored rather than
        // written.
        Assert.Equal(1, broken.SinkFailures);
    }

    [Fact]
    public void The_stricter_marking_wins_and_two_masks_narrow_each_end()
    {
        Assert.Equal((Sensitivity.Censor, 0, 0), LogMarkingRules.Stricter((Sensitivity.Censor, 0, 0), (Sensitivity.Anonymize, 0, 0)));
        Assert.Equal((Sensitivity.Anonymize, 0, 0), LogMarkingRules.Stricter((Sensitivity.Mask, 4, 4), (Sensitivity.Anonymize, 0, 0)));
        // Two masks keep the smaller count at each end: min(2, 6) = 2 at the start and min(4, 1) =
        // 1 at the end. With (4, 0) and (0, 4) nothing would show, which becomes Censor.
        Assert.Equal((Sensitivity.Mask, 2, 1), LogMarkingRules.Stricter((Sensitivity.Mask, 2, 4), (Sensitivity.Mask, 6, 1)));
        Assert.Equal((Sensitivity.Censor, 0, 0), LogMarkingRules.Stricter((Sensitivity.Mask, 4, 0), (Sensitivity.Mask, 0, 4)));
        // An undefined sensitivity and a count of 65 both fall back to Censor, and Never drops its
        // counts.
        Assert.Equal((Sensitivity.Censor, 0, 0), LogMarkingRules.Valid((Sensitivity)9, 0, 0));
        Assert.Equal((Sensitivity.Censor, 0, 0), LogMarkingRules.Valid(Sensitivity.Mask, 65, 0));
        Assert.Equal((Sensitivity.Never, 0, 0), LogMarkingRules.Valid(Sensitivity.Never, 3, 0));
    }

    [Fact]
    public void A_hole_table_takes_the_stricter_declaration_with_its_category_and_censors_all_when_it_does_not_fit()
    {
        LogHole[] holes = [new("user", Category: "Own"), new("card", Sensitivity: Sensitivity.Censor, Category: "Own")];

        // For user, the declared Anonymize beats None and brings its category User. For card, the
        // hole's own Censor beats the declared Mask and keeps Own.
        var marked = LogHoleTable.Marked(holes, [Sensitivity.Anonymize, Sensitivity.Mask], [0, 2], [0, 2], ["User", "Card"]);
        // One declaration for two holes does not fit, so every hole is censored.
        var unfit = LogHoleTable.Marked(holes, [Sensitivity.None], [0], [0], [null]);

        Assert.Equal([(Sensitivity.Anonymize, "User"), (Sensitivity.Censor, "Own")], marked.Select(hole => (hole.Sensitivity, hole.Category)));
        Assert.All(unfit, hole => Assert.Equal(Sensitivity.Censor, hole.Sensitivity));
    }
}
