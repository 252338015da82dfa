/*
 * Drives AssertRecorder in the call shape ncsc emits: each operand is wrapped in Held under its
 * clause number, and the whole condition goes to Holds. Scopes opened by Assertion.Use nest and
 * unwind on disposal. A failing Holds tells the innermost handler before the exception escapes, so
 * the order of Use, Dispose and failing calls decides which handler hears.
 */
using NovaCS.Runtime;
using Xunit;

namespace NovaCS.Tests;

public class AssertionTests
{
    static readonly SourceLocation Here = new("Tests.cs", 7, 5, "Test");

    /// <summary>assert(x > 0 &amp;&amp; y == x * 2), with its seven clauses as ncsc plans them.</summary>
    static AssertRecorder Formula() => new(7, "x > 0 && y == x * 2", "x > 0 && y == x * 2",
        "a,0,19,0,6,2,0,19,6,2,-,0,0,-,-;v,0,5,1,2,1,0,5,2,1,-,0,0,-,-;e,0,1,2,0,1,0,1,0,1,-,0,0,-,-;" +
        "v,9,10,1,11,2,9,10,11,2,-,0,0,-,-;e,9,1,2,9,1,9,1,9,1,-,0,0,-,-;e,14,5,2,16,1,14,5,16,1,-,0,0,-,-;e,14,1,3,14,1,14,1,14,1,-,0,0,-,-",
        Here, strict: true);

    /// <summary>
    /// Clause numbers run in pre-order: 0 the whole, 1 x &gt; 0, 2 x, 3 the equality, 4 y, 5 x * 2,
    /// 6 x. With x = 5 and y = 9 they record false, true, 5, false, 9, 10, 5.
    /// </summary>
    static void Check(AssertRecorder r, int x, int y) =>
        r.Holds(r.Held(0, r.Held(1, r.Held(2, x) > 0) && r.Held(3, r.Held(4, y) == r.Held(5, r.Held(6, x) * 2))));

    static AssertRecorder Single() => new(1, "ok", "ok", "v,0,2,0,0,2,0,2,0,2,-,0,0,-,-", Here, strict: true);

    [Fact]
    public void A_failing_assertion_tells_its_handler_and_throws_its_clause_tree()
    {
        AssertionFailure? told = null;
        var recorder = Formula();
        AssertionFailedException thrown;
        using (Assertion.Use(failure => told = failure))
            thrown = Assert.Throws<AssertionFailedException>(() => Check(recorder, 5, 9));

        // The handler has already run by the time the throw reaches Assert.Throws, and it holds
        // the very exception that was thrown.
        Assert.Same(thrown, told!.Exception);
        Assert.Equal("x > 0 && y == x * 2", told.Expression);
        Assert.Equal(["false", "true", "5", "false", "9", "10", "5"], told.Tree.Select(node => node.Value));
        // The && is false too, but only the equality, whose false result made it so, is marked
        // failed.
        Assert.Equal(["y == x * 2"], told.Tree.Where(node => node.Failed).Select(node => thrown.Condition.Substring(node.Start, node.Length)));
        Assert.Same(told.Tree, Assertion.TreeOf(thrown));
        Assert.StartsWith("Tests.cs(7,5): expected \n  x > 0 && y == x * 2\n             ~~\n", thrown.Message);
        Assert.Contains("\n    y == x * 2   false   <- failed here\n", thrown.Message);
    }

    [Fact]
    public void An_operand_that_never_ran_is_shown_as_not_evaluated_and_takes_no_blame()
    {
        // With x = -1 the left clause is false, so && skips Held 3 to 6 and those clauses keep no
        // value.
        var thrown = Assert.Throws<AssertionFailedException>(() => Check(Formula(), -1, 9));

        Assert.Equal(["x > 0"], Assertion.TreeOf(thrown)!.Where(node => node.Failed).Select(node => thrown.Condition.Substring(node.Start, node.Length)));
        Assert.Contains("\n    y == x * 2   not evaluated", thrown.Message);
        Assert.Null(Assertion.TreeOf(new InvalidOperationException()));
    }

    [Fact]
    public void The_innermost_handler_is_told_and_the_outer_one_again_once_the_inner_scope_ends()
    {
        var heard = new List<string>();
        using (Assertion.Use(_ => heard.Add("outer")))
        {
            using (Assertion.Use(_ => heard.Add("inner")))
                Assert.Throws<AssertionFailedException>(() => Single().Holds(false));
            // The inner scope is gone, so this failure reaches the outer handler. The next one,
            // outside both scopes, adds nothing to heard.
            Assert.Throws<AssertionFailedException>(() => Single().Holds(false));
        }
        Assert.Throws<AssertionFailedException>(() => Single().Holds(false));

        Assert.Equal(["inner", "outer"], heard);
    }

    [Fact]
    public void Setting_the_handler_inside_a_scope_replaces_that_scope_only()
    {
        var heard = new List<string>();
        using (Assertion.Use(_ => heard.Add("outer")))
        {
            var inner = Assertion.Use(_ => heard.Add("inner"));
            // Sets the inner scope's own handler, so "set" replaces "inner", and disposing inner
            // returns to "outer".
            Assertion.Handler = _ => heard.Add("set");
            Assert.Throws<AssertionFailedException>(() => Single().Holds(false));
            inner.Dispose();
            Assert.Throws<AssertionFailedException>(() => Single().Holds(false));
        }

        Assert.Equal(["set", "outer"], heard);
    }
}
