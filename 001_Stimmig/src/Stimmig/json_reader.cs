/*
 * parses json text by recursive descent over one string, with at as the one position every method
 * moves forward. value looks at the next non-space character and hands off to record, list, quoted
 * or number, and record and list call value again for each member or item while depth counts how
 * many are open. a caller reads one value, then calls end so anything but whitespace behind it
 * fails; each error thrown here is built by problem.
 */
namespace Stimmig;

// reads a json text back into json_value's. anything that is off is an error with the line and column it
// was found at, and a number has to be a number.
internal sealed class json_reader {
    private string text;
    private int at;
    private int depth;
    public json_reader(string text) =>
        this.text = text;

    private System.Exception problem(string message) {
        string before = text.Substring(0, at);
        int line = before.Split('\n').Length;
        return new System.FormatException($"JSON, line {line}, column {at - before.LastIndexOf('\n')}: {message}");
    }

    private void space() {
        while (at < text.Length && char.IsWhiteSpace(text[at]))
            at++;
    }

    private bool word(string expected) {
        if (at + expected.Length > text.Length || text.Substring(at, expected.Length) != expected)
            return false;
        at += expected.Length;
        return true;
    }

    public void end() {
        space();
        if (at < text.Length)
            throw problem("the text goes on behind its value");
    }

    public json_value value() {
        space();
        if (at >= text.Length)
            throw problem("a value expected");
        char c = text[at];
        if (c == '[' || c == '{') {
            // the check comes before a level is entered: were deepest 2, "[[1]]" reads, but
            // "[[[1]]]" fails at its third '['.
            if (depth == json.deepest)
                throw problem($"lists and records are in one another more than {json.deepest} deep");
            depth++;
            var made = c == '{' ? @record() : list();
            depth--;
            return made;
        }
        if (c == '"')
            return json.text(quoted());
        if (c == '-' || char.IsDigit(c))
            return json.number(number());
        if (word("true"))
            return json.flag(true);
        if (word("false"))
            return json.flag(false);
        if (word("null"))
            return json.nothing();
        throw problem("a value expected");
    }

    private json_value @record() {
        var made = json.@record();
        // step past the '{' this place was entered on, then read the members.
        at++;
        space();
        if (at < text.Length && text[at] == '}') {
            at++;
            return made;
        }
        // after a ',' the loop wants another name at once, so a trailing comma, as in {"a":1,},
        // fails at the name check.
        while (true) {
            space();
            if (at >= text.Length || text[at] != '"')
                throw problem("the name of a member expected");
            string name = quoted();
            space();
            if (at >= text.Length || text[at] != ':')
                throw problem("':' expected");
            at++;
            made.@set(name, value());
            space();
            if (at < text.Length && text[at] == ',') {
                at++;
                continue;
            }
            if (at < text.Length && text[at] == '}') {
                at++;
                return made;
            }
            throw problem("',' or '}' expected");
        }
    }

    private json_value list() {
        var made = new json_value { kind = json_kind.list };
        // step past the '[' this place was entered on, then read the items.
        at++;
        space();
        if (at < text.Length && text[at] == ']') {
            at++;
            return made;
        }
        while (true) {
            // a trailing comma, as in [1,], sends value onto the ']', where it fails with "a value
            // expected".
            made.items.Add(value());
            space();
            if (at < text.Length && text[at] == ',') {
                at++;
                continue;
            }
            if (at < text.Length && text[at] == ']') {
                at++;
                return made;
            }
            throw problem("',' or ']' expected");
        }
    }

    private double number() {
        int start = at;
        // takes the longest run of digits, signs, dots and e or E and leaves the judging to
        // json.number_of, so "1-2" is passed on whole while "1,2" stops at the comma.
        while (at < text.Length && (char.IsDigit(text[at]) || text[at] == '-' || text[at] == '+' || text[at] == '.' ||
                text[at] == 'e' || text[at] == 'E'))
            at++;
        return json.number_of(text.Substring(start, at - start));
    }

    // a string, between its quotes, with the escapes decoded.
    private string quoted() {
        at++;
        var parts = new System.Collections.Generic.List<string>();
        int startPart = at;
        while (true) {
            if (at >= text.Length)
                throw problem("the text has no end");
            char c = text[at];
            at++;
            if (c == '"')
                break;
            if (c != '\\')
                continue;
            // at already stands past the backslash, so the plain run before it ends at at - 1.
            parts.Add(text.Substring(startPart, at - 1 - startPart));
            if (at >= text.Length)
                throw problem("the text has no end");
            char e = text[at];
            at++;
            // n, t, r, b, f and u are decoded; any other escaped character, such as a quote, a
            // backslash or a slash, is kept as itself.
            if (e == 'n')
                parts.Add("\n");
            else if (e == 't')
                parts.Add("\t");
            else if (e == 'r')
                parts.Add("\r");
            else if (e == 'b')
                parts.Add("\b");
            else if (e == 'f')
                parts.Add("\f");
            else if (e == 'u') {
                if (at + 4 > text.Length)
                    throw problem("the text has no end");
                int code = 0;
                for (int i = 0; i < 4; i++) {
                    int one = "0123456789abcdef".IndexOf(text.Substring(at + i, at + i + 1 - (at + i)).ToLower());
                    if (one < 0)
                        throw problem("four hexadecimal digits expected behind \\u");
                    code = code * 16 + one;
                }
                at += 4;
                parts.Add(((char)code).ToString());
            } else
                parts.Add($"{e}");
            startPart = at;
        }
        parts.Add(text.Substring(startPart, at - 1 - startPart));
        if (parts.Count == 1)
            return parts[0];
        return string.Join("", parts);
    }
}
