using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

// An XML reader, a writer and a tree that keep a text whole.
//
// The reader keeps what it reads: a tag remembers its name, its attributes and the trivia - space
// inside tags, space between attributes, the mark around values - and entities stay escaped in
// text and attributes. Writing the tree back, without a change, gives back the text that was read.

/// <summary>One attribute of an element: the name, the raw value between the quotes and the trivia around them.</summary>
internal sealed class xml_attribute
{
	private string _name;
	private string _value;
	private string _before;
	private string _assign;
	private string _quote;

	public xml_attribute(string key, string raw, string space = " ", string between = "=", string mark = "\"")
	{
		_name = key;
		_value = raw;
		_before = space;
		_assign = between;
		_quote = mark;
	}

	public string name => _name;

	public string raw => _value;

	/// <summary>The space this attribute is written behind.</summary>
	public string before => _before;

	public string assign => _assign;

	public string quote => _quote;

	/// <summary>The value read, entities and the line ends the rule asks for are resolved.</summary>
	public string value
	{
		// Line ends and tabs in the raw text read back as spaces, so "a\r\nb" reads as "a b".
		get => xml.attribute_value(_value);
		// Double quotes are forced because escaped_attribute escapes '"' but not '\''. A value
		// holding a single quote would end a single-quoted attribute early.
		set { _value = xml.escaped_attribute(value); _quote = "\""; }
	}

	public xml_attribute clone() => new(_name, _value, _before, _assign, _quote);
}

/// <summary>A tag with its attributes and the nodes standing inside it, in reading order.</summary>
internal sealed class xml_element : xml_node
{
	private string _tag;

	/// <summary>The attributes of the tag, in the order they are written.</summary>
	public readonly List<xml_attribute> attributes;

	/// <summary>Text, tags, CDATA sections and comments standing inside this element, in reading order.</summary>
	public readonly List<xml_node> nodes;

	/// <summary>The space between the last attribute (or the name) and the end of the opening tag.</summary>
	public string space_in_start;

	/// <summary>The space between the name and the end of a closing tag.</summary>
	public string space_in_end;

	/// <summary>True if this tag writes itself "&lt;name/&gt;" while no node stands inside.</summary>
	public bool self_closing;

	public xml_element(string tag)
	{
		_tag = tag;
		attributes = new();
		nodes = new();
		space_in_start = "";
		space_in_end = "";
		self_closing = true;
	}

	public string name => _tag;

	/// <summary>The child tags standing inside, text and the rest left out, in reading order.</summary>
	public List<xml_element> elements
	{
		get
		{
			List<xml_element> found = new();
			foreach (xml_node node in nodes)
			{
				if (node is xml_element child) found.Add(child);
			}

			return found;
		}
	}

	/// <summary>The first child tag standing inside, <c>null</c> with none.</summary>
	public xml_element first_element
	{
		get
		{
			foreach (xml_node node in nodes)
			{
				if (node is xml_element child) return child;
			}

			return null;
		}
	}

	/// <summary>The first child tag with this name, <c>null</c> with none.</summary>
	public xml_element child(string wanted)
	{
		foreach (xml_node node in nodes)
		{
			if (node is xml_element child && child.name == wanted) return child;
		}

		return null;
	}

	/// <summary>All child tags with this name, in reading order.</summary>
	public List<xml_element> children(string wanted)
	{
		List<xml_element> found = new();
		foreach (xml_node node in nodes)
		{
			if (node is xml_element child && child.name == wanted) found.Add(child);
		}

		return found;
	}

	/// <summary>All tags with this name standing below this one, at any depth, in reading order.</summary>
	public List<xml_element> descendants(string wanted)
	{
		List<xml_element> found = new();
		collect(wanted, found);
		return found;
	}

	private void collect(string wanted, List<xml_element> found)
	{
		foreach (xml_node node in nodes)
		{
			if (node is not xml_element child) continue;
			// "*" collects every tag below.
			if (wanted == "*" || child.name == wanted) found.Add(child);
			child.collect(wanted, found);
		}
	}

	// The first tag below this one that matches the selector, null with none - xml_selector
	// tells what may be written.
	public xml_element query(string selector) => new xml_selector(selector).first(this);

	// All tags below this one that match the selector, in reading order.
	public List<xml_element> query_all(string selector) => new xml_selector(selector).all(this);

	/// <summary>The nearest tag of this very name standing above this one, starting here - <c>null</c> with no such tag.</summary>
	public xml_element closest(string wanted)
	{
		// The walk starts at this tag itself.
		for (xml_element at = this; at != null; at = at.parent)
		{
			if (at.name == wanted) return at;
		}

		return null;
	}

	/// <summary>All text below this tag, nested - tags left out - joined in reading order, "" if no text stands below.</summary>
	public string text
	{
		get
		{
			// A single text node is returned without building the list.
			if (nodes.Count == 1 && nodes[0] is xml_text single) return single.value;
			List<string> collected = new();
			collect_text(collected);
			return string.Concat(collected);
		}
		set
		{
			// When the read text already equals the new value, the raw form is kept, so "&#65;" is
			// not rewritten as "A". An empty value always clears, so a tag that had nodes writes
			// itself self-closing.
			if (value.Length > 0 && nodes.Count == 1 && nodes[0] is xml_text single && single.value == value) return;
			clear();
			if (value.Length > 0) append(new xml_text(xml.escaped(value), false));
		}
	}

	private void collect_text(List<string> parts)
	{
		foreach (xml_node node in nodes)
		{
			if (node is xml_text text) parts.Add(text.value);
			else if (node is xml_element child) child.collect_text(parts);
		}
	}

	private xml_attribute found_attribute(string wanted)
	{
		foreach (xml_attribute attribute in attributes)
		{
			if (attribute.name == wanted) return attribute;
		}

		return null;
	}

	/// <summary>The resolved value of the attribute with this name, <c>null</c> with the attribute missing.</summary>
	public string attribute(string wanted) => found_attribute(wanted)?.value;

	public bool has_attribute(string wanted) => found_attribute(wanted) != null;

	/// <summary>Bends the attribute with this name to the value, or sets it - standing behind the ones already there.</summary>
	public void set_attribute(string wanted, string value)
	{
		if (found_attribute(wanted) is { } found) { found.value = value; return; }
		attributes.Add(new(wanted, xml.escaped_attribute(value)));
	}

	/// <summary>Takes away the attribute, if found.</summary>
	public void remove_attribute(string wanted)
	{
		if (found_attribute(wanted) is { } found) attributes.Remove(found);
	}

	/// <summary>Lays the node in at the end, wherever it stood before.</summary>
	public void append(xml_node node) => insert_before(node, null);

	/// <summary>Lays the node in at the front, wherever it stood before.</summary>
	public void prepend(xml_node node) => insert_before(node, nodes.Count > 0 ? nodes[0] : null);

	/// <summary>Lays the node in front of this child - <c>null</c> lays it in at the end - wherever it stood before.</summary>
	/// <exception cref="InvalidOperationException">The node is this tag or stands above it.</exception>
	/// <exception cref="InvalidOperationException">The reference node does not stand in this tag.</exception>
	public void insert_before(xml_node node, xml_node reference)
	{
		// Laying a node in front of itself leaves it where it is. Going on would take it out first
		// and then not find it as the reference.
		if (ReferenceEquals(reference, node)) return;
		// The walk starts at this tag, so appending a tag to itself or to one of its own children
		// throws.
		for (xml_element above = this; above != null; above = above.parent)
		{
			if (ReferenceEquals(above, node)) throw new InvalidOperationException("<" + name + "> cannot hold what it stands in");
		}

		// The node is taken out before the index is looked up. If it stood earlier in this same
		// tag, its removal shifts the reference one place down.
		node.remove();
		int at = reference is null ? nodes.Count : nodes.IndexOf(reference);
		if (at < 0) throw new InvalidOperationException("the node to insert in front of does not stand in <" + name + ">");
		nodes.Insert(at, node);
		node.parent = this;
	}

	/// <summary>Takes away all nodes standing inside; a tag that had nodes writes itself self-closing afterwards.</summary>
	public void clear()
	{
		// A tag that was already empty keeps its written form, so "<a></a>" does not turn into
		// "<a/>".
		foreach (xml_node node in nodes) node.parent = null;
		if (nodes.Count > 0) self_closing = true;
		nodes.Clear();
	}

	/// <summary>Takes away the nodes standing inside and fills this tag with the given ones, in their order.</summary>
	public void replace_children(IEnumerable<xml_node> inside)
	{
		// The nodes are copied first because clear empties this.nodes, which the given sequence
		// may be.
		List<xml_node> lay_in = inside.ToList();
		clear();
		foreach (xml_node node in lay_in) append(node);
	}

	public override xml_node clone() => copy();

	// A deep copy, typed as a tag.
	public xml_element copy()
	{
		// The copy stands under no parent. Its children get their parent through append.
		xml_element made = new(_tag) { space_in_start = space_in_start, space_in_end = space_in_end, self_closing = self_closing };
		foreach (xml_attribute attribute in attributes) made.attributes.Add(attribute.clone());
		foreach (xml_node node in nodes) made.append(node.clone());
		return made;
	}

	public override void write_into(List<string> parts)
	{
		parts.Add("<" + _tag);
		foreach (xml_attribute attribute in attributes)
		{
			// Each attribute is written from its kept trivia, so an untouched tag comes back byte for
			// byte.
			parts.Add(attribute.before + attribute.name + attribute.assign + attribute.quote + attribute.raw + attribute.quote);
		}

		// self_closing only matters while the tag is empty. A tag read as "<a></a>" carries false
		// and keeps its closing tag.
		if (nodes.Count == 0 && self_closing)
		{
			parts.Add(space_in_start + "/>");
			return;
		}

		parts.Add(space_in_start + ">");
		foreach (xml_node node in nodes) node.write_into(parts);
		parts.Add("</" + _tag + space_in_end + ">");
	}
}

/// <summary>Text the way it was written: entities stay escaped, a CDATA section keeps its frame.</summary>
internal sealed class xml_text : xml_node
{
	private string _raw;
	private bool _cdata;

	public xml_text(string written, bool cdata)
	{
		_raw = written;
		_cdata = cdata;
	}

	/// <summary>The text the way it stands in the file - entities escaped, a CDATA section without its frame, <c>cdata</c> tells them apart.</summary>
	public string raw => _raw;

	public bool cdata => _cdata;

	/// <summary>The text read - entities resolved, line ends of the document read as LF for a section and a text as well.</summary>
	public string value
	{
		// A CDATA section resolves no entities; only its line ends are turned into LF.
		get => _cdata ? xml.line_ends(_raw) : xml.decoded(_raw);
		set
		{
			// A CDATA section cannot hold "]]>", so such a value turns the node into escaped text.
			if (_cdata && value.Contains("]]>")) _cdata = false;
			_raw = _cdata ? value : xml.escaped(value);
		}
	}

	public override xml_node clone() => new xml_text(_raw, _cdata);

	public override void write_into(List<string> parts) => parts.Add(_cdata ? "<![CDATA[" + _raw + "]]>" : _raw);
}

/// <summary>A comment, an instruction for processing or the DOCTYPE, kept the way it was written.</summary>
internal sealed class xml_markup : xml_node
{
	private xml_markup_kind _kind;
	private string _raw;

	public xml_markup(xml_markup_kind kind, string written)
	{
		_kind = kind;
		_raw = written;
	}

	public xml_markup_kind kind => _kind;

	public string text => _raw;

	public override xml_node clone() => new xml_markup(_kind, _raw);

	public override void write_into(List<string> parts) => parts.Add(_raw);
}

/// <summary>A text of XML read by <c>xml.read</c>, writing itself back the way it was read.</summary>
internal sealed class xml_document
{
	private xml_element _root;

	/// <summary>The nodes standing outside any tag, the root among them, in reading order.</summary>
	public readonly List<xml_node> nodes;

	public xml_document(xml_element element)
	{
		_root = element;
		nodes = new();
	}

	public xml_element root => _root;

	public string write()
	{
		List<string> parts = new();
		foreach (xml_node node in nodes) node.write_into(parts);
		return string.Concat(parts);
	}

	/// <summary>A deep copy standing on its own, the root included.</summary>
	public xml_document clone()
	{
		xml_document copy = new(_root.copy());
		// The copy's root is laid into its own nodes, so copy.root is the same object as the one
		// in copy.nodes.
		foreach (xml_node node in nodes) copy.nodes.Add(ReferenceEquals(node, _root) ? copy.root : node.clone());
		return copy;
	}

	/// <summary>True if the node stands in this text, below or at its root.</summary>
	public bool holds(xml_node node) => ReferenceEquals(node.top, _root);
}

/// <summary>One tag of a selector: a name - <c>"*"</c> is every tag - an attribute the tag must have, and how it stands under the one above: directly ('&gt;') or somewhere below.</summary>
internal sealed record xml_step(string name, string attribute, bool direct);

/// <summary>Which tags match a simple selector. Read here: tag names, ' ' for standing anywhere below, '&gt;' with a space on either side for standing directly below, [name] for an attribute the tag has, the star for every tag and ',' between alternatives.</summary>
internal sealed class xml_selector
{
	private readonly List<List<xml_step>> alternatives;

	public xml_selector(string written)
	{
		// Spaces around a ',' need no trimming, because steps_of skips empty words.
		alternatives = written.Split(',').Select(alternative => steps_of(alternative)).ToList();
	}

	private static List<xml_step> steps_of(string alternative)
	{
		List<xml_step> steps = new();
		bool direct = false;
		foreach (string word in alternative.Split(' '))
		{
			if (word.Length == 0) continue;
			// A '>' marks the next name as standing directly below; direct goes back to false after
			// that name.
			if (word == ">") { direct = true; continue; }
			int bracket = word.IndexOf('[');
			if ((bracket >= 0 && !word.EndsWith(']')) || word.Contains('>')) throw new ArgumentException("'" + alternative.Trim() + "' is no selector that is read here: names, '>' with a space on either side, and [attribute]");
			// "a > b[c]" gives (a, null, false) and (b, c, true); "[c]" alone gives the name "*".
			steps.Add(new(bracket == 0 ? "*" : (bracket > 0 ? word.Substring(0, bracket) : word), bracket < 0 ? null : word[(bracket + 1)..^1], direct));
			direct = false;
		}

		// No name, or a '>' with nothing behind it.
		if (steps.Count == 0 || direct) throw new ArgumentException("'" + alternative.Trim() + "' is no selector: it names no element");
		return steps;
	}

	/// <summary>True if the tag matches one of the alternatives.</summary>
	public bool matches(xml_element element) => alternatives.Any(steps => fits(element, steps, steps.Count - 1));

	private static bool fits(xml_element element, List<xml_step> steps, int last)
	{
		xml_step step = steps[last];
		// Matching runs from the last step back to the first, from the tag up through its parents.
		if ((step.name != "*" && step.name != element.name) || (step.attribute != null && !element.has_attribute(step.attribute))) return false;
		if (last == 0) return true;
		if (step.direct) return element.parent != null && fits(element.parent, steps, last - 1);
		// For "anywhere below", every tag above is tried, so "a b c" still matches when the
		// nearest tag that fits b has no a above it and a higher one does.
		for (xml_element above = element.parent; above != null; above = above.parent)
		{
			if (fits(above, steps, last - 1)) return true;
		}

		return false;
	}

	/// <summary>The first tag below the given tag, at any depth and in reading order, that matches.</summary>
	public xml_element first(xml_element inside)
	{
		foreach (xml_node node in inside.nodes)
		{
			if (node is not xml_element child) continue;
			// A matching tag ends the search, and its own tags below are not looked at; the order
			// is reading order.
			if (matches(child)) return child;
			if (first(child) is { } deeper) return deeper;
		}

		return null;
	}

	/// <summary>All tags below the given tag that match, at any depth, in reading order.</summary>
	public List<xml_element> all(xml_element inside)
	{
		List<xml_element> found = new();
		collect(inside, found);
		return found;
	}

	private void collect(xml_element inside, List<xml_element> found)
	{
		foreach (xml_node node in inside.nodes)
		{
			if (node is not xml_element child) continue;
			if (matches(child)) found.Add(child);
			collect(child, found);
		}
	}
}
