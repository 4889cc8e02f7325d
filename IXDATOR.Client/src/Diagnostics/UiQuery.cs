/*
 * Takes a managed snapshot of the GUI layout tree so it can be searched and printed. The snapshot
 * walks the native layout nodes from the root through first-child and next-sibling links. For each
 * node it copies rectangles, size properties, text and interactable id into a UiNode tree with
 * parent links and depths. Find searches that tree for text containing a string, ignoring case,
 * and Dump prints it as an indented outline. Every call builds a fresh snapshot, so results do not
 * follow later layout changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoNia;

namespace IXDATOR.Client.Diagnostics;

public sealed class UiNode
{
	public string Text;
	public string Tag;
	public PgRect Rect, ContentRect;
	public string Width = "", Height = "";
	public int Depth;
	public UiNode Parent;

	public List<UiNode> Children = new();

	/// <summary>
	/// Pre-order depth-first: a child's whole subtree is yielded before its next sibling, and the
	/// node itself is not included.
	/// </summary>
	public IEnumerable<UiNode> Descendants()
	{
		foreach (var child in Children)
		{
			yield return child;
			foreach (var c in child.Descendants()) yield return c;
		}
	}

	public IEnumerable<UiNode> Ancestors()
	{
		var current = Parent;
		while (current != null)
		{
			yield return current;
			current = current.Parent;
		}
	}

	public override string ToString()
	{
		// Text is quoted to tell it apart from a tag, and a node with neither prints as node.
		var name = Text != null ? $"\"{Text}\"" : Tag ?? "node";
		return $"{name} [{Rect.X:0},{Rect.Y:0} {Rect.Width:0}x{Rect.Height:0}] w={Width} h={Height}";
	}
}

public static partial class UiQuery
{
	public static unsafe UiNode Snapshot(Gui gui)
	{
		var root = gui.InternalData.LayoutSystem.RootNode;
		// With no root the result is an empty node without children, so Find then returns an empty
		// list.
		return root == null ? new UiNode() : Build(root, null, 0);
	}

	public static List<UiNode> Find(Gui gui, string text)
	{
		return Snapshot(gui).Descendants()
			.Where(x => x.Text != null && x.Text.Contains(text, StringComparison.OrdinalIgnoreCase))
			.ToList();
	}

	public static string Dump(UiNode node, int maxDepth = int.MaxValue)
	{
		var builder = new System.Text.StringBuilder();
		Write(builder, node, 0, maxDepth);
		return builder.ToString();
	}

	public static string Dump(Gui gui, int maxDepth = int.MaxValue) => Dump(Snapshot(gui), maxDepth);

	private static void Write(System.Text.StringBuilder builder, UiNode node, int depth, int maxDepth)
	{
		// Depth counts from the node passed in, so a maxDepth of 0 prints only that node.
		if (depth > maxDepth) return;
		builder.Append(' ', depth * 2).AppendLine(node.ToString());
		foreach (var child in node.Children) Write(builder, child, depth + 1, maxDepth);
	}

	private static unsafe UiNode Build(LayoutNodeData* data, UiNode parent, int depth)
	{
		var node = new UiNode
		{
			Parent = parent,
			Depth = depth,
			Rect = data->Rect,
			ContentRect = data->ContentRect,
			Width = data->X.Properties.Size.ToString(),
			Height = data->Y.Properties.Size.ToString(),
			Text = ReadText(data),
			Tag = ReadTag(data),
		};

		for (var child = data->ComputedHierarchy.FirstChild; child != null; child = child->ComputedHierarchy.NextSibling)
		{
			node.Children.Add(Build(child, node, depth + 1));
		}

		return node;
	}

	private static unsafe string ReadText(LayoutNodeData* data)
	{
		// Only nodes sized by the text-drawing delegate hold a text layout in their user data; for
		// any other node that pointer is not read, and the node reports no text.
		if ((nint)data->Props.ContentSizeDelegate != (nint)TextDrawingExtensions.LayoutNodeContentSizeDelegatePtr) return null;
		var layout = (RalnoNia.Text.CrossPassTextLayout*)data->Props.ContentSizeDelegateUserData;
		// Layouts not yet allocated or already disposed are skipped instead of read.
		return layout == null || !layout->IsAllocated || layout->IsDisposed ? null : layout->ReadString();
	}

	private static unsafe string ReadTag(LayoutNodeData* data)
	{
		var element = data->InteractableElement;
		// Nodes without interactable data or with a default id get no tag.
		return element.DataPtr == null || element.Id == default ? null : element.Id.ToString();
	}
}
