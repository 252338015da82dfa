using System.Collections.Generic;

namespace Stimmig;

/// <summary>
/// A node of an XML document, knowing the element it stands in.
/// </summary>
internal abstract class xml_node
{
    /// <summary>
    /// The element the node stands in; <c>null</c> for one that stands in
    /// none, whether just made or cut from its element.
    /// </summary>
    public xml_element? parent;

    /// <summary>
    /// A copy of the node.
    /// </summary>
    public abstract xml_node clone();

    /// <summary>
    /// Collects the node's written form into <paramref name="parts"/>.
    /// </summary>
    public abstract void write_into(List<string> parts);

    /// <summary>
    /// The node written out as one string.
    /// </summary>
    public string write()
    {
        List<string> parts = [];
        write_into(parts);
        return string.Join("", parts);
    }

    /// <summary>
    /// Cuts the node from the element it stands in; an element left empty
    /// closes itself.
    /// </summary>
    public void remove()
    {
        xml_element? element = parent;
        if (element is not null)
        {
            // `parent` is cleared only after the node has left the list.
            element.nodes.Remove(this);
            parent = null;
            // An element left without nodes is marked self-closing.
            if (element.nodes.Count == 0)
            {
                element.self_closing = true;
            }
        }
    }

    /// <summary>
    /// Sets a node before this one.
    /// </summary>
    /// <exception cref="InvalidOperationException">Stands in no element.</exception>
    public void before(xml_node node)
    {
        place_holder().insert_before(node, this);
    }

    /// <summary>
    /// Sets a node after this one.
    /// </summary>
    /// <exception cref="InvalidOperationException">Stands in no element.</exception>
    public void after(xml_node node)
    {
        List<xml_node> nodes = place_holder().nodes;
        // `IndexOf` finds this node's place. Past the last node, the reference passed to
        // `insert_before` is null.
        int ahead = nodes.IndexOf(this) + 1;
        place_holder().insert_before(node, ahead < nodes.Count ? nodes[ahead] : null);
    }

    /// <summary>
    /// Sets a node in this one's place, and cuts this one.
    /// </summary>
    /// <exception cref="InvalidOperationException">Stands in no element.</exception>
    public void replace_with(xml_node node)
    {
        // The new node goes in first, because `remove` clears `parent` and `before` would then
        // throw.
        before(node);
        remove();
    }

    private xml_element place_holder()
    {
        if (parent is null)
        {
            throw new InvalidOperationException("the node stands in no element");
        }
        return parent;
    }

    /// <summary>
    /// The topmost node above this one, itself when it stands in none.
    /// </summary>
    public xml_node top
    {
        get
        {
            xml_node node = this;
            while (node.parent is not null)
            {
                node = node.parent;
            }
            return node;
        }
    }

    /// <summary>
    /// Whether the node comes before another in document order; a node
    /// comes before those it holds, and none precedes itself.
    /// </summary>
    public bool precedes(xml_node other)
    {
        List<int> mine = path();
        List<int> others = other.path();
        for (int index = 0; index < mine.Count && index < others.Count; index++)
        {
            // The first level where the paths differ decides the order.
            if (mine[index] != others[index])
            {
                return mine[index] < others[index];
            }
        }
        // When one path is a prefix of the other, the shorter path belongs to the holder, which
        // comes first. Equal paths give false.
        return mine.Count < others.Count;
    }

    /// <summary>
    /// The node's index at each level, from the top down.
    /// </summary>
    private List<int> path()
    {
        List<int> steps = [];
        for (xml_node node = this; node.parent is not null; node = node.parent)
        {
            // Inserting at the front turns the climb from the node upward into a path read from
            // the top down.
            steps.Insert(0, node.parent.nodes.IndexOf(node));
        }
        return steps;
    }
}
