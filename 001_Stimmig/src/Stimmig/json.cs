using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig
{
    /// <summary>
    /// nothing is the enum's default, so a fresh json_value is null-valued.
    /// </summary>
    enum json_kind { nothing, flag, number, text, record, list }

    /** The one shape every message and stored item travels in.  Fields keep the order in which they were first set. */
    sealed class json_value
    {
        public json_kind kind;
        public bool flag;
        public double number;
        public string text = "";
        public List<json_value> items = new List<json_value> { };
        public List<string> names = new List<string> { };

        public json_value member(string name)
        {
            int index = names.IndexOf(name);
            return index >= 0 ? items[index] : null;
        }

        public json_value set(string name, json_value value)
        {
            // Setting an existing name replaces the value in place, so the field keeps its first
            // position. Names stay unique.
            int index = names.IndexOf(name);
            if (index < 0) { names.Add(name); items.Add(value); }
            else items[index] = value;
            return this;
        }

        // Like [json_value.set], except that a value of nothing leaves the field out altogether.
        public json_value given(string name, json_value value) { return value.kind == json_kind.nothing ? this : set(name, value); }
        public json_value without(string name)
        {
            int index = names.IndexOf(name);
            // Removes from both lists together to keep them parallel.
            if (index >= 0) { names.RemoveAt(index); items.RemoveAt(index); }
            return this;
        }
    }

    /**
     * Reads and writes JSON by hand.  Numbers are printed one canonical way and text is escaped wherever it sits,
     * so the same value is always written the same way.
     */
    static class json
    {
        public const int deepest = 64;

        public static json_value nothing() { return new json_value(); }
        public static json_value flag(bool value) { return new json_value { kind = json_kind.flag, flag = value }; }
        public static json_value number(double value) { return new json_value { kind = json_kind.number, number = value }; }
        public static json_value text(string value) { return new json_value { kind = json_kind.text, text = value }; }
        public static json_value record() { return new json_value { kind = json_kind.record }; }
        public static json_value list<T>(IEnumerable<T> values, Func<T, json_value> item)
        {
            return new json_value { kind = json_kind.list, items = values.Select(item).ToList() };
        }

        public static json_value texts(Dictionary<string, string> values)
        {
            json_value record = json.record();
            foreach (string name in values.Keys)
                record.set(name, json.text(values[name]));
            return record;
        }

        // A field that is there or not there at all
        public static json_value maybe_flag(bool? value) { return value.HasValue ? json.flag(value.Value) : json.nothing(); }
        public static json_value maybe_number(double? value) { return value.HasValue ? json.number(value.Value) : json.nothing(); }
        public static json_value maybe_text(string value) { return value == null ? json.nothing() : json.text(value); }
        public static json_value maybe_list<T>(IEnumerable<T> values, Func<T, json_value> item)
        {
            return values == null ? json.nothing() : json.list(values, item);
        }

        /// <summary>
        /// An absent field, where member gives null, and an explicit JSON null are treated the
        /// same.
        /// </summary>
        static bool is_missing(json_value value) { return value == null || value.kind == json_kind.nothing; }

        // A field of the wrong shape is reported with what was expected and which field it was.
        static json_value of_kind(json_value value, json_kind kind, string what, string expected)
        {
            if (value == null || value.kind != kind) throw new System.FormatException(what + ": " + expected + " expected");
            return value;
        }

        public static bool as_flag(this json_value value, string what) { return of_kind(value, json_kind.flag, what, "true or false").flag; }
        public static double as_number(this json_value value, string what) { return of_kind(value, json_kind.number, what, "a number").number; }
        public static string as_text(this json_value value, string what) { return of_kind(value, json_kind.text, what, "a text").text; }
        public static json_value as_record(this json_value value, string what) { return of_kind(value, json_kind.record, what, "a record"); }

        // A number where a count is meant must be whole rather than silently truncated
        public static int as_whole(this json_value value, string what)
        {
            double number = as_number(value, what);
            // NaN also fails this test, since NaN never equals itself.
            if (number != System.Math.Floor(number)) throw new System.FormatException(what + ": a whole number expected");
            return (int)number;
        }

        public static List<T> as_list<T>(this json_value value, string what, Func<json_value, T> item)
        {
            return of_kind(value, json_kind.list, what, "a list").items.Select(item).ToList();
        }

        public static Dictionary<string, string> as_texts(this json_value value, string what)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            json_value record = as_record(value, what);
            // A failing member is reported with its dotted path, e.g. "tags.colour".
            foreach (string name in record.names) values[name] = as_text(record.member(name), what + "." + name);
            return values;
        }

        public static bool? as_maybe_flag(this json_value value, string what) { return is_missing(value) ? (bool?)null : as_flag(value, what); }
        public static double? as_maybe_number(this json_value value, string what) { return is_missing(value) ? (double?)null : as_number(value, what); }
        public static int? as_maybe_whole(this json_value value, string what) { return is_missing(value) ? (int?)null : as_whole(value, what); }
        public static string as_maybe_text(this json_value value, string what) { return is_missing(value) ? (string)null : as_text(value, what); }
        public static json_value as_maybe_record(this json_value value, string what) { return is_missing(value) ? null : as_record(value, what); }
        public static List<T> as_maybe_list<T>(this json_value value, string what, Func<json_value, T> item)
        {
            return is_missing(value) ? null : as_list(value, what, item);
        }

        // Reads one value, and nothing may follow it
        public static json_value parse(string text)
        {
            json_reader reader = new json_reader(text);
            json_value value = reader.value();
            reader.end();
            return value;
        }

        // Canonical: no spaces, members in insertion order.  Callers that compare two of these byte for byte
        // can rely on the same value always being written the same way.  [indented] puts each nested item on its
        // own line instead.
        public static string write(json_value value, bool indented = false)
        {
            List<string> parts = new List<string> { };
            write_into(parts, value, indented, "");
            return string.Join("", parts);
        }

        static void write_into(List<string> parts, json_value value, bool indented, string indent)
        {
            if (value.kind == json_kind.nothing) { parts.Add("null"); return; }
            if (value.kind == json_kind.flag) { parts.Add(value.flag ? "true" : "false"); return; }
            if (value.kind == json_kind.number) { parts.Add(number_text(value.number)); return; }
            if (value.kind == json_kind.text) { parts.Add(quoted(value.text)); return; }
            bool record = value.kind == json_kind.record;
            if (value.items.Count == 0) { parts.Add(record ? "{}" : "[]"); return; }
            string child = indent + "  ";
            parts.Add(record ? "{" : "[");
            for (int index = 0; index < value.items.Count; index++)
            {
                if (index > 0) parts.Add(",");
                if (indented) parts.Add("\n" + child);
                // Only records write names, so a list's empty names list is never indexed.
                if (record) parts.Add(quoted(value.names[index]) + (indented ? ": " : ":"));
                write_into(parts, value.items[index], indented, child);
            }
            if (indented) parts.Add("\n" + indent);
            parts.Add(record ? "}" : "]");
        }

        // Backslash, quote, CR, LF and tab get their named escapes; every other control character is \u and whatever is
        // left is copied through as it stands.
        public static string quoted(string text)
        {
            List<string> parts = new List<string> { "\"" };
            int copied = 0;
            for (int index = 0; index < text.Length; index++)
            {
                char found = text[index];
                int code = found;
                string escape =
                    found == '\\' ? "\\\\" :
                    found == '"' ? "\\\"" :
                    found == '\r' ? "\\r" :
                    found == '\n' ? "\\n" :
                    found == '\t' ? "\\t" :
                    code < 0x20 ? "\\u" + code.ToString("x4") :
                    "";
                if (escape.Length == 0) continue;
                parts.Add(text.Substring(copied, index - copied));
                parts.Add(escape);
                copied = index + 1;
            }
            parts.Add(text.Substring(copied));
            parts.Add("\"");
            return string.Join("", parts);
        }

        // One spelling of every number, the same as a script would print it.
        public static string number_text(double value) { return JavaScript.JsText.number(value); }

        // A number read back from its text the way a script reads it.
        public static double number_of(string text) { return JavaScript.JsNumber.parseFloat(text); }
    }
}
