using System;
using System.Linq;

namespace Style;

// A length: an amount and the unit CSS reads lengths by.
public sealed class dimension : css_value
{
    public readonly double amount;
    public readonly string unit;

    public dimension(double amount, string unit)
    {
        // The unit must match one in the list exactly, so `PX` is refused. Any other unit goes
        // through verbatim.
        if (!css_text.units.Contains(unit))
            throw new style_error($"'{unit}' is no unit of CSS; the units are {string.Join(", ", css_text.units)}");
        this.amount = css_text.finite(amount, "the number of a dimension");
        this.unit = unit;
    }

    /// <summary>
    /// 1.5 rem is written 1.5rem, 0.25 px is .25px, and 0.0004 px is 0px.
    /// </summary>
    public string to_css() => css_text.number(amount) + unit;
    public override string ToString() => to_css();
}

// A number a unit is not asked of.
public sealed class plain_number : css_value
{
    public readonly double amount;

    public plain_number(double amount)
    {
        this.amount = css_text.finite(amount, "a number");
    }

    public string to_css() => css_text.number(amount);
    public override string ToString() => to_css();
}

// A keyword of CSS, the word a rule will see.
public sealed class keyword : css_value
{
    public readonly string word;

    public keyword(string word)
    {
        // A keyword cannot start with a digit or hold a space, so `10px` and `ease out` are
        // refused.
        this.word = css_text.name(word, "a keyword");
    }

    public string to_css() => word;
    public override string ToString() => word;
}

// A custom property and the colour or length it stands for.
public sealed class variable : css_value
{
    // The custom property's name, without its two dashes.
    public readonly string name;

    // What stands in when the property is not set, or null.
    public readonly css_value fallback;

    public variable(string name, css_value fallback = null)
    {
        // The name is taken without its dashes, which to_css puts in. A name given with them is
        // written with four.
        this.name = css_text.name(name, "the name of a custom property");
        // The fallback may be any value: with px(4) the variable writes `var(--gap, 4px)`.
        this.fallback = fallback;
    }

    // A custom property is the "--" and its name, written through var().
    public string to_css() => fallback == null
        ? $"var(--{name})"
        : $"var(--{name}, {fallback.to_css()})";

    public override string ToString() => to_css();
}

// A colour a number of percent of another one: the way a theme says how much
// of one colour shows through another.
public sealed class colour_mixture : css_value
{
    public readonly css_value first;

    // Percent in color-mix is how much of the first colour the mixture is
    // made of: 10 is mostly the second one.
    public readonly double share;
    public readonly css_value second;

    public colour_mixture(css_value first, double share, css_value second)
    {
        this.first = first;
        // Only the share is checked. Either colour may be any value, a variable or a keyword, as
        // in `color-mix(in srgb, var(--accent) 10%, white)`.
        this.share = css_text.percent(share, "the share of the first colour of a mixture");
        this.second = second;
    }

    // color-mix says the space the mixture is made in; this one is srgb.
    public string to_css() =>
        $"color-mix(in srgb, {first.to_css()} {css_text.number(share)}%, {second.to_css()})";

    public override string ToString() => to_css();
}

// Several values set side by side in one value, like `1px solid red` or the
// comma-separated transitions a property takes.
public sealed class value_list : css_value
{
    public readonly css_value[] values;

    // " " for values standing side by side, ", " for a comma-separated list:
    // which is how CSS separates the items of a property's value, and nothing else.
    public readonly string separator;

    public value_list(css_value[] values, string separator)
    {
        // An empty list would write nothing after the colon.
        if (values.Length == 0)
            throw new style_error("a list of values has at least one");
        // Only these two strings, exactly. A bare comma or a slash is refused.
        if (separator != " " && separator != ", ")
            throw new style_error("values stand side by side or in a list: the separator is a space or a comma");
        this.values = values;
        this.separator = separator;
    }

    /// <summary>
    /// spaced(px(1), keyword("solid"), a solid red) writes `1px solid #ff0000`.
    /// </summary>
    public string to_css() => string.Join(separator, values.Select(value => value.to_css()));
    public override string ToString() => to_css();
}

// A value the code has nothing to say about: text CSS reads as it would in a
// stylesheet, checked only for the things that would end the declaration or
// the sheet early rather than be read one by one the way colour and length
// are.
public sealed class verbatim : css_value
{
    public readonly string text;

    // A value that is no colour or length the code can say, but that CSS does
    // write: a cubic-bezier timing, a font, a keyword the code rarely asks by
    // name. It is checked for what would end the declaration or the sheet
    // early, and nothing else.
    public verbatim(string text)
    {
        // Blank text is refused as well.
        this.text = css_text.checked_text(text, "a value written as text");
    }

    public string to_css() => text;
    public override string ToString() => text;
}

// The factories a theme reads as a language of values and rules: short names
// for the units and a function a selector is written with.
public static class css
{
    // A length or another size, by the unit CSS reads it in.
    public static dimension px(double amount) => new(amount, "px");
    public static dimension rem(double amount) => new(amount, "rem");
    public static dimension em(double amount) => new(amount, "em");
    /// <summary>
    /// A length in percent is checked only as a finite number, so 150 stands here, unlike the 0 to
    /// 100 of a colour's share.
    /// </summary>
    public static dimension percent(double amount) => new(amount, "%");
    public static dimension vw(double amount) => new(amount, "vw");
    public static dimension vh(double amount) => new(amount, "vh");
    public static dimension pt(double amount) => new(amount, "pt");
    public static dimension mm(double amount) => new(amount, "mm");
    public static dimension ms(double amount) => new(amount, "ms");
    public static dimension seconds(double amount) => new(amount, "s");
    public static dimension deg(double amount) => new(amount, "deg");
    /// <summary>
    /// The unit is checked just as the constructor checks it.
    /// </summary>
    public static dimension dimension(double amount, string unit) => new(amount, unit);

    // A number a unit is not asked of, and a keyword of CSS.
    public static plain_number number(double amount) => new(amount);
    public static keyword keyword(string word) => new(word);

    // The custom property a theme writes its colours through.
    public static variable variable(string name, css_value fallback = null) => new(name, fallback);

    // One colour is `share` percent of another, by color-mix.
    public static colour_mixture colour_mix(css_value first, double share, css_value second) =>
        new(first, share, second);

    // Several values standing side by side, `1px solid red`.
    public static value_list spaced(params css_value[] values) => new(values, " ");

    // Several values in one declaration, separated with a comma, CSS lists like
    // `opacity 80ms ease-out, display 80ms ease-out allow-discrete`.
    public static value_list listed(params css_value[] values) => new(values, ", ");

    // Text written as CSS, for what neither a number nor a colour says: a called
    // function, a cubic-bezier timing, a position on a gradient. It is checked
    // for what would end the declaration or the sheet early, and nothing else -
    // it is never read the way a number or a colour is.
    public static verbatim verbatim(string text) => new(text);

    // A declaration of a CSS property.
    public static declaration declare(string property, css_value value) => new(property, value);

    // A custom property, declared with its two dashes.
    public static declaration custom(string name, css_value value) => new("--" + name, value);

    // A note written into the stylesheet for whoever reads it; it goes nowhere.
    public static comment note(string text) => new(text);

    // A rule: what is said to whatever the selector picks out.
    public static rule rule(string selector, params css_part[] parts) => new(selector, parts);

    // A media query: what is said while the words before it are true.
    public static at_rule media(string query, params css_part[] parts) => new("media", query, parts);

    // An at-rule with whatever stands inside it - an @keyframes and its frames,
    // what a media query is. The prelude is what comes between the name and the brace.
    public static at_rule at(string name, string prelude, params css_part[] parts) => new(name, prelude, parts);

    // A stylesheet of what is asked for.
    public static sheet sheet(params css_part[] parts) => new(parts);
}
