using System;
using System.Collections.Generic;
using System.Linq;

namespace Style;

// What a stylesheet is made of: a declaration, a comment, a rule or an at-rule.
public abstract class css_part { }

// One property and what it is set to, written `property: value;`. A property
// the code does not know still reaches the page when it is given as verbatim
// text; what this checks is the name, since a name holds nothing of its own
// that could end the property early - the value still gets that check when
// verbatim takes its text.
public sealed class declaration : css_part
{
    // The property's name as a stylesheet writes it, `display` or `--gap`.
    public readonly string property;

    // What it is set to: a colour, a length or a keyword.
    public readonly css_value value;

    // Whether it is written as `!important`, which is needed to win over a
    // browser's own rule rather than over the rest of a stylesheet.
    public readonly bool important;

    public declaration(string property, css_value value, bool important = false)
    {
        // A custom property's name is checked without its two dashes, so `--` alone and `--1gap`
        // are refused while `--gap` stands.
        var custom = property.StartsWith("--", StringComparison.Ordinal);
        css_text.name(custom ? property[2..] : property, custom ? "name of a custom property" : "property");
        this.property = property;
        this.value = value;
        this.important = important;
    }

    /// <summary>
    /// For example `color: #ff0000 !important;`.
    /// </summary>
    public string to_css() => $"{property}: {value.to_css()}{(important ? " !important" : "")};";
}

// Notes written into the stylesheet for whoever reads it; they go nowhere.
public sealed class comment : css_part
{
    public readonly string text;

    // `*/` is what would end the note early and `/*` what CSS opens one by,
    // and `</` is what would end the sheet early inside a page.
    public comment(string text)
    {
        if (text.Contains("*/") || text.Contains("/*") || text.Contains("</"))
            throw new style_error($"a comment cannot have '/*', '*/' or '</' in it: {text}");
        this.text = text;
    }
}

// A rule: declarations and other blocks that apply to anything the selector
// picks out. The selector's text is checked when the rule is made: it may
// hold a comma, which is how CSS lists several selectors for the same rule.
public sealed class rule : css_part
{
    public readonly string selector;

    public readonly css_part[] parts;
    public rule(string selector, css_part[] parts)
    {
        // A blank selector is refused by the check, before the trim.
        this.selector = css_text.checked_text(selector, "a selector").Trim();
        this.parts = parts;
    }
}

// Something of CSS that begins with an @ and is not a declaration, like
// @keyframes, @media or @font-face. What follows the name is written as it
// is: its text is checked the same way verbatim's is.
public sealed class at_rule : css_part
{
    // The name as CSS writes it: media, keyframes. Without the @.
    public readonly string name;

    // What comes between the name and the opening brace: `(max-width: 600px)`,
    // the name of an animation. Optional.
    public readonly string prelude;

    public readonly css_part[] parts;

    public at_rule(string name, string prelude, css_part[] parts)
    {
        this.name = css_text.name(name, "name of an at-rule");
        // An empty prelude is kept and written with no space before the brace. A prelude of blanks
        // only is refused by the check.
        this.prelude = prelude.Length == 0 ? "" : css_text.checked_text(prelude, "what follows the name of an at-rule").Trim();
        this.parts = parts;
    }
}

// A whole stylesheet: rules, media queries and the rest, in the order they
// are asked for. A declaration stands inside a rule or an at-rule; one given
// to the sheet itself is refused here rather than left to a browser to throw
// away quietly.
public sealed class sheet
{
    public readonly css_part[] parts;

    public sheet(css_part[] parts)
    {
        // Only the top level is looked at. A comment there stands, and a declaration inside an
        // at-rule at the top, as in @font-face, is written without a selector.
        foreach (var part in parts)
            if (part is declaration stray)
                throw new style_error($"a declaration stands in a rule or an at-rule, and '{stray.property}' stands in the sheet");
        this.parts = parts;
    }

    // The whole stylesheet as text, each line on its own.
    public string render()
    {
        var lines = new List<string>();
        writing.block(parts, null, "", lines);
        // An empty sheet gives empty text. Any other sheet ends with a newline.
        return lines.Count == 0 ? "" : string.Join("\n", lines) + "\n";
    }
}

// What turns a tree of them into the lines a stylesheet is written with.
static class writing
{
    // The things one place holds, each on a line of their own and the blocks
    // underneath them after. selectors is what the place narrows to: null is
    // the stylesheet's top, an at-rule and a rule each pass along what they
    // say or narrow on, and a block's own declarations are held together
    // under the selector that says them.
    public static void block(css_part[] parts, string[] selectors, string indent, List<string> lines)
    {
        if (selectors == null)
        {
            foreach (var part in parts)
            {
                if (part is comment note)
                    comment_lines(note, indent, lines);
                else if (part is declaration value)
                    lines.Add(indent + value.to_css());
                else if (part is rule rule)
                    block(rule.parts, combined(null, rule.selector), indent, lines);
                else if (part is at_rule around)
                    at_block(around, null, indent, lines);
            }
            return;
        }

        // A block's own declarations and comments are written first, in one block, and its nested
        // rules and at-rules after, whatever order they were given in.
        var own = parts.Where(part => part is declaration or comment).ToList();
        if (own.Count > 0)
        {
            lines.Add(indent + string.Join(", ", selectors) + " {");
            foreach (var part in own)
                if (part is declaration value)
                    lines.Add(indent + "  " + value.to_css());
                else if (part is comment note)
                    comment_lines(note, indent + "  ", lines);
            lines.Add(indent + "}");
        }

        foreach (var part in parts)
            if (part is rule rule)
                block(rule.parts, combined(selectors, rule.selector), indent, lines);
            else if (part is at_rule around)
                at_block(around, selectors, indent, lines);
    }

    // One at-rule and what stands inside it.
    static void at_block(at_rule around, string[] selectors, string indent, List<string> lines)
    {
        lines.Add(indent + "@" + around.name + (around.prelude.Length == 0 ? "" : " " + around.prelude) + " {");
        block(around.parts, selectors, indent + "  ", lines);
        lines.Add(indent + "}");
    }

    // A note, its first line opened with /* and its last closed with */.
    static void comment_lines(comment note, string indent, List<string> lines)
    {
        var lines_of_text = note.text.Split('\n');
        for (var i = 0; i < lines_of_text.Length; i++)
            lines.Add((i == 0 ? indent + "/* " : indent + "   ") + lines_of_text[i] + (i == lines_of_text.Length - 1 ? " */" : ""));
    }

    // What a rule written inside another one means: every selector of the
    // inner one with its & put where the outer one stands. With no & in it,
    // the outer ones and the inner one side by side.
    public static string[] combined(string[] outer, string selector)
    {
        var own = listed(selector);
        if (outer == null)
            return own.ToArray();

        var result = new List<string>();
        foreach (var place in outer)
            foreach (var one in own)
                result.Add(one.Contains("&") ? one.Replace("&", place) : place + " " + one);
        return result.ToArray();
    }

    // A selector as text, each one listed between the commas that stand at
    // its top level: not the ones inside brackets or a quoted text.
    public static List<string> listed(string selector)
    {
        var result = new List<string>();
        var depth = 0;
        var quote = "";
        var from = 0;
        for (var i = 0; i < selector.Length; i++)
        {
            var character = selector[i].ToString();
            // Only the same quote ends a quote. checked_text refuses backslashes, so no quote here
            // is ever escaped.
            if (quote != "")
                { if (character == quote) quote = ""; }
            else if (character == "\"" || character == "'") quote = character;
            else if (character == "(" || character == "[") depth += 1;
            else if (character == ")" || character == "]") depth -= 1;
            else if (character == "," && depth == 0)
            {
                result.Add(selector[from..i].Trim());
                from = i + 1;
            }
        }
        result.Add(selector[from..].Trim());
        // `a,,b` or a comma at the end leaves an empty selector.
        foreach (var one in result)
            if (one.Length == 0)
                throw new style_error($"a selector of the list '{selector}' is empty");
        return result;
    }
}
