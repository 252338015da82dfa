/*
 * Checks three things: the coverage flags kept per build name for the whole process,
 * ContractChecks' failures and invariant flag, and the run-once evaluation of LazyValue and
 * InterpolatedString holes. Each coverage test uses its own build name, because a name and its
 * count of places stay fixed for the process.
 */
using Xunit;

namespace NovaCS.Tests;

public class ChecksTests
{
    [Fact]
    public void Coverage_flags_set_by_a_build_are_read_back_as_reached()
    {
        var flags = Coverage.Flags("checks.coverage", 3);
        flags[1] = true;

        // The same name and count give back the same array, so the flags a build sets are what
        // Reached reads.
        Assert.Same(flags, Coverage.Flags("checks.coverage", 3));
        Assert.Equal([false, true, false], Coverage.Reached("checks.coverage"));
        // Reached hands out a copy: writing into it leaves the build's flags untouched.
        Coverage.Reached("checks.coverage")[0] = true;
        Assert.False(flags[0]);
        // A name that no build has registered reads as empty rather than throwing.
        Assert.Empty(Coverage.Reached("checks.never built"));
    }

    [Fact]
    public void Coverage_refuses_a_build_told_another_number_of_places()
    {
        Coverage.Flags("checks.counted", 2);

        // A name first given two places refuses any other count and names both counts in the
        // message.
        var refused = Assert.Throws<InvalidOperationException>(() => Coverage.Flags("checks.counted", 5));
        Assert.Equal("the counting build checks.counted has 5 places, and this process holds 2 for that number", refused.Message);
    }

    [Fact]
    public void A_contract_that_fails_throws_its_kind_condition_and_place()
    {
        ContractChecks.Check(true, "precondition", "amount > 0", "Pay.cs", 3, 9, "Pay");

        var broken = Assert.Throws<ContractException>(() => ContractChecks.Check(false, "postcondition", "result >= 0", "Pay.cs", 4, 9, "Pay"));
        Assert.Equal("Pay.cs(4,9): postcondition result >= 0 failed", broken.Message);
        Assert.Equal(("postcondition", "result >= 0", "Pay"), (broken.Kind, broken.Condition, broken.Location.Member));
    }

    [Fact]
    public void Only_the_outermost_invariant_check_takes_and_leaves_the_flag()
    {
        // Only the outermost entry gets true. The nested call got false and so does not leave, and
        // the one Leave clears the flag again.
        Assert.True(ContractChecks.EnterInvariant());
        Assert.False(ContractChecks.EnterInvariant());
        ContractChecks.LeaveInvariant();
        Assert.True(ContractChecks.EnterInvariant());
        ContractChecks.LeaveInvariant();
    }

    [Fact]
    public void Lazy_values_and_judged_strings_run_each_hole_once()
    {
        var runs = 0;
        var price = new LazyValue<int>(() => ++runs * 21);
        // There is one hole, the doubled price, aligned to width 5 with no format. The price
        // factory runs once and gives 21, so every read sees 42, shown as "   42".
        var text = new InterpolatedString(null, ["total ", " {ok}"], ["price * 2"], [() => price.Value * 2], [5], [null]);

        Assert.Equal("total {0} {{ok}}", text.Format);
        Assert.Equal("total    42 {ok}", text.ToString());
        Assert.Equal(("   42", 42), (text.Holes[0](), text.Values[0]()));
        Assert.Equal(1, runs);
        Assert.Equal(7, LazyValue<int>.Or(null, 7));
    }

    [Fact]
    public void A_lazy_value_that_throws_throws_the_same_on_every_read()
    {
        var runs = 0;
        // The factory runs once, and the same exception instance is rethrown on each read.
        var broken = new LazyValue<int>(() => { runs++; throw new InvalidOperationException("no price"); });

        var first = Assert.Throws<InvalidOperationException>(() => broken.Value);
        Assert.Same(first, Assert.Throws<InvalidOperationException>(() => broken.Value));
        Assert.Equal(1, runs);
    }

    [Fact]
    public void A_string_built_the_plain_way_doubles_literal_braces_and_numbers_its_holes()
    {
        var text = new InterpolatedString(null, [""], [], [], [], []);
        text.AppendLiteral("a{");
        text.AppendFormatted(15, "D3");
        text.AppendLiteral("b");

        // D3 turns 15 into 015. Format doubles the literal brace, while Parts keep it as written.
        Assert.Equal("a{{{0}b", text.Format);
        Assert.Equal(["a{", "b"], text.Parts);
        Assert.Equal("a{015b", (string)text);
    }
}
