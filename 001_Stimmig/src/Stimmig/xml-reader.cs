using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

/// <summary>Reading, escaping and resolving XML text.</summary>
internal static class xml
{
	/// <summary>Reads a complete text of XML - the root element plus everything standing around it: declaration, comments, instructions, DOCTYPE and the space between. Rejects a second root element and text outside the root; CDATA sections and entities are kept as they stand.</summary>
	public static xml_document read(string text) => new xml_reader(text).document();

	/// <summary>A new tag standing on its own, with the text, escaped, inside it if one is given.</summary>
	public static xml_element element(string name, string text = "")
	{
		xml_element made = new(name);
		if (text.Length > 0) made.append(new xml_text(escaped(text), false));
		return made;
	}

	/// <summary>Escapes a text for the file - &amp;, &lt;, &gt; and the CR, which a reader would read back as a line end otherwise.</summary>
	public static string escaped(string value) => value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r", "&#13;");

	/// <summary>As <see cref="escaped"/>, for the value between the quotes: the quote mark is escaped as well, and the tab and the LF are held with a reference, or a reader would read them back as spaces.</summary>
	public static string escaped_attribute(string value) => escaped(value).Replace("\"", "&quot;").Replace("\t", "&#9;").Replace("\n", "&#10;");

	/// <summary>Turns "\r\n" and a lone "\r" into LF.</summary>
	public static string line_ends(string raw) => raw.IndexOf('\r') < 0 ? raw : raw.Replace("\r\n", "\n").Replace("\r", "\n");

	/// <summary>Turns the line ends into LF and resolves the entity references of a text.</summary>
	public static string decoded(string raw) => resolved(line_ends(raw));

	/// <summary>Resolves an attribute's value the way XML 1.0 asks it: line ends and tabs turned into spaces, entities resolved.</summary>
	public static string attribute_value(string raw)
	{
		// Line ends are turned into LF first, so "\r\n" becomes one space.
		return resolved(raw.IndexOf('\n') < 0 && raw.IndexOf('\r') < 0 && raw.IndexOf('\t') < 0
			? raw
			: line_ends(raw).Replace("\n", " ").Replace("\t", " "));
	}

	// "&...;" and "&#...;" resolved to the character each one stands for - anything unknown or
	// broken stays as it stands.
	private static string resolved(string raw)
	{
		// Anything unknown is copied as written, including the '&' and the ';'.
		if (raw.IndexOf('&') < 0) return raw;
		string built = "";
		int kept = 0;
		for (;;)
		{
			int at = raw.IndexOf('&', kept);
			int close = at < 0 ? -1 : raw.IndexOf(';', at);
			if (close < 0) return built + raw[kept..];
			string name = raw[(at + 1)..close];
			built += raw[kept..at] + (character(name) ?? raw[at..(close + 1)]);
			kept = close + 1;
		}
	}

	/// <summary>The character a reference stands for: one of lt, gt, amp, quot and apos, or &amp;#...; - decimal with no x, hexadecimal with one. Allowed are what XML 1.0 allows: 9, 10, 13, above 31 but not the surrogate block, FFFE and FFFF, no code point beyond 10FFFF. <c>null</c> for anything else.</summary>
	public static string character(string reference)
	{
		if (reference == "lt") return "<";
		if (reference == "gt") return ">";
		if (reference == "amp") return "&";
		if (reference == "quot") return "\"";
		if (reference == "apos") return "'";
		if (reference.Length < 2 || reference[0] != '#') return null;
		bool hexadecimal = reference[1] == 'x';
		int value = 0;
		for (int at = hexadecimal ? 2 : 1; at < reference.Length; at++)
		{
			// The table holds each hex digit twice, so "% 16" maps both cases to the same cell:
			// 'C' at 28 and 'c' at 12 both give 12. A character outside the table gives -1, which
			// stays -1 after the modulo and fails the next test.
			int cell = "0123456789abcdef0123456789ABCDEF".IndexOf(reference[at]) % 16;
			// Stopping once the value passes 10FFFF keeps the next step inside an int: 0x10FFFF *
			// 16 + 15 is about 17.8 million.
			if (cell < 0 || cell >= (hexadecimal ? 16 : 10) || value > 0x10FFFF) return null;
			value = value * (hexadecimal ? 16 : 10) + cell;
		}

		// "#x" alone has no digits; "#" alone was already turned away by the length test.
		if (hexadecimal && reference.Length == 2) return null;
		return value == 0x09 || value == 0x0A || value == 0x0D
			|| (value >= 0x20 && value < 0xD800) || (value >= 0xE000 && value < 0xFFFE) ? ((char)value).ToString()
			: value >= 0x10000 && value <= 0x10FFFF ? ((char)(0xD800 + ((value - 0x10000) >> 10))).ToString() + (char)(0xDC00 + ((value - 0x10000) & 0x3FF)) : null;
	}
}

/// <summary>Reads a text of XML into a document, keeping names, attributes and trivia - see <c>xml.read</c>.</summary>
internal sealed class xml_reader
{
	private string source;
	private int at;

	public xml_reader(string text)
	{
		source = text;
	}

	// A FormatException naming the line and the column of the position.
	private Exception problem(string message, int where)
	{
		int line = 1;
		int line_start = 0;
		int next = source.IndexOf('\n');
		while (next >= 0 && next < where)
		{
			line++;
			line_start = next + 1;
			next = source.IndexOf('\n', next + 1);
		}

		return new FormatException($"XML, line {line}, column {where - line_start + 1}: {message}");
	}

	private static bool is_space(char letter) => letter == ' ' || letter == '\n' || letter == '\r' || letter == '\t';

	private static bool starts_name(char letter) => (letter >= 'a' && letter <= 'z') || (letter >= 'A' && letter <= 'Z') || letter == '_' || letter == ':' || letter >= 128;

	private static bool in_name(char letter) => starts_name(letter) || (letter >= '0' && letter <= '9') || letter == '-' || letter == '.';

	private bool here(string piece)
	{
		if (at + piece.Length > source.Length) return false;
		for (int index = 0; index < piece.Length; index++)
		{
			if (source[at + index] != piece[index]) return false;
		}

		return true;
	}

	// One name at the current position, nothing else.
	private string name()
	{
		int from = at;
		if (at >= source.Length || !starts_name(source[at])) throw problem("a name expected", at);
		while (at < source.Length && in_name(source[at])) at++;
		return source[from..at];
	}

	// The space at the current position, "" with none.
	private string space()
	{
		int from = at;
		while (at < source.Length && is_space(source[at])) at++;
		return from == at ? "" : source[from..at];
	}

	// Every '&' in character data or a value must start one complete reference - an entity
	// name known here (lt, gt, amp, quot, apos) or a number after '#' that is an allowed
	// character.
	private void references(string raw, int @where)
	{
		for (int sign = raw.IndexOf('&'); sign >= 0; sign = raw.IndexOf('&', sign + 1))
		{
			int close = raw.IndexOf(';', sign);
			string body = close < 0 ? "" : raw[(sign + 1)..close];
			// A reference needs a ';', a name that is not empty, and no space or '&' before that
			// ';'.
			if (body.Length == 0 || body.Contains(' ') || body.Contains('&')) throw problem("'&' without a name and ';'", where + sign);
			if (xml.character(body) == null) throw problem(body[0] == '#' ? $"'&{body};' is no character" : $"the entity '&{body};' is unknown", where + sign);
		}
	}

	public xml_document document()
	{
		List<xml_node> top = new();
		xml_element root = null;
		xml_element open = null;
		List<int> opened = new();
		bool doctype_in_front = false;
		while (at < source.Length)
		{
			if (source[at] != '<')
			{
				int start = at;
				int next = source.IndexOf('<', at);
				at = next < 0 ? source.Length : next;
				string text = source[start..at];
				if (open == null)
				{
					for (int index = 0; index < text.Length; index++)
					{
						// A BOM is allowed only as the very first character of the text.
						if (!is_space(text[index]) && !(text[index] == 0xFEFF && start + index == 0)) throw problem("text outside the root element", start + index);
					}
				}
				else if (text.IndexOf('&') >= 0) references(text, start);
				take(new xml_text(text, false), ref open, ref top);
			}
			else
			{
				int from = at;
				if (here("</"))
				{
					at += 2;
					string tag = name();
					string trailing = space();
					if (at >= source.Length) throw problem("the tag has no end", from);
					if (source[at] != '>') throw problem("'>' expected", at);
					at++;
					if (open == null) throw problem("</" + tag + "> closes nothing", from);
					if (open.name != tag) throw problem($"</{tag}> closes <{open.name}>", from);
					open.space_in_end = trailing;
					open = open.parent;
					opened.RemoveAt(opened.Count - 1);
				}
				else if (here("<!--"))
				{
					int close = source.IndexOf("-->", at + 4, StringComparison.Ordinal);
					if (close < 0) throw problem("the comment has no end", at);
					// An "--" is found no later than the "-->", so this also rejects a comment
					// ending in "--->".
					int dashes_at = source.IndexOf("--", at + 4, StringComparison.Ordinal);
					if (dashes_at < close) throw problem("'--' inside a comment", dashes_at);
					at = close + 3;
					take(new xml_markup(xml_markup_kind.comment, source[from..at]), ref open, ref top);
				}
				else if (here("<![CDATA["))
				{
					if (open == null) throw problem("a CDATA section outside the root element", at);
					// The section starts 9 characters on, behind "<![CDATA[". Searching from the
					// '<' cannot match early, because "<![CDATA[" holds no "]]>".
					int close = source.IndexOf("]]>", at, StringComparison.Ordinal);
					if (close < 0) throw problem("the CDATA section has no end", at);
					open.append(new xml_text(source[(at + 9)..close], true));
					at = close + 3;
				}
				else if (here("<!DOCTYPE"))
				{
					// A root only exists while no tag is open, so the DOCTYPE always goes among
					// the nodes outside any tag.
					if (doctype_in_front || root != null) throw problem("the DOCTYPE stands in front of the root element, once", at);
					doctype_in_front = true;
					at = end_of_doctype();
					top.Add(new xml_markup(xml_markup_kind.doctype, source[from..at]));
				}
				else if (here("<!")) throw problem("this is no markup", at);
				else if (here("<?"))
				{
					at += 2;
					if (at >= source.Length || !starts_name(source[at])) throw problem("a processing instruction needs a name", from);
					string instruction = name();
					int close = source.IndexOf("?>", at, StringComparison.Ordinal);
					if (close < 0) throw problem("the processing instruction has no end", from);
					at = close + 2;
					// "XML" in any case counts as the declaration, and it may stand only at
					// position 0 or behind a BOM.
					bool declaration = instruction.ToLowerInvariant() == "xml";
					if (declaration && from != 0 && (from != 1 || source[0] != 0xFEFF)) throw problem("the declaration <?xml ... ?> stands at the start of the text only", from);
					take(new xml_markup(declaration ? xml_markup_kind.declaration : xml_markup_kind.instruction, source[from..at]), ref open, ref top);
				}
				else
				{
					at++;
					xml_element made = new(name());
					attributes_of(made, from);
					if (open == null)
					{
						if (root != null) throw problem("a second root element", from);
						root = made;
					}

					take(made, ref open, ref top);
					// attributes_of returns only at '>' or at "/>", so reading source[at] here is
					// safe. It replaces the default true, so a paired tag keeps its closing tag.
					made.self_closing = source[at] == '/';
					at += made.self_closing ? 2 : 1;
					if (!made.self_closing)
					{
						open = made;
						// The start of each open tag is kept so that a tag left unclosed is
						// reported where it began.
						opened.Add(from);
					}
				}
			}
		}

		if (open != null) throw problem("<" + open.name + "> is not closed", opened[^1]);
		if (root == null) throw problem("the text has no root element", source.Length);
		xml_document document = new(root);
		document.nodes.AddRange(top);
		return document;
	}

	// The attributes behind the name, up to '>' or '/>'.
	private void attributes_of(xml_element made, int start_of_tag)
	{
		for (;;)
		{
			string trivia = space();
			if (at >= source.Length) throw problem("the tag has no end", start_of_tag);
			if (source[at] == '>' || source[at] == '/')
			{
				if (source[at] == '/' && !here("/>")) throw problem("'>' expected", at + 1);
				made.space_in_start = trivia;
				return;
			}

			// Two attributes, or a name and an attribute, must be parted by space.
			if (trivia.Length == 0) throw problem("a space expected in front of the attribute", at);
			int from = at;
			string key = name();
			// Everything from after the name to after the '=' is kept as the assign trivia: a =
			// "x" keeps " = ".
			int after = at;
			space();
			if (at >= source.Length || source[at] != '=') throw problem($"'=' expected behind the attribute '{key}'", at);
			at++;
			space();
			if (at >= source.Length || (source[at] != '"' && source[at] != '\'')) throw problem($"a value in quotes expected for the attribute '{key}'", at);
			char quote = source[at];
			int begin = at + 1;
			// Only the same quote mark ends the value, so the other one may stand inside.
			int close = source.IndexOf(quote, begin);
			if (close < 0) throw problem($"the value of the attribute '{key}' has no end", at);
			string raw = source[begin..close];
			if (raw.IndexOf('<') >= 0) throw problem($"'<' in the value of the attribute '{key}'", begin + raw.IndexOf('<'));
			if (raw.IndexOf('&') >= 0) references(raw, begin);
			if (made.has_attribute(key)) throw problem($"the attribute '{key}' stands twice", from);
			made.attributes.Add(new(key, raw, trivia, source[after..at], $"{quote}"));
			at = close + 1;
		}
	}

	// The position behind the '>' closing the DOCTYPE, stepping over quoted strings, comments
	// and the bracketed internal subset.
	private int end_of_doctype()
	{
		bool bracket_open = false;
		// This local at shadows the field and starts 9 characters on, behind "<!DOCTYPE".
		for (int at = this.at + 9; at < source.Length; at++)
		{
			char letter = source[at];
			if (letter == '<' && at + 3 < source.Length && source[at + 1] == '!' && source[at + 2] == '-' && source[at + 3] == '-')
			{
				at = source.IndexOf("-->", at + 4, StringComparison.Ordinal);
				if (at < 0) break;
				// Together with the loop's step, this lands behind "-->".
				at += 2;
				continue;
			}

			if (letter == '"' || letter == '\'')
			{
				at = source.IndexOf(letter, at + 1);
				if (at < 0) break;
				continue;
			}

			// A '>' inside the bracketed internal subset does not end the DOCTYPE.
			if (letter == '[') bracket_open = true;
			else if (letter == ']') bracket_open = false;
			else if (letter == '>' && !bracket_open) return at + 1;
		}

		throw problem("the DOCTYPE has no end", this.at);
	}

	// Lays the node behind the one just finished - into the open tag, or among the nodes
	// outside any tag.
	private static void take(xml_node node, ref xml_element open, ref List<xml_node> top)
	{
		if (open == null) top.Add(node);
		else open.append(node);
	}
}
