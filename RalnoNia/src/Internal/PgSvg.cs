/*
 * Turns an SVG string into one triangle mesh with per-vertex colours. BuildMesh copies the text
 * into a scratch arena, ParseXml builds a node tree of views into that copy, CollectIdsAndCss
 * indexes ids and stylesheet rules, and SetupViewport fixes the logical size and the tolerances
 * derived from it. TraverseElement then walks the tree, copying an SvgStyle down each branch; each
 * shape is flattened into polygon contours, stroked by building overlapping closed pieces, and
 * moved into mesh units. EmitFilledContours runs a slab tessellation over path, clip, exclude and
 * viewport edge channels and emits welded, colour-evaluated vertices, subdivided where gradients
 * or blur need it and ringed with a feather or blur fringe. Intermediate data lives in
 * build.Scratch, which traversal rewinds after each element, while vertices and indices stream
 * into a second arena until BuildMesh copies them into one allocation.
 */
using System;
using System.Numerics;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public static partial class PgSvg
{
	/// <summary>
	/// An edge for the slab tessellator, stored with Y0 &lt;= Y1 (see AddContourEdges); Dir keeps
	/// the original direction as +1 or -1 for winding, and Channel picks which of the four winding
	/// counters in Tessellate it adds to.
	/// </summary>
	public struct SvgChanEdge
	{
		public float X0;
		public float Y0;
		public float X1;
		public float Y1;
		public int Dir;
		public int Channel;
	}

	/// <summary>
	/// One output triangle of Tessellate, in mesh units; its corners are plain positions that
	/// AddVertex welds into indexed vertices later.
	/// </summary>
	public struct SvgTri
	{
		public Vector2 A;
		public Vector2 B;
		public Vector2 C;
	}

	/// <summary>
	/// Which winding channels take part in the inside test and which fill rule each uses;
	/// TessIsInside reads it at every edge crossing of every slab.
	/// </summary>
	public struct SvgTessRules
	{
		public int FillRule;
		public int Clip1Rule;
		public int Clip2Rule;
		public bool HasClip1;
		public bool HasClip2;
		public bool HasExclude;
	}

	/// <summary>
	/// Cap on EmitTriangleAdaptive recursion; a triangle split at every level ends up as at most
	/// 4^8 pieces.
	/// </summary>
	private const int MaxSubdivisionDepth = 8;
	public static unsafe PgSvgMesh BuildMesh(AllocationContext allocator, string svg, PgSvgOptions options)
	{
		// Returns before any arena is taken, so this path needs no Release; the caller still owns
		// the empty mesh and disposes it like any other.
		if (svg == null || svg.Length == 0)
			return AllocateMeshData(allocator, 0, 0);

		// Pipeline: parse, index ids and CSS, set up the viewport, traverse from the root style,
		// then copy the streamed vertices and indices into one block from allocator. A document
		// with no top-level svg element also yields an empty mesh.
		ScratchArena.EnsureInit();
		// Two arenas: traversal keeps rewinding scratch to saved marks, so the vertex and index
		// sinks use meshArena instead, where those rewinds cannot reach chunks already emitted.
		var scratch    = ScratchArena.Get();
		var meshArena  = ScratchArena.Get();
		var build      = new SvgBuild();
		build.Scratch   = scratch;
		build.Allocator = allocator;
		// Every node, attribute and CSS view built later points into this copy rather than into
		// the managed string, so it must outlive the whole build; scratch.Release below frees it.
		build.Text      = scratch.PushArray(svg.AsSpan());
		// Both sinks start empty; their Count values are the running vertex and index totals, and
		// AddVertex uses VertSink.Count as the next vertex index.
		build.VertSink.Begin(meshArena);
		build.IdxSink.Begin(meshArena);

		// ParseXml leaves Root null when no top-level svg element exists, which sends control to
		// the empty-mesh branch.
		ParseXml(ref build);
		PgSvgMesh result;
		if (build.Root != null)
		{
			CollectIdsAndCss(ref build, build.Root);
			SetupViewport(ref build, options);
			// The root style holds the defaults; ResolveCommonStyle then applies the root
			// element's own attributes, and a false result (display:none, hidden or zero opacity)
			// skips all content.
			var rootStyle = CreateRootStyle(ref build);
			if (ResolveCommonStyle(ref build, build.Root, ref rootStyle))
				TraverseChildren(ref build, build.Root, in rootStyle);

			// Vertices without indices, or the reverse, are treated as nothing emitted rather than
			// kept half-filled.
			bool emitted = build.VertSink.Count > 0 && build.IdxSink.Count > 0;
			// AllocateMeshData wires up the Vertices and Indices views only when both counts are
			// positive, so the copies below have a destination only in the emitted case.
			result = AllocateMeshData(allocator, emitted ? build.VertSink.Count : 0, emitted ? build.IdxSink.Count : 0);
			result.DataPtr->LogicalSize = build.LogicalSize;
			if (emitted)
			{
				// MaterializeTo copies chunk by chunk in push order; indices were recorded against
				// VertSink.Count, so they stay valid in the copied buffer.
				build.VertSink.MaterializeTo(result.Vertices.Ptr);
				build.IdxSink.MaterializeTo(result.Indices.Ptr);
				// Bounds cover every vertex, fringe rings included, so they can reach past
				// LogicalSize; they stay zero when nothing was emitted because the header was
				// zeroed.
				var min = new Vector2(float.MaxValue, float.MaxValue);
				var max = new Vector2(float.MinValue, float.MinValue);
				for (var v = result.Vertices.Ptr; v < result.Vertices.Ptr + result.Vertices.Count; v++)
				{
					min = Vector2.Min(min, v->Pos);
					max = Vector2.Max(max, v->Pos);
				}
				result.DataPtr->BoundsMin = min;
				result.DataPtr->BoundsMax = max;
			}
			// Recomputed here because the hash in AllocateMeshData ran before LogicalSize and the
			// vertex and index data were written.
			result.DataPtr->ContentHash = PgSvgMesh.ComputeContentHash(result.DataPtr);
		}
		else
		{
			result = AllocateMeshData(allocator, 0, 0);
		}

		// Released only after MaterializeTo has copied out of meshArena; the result no longer
		// refers to either arena.
		meshArena.Release();
		scratch.Release();
		return result;
	}

	private static unsafe PgSvgMesh AllocateMeshData(AllocationContext allocator, long vertCount, long idxCount)
	{
		// Rounds the header up to a multiple of 8, e.g. 52 bytes becomes 56, so the vertex array
		// that follows starts 8-byte aligned.
		long headerBytes = (sizeof(PgSvgMeshData) + 7) & ~7;
		long vertBytes   = vertCount * sizeof(PgVertex);
		long idxBytes    = idxCount * sizeof(uint);
		// Header, vertices and indices share one allocation, so PgSvgMesh.Dispose frees everything
		// with a single Free; e.g. 12 indices add 48 bytes after the vertices.
		byte* memory = allocator.Alloc(headerBytes + vertBytes + idxBytes);
		// Only the header is zeroed; vertex and index bytes are left for the caller to fill.
		UnsafeUtils.ZeroGeneric(memory, headerBytes);
		PgSvgMeshData* data = (PgSvgMeshData*)memory;
		data->AllocationContext = allocator;
		data->Version           = 1;
		// With either count zero both views stay default and empty, which DrawSvgMesh treats as
		// nothing to draw.
		if (vertCount > 0 && idxCount > 0)
		{
			data->Vertices = new View<PgVertex>((PgVertex*)(memory + headerBytes), vertCount);
			data->Indices  = new View<uint>((uint*)(memory + headerBytes + vertBytes), idxCount);
		}
		data->ContentHash = PgSvgMesh.ComputeContentHash(data);
		return new PgSvgMesh { DataPtr = data };
	}

	//////////////////////////////////////////////////////////////////////////
	// XML parsing

	private static unsafe void SetupViewport(ref SvgBuild b, PgSvgOptions options)
	{
		// Derives the logical size, root transform and unit conversions from the root element. A
		// viewBox counts only with four numbers and positive width and height; otherwise the width
		// and height attributes are used through ParseLength, and failing those 300 by 150.
		var origin = Vector2.Zero;
		var size = default(Vector2);
		bool hasViewBox = false;
		var vb = GetAttr(ref b, b.Root, "viewBox");
		if (vb.Count > 0)
		{
			var nums = stackalloc float[4];
			if (ParseNumbers(vb, nums, 4) == 4 && nums[2] > 0 && nums[3] > 0)
			{
				origin  = new Vector2(nums[0], nums[1]);
				size    = new Vector2(nums[2], nums[3]);
				hasViewBox = true;
			}
		}
		if (!hasViewBox)
		{
			float width  = ParseLength(GetAttr(ref b, b.Root, "width"), 0f);
			float height = ParseLength(GetAttr(ref b, b.Root, "height"), 0f);
			if (width > 0 && height > 0)
				size = new Vector2(width, height);
			else
				size = new Vector2(300, 150);
		}

		b.LogicalSize = size;
		// Puts the viewBox origin at (0, 0), so the visible area runs from 0 to LogicalSize; no
		// scale from width and height is applied, and they are ignored when a viewBox is present.
		b.RootTransform = Matrix4x4.CreateTranslation(new Vector3(-origin, 0));
		float maxDim = PgMath.Max(size.X, size.Y);
		// Example: viewBox 0 0 24 24 with TargetPixelSize 48 gives PixelScale 2; the default 0.25
		// px tolerance becomes TolLog 0.125, and a 1 px feather becomes FeatherLog 0.5 logical
		// units.
		float target = options.TargetPixelSize > 0 ? options.TargetPixelSize : maxDim;
		b.PixelScale = maxDim > 0 ? target / maxDim : 1;
		float tol   = options.CurveTolerance > 0 ? options.CurveTolerance : 0.25f;
		b.TolLog    = tol / b.PixelScale;
		b.FeatherLog = options.FeatherWidth > 0 ? options.FeatherWidth / b.PixelScale : 0;
	}

	private static unsafe SvgStyle CreateRootStyle(ref SvgBuild b)
	{
		// Starting style for traversal: opaque black fill and current colour, unit stroke width,
		// miter limit 4, no clip, and the viewport translation as the CTM; every element copies
		// and overrides it.
		var style = new SvgStyle();
		style.Ctm             = b.RootTransform;
		style.GroupAlpha      = 1;
		style.FillKind        = 1;
		style.FillColor       = new PgColor(0, 0, 0, 1);
		style.FillOpacity     = 1;
		style.FillRule        = 0;
		style.StrokeKind      = 0;
		style.StrokeColor     = new PgColor(0, 0, 0, 1);
		style.StrokeOpacity   = 1;
		style.StrokeWidth     = 1;
		style.LineCap         = 0;
		style.LineJoin        = 0;
		style.MiterLimit      = 4;
		style.ClipRule        = 0;
		style.CurrentColor    = new PgColor(0, 0, 0, 1);
		style.Clip            = null;
		return style;
	}

	private static unsafe void ParseXml(ref SvgBuild b)
	{
		// A forgiving single-pass scanner: nodes go into scratch with name, attribute and text
		// views pointing straight into b.Text, no entities are decoded, and closing tags are not
		// checked against the open element. parent is the element currently open, and each closing
		// tag moves it up one level.
		char* text = b.Text.Ptr;
		long  len  = b.Text.Count;
		long  i    = 0;
		SvgXmlNode* parent = null;

		while (i < len)
		{
			// Character data: only the first non-blank run inside an element is kept, trimmed, as
			// its Text, which is how style element bodies reach ParseCss; later runs and text
			// outside any element are dropped.
			if (text[i] != '<')
			{
				long textStart = i;
				while (i < len && text[i] != '<') i++;
				if (parent != null && parent->Text.Count == 0)
				{
					long a = textStart, end = i;
					while (a < end && IsXmlWhitespace(text[a])) a++;
					while (end > a && IsXmlWhitespace(text[end - 1])) end--;
					if (end > a)
						parent->Text = new View<char>(text + a, end - a);
				}
				continue;
			}

			// Comment: skips past the next -->, or to the end of input when there is none.
			if (i + 3 < len && text[i + 1] == '!' && text[i + 2] == '-' && text[i + 3] == '-')
			{
				i = SkipUntil(text, len, i + 4, '-', '-', '>');
				continue;
			}
			// Any <![ is taken as a CDATA section whose content starts nine characters in, after
			// <![CDATA[, and runs to the first ]]>.
			if (i + 8 < len && text[i + 1] == '!' && text[i + 2] == '[')
			{
				// CDATA
				long dataStart = i + 9;
				long a = dataStart;
				while (a + 2 < len && (text[a] != ']' || text[a + 1] != ']' || text[a + 2] != '>'))
					a++;
				// CDATA fills Text only if no plain text was stored first; an empty section leaves
				// Text empty.
				if (parent != null && parent->Text.Count == 0 && a > dataStart)
					parent->Text = new View<char>(text + dataStart, a - dataStart);
				i = a + 3 <= len ? a + 3 : len;
				continue;
			}
			// Other <! declarations such as DOCTYPE and <? processing instructions are skipped to
			// the next >, without tracking nested brackets.
			if (i + 1 < len && (text[i + 1] == '!' || text[i + 1] == '?'))
			{
				while (i < len && text[i] != '>')
					i++;
				i++;
				continue;
			}
			// A closing tag pops one level whatever its name; a stray one at top level leaves
			// parent null.
			if (i + 1 < len && text[i + 1] == '/')
			{
				while (i < len && text[i] != '>')
					i++;
				i++;
				if (parent != null)
					parent = parent->Parent;
				continue;
			}

			// The element name runs to whitespace, > or /; a < followed directly by one of these
			// is not a tag and is stepped over one character at a time.
			long p = i + 1, nameStart = p;
			while (p < len && !IsXmlWhitespace(text[p]) && text[p] != '>' && text[p] != '/')
				p++;
			if (p == nameStart)
			{
				i++;
				continue;
			}

			// Nodes are zeroed so child, sibling, attribute and text links start null or empty.
			var node = b.Scratch.PushStructZeroed<SvgXmlNode>();
			node->TagName = new View<char>(text + nameStart, p - nameStart);
			node->Tag     = MapTag(node->TagName);
			// Only the first top-level svg becomes Root. Any other top-level element is left
			// unlinked yet still becomes the open parent below, so its whole subtree is
			// unreachable from Root.
			if (parent == null)
			{
				if (node->Tag == SvgTag.Svg && b.Root == null)
					b.Root = node;
			}
			else
			{
				// Children are appended through LastChild so sibling order matches document order.
				node->Parent = parent;
				if (parent->FirstChild == null)
					parent->FirstChild = node;
				else
					parent->LastChild->NextSibling = node;
				parent->LastChild = node;
			}
			i = p;

			// Attribute loop: stops after > or at end of input; a / seen anywhere among the
			// attributes marks the tag self-closing.
			SvgXmlAttr* lastAttr = null;
			bool selfClosing = false;
			while (true)
			{
				while (i < len && IsXmlWhitespace(text[i])) i++;
				if (i >= len)
					break;
				if (text[i] == '>') { i++; break; }
				if (text[i] == '/') { selfClosing = true; i++; continue; }

				long attrNameStart = i;
				while (i < len && text[i] != '=' && text[i] != '>' && text[i] != '/' && !IsXmlWhitespace(text[i]))
					i++;
				long attrNameEnd = i;
				// A bare name with no = keeps an empty value view positioned at its own end.
				long valueS = i, valueE = i;
				while (i < len && IsXmlWhitespace(text[i])) i++;
				if (i < len && text[i] == '=')
				{
					i++;
					while (i < len && IsXmlWhitespace(text[i])) i++;
					// Quoted values run to the matching quote and may contain > or whitespace; a
					// missing closing quote takes the rest of the input.
					if (i < len && (text[i] == '"' || text[i] == '\''))
					{
						char quote = text[i];
						i++;
						valueS = i;
						while (i < len && text[i] != quote) i++;
						valueE = i;
						if (i < len) i++;
					}
					else
					{
						// Unquoted values run to whitespace or >, so in <a x=1/> the / ends up
						// inside the value.
						valueS = i;
						while (i < len && text[i] != '>' && !IsXmlWhitespace(text[i])) i++;
						valueE = i;
					}
				}
				// Attributes with an empty name, such as a stray =, are parsed past and dropped.
				if (attrNameEnd > attrNameStart)
				{
					var attr = b.Scratch.PushStructZeroed<SvgXmlAttr>();
					attr->Name  = new View<char>(text + attrNameStart, attrNameEnd - attrNameStart);
					attr->Value = new View<char>(text + valueS, valueE - valueS);
					if (lastAttr == null)
						node->FirstAttr = attr;
					else
						lastAttr->Next = attr;
					lastAttr = attr;
				}
			}

			// A non-self-closing element becomes the parent of everything until a closing tag; an
			// element that is never closed takes later siblings as its children.
			if (!selfClosing)
				parent = node;
		}
	}

	private static unsafe long SkipUntil(char* text, long length, long i, char a, char c1, char c2)
	{
		// Returns the index just past the first a, c1, c2 sequence at or after i, or length when
		// it never appears; ParseXml uses it for --> with a = '-'.
		for (; i + 2 < length; i++)
		{
			if (text[i] == a && text[i + 1] == c1 && text[i + 2] == c2)
				return i + 3;
		}
		return length;
	}

	private static bool IsXmlWhitespace(char c)
	{
		// Only these four characters count as whitespace in the XML, CSS, number and class-list
		// scanners alike; form feeds and non-ASCII spaces are treated as content.
		return c == ' ' || c == '\t' || c == '\n' || c == '\r';
	}

	/// <summary>Unknown element names resolve to SvgTag.Unknown.</summary>
	private static int MapTag(View<char> name)
	{
		// Strip a leading namespace prefix.
		for (long i = 0; i < name.Count; i++)
		{
			// Cuts at the first colon, so svg:path maps as path; matching after that is exact and
			// case-sensitive.
			if (name[i] == ':') { name = name.Slice(i + 1, name.Count - i - 1); break; }
		}

		// An empty name, or a bare prefix such as x:, maps to Unknown.
		if (name.Count == 0) return SvgTag.Unknown;
		// First-character dispatch.
		switch (name[0])
		{
			// Dispatch on the first character keeps each lookup to a few ordinal comparisons; the
			// one-letter tags a and g are matched by length alone.
			case 'a': if (name.Count == 1) return SvgTag.A; break;
			case 'c':
				if (Eq(name, "circle"))   return SvgTag.Circle;
				if (Eq(name, "clipPath")) return SvgTag.ClipPath;
				break;
			case 'd':
				if (Eq(name, "defs")) return SvgTag.Defs;
				if (Eq(name, "desc")) return SvgTag.Desc;
				break;
			case 'e': if (Eq(name, "ellipse")) return SvgTag.Ellipse; break;
			case 'f':
				if (Eq(name, "filter")) return SvgTag.Filter;
				if (Eq(name, "feDropShadow")) return SvgTag.FeDropShadow;
				if (Eq(name, "feGaussianBlur")) return SvgTag.FeGaussianBlur;
				if (Eq(name, "feOffset")) return SvgTag.FeOffset;
				if (Eq(name, "feFlood")) return SvgTag.FeFlood;
				if (Eq(name, "feMerge")) return SvgTag.FeMerge;
				if (Eq(name, "feMergeNode")) return SvgTag.FeMergeNode;
				if (Eq(name, "feComposite")) return SvgTag.FeComposite;
				if (Eq(name, "feBlend")) return SvgTag.FeBlend;
				break;
			case 'g': if (name.Count == 1) return SvgTag.G; break;
			case 'i': if (Eq(name, "image")) return SvgTag.Image; break;
			case 'l':
				if (Eq(name, "line"))           return SvgTag.Line;
				if (Eq(name, "linearGradient")) return SvgTag.LinearGradient;
				break;
			case 'm':
				if (Eq(name, "mask"))     return SvgTag.Mask;
				if (Eq(name, "metadata")) return SvgTag.Metadata;
				break;
			case 'p':
				if (Eq(name, "path"))    return SvgTag.Path;
				if (Eq(name, "polygon")) return SvgTag.Polygon;
				if (Eq(name, "polyline")) return SvgTag.Polyline;
				if (Eq(name, "pattern")) return SvgTag.Pattern;
				break;
			case 'r':
				if (Eq(name, "rect"))          return SvgTag.Rect;
				if (Eq(name, "radialGradient")) return SvgTag.RadialGradient;
				break;
			case 's':
				if (Eq(name, "svg"))     return SvgTag.Svg;
				if (Eq(name, "style"))   return SvgTag.Style;
				if (Eq(name, "stop"))    return SvgTag.Stop;
				if (Eq(name, "symbol"))  return SvgTag.Symbol;
				if (Eq(name, "switch"))  return SvgTag.Switch;
				break;
			case 't':
				if (Eq(name, "title")) return SvgTag.Title;
				if (Eq(name, "text"))  return SvgTag.Text;
				break;
			case 'u': if (Eq(name, "use")) return SvgTag.Use; break;
		}
		// Anything not listed, including differently cased names such as SVG, maps to Unknown.
		return SvgTag.Unknown;
	}

	//////////////////////////////////////////////////////////////////////////
	// Ids and CSS

	private static unsafe void CollectIdsAndCss(ref SvgBuild b, SvgXmlNode* node)
	{
		// Depth-first walk over node, its following siblings and all descendants, in document
		// order. Ids are pushed at the head of b.FirstId, so when two elements share an id the one
		// later in the document is found first. Style text is parsed here, so rules from any style
		// element apply to the whole tree wherever it sits.
		while (node != null)
		{
			var id = GetAttrOf(node, "id");
			if (id.Count > 0)
			{
				var entry = b.Scratch.PushStructZeroed<SvgIdEntry>();
				entry->Id   = id;
				entry->Node = node;
				entry->Next = b.FirstId;
				b.FirstId = entry;
			}
			if (node->Tag == SvgTag.Style && node->Text.Count > 0)
				ParseCss(ref b, node->Text);
			if (node->FirstChild != null)
				CollectIdsAndCss(ref b, node->FirstChild);
			node = node->NextSibling;
		}
	}

	private static unsafe SvgXmlNode* FindById(ref SvgBuild b, View<char> id)
	{
		// Linear scan per lookup with exact, case-sensitive comparison; an empty id returns null.
		if (id.Count == 0) return null;
		var entry = b.FirstId;
		while (entry != null)
		{
			if (ViewsEqual(entry->Id, id))
				return entry->Node;
			entry = entry->Next;
		}
		return null;
	}

	private static unsafe SvgXmlNode* ResolveReference(ref SvgBuild b, View<char> value)
	{
		// Resolves url(#id), url('#id') or plain #id to its element; any other form yields null.
		var id = ExtractReferenceId(value);
		return FindById(ref b, id);
	}

	private static View<char> ExtractReferenceId(View<char> value)
	{
		// Examples: url( '#grad' ) trims to '#grad', loses its quotes and returns grad; #a returns
		// a; url(other.svg#a) or plain a return an empty view because what remains does not start
		// with #.
		value = Trim(value);
		if (value.Count > 4 && value[0] == 'u' && value[1] == 'r' && value[2] == 'l' && value[3] == '(')
		{
			long i = 4;
			while (i < value.Count && value[i] != ')') i++;
			value = Trim(value.Slice(4, i - 4));
			// Quote stripping drops the first and last characters without checking that they
			// match.
			if (value.Count >= 2 && (value[0] == '\'' || value[0] == '"'))
				value = value.Slice(1, value.Count - 2);
		}
		if (value.Count > 0 && value[0] == '#')
			return value.Slice(1, value.Count - 1);
		return default;
	}

	/// <summary>Parses a limited CSS rule set: comma-separated .class and tag selectors, no
	/// descendant combinators, !important or specificity. Declarations are appended in order
	/// so later rules override earlier ones.</summary>
	private static unsafe void ParseCss(ref SvgBuild b, View<char> css)
	{
		// Each selector in a comma list gets its own SvgCssDecl per declaration, appended in
		// order, so GetStyleProp's last-match scan gives later rules priority. Example: .a, rect {
		// fill: red; stroke: blue } adds four declarations, two for class a and two for the rect
		// tag.
		long i = 0;
		while (i < css.Count)
		{
			while (i < css.Count && IsXmlWhitespace(css[i])) i++;
			// Comments are recognised only where a rule would start, not inside selectors or
			// declaration blocks; an unterminated one ends the scan.
			if (i + 1 < css.Count && css[i] == '/' && css[i + 1] == '*')
			{
				i += 2;
				while (i + 1 < css.Count && (css[i] != '*' || css[i + 1] != '/')) i++;
				i += 2;
				continue;
			}
			long selStart = i;
			while (i < css.Count && css[i] != '{') i++;
			// A selector with no opening brace ends parsing; a block missing its closing brace
			// takes the rest of the text.
			if (i >= css.Count) break;
			var selector = css.Slice(selStart, i - selStart);
			i++;
			long declStart = i;
			while (i < css.Count && css[i] != '}') i++;
			var declBlock = css.Slice(declStart, i - declStart);
			if (i < css.Count) i++;

			long pos = 0;
			while (pos < selector.Count)
			{
				long comma = pos;
				while (comma < selector.Count && selector[comma] != ',') comma++;
				var sel = Trim(selector.Slice(pos, comma - pos));
				pos = comma + 1;
				if (sel.Count == 0) continue;

				View<char> className = default;
				int tagId = SvgTag.Unknown;
				// Selectors starting with . keep the rest verbatim as the class name, so .a.b or
				// .a path never equal a single class token; others go through MapTag, so g path or
				// * map to Unknown and are dropped.
				if (sel[0] == '.')
					className = sel.Slice(1, sel.Count - 1);
				else if (sel[0] == '#')
					continue; // id selectors are not supported
				else
					tagId = MapTag(sel);
				if (className.Count == 0 && tagId == SvgTag.Unknown)
					continue;

				long decl = 0;
				while (decl < declBlock.Count)
				{
					long end = decl;
					while (end < declBlock.Count && declBlock[end] != ';') end++;
					var d = declBlock.Slice(decl, end - decl);
					decl = end + 1;
					long colon = -1;
					for (long c = 0; c < d.Count; c++)
					{
						if (d[c] == ':') { colon = c; break; }
					}
					// A declaration with no colon, or starting with one, is skipped; the stored
					// value is everything after the colon, trimmed.
					if (colon <= 0) continue;

					var cssDecl = b.Scratch.PushStructZeroed<SvgCssDecl>();
					cssDecl->ClassName = className;
					cssDecl->TagId     = tagId;
					cssDecl->Property  = Trim(d.Slice(0, colon));
					cssDecl->Value     = Trim(d.Slice(colon + 1, d.Count - colon - 1));
					if (b.FirstCss == null)
						b.FirstCss = cssDecl;
					else
						b.LastCss->Next = cssDecl;
					b.LastCss = cssDecl;
				}
			}
		}
	}

	//////////////////////////////////////////////////////////////////////////
	// Attributes

	private static unsafe View<char> GetAttrOf(SvgXmlNode* node, string name)
	{
		// First attribute with exactly this name, case-sensitive and prefix included, so
		// xlink:href must be asked for by its full name; empty view when absent.
		var attr = node->FirstAttr;
		while (attr != null)
		{
			if (Eq(attr->Name, name))
				return attr->Value;
			attr = attr->Next;
		}
		return default;
	}

	private static unsafe View<char> GetAttr(ref SvgBuild b, SvgXmlNode* node, string name)
	{
		return GetAttrOf(node, name);
	}

	private static unsafe View<char> GetHref(SvgXmlNode* node)
	{
		// Prefers href and falls back to xlink:href; an href that is present but empty also falls
		// back.
		var href = GetAttrOf(node, "href");
		if (href.Count == 0)
			href = GetAttrOf(node, "xlink:href");
		return href;
	}

	private static unsafe View<char> GetStyleProp(ref SvgBuild b, SvgXmlNode* node, string name)
	{
		// Property lookup in cascade order: the inline style attribute wins, then the last
		// matching stylesheet declaration, then the attribute of the same name. It is also used
		// for geometry such as x, width and r, so a stylesheet can set those too.
		var style = GetAttrOf(node, "style");
		if (style.Count > 0)
		{
			var decl = FindCssDeclaration(style, name);
			if (decl.Count > 0)
				return decl;
		}
		var cls = GetAttrOf(node, "class");
		var result = default(View<char>);
		var css = b.FirstCss;
		while (css != null)
		{
			if (Eq(css->Property, name))
			{
				bool matches = false;
				// A class declaration matches when the element's class list contains its name, a
				// tag declaration when the mapped tags agree; ParseCss sets only one of the two on
				// each declaration.
				if (css->ClassName.Count > 0 && cls.Count > 0)
					matches = ClassListContains(cls, css->ClassName);
				else if (css->TagId != SvgTag.Unknown)
					matches = css->TagId == node->Tag;
				// No break: a later matching declaration replaces an earlier one.
				if (matches)
					result = css->Value;
			}
			css = css->Next;
		}
		// An empty matched value counts as no match, and the attribute is consulted instead.
		if (result.Count > 0)
			return result;
		return GetAttrOf(node, name);
	}

	/// <summary>Finds a declaration within an inline style string (case-sensitive property match).</summary>
	private static View<char> FindCssDeclaration(View<char> style, string name)
	{
		// Splits on ; and returns the trimmed value of the first declaration whose trimmed name
		// matches, so within one style attribute the first duplicate wins, unlike stylesheet
		// rules.
		long i = 0;
		while (i < style.Count)
		{
			long end = i;
			while (end < style.Count && style[end] != ';') end++;
			var decl = style.Slice(i, end - i);
			i = end + 1;
			long colon = -1;
			for (long c = 0; c < decl.Count; c++)
			{
				if (decl[c] == ':') { colon = c; break; }
			}
			if (colon <= 0) continue;
			var prop = Trim(decl.Slice(0, colon));
			if (Eq(prop, name))
				return Trim(decl.Slice(colon + 1, decl.Count - colon - 1));
		}
		return default;
	}

	private static bool ClassListContains(View<char> classList, View<char> className)
	{
		// Splits the class attribute on whitespace and compares each token exactly; e.g.
		// class='btn big' contains big but not bi.
		long i = 0;
		while (i < classList.Count)
		{
			while (i < classList.Count && IsXmlWhitespace(classList[i])) i++;
			long start = i;
			while (i < classList.Count && !IsXmlWhitespace(classList[i])) i++;
			if (i > start && ViewsEqual(classList.Slice(start, i - start), className))
				return true;
		}
		return false;
	}

	private static bool Eq(View<char> view, string s)
	{
		// Ordinal, case-sensitive comparison of a view with a string.
		if (view.Count != s.Length) return false;
		for (int i = 0; i < s.Length; i++)
		{
			if (view[i] != s[i]) return false;
		}
		return true;
	}

	private static bool ViewsEqual(View<char> a, View<char> b)
	{
		if (a.Count != b.Count) return false;
		for (long i = 0; i < a.Count; i++)
		{
			if (a[i] != b[i]) return false;
		}
		return true;
	}

	private static View<char> Trim(View<char> view)
	{
		// Trims the four XML whitespace characters from both ends; all-blank input gives an empty
		// view.
		long start = 0, end = view.Count;
		while (start < end && IsXmlWhitespace(view[start])) start++;
		while (end > start && IsXmlWhitespace(view[end - 1])) end--;
		return view.Slice(start, end - start);
	}

	private static void SkipSeparators(View<char> text, ref long pos)
	{
		// Commas count as whitespace, so 10,20 and 10 20 and 10 , 20 all read as two numbers, and
		// repeated commas are skipped too.
		while (pos < text.Count && (IsXmlWhitespace(text[pos]) || text[pos] == ','))
			pos++;
	}

	private static bool NextNumber(View<char> text, ref long pos, out float value)
	{
		// Culture-independent parser for SVG number syntax: optional sign, digits, optional
		// fraction and exponent. It stops at the first character that cannot continue the number,
		// so 1.5.5 yields 1.5 then .5, and 10px yields 10 with pos at p. On failure value is 0 and
		// pos has only moved past leading separators.
		SkipSeparators(text, ref pos);
		value = 0;
		long i = pos;
		bool negative = false;
		if (i < text.Count && (text[i] == '+' || text[i] == '-'))
		{
			negative = text[i] == '-';
			i++;
		}
		double intPart = 0, frac = 0, divisor = 1;
		// At least one digit must appear before or after the point; a lone sign or . fails.
		bool any = false;
		while (i < text.Count && text[i] >= '0' && text[i] <= '9')
		{
			intPart = intPart * 10 + (text[i] - '0');
			any = true;
			i++;
		}
		if (i < text.Count && text[i] == '.')
		{
			i++;
			while (i < text.Count && text[i] >= '0' && text[i] <= '9')
			{
				frac = frac * 10 + (text[i] - '0');
				divisor *= 10;
				any = true;
				i++;
			}
		}
		if (!any)
			return false;
		double result = intPart + frac / divisor;
		// An e not followed by digits is left unconsumed, as in 2em, so ParseLength still sees the
		// unit.
		if (i < text.Count && (text[i] == 'e' || text[i] == 'E'))
		{
			long e = i;
			i++;
			bool expNegative = false;
			if (i < text.Count && (text[i] == '+' || text[i] == '-'))
			{
				expNegative = text[i] == '-';
				i++;
			}
			int exp = 0;
			bool expAny = false;
			while (i < text.Count && text[i] >= '0' && text[i] <= '9')
			{
				exp = exp * 10 + (text[i] - '0');
				expAny = true;
				i++;
			}
			if (expAny)
			{
				double power = 1;
				// The power is built by repeated multiplication, at most 340 steps; beyond the
				// double range it becomes infinity, so 1e400 reads as infinity and 1e-400 as zero.
				for (int e2 = 0; e2 < exp && e2 < 340; e2++)
					power *= 10;
				result = expNegative ? result / power : result * power;
			}
			else
			{
				i = e;
			}
		}
		// Accumulated in double and narrowed to float once at the end.
		value = (float)(negative ? -result : result);
		pos = i;
		return true;
	}

	private static bool NextFlag(View<char> text, ref long pos, out bool flag)
	{
		// Flags are a single 0 or 1 character, so compact arc data such as a5 5 0 1010 10 reads
		// the flags 1 and 0 from 1010 and then x = 10, y = 10.
		SkipSeparators(text, ref pos);
		flag = false;
		if (pos >= text.Count)
			return false;
		if (text[pos] == '0') { pos++; return true; }
		if (text[pos] == '1') { flag = true; pos++; return true; }
		return false;
	}

	private static unsafe int ParseNumbers(View<char> text, float* results, int maxCount)
	{
		// Reads up to maxCount numbers, stopping at the first non-number; the results buffer must
		// hold maxCount floats.
		long pos = 0;
		int count = 0;
		while (count < maxCount)
		{
			float value;
			if (!NextNumber(text, ref pos, out value))
				break;
			results[count++] = value;
		}
		return count;
	}

	private static int CountNumbers(View<char> text)
	{
		// Counts every parseable number; BuildStrokeContours uses it to size the dash array before
		// ParseNumbers fills it.
		long pos = 0;
		int count = 0;
		float value;
		while (NextNumber(text, ref pos, out value))
			count++;
		return count;
	}

	private static float ParseFloatOr(View<char> text, float fallback)
	{
		// First number in the text with any unit or percent sign ignored, so '50%' reads as 50;
		// fallback when there is no number.
		long pos = 0;
		float result;
		if (!NextNumber(text, ref pos, out result))
			return fallback;
		return result;
	}

	private static float ParseLength(View<char> text, float fallback)
	{
		// Converts absolute units to user units at 96 per inch: 12pt gives 16 and 1in gives 96. px
		// and unknown suffixes keep the number, and em and ex use a fixed 16.
		text = Trim(text);
		long pos = 0;
		float value;
		if (!NextNumber(text, ref pos, out value))
			return fallback;
		if (pos < text.Count)
		{
			char c = text[pos];
			// Percent returns fallback; e.g. width='100%' in SetupViewport returns 0 and, without
			// a viewBox, leads to the 300 by 150 default.
			if (c == '%')
				return fallback; // percentages need an element-specific basis
			if (c == 'p' && pos + 1 < text.Count && text[pos + 1] == 't') // pt -> px
				return value * (96f / 72f);
			if (c == 'p' && pos + 1 < text.Count && text[pos + 1] == 'c') // pc -> px
				return value * 16f;
			if (c == 'm' && pos + 1 < text.Count && text[pos + 1] == 'm') // mm -> px
				return value * (96f / 25.4f);
			if (c == 'c' && pos + 1 < text.Count && text[pos + 1] == 'm') // cm -> px
				return value * (96f / 2.54f);
			if (c == 'i' && pos + 1 < text.Count && text[pos + 1] == 'n') // in -> px
				return value * 96f;
			if (c == 'e' && pos + 1 < text.Count && (text[pos + 1] == 'm' || text[pos + 1] == 'x')) // em -> approximate
				return value * 16f;
		}
		return value;
	}

	private static float ParseCoordinate(View<char> text, float fallback, float percentBasis)
	{
		// Like ParseFloatOr, but a % suffix scales by percentBasis: 25% with basis 200 gives 50.
		// Gradient code passes a basis of 1 for object-bounding-box units, so 25% gives 0.25.
		text = Trim(text);
		if (text.Count == 0)
			return fallback;
		long pos = 0;
		float value;
		if (!NextNumber(text, ref pos, out value))
			return fallback;
		if (pos < text.Count && text[pos] == '%')
			return value / 100f * percentBasis;
		return value;
	}

	private static int HexDigit(char c)
	{
		// -1 marks a non-hex character so callers reject the whole colour.
		if (c >= '0' && c <= '9') return c - '0';
		if (c >= 'a' && c <= 'f') return c - 'a' + 10;
		if (c >= 'A' && c <= 'F') return c - 'A' + 10;
		return -1;
	}

	/// <summary>Parses an SVG color (hex, rgb/rgba, hsl/hsla, named, currentColor, transparent).
	/// Returns false for "none" or unparseable input; writes the color through the out parameter.</summary>
	private static unsafe bool ParseColor(View<char> text, in PgColor currentColor, out PgColor color)
	{
		// Color starts as opaque black, which stop-color parsing relies on when the value is
		// missing or rejected. Matching of none, transparent and currentColor is case-sensitive
		// apart from the two spellings of currentColor.
		color = new PgColor(0, 0, 0, 1);
		text = Trim(text);
		if (text.Count == 0 || Eq(text, "none"))
			return false;
		if (Eq(text, "transparent"))
		{
			color = new PgColor(0, 0, 0, 0);
			return true;
		}
		if (Eq(text, "currentColor") || Eq(text, "currentcolor"))
		{
			color = currentColor;
			return true;
		}
		if (text[0] == '#')
		{
			long len = text.Count - 1;
			// Short form: each digit is doubled by multiplying by 17, e.g. #f80 gives 255, 136 and
			// 0 before dividing by 255; a fourth digit is alpha.
			if (len == 3 || len == 4)
			{
				int r = HexDigit(text[1]), g = HexDigit(text[2]), bl = HexDigit(text[3]);
				int a = len == 4 ? HexDigit(text[4]) : 15;
				if (r < 0 || g < 0 || bl < 0 || a < 0)
					return false;
				color = new PgColor(r * 17 / 255f, g * 17 / 255f, bl * 17 / 255f, a * 17 / 255f);
				return true;
			}
			// Long form reads six digits into v, then optional alpha from two more; e.g. #ff000080
			// gives red with alpha 128 / 255, about 0.5.
			if (len == 6 || len == 8)
			{
				uint v = 0;
				for (int i = 1; i <= 6; i++)
				{
					int d = HexDigit(text[i]);
					if (d < 0)
						return false;
					v = (v << 4) | (uint)d;
				}
				float a = 1f;
				if (len == 8)
				{
					int ah = HexDigit(text[7]), al = HexDigit(text[8]);
					if (ah < 0 || al < 0)
						return false;
					a = ((ah << 4) | al) / 255f;
				}
				color = new PgColor(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f, a);
				return true;
			}
			return false;
		}
		// rgb( and rgba( are read alike: three channels are required and a fourth alpha is
		// optional. Channels are 0 to 255 or percentages, alpha 0 to 1 or a percentage; e.g.
		// rgb(100%, 50%, 0) gives 1, 0.5, 0, and every result is clamped to [0, 1].
		if (text.Count > 4 && text[0] == 'r' && text[1] == 'g' && text[2] == 'b')
		{
			long start = text[3] == 'a' ? 4 : 3;
			if (start >= text.Count || text[start] != '(')
				return false;
			var body = text.Slice(start + 1, text.Count - start - 1);
			long pos = 0;
			var v = stackalloc float[4];
			v[3] = 1;
			for (int c = 0; c < 4; c++)
			{
				float value;
				if (!NextNumber(body, ref pos, out value))
				{
					if (c < 3) return false;
					break;
				}
				bool percent = false;
				if (pos < body.Count && body[pos] == '%')
				{
					pos++;
					percent = true;
				}
				if (percent)
					value = value / 100f * (c == 3 ? 1f : 255f);
				v[c] = (c == 3 ? value : value / 255f);
			}
			color = new PgColor(PgMath.Clamp(v[0], 0f, 1f), PgMath.Clamp(v[1], 0f, 1f), PgMath.Clamp(v[2], 0f, 1f), PgMath.Clamp(v[3], 0f, 1f));
			return true;
		}
		// Hue in degrees, saturation and lightness as percentages whose % sign is optional; a
		// fourth number, if present, is taken as alpha unchanged.
		if (text.Count > 4 && text[0] == 'h' && text[1] == 's' && text[2] == 'l')
		{
			long start = text[3] == 'a' ? 4 : 3;
			if (start >= text.Count || text[start] != '(')
				return false;
			var body = text.Slice(start + 1, text.Count - start - 1);
			long pos = 0;
			float h, s, lgt;
			if (!NextNumber(body, ref pos, out h)) return false;
			if (!NextNumber(body, ref pos, out s)) return false;
			if (pos < body.Count && body[pos] == '%') pos++;
			if (!NextNumber(body, ref pos, out lgt)) return false;
			if (pos < body.Count && body[pos] == '%') pos++;
			float a = 1f;
			float alpha;
			if (NextNumber(body, ref pos, out alpha)) a = alpha;
			color = HslToColor(h, s / 100f, lgt / 100f, a);
			return true;
		}
		uint rgb;
		// Named colours are tried last, case-insensitively.
		if (NamedColor(text, out rgb))
		{
			color = new PgColor(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
			return true;
		}
		return false;
	}

	private static PgColor HslToColor(float h, float s, float l, float a)
	{
		// Chroma-based HSL conversion after wrapping the hue into [0, 360). Example: hsl(120,
		// 100%, 50%) gives c = 1, x = 0, m = 0 and falls in the 120 to 180 band, so the result is
		// pure green.
		h = h - PgMath.Floor(h / 360f) * 360f;
		float c = (1 - PgMath.Abs(2 * l - 1)) * s;
		// h / 60 minus twice floor(h / 120) is h / 60 taken modulo 2, so x rises and falls within
		// each pair of 60-degree sectors.
		float x = c * (1 - PgMath.Abs(((h / 60f) - (PgMath.Floor(h / 120f) * 2) - 1)));
		float m = l - c / 2f;
		float r = 0, g = 0, b = 0;
		if (h < 60f)       { r = c; g = x; }
		else if (h < 120f) { r = x; g = c; }
		else if (h < 180f) { g = c; b = x; }
		else if (h < 240f) { g = x; b = c; }
		else if (h < 300f) { r = x; b = c; }
		else               { r = c; b = x; }
		return new PgColor(r + m, g + m, b + m, a);
	}

	/// <summary>CSS named colors.</summary>
	private static bool NamedColor(View<char> name, out uint rgb)
	{
		// Case-insensitive lookup keyed on the lower-cased first letter, then EqI against each
		// candidate; the length check rejects strings no entry can match before any comparison.
		rgb = 0;
		if (name.Count < 3 || name.Count > 20) return false; // names are 3..20 chars; skip per-char lowercasing on long strings
		// Lower-case the query first character to dispatch.
		char c0 = name[0];
		if (c0 >= 'A' && c0 <= 'Z') c0 = (char)(c0 + 32);
		switch (c0)
		{
			case 'a':
				if (EqI(name, "aliceblue")) { rgb = 0xF0F8FF; return true; }
				if (EqI(name, "antiquewhite")) { rgb = 0xFAEBD7; return true; }
				if (EqI(name, "aqua")) { rgb = 0x00FFFF; return true; }
				if (EqI(name, "aquamarine")) { rgb = 0x7FFFD4; return true; }
				if (EqI(name, "azure")) { rgb = 0xF0FFFF; return true; }
				break;
			case 'b':
				if (EqI(name, "black")) { rgb = 0x000000; return true; }
				if (EqI(name, "blue")) { rgb = 0x0000FF; return true; }
				if (EqI(name, "beige")) { rgb = 0xF5F5DC; return true; }
				if (EqI(name, "bisque")) { rgb = 0xFFE4C4; return true; }
				if (EqI(name, "blanchedalmond")) { rgb = 0xFFEBCD; return true; }
				if (EqI(name, "blueviolet")) { rgb = 0x8A2BE2; return true; }
				if (EqI(name, "brown")) { rgb = 0xA52A2A; return true; }
				if (EqI(name, "burlywood")) { rgb = 0xDEB887; return true; }
				break;
			case 'c':
				if (EqI(name, "cadetblue")) { rgb = 0x5F9EA0; return true; }
				if (EqI(name, "chartreuse")) { rgb = 0x7FFF00; return true; }
				if (EqI(name, "chocolate")) { rgb = 0xD2691E; return true; }
				if (EqI(name, "coral")) { rgb = 0xFF7F50; return true; }
				if (EqI(name, "cornflowerblue")) { rgb = 0x6495ED; return true; }
				if (EqI(name, "cornsilk")) { rgb = 0xFFF8DC; return true; }
				if (EqI(name, "crimson")) { rgb = 0xDC143C; return true; }
				if (EqI(name, "cyan")) { rgb = 0x00FFFF; return true; }
				break;
			case 'd':
				if (EqI(name, "darkblue")) { rgb = 0x00008B; return true; }
				if (EqI(name, "darkcyan")) { rgb = 0x008B8B; return true; }
				if (EqI(name, "darkgoldenrod")) { rgb = 0xB8860B; return true; }
				if (EqI(name, "darkgray")) { rgb = 0xA9A9A9; return true; }
				if (EqI(name, "darkgrey")) { rgb = 0xA9A9A9; return true; }
				if (EqI(name, "darkgreen")) { rgb = 0x006400; return true; }
				if (EqI(name, "darkkhaki")) { rgb = 0xBDB76B; return true; }
				if (EqI(name, "darkmagenta")) { rgb = 0x8B008B; return true; }
				if (EqI(name, "darkolivegreen")) { rgb = 0x556B2F; return true; }
				if (EqI(name, "darkorange")) { rgb = 0xFF8C00; return true; }
				if (EqI(name, "darkorchid")) { rgb = 0x9932CC; return true; }
				if (EqI(name, "darkred")) { rgb = 0x8B0000; return true; }
				if (EqI(name, "darksalmon")) { rgb = 0xE9967A; return true; }
				if (EqI(name, "darkseagreen")) { rgb = 0x8FBC8F; return true; }
				if (EqI(name, "darkslateblue")) { rgb = 0x483D8B; return true; }
				if (EqI(name, "darkslategray")) { rgb = 0x2F4F4F; return true; }
				if (EqI(name, "darkslategrey")) { rgb = 0x2F4F4F; return true; }
				if (EqI(name, "darkturquoise")) { rgb = 0x00CED1; return true; }
				if (EqI(name, "darkviolet")) { rgb = 0x9400D3; return true; }
				if (EqI(name, "deeppink")) { rgb = 0xFF1493; return true; }
				if (EqI(name, "deepskyblue")) { rgb = 0x00BFFF; return true; }
				if (EqI(name, "dimgray")) { rgb = 0x696969; return true; }
				if (EqI(name, "dimgrey")) { rgb = 0x696969; return true; }
				if (EqI(name, "dodgerblue")) { rgb = 0x1E90FF; return true; }
				break;
			case 'f':
				if (EqI(name, "firebrick")) { rgb = 0xB22222; return true; }
				if (EqI(name, "floralwhite")) { rgb = 0xFFFAF0; return true; }
				if (EqI(name, "forestgreen")) { rgb = 0x228B22; return true; }
				if (EqI(name, "fuchsia")) { rgb = 0xFF00FF; return true; }
				break;
			case 'g':
				if (EqI(name, "gray")) { rgb = 0x808080; return true; }
				if (EqI(name, "grey")) { rgb = 0x808080; return true; }
				if (EqI(name, "green")) { rgb = 0x008000; return true; }
				if (EqI(name, "gainsboro")) { rgb = 0xDCDCDC; return true; }
				if (EqI(name, "ghostwhite")) { rgb = 0xF8F8FF; return true; }
				if (EqI(name, "gold")) { rgb = 0xFFD700; return true; }
				if (EqI(name, "goldenrod")) { rgb = 0xDAA520; return true; }
				if (EqI(name, "greenyellow")) { rgb = 0xADFF2F; return true; }
				break;
			case 'h':
				if (EqI(name, "honeydew")) { rgb = 0xF0FFF0; return true; }
				if (EqI(name, "hotpink")) { rgb = 0xFF69B4; return true; }
				break;
			case 'i':
				if (EqI(name, "indianred")) { rgb = 0xCD5C5C; return true; }
				if (EqI(name, "indigo")) { rgb = 0x4B0082; return true; }
				if (EqI(name, "ivory")) { rgb = 0xFFFFF0; return true; }
				break;
			case 'k':
				if (EqI(name, "khaki")) { rgb = 0xF0E68C; return true; }
				break;
			case 'l':
				if (EqI(name, "lavender")) { rgb = 0xE6E6FA; return true; }
				if (EqI(name, "lavenderblush")) { rgb = 0xFFF0F5; return true; }
				if (EqI(name, "lawngreen")) { rgb = 0x7CFC00; return true; }
				if (EqI(name, "lemonchiffon")) { rgb = 0xFFFACD; return true; }
				if (EqI(name, "lightblue")) { rgb = 0xADD8E6; return true; }
				if (EqI(name, "lightcoral")) { rgb = 0xF08080; return true; }
				if (EqI(name, "lightcyan")) { rgb = 0xE0FFFF; return true; }
				if (EqI(name, "lightgoldenrodyellow")) { rgb = 0xFAFAD2; return true; }
				if (EqI(name, "lightgray")) { rgb = 0xD3D3D3; return true; }
				if (EqI(name, "lightgrey")) { rgb = 0xD3D3D3; return true; }
				if (EqI(name, "lightgreen")) { rgb = 0x90EE90; return true; }
				if (EqI(name, "lightpink")) { rgb = 0xFFB6C1; return true; }
				if (EqI(name, "lightsalmon")) { rgb = 0xFFA07A; return true; }
				if (EqI(name, "lightseagreen")) { rgb = 0x20B2AA; return true; }
				if (EqI(name, "lightskyblue")) { rgb = 0x87CEFA; return true; }
				if (EqI(name, "lightslategray")) { rgb = 0x778899; return true; }
				if (EqI(name, "lightslategrey")) { rgb = 0x778899; return true; }
				if (EqI(name, "lightsteelblue")) { rgb = 0xB0C4DE; return true; }
				if (EqI(name, "lightyellow")) { rgb = 0xFFFFE0; return true; }
				if (EqI(name, "lime")) { rgb = 0x00FF00; return true; }
				if (EqI(name, "limegreen")) { rgb = 0x32CD32; return true; }
				if (EqI(name, "linen")) { rgb = 0xFAF0E6; return true; }
				break;
			case 'm':
				if (EqI(name, "magenta")) { rgb = 0xFF00FF; return true; }
				if (EqI(name, "maroon")) { rgb = 0x800000; return true; }
				if (EqI(name, "mediumaquamarine")) { rgb = 0x66CDAA; return true; }
				if (EqI(name, "mediumblue")) { rgb = 0x0000CD; return true; }
				if (EqI(name, "mediumorchid")) { rgb = 0xBA55D3; return true; }
				if (EqI(name, "mediumpurple")) { rgb = 0x9370DB; return true; }
				if (EqI(name, "mediumseagreen")) { rgb = 0x3CB371; return true; }
				if (EqI(name, "mediumslateblue")) { rgb = 0x7B68EE; return true; }
				if (EqI(name, "mediumspringgreen")) { rgb = 0x00FA9A; return true; }
				if (EqI(name, "mediumturquoise")) { rgb = 0x48D1CC; return true; }
				if (EqI(name, "mediumvioletred")) { rgb = 0xC71585; return true; }
				if (EqI(name, "midnightblue")) { rgb = 0x191970; return true; }
				if (EqI(name, "mintcream")) { rgb = 0xF5FFFA; return true; }
				if (EqI(name, "mistyrose")) { rgb = 0xFFE4E1; return true; }
				if (EqI(name, "moccasin")) { rgb = 0xFFE4B5; return true; }
				break;
			case 'n':
				if (EqI(name, "navajowhite")) { rgb = 0xFFDEAD; return true; }
				if (EqI(name, "navy")) { rgb = 0x000080; return true; }
				break;
			case 'o':
				if (EqI(name, "oldlace")) { rgb = 0xFDF5E6; return true; }
				if (EqI(name, "olive")) { rgb = 0x808000; return true; }
				if (EqI(name, "olivedrab")) { rgb = 0x6B8E23; return true; }
				if (EqI(name, "orange")) { rgb = 0xFFA500; return true; }
				if (EqI(name, "orangered")) { rgb = 0xFF4500; return true; }
				if (EqI(name, "orchid")) { rgb = 0xDA70D6; return true; }
				break;
			case 'p':
				if (EqI(name, "palegoldenrod")) { rgb = 0xEEE8AA; return true; }
				if (EqI(name, "palegreen")) { rgb = 0x98FB98; return true; }
				if (EqI(name, "paleturquoise")) { rgb = 0xAFEEEE; return true; }
				if (EqI(name, "palevioletred")) { rgb = 0xDB7093; return true; }
				if (EqI(name, "papayawhip")) { rgb = 0xFFEFD5; return true; }
				if (EqI(name, "peachpuff")) { rgb = 0xFFDAB9; return true; }
				if (EqI(name, "peru")) { rgb = 0xCD853F; return true; }
				if (EqI(name, "pink")) { rgb = 0xFFC0CB; return true; }
				if (EqI(name, "plum")) { rgb = 0xDDA0DD; return true; }
				if (EqI(name, "powderblue")) { rgb = 0xB0E0E6; return true; }
				if (EqI(name, "purple")) { rgb = 0x800080; return true; }
				break;
			case 'r':
				if (EqI(name, "red")) { rgb = 0xFF0000; return true; }
				if (EqI(name, "rosybrown")) { rgb = 0xBC8F8F; return true; }
				if (EqI(name, "royalblue")) { rgb = 0x4169E1; return true; }
				break;
			case 's':
				if (EqI(name, "saddlebrown")) { rgb = 0x8B4513; return true; }
				if (EqI(name, "salmon")) { rgb = 0xFA8072; return true; }
				if (EqI(name, "sandybrown")) { rgb = 0xF4A460; return true; }
				if (EqI(name, "seagreen")) { rgb = 0x2E8B57; return true; }
				if (EqI(name, "seashell")) { rgb = 0xFFF5EE; return true; }
				if (EqI(name, "sienna")) { rgb = 0xA0522D; return true; }
				if (EqI(name, "silver")) { rgb = 0xC0C0C0; return true; }
				if (EqI(name, "skyblue")) { rgb = 0x87CEEB; return true; }
				if (EqI(name, "slateblue")) { rgb = 0x6A5ACD; return true; }
				if (EqI(name, "slategray")) { rgb = 0x708090; return true; }
				if (EqI(name, "slategrey")) { rgb = 0x708090; return true; }
				if (EqI(name, "snow")) { rgb = 0xFFFAFA; return true; }
				if (EqI(name, "springgreen")) { rgb = 0x00FF7F; return true; }
				if (EqI(name, "steelblue")) { rgb = 0x4682B4; return true; }
				break;
			case 't':
				if (EqI(name, "tan")) { rgb = 0xD2B48C; return true; }
				if (EqI(name, "teal")) { rgb = 0x008080; return true; }
				if (EqI(name, "thistle")) { rgb = 0xD8BFD8; return true; }
				if (EqI(name, "tomato")) { rgb = 0xFF6347; return true; }
				if (EqI(name, "turquoise")) { rgb = 0x40E0D0; return true; }
				break;
			case 'v':
				if (EqI(name, "violet")) { rgb = 0xEE82EE; return true; }
				break;
			case 'w':
				if (EqI(name, "white")) { rgb = 0xFFFFFF; return true; }
				if (EqI(name, "wheat")) { rgb = 0xF5DEB3; return true; }
				if (EqI(name, "whitesmoke")) { rgb = 0xF5F5F5; return true; }
				break;
			case 'y':
				if (EqI(name, "yellow")) { rgb = 0xFFFF00; return true; }
				if (EqI(name, "yellowgreen")) { rgb = 0x9ACD32; return true; }
				break;
		}
		return false;
	}

	private static bool EqI(View<char> view, string lower)
	{
		// Case-insensitive only for ASCII A to Z; lower must already be lower case.
		if (view.Count != lower.Length) return false;
		for (int i = 0; i < lower.Length; i++)
		{
			char c = view[i];
			if (c >= 'A' && c <= 'Z') c = (char)(c + 32);
			if (c != lower[i]) return false;
		}
		return true;
	}

	//////////////////////////////////////////////////////////////////////////
	// Transforms

	/// <summary>Parses the transform attribute into a matrix. Each later function is
	/// applied to the point before the functions accumulated so far.</summary>
	private static unsafe Matrix4x4 ParseTransform(View<char> text)
	{
		// Row-vector matrices as in System.Numerics: points transform as p * M. Each step is
		// multiplied in front of the running matrix, so translate(10,0) scale(2) takes (1, 0)
		// through the scale to (2, 0) and then the translate to (12, 0), right to left as SVG
		// lists them.
		var m = Matrix4x4.Identity;
		long pos = 0;
		while (pos < text.Count)
		{
			while (pos < text.Count && (IsXmlWhitespace(text[pos]) || text[pos] == ','))
				pos++;
			long nameStart = pos;
			while (pos < text.Count && text[pos] != '(' && !IsXmlWhitespace(text[pos]))
				pos++;
			var name = text.Slice(nameStart, pos - nameStart);
			// Anything between the name and ( is skipped; a name without ( ends parsing and keeps
			// the functions read so far.
			while (pos < text.Count && text[pos] != '(')
				pos++;
			if (pos >= text.Count)
				break;
			long argStart = pos + 1;
			long argEnd = argStart;
			// A missing ) takes the rest of the text as arguments.
			while (argEnd < text.Count && text[argEnd] != ')')
				argEnd++;
			var args = text.Slice(argStart, argEnd - argStart);
			pos = argEnd + 1;

			var nums = stackalloc float[6];
			int count = ParseNumbers(args, nums, 6);
			var step = Matrix4x4.Identity;
			// Unknown names or too few arguments leave step as identity, so that function is
			// ignored rather than ending the list.
			if (Eq(name, "translate") && count >= 1)
			{
				step = Matrix4x4.CreateTranslation(nums[0], count > 1 ? nums[1] : 0, 0);
			}
			else if (Eq(name, "scale") && count >= 1)
			{
				step = Matrix4x4.CreateScale(nums[0], count > 1 ? nums[1] : nums[0], 1);
			}
			else if (Eq(name, "rotate") && count >= 1)
			{
				// rotate(a, cx, cy) rotates about (cx, cy); with one or two numbers it rotates
				// about the origin.
				float angle = nums[0] * (float)(System.Math.PI / 180.0);
				if (count >= 3)
					step = Matrix4x4.CreateRotationZ(angle, new Vector3(nums[1], nums[2], 0));
				else
					step = Matrix4x4.CreateRotationZ(angle);
			}
			else if (Eq(name, "matrix") && count >= 6)
			{
				// matrix(a b c d e f) in row-vector layout: a and b form the first row, c and d
				// the second, e and f the translation row.
				step = Matrix4x4.Identity;
				step.M11 = nums[0];
				step.M12 = nums[1];
				step.M21 = nums[2];
				step.M22 = nums[3];
				step.M41 = nums[4];
				step.M42 = nums[5];
			}
			else if (Eq(name, "skewX") && count >= 1)
			{
				step = Matrix4x4.Identity;
				// skewX(a) adds y * tan(a) to x; skewY below adds x * tan(a) to y.
				step.M21 = MathF.Tan(nums[0] * (float)(System.Math.PI / 180.0));
			}
			else if (Eq(name, "skewY") && count >= 1)
			{
				step = Matrix4x4.Identity;
				step.M12 = MathF.Tan(nums[0] * (float)(System.Math.PI / 180.0));
			}
			m = step * m;
		}
		return m;
	}

	private static float MatrixMaxScale(in Matrix4x4 m)
	{
		// Largest length of the two 2D basis rows, used to turn TolLog into a local tolerance;
		// e.g. scale(4) gives 4, so local curves are flattened four times finer. The 1e-6 floor
		// keeps a collapsed matrix from causing a division by zero.
		float sx = MathF.Sqrt(m.M11 * m.M11 + m.M12 * m.M12);
		float sy = MathF.Sqrt(m.M21 * m.M21 + m.M22 * m.M22);
		return PgMath.Max(PgMath.Max(sx, sy), 1e-6f);
	}

	//////////////////////////////////////////////////////////////////////////
	// Flattening

	private static void FlattenQuadratic(ref SvgPointSink sink, Vector2 p0, Vector2 control, Vector2 p1, float tolerance)
	{
		// Exact cubic equivalent; FlattenCubic adapts to curvature as usual.
		var c1 = p0 + (control - p0) * (2f / 3f);
		// Degree elevation: controls two thirds of the way from each end toward the quadratic
		// control describe the same curve as a cubic.
		var c2 = p1 + (control - p1) * (2f / 3f);
		FlattenCubic(ref sink, p0, c1, c2, p1, tolerance, 0);
	}

	private static void FlattenCubic(ref SvgPointSink sink, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float tolerance, int depth)
	{
		// Recursive de Casteljau subdivision at t = 0.5 until the control polygon is flat. Only
		// the end point of each flat piece is pushed, so the caller must already have pushed p0.
		var d = p3 - p0;
		float chordSq = d.LengthSquared();
		// d1 and d2 are each control point's distance from the chord times the chord length, so
		// the test below is (d1 + d2) / |chord| <= 1.5 * tolerance without a square root.
		float d1 = PgMath.Abs((p1.X - p0.X) * d.Y - (p1.Y - p0.Y) * d.X);
		float d2 = PgMath.Abs((p2.X - p0.X) * d.Y - (p2.Y - p0.Y) * d.X);
		float sum = d1 + d2;
		bool flat;
		// When start and end coincide, as in a loop, the chord gives no direction, so flatness
		// needs both controls within tolerance of p0.
		if (chordSq < 1e-10f)
			flat = (p1 - p0).LengthSquared() < tolerance * tolerance && (p2 - p0).LengthSquared() < tolerance * tolerance;
		else
			flat = sum * sum <= 2.25f * tolerance * tolerance * chordSq;
		// Depth 18 caps one curve at 2^18 pieces, including inputs such as NaN for which the
		// flatness test never passes.
		if (flat || depth >= 18)
		{
			sink.Push(p3);
			return;
		}
		var q0 = (p0 + p1) * 0.5f;
		var q1 = (p1 + p2) * 0.5f;
		var q2 = (p2 + p3) * 0.5f;
		var r0 = (q0 + q1) * 0.5f;
		var r1 = (q1 + q2) * 0.5f;
		var s  = (r0 + r1) * 0.5f;
		FlattenCubic(ref sink, p0, q0, r0, s, tolerance, depth + 1);
		FlattenCubic(ref sink, s, r1, q2, p3, tolerance, depth + 1);
	}

	private static void FlattenArc(ref SvgPointSink sink, Vector2 from, float rx, float ry, float xAxisRotationDegrees,
	                               bool largeArc, bool sweep, Vector2 to, float tolerance)
	{
		// Converts an endpoint arc to centre form and samples it. Coincident endpoints add
		// nothing, and a zero radius gives a straight segment to to.
		if (from == to)
			return;
		rx = PgMath.Abs(rx);
		ry = PgMath.Abs(ry);
		if (rx < 1e-6f || ry < 1e-6f)
		{
			sink.Push(to);
			return;
		}
		float phi = xAxisRotationDegrees * (MathF.Tau / 360f);
		float cosP = PgMath.Cos(phi), sinP = PgMath.Sin(phi);
		var half = (from - to) * 0.5f;
		float x1p = cosP * half.X + sinP * half.Y;
		float y1p = -sinP * half.X + cosP * half.Y;
		float lambda = (x1p * x1p) / (rx * rx) + (y1p * y1p) / (ry * ry);
		// Radii too small to span the endpoints are scaled up uniformly until they just fit, where
		// lambda becomes 1.
		if (lambda > 1f)
		{
			float s = MathF.Sqrt(lambda);
			rx *= s;
			ry *= s;
		}
		float rx2 = rx * rx, ry2 = ry * ry;
		float num = rx2 * ry2 - rx2 * y1p * y1p - ry2 * x1p * x1p;
		float den = rx2 * y1p * y1p + ry2 * x1p * x1p;
		float ratio = den > 0f ? num / den : 0f;
		if (ratio < 0f) ratio = 0f;
		float coef = MathF.Sqrt(ratio);
		// The sign picks which of the two possible centres is used, according to the large-arc and
		// sweep flags.
		if (largeArc == sweep)
			coef = -coef;
		float cxp = coef * (rx * y1p / ry);
		float cyp = coef * -(ry * x1p / rx);
		var mid = (from + to) * 0.5f;
		float cx = cosP * cxp - sinP * cyp + mid.X;
		float cy = sinP * cxp + cosP * cyp + mid.Y;

		// Angles are taken on the unit circle after undoing rotation and radii; theta1 is the
		// start angle and dTheta the signed sweep, forced negative without sweep and positive with
		// it.
		float theta1 = AngleOf((x1p - cxp) / rx, (y1p - cyp) / ry);
		float dTheta = AngleOf((-x1p - cxp) / rx, (-y1p - cyp) / ry) - theta1;
		if (!sweep && dTheta > 0) dTheta -= MathF.Tau;
		else if (sweep && dTheta < 0) dTheta += MathF.Tau;

		float maxRadius = PgMath.Max(rx, ry);
		// A chord spanning angle delta strays from its circle by r * (1 - cos(delta / 2));
		// equating that with tolerance gives delta. Example: r = 10 and tolerance 0.125 give
		// cos(delta / 2) = 0.9875, delta about 0.316, so a quarter arc needs 5 segments.
		float cosArg = PgMath.Clamp(1f - tolerance / PgMath.Max(maxRadius, 1e-6f), -1f, 1f);
		float deltaPerSegment = 2f * MathF.Acos(cosArg);
		if (deltaPerSegment < 0.01f)
			deltaPerSegment = 0.01f;
		int segments = (int)PgMath.Ceiling(PgMath.Abs(dTheta) / deltaPerSegment);
		if (segments < 1) segments = 1;
		if (segments > 720) segments = 720;
		// Interior samples only; the exact end point is pushed last so consecutive segments meet
		// without drift.
		for (int i = 1; i < segments; i++)
		{
			float t = theta1 + dTheta * (i / (float)segments);
			float ct = PgMath.Cos(t) * rx;
			float st = PgMath.Sin(t) * ry;
			sink.Push(new Vector2(cosP * ct - sinP * st + cx, sinP * ct + cosP * st + cy));
		}
		sink.Push(to);
	}

	private static float AngleOf(float x, float y)
	{
		return PgMath.Atan2(y, x);
	}

	/// <summary>Flattens an SVG path's d data into contour lists (one contour per subpath,
	/// polygonal input; curves are adaptively flattened by tolerance). Units are local to
	/// the element; the caller transforms the results.</summary>
	private static unsafe void FlattenPathData(ref SvgBuild b, View<char> d, float tolerance,
	                                           ref SvgContourList contours)
	{
		// State across commands: current point, start of the subpath for Z, and the last cubic and
		// quadratic controls for S and T reflection. collecting is true while a subpath's point
		// sink is open; commands before the first M move current but add no points.
		long pos = 0;
		char cmd = ' ';
		var current = Vector2.Zero;
		var subpathStart = Vector2.Zero;
		var lastC = Vector2.Zero;
		var lastQ = Vector2.Zero;
		var sink = default(SvgPointSink);
		bool collecting = false;

		while (pos < d.Count)
		{
			SkipSeparators(d, ref pos);
			if (pos >= d.Count)
				break;
			char ch = d[pos];
			char use;
			// Letters start a command; bare numbers repeat the previous one, and repeats after M
			// or m become L or l.
			if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z'))
			{
				use = ch;
				pos++;
			}
			else if (cmd == 'M')
				use = 'L';
			else if (cmd == 'm')
				use = 'l';
			else
			{
				// Numbers with no command before them, or after Z, end parsing; everything
				// collected so far is kept.
				if (cmd == ' ' || cmd == 'Z' || cmd == 'z')
					break;
				use = cmd; // implicit repeat
			}

			bool rel = use >= 'a' && use <= 'z';
			// Relative commands share the absolute code by upper-casing; rel then offsets each
			// coordinate by current.
			char U = rel ? (char)(use - 32) : use;
			bool ok = true;
			switch (U)
			{
				case 'M':
				{
					float x, y;
					if (!NextNumber(d, ref pos, out x) || !NextNumber(d, ref pos, out y))
					{
						ok = false;
						break;
					}
					// A new M ends the open subpath as an unclosed contour; a subpath of fewer
					// than two distinct points is dropped.
					if (collecting)
					{
						var closedStart = sink.End();
						if (closedStart.Count >= 2)
							contours.Add(b.Scratch, closedStart, false);
						collecting = false;
					}
					current = rel ? current + new Vector2(x, y) : new Vector2(x, y);
					subpathStart = current;
					sink.Begin(b.Scratch);
					sink.Push(current);
					collecting = true;
					break;
				}
				case 'L':
				{
					float x, y;
					if (!NextNumber(d, ref pos, out x) || !NextNumber(d, ref pos, out y))
					{
						ok = false;
						break;
					}
					current = rel ? current + new Vector2(x, y) : new Vector2(x, y);
					if (collecting) sink.Push(current);
					break;
				}
				case 'H':
				{
					float x;
					if (!NextNumber(d, ref pos, out x))
					{
						ok = false;
						break;
					}
					current = new Vector2(rel ? current.X + x : x, current.Y);
					if (collecting) sink.Push(current);
					break;
				}
				case 'V':
				{
					float y;
					if (!NextNumber(d, ref pos, out y))
					{
						ok = false;
						break;
					}
					current = new Vector2(current.X, rel ? current.Y + y : y);
					if (collecting) sink.Push(current);
					break;
				}
				case 'C':
				{
					float x1, y1, x2, y2, x, y;
					if (!NextNumber(d, ref pos, out x1) || !NextNumber(d, ref pos, out y1) ||
					    !NextNumber(d, ref pos, out x2) || !NextNumber(d, ref pos, out y2) ||
					    !NextNumber(d, ref pos, out x) || !NextNumber(d, ref pos, out y))
					{
						ok = false;
						break;
					}
					var c1 = new Vector2(x1, y1);
					var c2 = new Vector2(x2, y2);
					var end = new Vector2(x, y);
					if (rel)
					{
						c1 += current;
						c2 += current;
						end += current;
					}
					if (collecting) FlattenCubic(ref sink, current, c1, c2, end, tolerance, 0);
					lastC = c2;
					current = end;
					break;
				}
				case 'S':
				{
					float x2, y2, x, y;
					if (!NextNumber(d, ref pos, out x2) || !NextNumber(d, ref pos, out y2) ||
					    !NextNumber(d, ref pos, out x) || !NextNumber(d, ref pos, out y))
					{
						ok = false;
						break;
					}
					// Reflects the previous cubic control through current only when the previous
					// command was C or S, otherwise uses current. Example: after C 0 0 10 0 10 10,
					// lastC is (10, 0), so S reflects it to (10, 20).
					var c1 = (cmd == 'C' || cmd == 'c' || cmd == 'S' || cmd == 's') ? current + (current - lastC) : current;
					var c2 = new Vector2(x2, y2);
					var end = new Vector2(x, y);
					if (rel)
					{
						c2 += current;
						end += current;
					}
					if (collecting) FlattenCubic(ref sink, current, c1, c2, end, tolerance, 0);
					lastC = c2;
					current = end;
					break;
				}
				case 'Q':
				{
					float x1, y1, x, y;
					if (!NextNumber(d, ref pos, out x1) || !NextNumber(d, ref pos, out y1) ||
					    !NextNumber(d, ref pos, out x) || !NextNumber(d, ref pos, out y))
					{
						ok = false;
						break;
					}
					var c1 = new Vector2(x1, y1);
					var end = new Vector2(x, y);
					if (rel)
					{
						c1 += current;
						end += current;
					}
					if (collecting) FlattenQuadratic(ref sink, current, c1, end, tolerance);
					lastQ = c1;
					current = end;
					break;
				}
				case 'T':
				{
					float x, y;
					if (!NextNumber(d, ref pos, out x) || !NextNumber(d, ref pos, out y))
					{
						ok = false;
						break;
					}
					// Same reflection for quadratics, using lastQ from a preceding Q or T.
					var c1 = (cmd == 'Q' || cmd == 'q' || cmd == 'T' || cmd == 't') ? current + (current - lastQ) : current;
					var end = new Vector2(x, y);
					if (rel)
						end += current;
					if (collecting) FlattenQuadratic(ref sink, current, c1, end, tolerance);
					lastQ = c1;
					current = end;
					break;
				}
				case 'A':
				{
					float rx, ry, angle, x, y;
					bool largeArc, sweep;
					if (!NextNumber(d, ref pos, out rx) || !NextNumber(d, ref pos, out ry) ||
					    !NextNumber(d, ref pos, out angle) || !NextFlag(d, ref pos, out largeArc) ||
					    !NextFlag(d, ref pos, out sweep) || !NextNumber(d, ref pos, out x) ||
					    !NextNumber(d, ref pos, out y))
					{
						ok = false;
						break;
					}
					var end = new Vector2(x, y);
					if (rel)
						end += current;
					if (collecting) FlattenArc(ref sink, current, rx, ry, angle, largeArc, sweep, end, tolerance);
					current = end;
					break;
				}
				// Z closes the contour by marking it Closed rather than appending the start point,
				// and current returns to the subpath start.
				case 'Z':
					if (collecting)
					{
						var closed = sink.End();
						if (closed.Count >= 2)
							contours.Add(b.Scratch, closed, true);
						collecting = false;
					}
					current = subpathStart;
					break;
				// An unknown command letter ends parsing of the rest of the path.
				default:
					ok = false;
					break;
			}
			if (!ok)
				break;
			cmd = use;
		}

		// Data ending without Z leaves the last subpath as an open contour.
		if (collecting)
		{
			var open = sink.End();
			if (open.Count >= 2)
				contours.Add(b.Scratch, open, false);
		}
	}

	private static void BuildEllipseContour(ref SvgBuild b, float cx, float cy, float rx, float ry, float tolerance, ref SvgContourList contours)
	{
		// Samples the ellipse at N equal angles starting from the +x point, clockwise on screen
		// with y down; FlattenArc's tolerance rule picks N. Example: r = 10 and tolerance 0.125
		// give delta about 0.316 and N = 20; N stays within 8 to 720.
		if (rx <= 0 || ry <= 0)
			return;
		float maxR = PgMath.Max(rx, ry);
		float cosArg = PgMath.Clamp(1f - tolerance / maxR, -1f, 1f);
		float deltaPerSegment = 2f * MathF.Acos(cosArg);
		if (deltaPerSegment < 0.01f)
			deltaPerSegment = 0.01f;
		int N = (int)PgMath.Ceiling(MathF.Tau / deltaPerSegment);
		if (N < 8) N = 8;
		if (N > 720) N = 720;
		var sink = default(SvgPointSink);
		sink.Begin(b.Scratch);
		for (int i = 0; i < N; i++)
		{
			float t = i * (MathF.Tau / N);
			sink.Push(new Vector2(cx + PgMath.Cos(t) * rx, cy + PgMath.Sin(t) * ry));
		}
		contours.Add(b.Scratch, sink.End(), true);
	}

	private static unsafe void BuildRectContour(ref SvgBuild b, SvgXmlNode* node, float tolerance, ref SvgContourList contours)
	{
		// Rect attributes go through GetStyleProp, so CSS can set them, but ParseFloatOr ignores
		// units and percentages. A zero or negative width or height draws nothing.
		float x = ParseFloatOr(GetStyleProp(ref b, node, "x"), 0);
		float y = ParseFloatOr(GetStyleProp(ref b, node, "y"), 0);
		float w = ParseFloatOr(GetStyleProp(ref b, node, "width"), 0);
		float h = ParseFloatOr(GetStyleProp(ref b, node, "height"), 0);
		if (w <= 0 || h <= 0)
			return;

		var rxView = GetStyleProp(ref b, node, "rx");
		var ryView = GetStyleProp(ref b, node, "ry");
		float rx = ParseFloatOr(rxView, -1);
		float ry = ParseFloatOr(ryView, -1);
		// A missing rx or ry copies the other, then both are clamped to half the width and height.
		// Example: width 10, height 4 and rx 3 give rx 3 and ry 2.
		if (rx < 0 && ry >= 0) rx = ry;
		if (ry < 0 && rx >= 0) ry = rx;
		if (rx < 0) rx = 0;
		if (ry < 0) ry = 0;
		rx = PgMath.Min(rx, w * 0.5f);
		ry = PgMath.Min(ry, h * 0.5f);

		var sink = default(SvgPointSink);
		sink.Begin(b.Scratch);
		// Sharp corners when either radius is near zero: four points, top-left, top-right,
		// bottom-right, bottom-left.
		if (rx < 0.0001f || ry < 0.0001f)
		{
			sink.Push(new Vector2(x, y));
			sink.Push(new Vector2(x + w, y));
			sink.Push(new Vector2(x + w, y + h));
			sink.Push(new Vector2(x, y + h));
		}
		else
		{
			// Adapt the per-corner segment count to the tolerance.
			float maxR = PgMath.Max(rx, ry);
			float cosArg = PgMath.Clamp(1f - tolerance / maxR, -1f, 1f);
			float deltaPerSegment = 2f * MathF.Acos(cosArg);
			if (deltaPerSegment < 0.01f)
				deltaPerSegment = 0.01f;
			// Quarter-circle segment count from FlattenArc's tolerance rule, kept between 2 and
			// 180 per corner.
			int segPerCorner = (int)PgMath.Ceiling(MathF.Tau * 0.25f / deltaPerSegment);
			if (segPerCorner < 2) segPerCorner = 2;
			if (segPerCorner > 180) segPerCorner = 180;
			var c0 = new Vector2(x + rx, y + ry);
			var c1 = new Vector2(x + w - rx, y + ry);
			var c2 = new Vector2(x + w - rx, y + h - ry);
			var c3 = new Vector2(x + rx, y + h - ry);
			// Corners run top-left, top-right, bottom-right, bottom-left, the same turning order
			// as the sharp case. When a radius is exactly half the side, adjacent arc ends
			// coincide and SvgPointSink.Push drops the repeat.
			PushCornerArc(ref sink, c0, rx, ry, MathF.PI, MathF.PI * 1.5f, segPerCorner);
			PushCornerArc(ref sink, c1, rx, ry, MathF.PI * 1.5f, MathF.PI * 2f, segPerCorner);
			PushCornerArc(ref sink, c2, rx, ry, 0, MathF.PI * 0.5f, segPerCorner);
			PushCornerArc(ref sink, c3, rx, ry, MathF.PI * 0.5f, MathF.PI, segPerCorner);
		}
		contours.Add(b.Scratch, sink.End(), true);
	}

	private static void PushCornerArc(ref SvgPointSink sink, Vector2 center, float rx, float ry, float fromAngle, float toAngle, int segments)
	{
		// Pushes segments + 1 points including both ends of the arc; the straight sides come from
		// joining one corner's end to the next corner's start.
		for (int i = 0; i <= segments; i++)
		{
			float t = fromAngle + (toAngle - fromAngle) * (i / (float)segments);
			sink.Push(new Vector2(center.X + PgMath.Cos(t) * rx, center.Y + PgMath.Sin(t) * ry));
		}
	}

	private static unsafe void BuildPolyContour(ref SvgBuild b, SvgXmlNode* node, bool closed, ref SvgContourList contours)
	{
		// Reads x,y pairs from the points attribute, not through CSS, until a number is missing,
		// so a trailing odd number is ignored; a single point gives no contour.
		var points = GetAttrOf(node, "points");
		if (points.Count == 0)
			return;
		var sink = default(SvgPointSink);
		sink.Begin(b.Scratch);
		long pos = 0;
		while (true)
		{
			float x, y;
			if (!NextNumber(points, ref pos, out x) || !NextNumber(points, ref pos, out y))
				break;
			sink.Push(new Vector2(x, y));
		}
		var contour = sink.End();
		if (contour.Count >= 2)
			contours.Add(b.Scratch, contour, closed);
	}

	/// <summary>Flattens a geometry element into local-unit contours. Returns false if the
	/// tag isn't geometry or no contour was produced.</summary>
	private static unsafe bool BuildElementContours(ref SvgBuild b, SvgXmlNode* node, float tolerance, ref SvgContourList contours)
	{
		// Flattens only the element's own geometry in local units; style, transform and stroke are
		// applied by the caller. line reads raw attributes, while rect, circle and ellipse go
		// through GetStyleProp.
		switch (node->Tag)
		{
			case SvgTag.Path:
				var d = GetAttrOf(node, "d");
				if (d.Count > 0)
					FlattenPathData(ref b, d, tolerance, ref contours);
				break;
			case SvgTag.Rect:
				BuildRectContour(ref b, node, tolerance, ref contours);
				break;
			case SvgTag.Circle:
			{
				float r = ParseFloatOr(GetStyleProp(ref b, node, "r"), 0);
				BuildEllipseContour(ref b,
					ParseFloatOr(GetStyleProp(ref b, node, "cx"), 0),
					ParseFloatOr(GetStyleProp(ref b, node, "cy"), 0),
					r, r, tolerance, ref contours);
				break;
			}
			case SvgTag.Ellipse:
				BuildEllipseContour(ref b,
					ParseFloatOr(GetStyleProp(ref b, node, "cx"), 0),
					ParseFloatOr(GetStyleProp(ref b, node, "cy"), 0),
					ParseFloatOr(GetStyleProp(ref b, node, "rx"), 0),
					ParseFloatOr(GetStyleProp(ref b, node, "ry"), 0),
					tolerance, ref contours);
				break;
			case SvgTag.Line:
			{
				var sink = default(SvgPointSink);
				sink.Begin(b.Scratch);
				sink.Push(new Vector2(ParseFloatOr(GetAttrOf(node, "x1"), 0), ParseFloatOr(GetAttrOf(node, "y1"), 0)));
				sink.Push(new Vector2(ParseFloatOr(GetAttrOf(node, "x2"), 0), ParseFloatOr(GetAttrOf(node, "y2"), 0)));
				var contour = sink.End();
				// A zero-length line collapses to one point in the sink and adds nothing.
				if (contour.Count == 2)
					contours.Add(b.Scratch, contour, false);
				break;
			}
			case SvgTag.Polyline:
				BuildPolyContour(ref b, node, false, ref contours);
				break;
			case SvgTag.Polygon:
				BuildPolyContour(ref b, node, true, ref contours);
				break;
			default:
				return false;
		}
		// Callers pass an empty list, so this reports whether this element produced any contour.
		return contours.Count > 0;
	}

	private static unsafe void TransformContours(ref SvgContourList contours, in Matrix4x4 matrix)
	{
		// Transforms points in place in their scratch storage; nothing is copied, so the local
		// coordinates are gone afterwards.
		var contour = contours.First;
		while (contour != null)
		{
			var p = contour->Points.Ptr;
			for (var end = p + contour->Points.Count; p < end; p++)
				*p = PgMath.TransformPoint(*p, in matrix);
			contour = contour->Next;
		}
	}

	//////////////////////////////////////////////////////////////////////////
	// Stroke expansion

	private static unsafe void BuildStrokeContours(ref SvgBuild b, ref SvgContourList source, float halfWidth, int lineCap, int lineJoin, float miterLimit, View<char> dashArray, float dashOffset, float tolerance, ref SvgContourList result)
	{
		// Turns each source contour into closed, equally oriented pieces (edge quads, joins, caps)
		// in result; filling them with the non-zero rule then gives their union as the stroke
		// outline.
		if (halfWidth <= 0)
			return;
		float* dashes = null;
		int dashCount = 0;
		float dashSum = 0;
		// Dash lengths go into scratch with room for twice as many entries, so an odd list can be
		// doubled in place.
		if (dashArray.Count > 0 && !Eq(Trim(dashArray), "none"))
		{
			int n = CountNumbers(dashArray);
			if (n > 0)
			{
				dashes = b.Scratch.PushArray<float>(n * 2).Ptr;
				dashCount = ParseNumbers(dashArray, dashes, n);
				for (int i = 0; i < dashCount; i++)
				{
					// A negative entry turns dashing off; so does a total length of zero.
					if (dashes[i] < 0)
					{
						dashCount = 0;
						break;
					}
					dashSum += dashes[i];
				}
				if (dashSum <= 0)
					dashCount = 0;
				// An odd list is repeated once: 5 3 2 becomes 5 3 2 5 3 2 with dashSum 20, so even
				// indexes are dashes and odd ones gaps.
				if ((dashCount & 1) == 1)
				{
					// SVG rule: odd dash list repeats once.
					for (int i = 0; i < dashCount; i++)
						dashes[dashCount + i] = dashes[i];
					dashCount *= 2;
					dashSum *= 2;
				}
			}
		}
		var contour = source.First;
		while (contour != null)
		{
			// Each contour keeps its Closed flag, so closed contours get joins all round and no
			// caps.
			if (contour->Points.Count >= 2)
			{
				if (dashCount > 0)
					StrokeDashedPolyline(ref b, contour->Points, contour->Closed, halfWidth, lineCap, lineJoin, miterLimit, dashes, dashCount, dashSum, dashOffset, tolerance, ref result);
				else
					StrokePolyline(ref b, contour->Points, contour->Closed, halfWidth, lineCap, lineJoin, miterLimit, tolerance, ref result);
			}
			contour = contour->Next;
		}
	}

	private static unsafe void StrokeDashedPolyline(ref SvgBuild b, View<Vector2> points, bool closed, float halfWidth, int lineCap, int lineJoin, float miterLimit, float* dashes, int dashCount, float dashSum, float dashOffset, float tolerance, ref SvgContourList result)
	{
		// Normalize dashOffset into a full dash pattern.
		float remaining = dashOffset - PgMath.Floor(dashOffset / dashSum) * dashSum;
		// Example: dashes 5 3 with offset 7: remaining starts at 7, the 5 dash is consumed,
		// leaving 2 units into the 3 gap, so the first dash starts 1 unit along. A negative offset
		// was already moved into [0, dashSum) by the floor above.
		int dashIndex = 0;
		while (remaining >= dashes[dashIndex])
		{
			remaining -= dashes[dashIndex];
			dashIndex = (dashIndex + 1) % dashCount;
		}
		// Even entries are dashes, odd entries gaps.
		bool inDash = (dashIndex & 1) == 0;

		// Walk from vertex to vertex, emitting alternating dash/gap runs. The current run is
		// the open polyline being assembled for the active dash; it continues across vertices
		// until the dash ends.
		var run = default(SvgPointSink);
		bool runOpen = false;
		if (inDash)
		{
			run.Begin(b.Scratch);
			run.Push(points[0]);
			runOpen = true;
		}

		// A closed contour adds the edge from the last point back to the first; dashes carry on
		// across vertices, so a dash bending round a corner keeps that corner.
		long edgeCount = closed ? points.Count : points.Count - 1;
		for (long e = 0; e < edgeCount; e++)
		{
			var from = points[e];
			var to = points[(e + 1) % points.Count];
			float segLen = (to - from).Length();
			if (segLen < 1e-7f)
				continue;
			float travelled = 0;
			while (travelled < segLen)
			{
				// Each step advances to whichever ends first: the current dash or gap entry, or
				// the segment.
				float runLeft = dashes[dashIndex] - remaining;
				float segLeft = segLen - travelled;
				float step = PgMath.Min(runLeft, segLeft);
				travelled += step;
				remaining += step;
				var step_end = from + (to - from) * (travelled / segLen);
				// Points are recorded while inside a dash, so a vertex reached mid-dash becomes a
				// point of the run.
				if (runOpen)
					run.Push(step_end);
				// The small tolerance lets a run that ends on a vertex switch state there instead
				// of leaving a sliver for the next edge.
				if (remaining >= dashes[dashIndex] - 1e-7f)
				{
					// Dash run ended at this exact point.
					if (runOpen)
					{
						// Each dash is stroked as an open polyline with caps, so a dash that runs
						// past the start of a closed contour is drawn as two separate pieces.
						var piece = run.End();
						if (piece.Count >= 2)
							StrokePolyline(ref b, piece, false, halfWidth, lineCap, lineJoin, miterLimit, tolerance, ref result);
						runOpen = false;
					}
					else
					{
						run.Begin(b.Scratch);
						run.Push(step_end);
						runOpen = true;
					}
					remaining = 0;
					dashIndex = (dashIndex + 1) % dashCount;
				}
			}
		}
		if (runOpen)
		{
			var piece = run.End();
			if (piece.Count >= 2)
				StrokePolyline(ref b, piece, false, halfWidth, lineCap, lineJoin, miterLimit, tolerance, ref result);
		}
	}

	private static void StrokePolyline(ref SvgBuild b, View<Vector2> points, bool closed, float halfWidth, int lineCap, int lineJoin, float miterLimit, float tolerance, ref SvgContourList result)
	{
		// A closed contour repeating its first point at the end would give a zero-length closing
		// edge and a degenerate join, so the copy is left out.
		long pointCount = points.Count;
		if (closed && pointCount >= 2 && points[0] == points[pointCount - 1])
			pointCount--; // explicit closing point duplicated
		if (pointCount < 2)
		{
			// Single point: only round caps produce geometry.
			if (points.Count >= 1 && lineCap == 1)
				AddCircleContour(ref b, points[0], halfWidth, tolerance, ref result);
			return;
		}

		// 1) Edge bodies.
		long edges = closed ? pointCount : pointCount - 1;
		// One quad per edge: the segment offset by halfWidth to both sides; zero-length edges are
		// skipped.
		for (long edge = 0; edge < edges; edge++)
		{
			var from = points[edge];
			var to = points[(edge + 1) % pointCount];
			var d = to - from;
			float len = d.Length();
			if (len < 1e-7f)
				continue;
			var normal = new Vector2(-d.Y / len, d.X / len) * halfWidth;
			var sink = default(SvgPointSink);
			sink.Begin(b.Scratch);
			sink.Push(from + normal);
			sink.Push(to + normal);
			sink.Push(to - normal);
			sink.Push(from - normal);
			AddNormalizedContour(ref b, sink.End(), ref result);
		}

		// 2) Joins at every interior vertex (and at the wrap vertex when closed).
		long joinCount = closed ? pointCount : pointCount - 2;
		// Open polylines get joins at points 1 to n-2; closed ones at every point, starting at
		// index 1 and wrapping to 0 last.
		for (long j = 0; j < joinCount; j++)
		{
			long at = closed ? (j + 1) % pointCount : j + 1;
			var prev = points[(at - 1 + pointCount) % pointCount];
			var cur = points[at];
			var next = points[(at + 1) % pointCount];
			AddJoinContour(ref b, prev, cur, next, halfWidth, lineJoin, miterLimit, tolerance, ref result);
		}

		// 3) Caps on open polylines.
		if (!closed && lineCap != 0)
		{
			// Cap direction comes from the neighbouring point, so each cap extends outward from
			// its end; a cap value of 0 adds no geometry.
			AddCapContour(ref b, points[1], points[0], halfWidth, lineCap, tolerance, ref result);
			AddCapContour(ref b, points[pointCount - 2], points[pointCount - 1], halfWidth, lineCap, tolerance, ref result);
		}
	}

	private static unsafe void AddCircleContour(ref SvgBuild b, Vector2 center, float radius, float tolerance, ref SvgContourList result)
	{
		// Reuses the ellipse sampler for round caps on isolated points and orients the circle like
		// every other stroke piece.
		var one = default(SvgContourList);
		BuildEllipseContour(ref b, center.X, center.Y, radius, radius, tolerance, ref one);
		if (one.First != null)
			AddNormalizedContour(ref b, one.First->Points, ref result);
	}

	private static void AddJoinContour(ref SvgBuild b, Vector2 prev, Vector2 at, Vector2 next, float halfWidth, int lineJoin, float miterLimit, float tolerance, ref SvgContourList result)
	{
		// Builds a fan from the vertex to the two outer offset corners on the outside of the turn,
		// filled in by arc points, a miter tip or nothing. The inner side needs no piece because
		// the two edge quads already overlap there.
		var inDir = at - prev;
		var outDir = next - at;
		float inLen = inDir.Length();
		float outLen = outDir.Length();
		if (inLen < 1e-7f || outLen < 1e-7f)
			return;
		inDir *= 1f / inLen;
		outDir *= 1f / outLen;
		float cross = inDir.X * outDir.Y - inDir.Y * outDir.X;
		// Nearly straight continuations need no join; a full reversal also has a zero cross
		// product and gets none.
		if (PgMath.Abs(cross) < 1e-6f)
			return; // collinear

		// Outward normals per side.
		var inNormal = cross > 0 ? new Vector2(inDir.Y, -inDir.X) : new Vector2(-inDir.Y, inDir.X);
		// Normals are taken on the side away from the turn; e.g. inDir (1, 0) and outDir (0, 1)
		// give cross 1 and normals (0, -1) and (1, 0), the outer corner.
		var outNormal = cross > 0 ? new Vector2(outDir.Y, -outDir.X) : new Vector2(-outDir.Y, outDir.X);
		var p0 = at + inNormal * halfWidth;
		var p1 = at + outNormal * halfWidth;

		var sink = default(SvgPointSink);
		sink.Begin(b.Scratch);
		sink.Push(at);
		sink.Push(p0);
		if (lineJoin == 1)
		{
			// Round: arc from p0 to p1 around the vertex.
			float a0 = PgMath.Atan2(inNormal.Y, inNormal.X);
			float a1 = PgMath.Atan2(outNormal.Y, outNormal.X);
			float span = a1 - a0;
			while (span > MathF.PI) span -= MathF.Tau;
			while (span < -MathF.PI) span += MathF.Tau;
			// Arc steps follow FlattenArc's tolerance rule, with at least 0.05 radians per step
			// and at most 90 steps.
			float cosArg = PgMath.Clamp(1f - tolerance / PgMath.Max(halfWidth, 1e-6f), -1f, 1f);
			float delta = 2f * MathF.Acos(cosArg);
			if (delta < 0.05f) delta = 0.05f;
			int n = (int)PgMath.Ceiling(PgMath.Abs(span) / delta);
			if (n > 90) n = 90;
			for (int i = 1; i < n; i++)
			{
				float t = a0 + span * (i / (float)n);
				sink.Push(at + new Vector2(PgMath.Cos(t), PgMath.Sin(t)) * halfWidth);
			}
		}
		else if (lineJoin == 0)
		{
			// Miter: bisector extension, limited by miterLimit; otherwise falls back to bevel.
			var bisector = inNormal + outNormal;
			float bl = bisector.Length();
			if (bl > 1e-7f)
			{
				bisector *= 1f / bl;
				// sinHalf is the cosine of half the angle between the normals, which equals the
				// sine of half the angle between the segments, and the miter ratio is its
				// reciprocal. Example: a right-angle turn gives sinHalf 0.707 and ratio 1.414,
				// below the default limit 4, so the tip lands on the square corner.
				float sinHalf = Vector2.Dot(bisector, inNormal);
				if (sinHalf > 1e-7f)
				{
					float miter = 1f / sinHalf;
					// Over the limit no tip is pushed, and the fan at, p0, p1 forms a bevel.
					if (miter <= miterLimit)
						sink.Push(at + bisector * (halfWidth * miter));
				}
			}
		}
		// Bevel: just the two outer corners.
		sink.Push(p1);
		AddNormalizedContour(ref b, sink.End(), ref result);
	}

	private static void AddCapContour(ref SvgBuild b, Vector2 from, Vector2 endPoint, float halfWidth, int lineCap, float tolerance, ref SvgContourList result)
	{
		// d points from the neighbour to the end, so both cap shapes extend past the end along d.
		var d = endPoint - from;
		float len = d.Length();
		if (len < 1e-7f)
			return;
		d *= 1f / len;
		var normal = new Vector2(-d.Y, d.X);

		var sink = default(SvgPointSink);
		sink.Begin(b.Scratch);
		// Value 2 draws the square cap; any other non-zero value that reaches here draws the round
		// one.
		if (lineCap == 2)
		{
			// Square cap: extend by halfWidth beyond the endpoint.
			sink.Push(endPoint + normal * halfWidth);
			sink.Push(endPoint + (normal + d) * halfWidth);
			sink.Push(endPoint + (d - normal) * halfWidth);
			sink.Push(endPoint - normal * halfWidth);
		}
		else
		{
			// Round cap: half-arc beyond the endpoint.
			float startAngle = PgMath.Atan2(normal.Y, normal.X);
			// Half circle from the +normal side through direction d to the -normal side: t falls
			// by pi from the normal's angle, in 4 to 180 steps.
			float cosArg = PgMath.Clamp(1f - tolerance / PgMath.Max(halfWidth, 1e-6f), -1f, 1f);
			float delta = 2f * MathF.Acos(cosArg);
			if (delta < 0.05f) delta = 0.05f;
			int n = (int)PgMath.Ceiling(MathF.PI / delta);
			if (n < 4) n = 4;
			if (n > 180) n = 180;
			for (int i = 0; i <= n; i++)
			{
				float t = startAngle - MathF.PI * (i / (float)n);
				sink.Push(endPoint + new Vector2(PgMath.Cos(t), PgMath.Sin(t)) * halfWidth);
			}
		}
		AddNormalizedContour(ref b, sink.End(), ref result);
	}

	/// <summary>Reverses the point order if the signed (shoelace) area is negative, then adds
	/// the contour as closed.</summary>
	private static void AddNormalizedContour(ref SvgBuild b, View<Vector2> points, ref SvgContourList result)
	{
		// Fewer than three points enclose no area and are dropped.
		if (points.Count < 3)
			return;
		// Shoelace sum in double, twice the signed area; a negative sum means the other
		// orientation, so the points are reversed in place in scratch. Giving every stroke piece
		// the same orientation makes overlaps add winding instead of cancelling.
		double area = 0;
		for (long i = 0; i < points.Count; i++)
		{
			var p = points[i];
			var q = points[(i + 1) % points.Count];
			area += (double)p.X * q.Y - (double)q.X * p.Y;
		}
		if (area < 0)
		{
			for (long i = 0, j = points.Count - 1; i < j; i++, j--)
			{
				var t = points[i];
				points[i] = points[j];
				points[j] = t;
			}
		}
		result.Add(b.Scratch, points, true);
	}

	//////////////////////////////////////////////////////////////////////////
	// Fill tessellation

	/// <summary>Pushes one edge per non-horizontal contour segment, stored top to bottom;
	/// Dir is +1 for segments going down (increasing y) and -1 for segments going up.</summary>
	private static unsafe void AddContourEdges(ref SvgSink<SvgChanEdge> sink, ref SvgContourList contours, int channel)
	{
		// Every contour is treated as closed, its last point joining the first, whatever its
		// Closed flag says, so open paths are filled as if closed.
		var contour = contours.First;
		while (contour != null)
		{
			var pts = contour->Points;
			for (long i = 0; i < pts.Count; i++)
			{
				var p0 = pts[i];
				var p1 = pts[(i + 1) % pts.Count];
				// Horizontal segments are dropped here; EmitHorizontalCaps rebuilds horizontal
				// boundaries later.
				if (p0.Y == p1.Y)
					continue; // horizontal edges contribute nothing to winding
				var edge = default(SvgChanEdge);
				if (p0.Y < p1.Y) // going down
				{
					edge.X0 = p0.X; edge.Y0 = p0.Y;
					edge.X1 = p1.X; edge.Y1 = p1.Y;
					edge.Dir = 1;
				}
				else // going up
				{
					edge.X0 = p1.X; edge.Y0 = p1.Y;
					edge.X1 = p0.X; edge.Y1 = p0.Y;
					edge.Dir = -1;
				}
				edge.Channel = channel;
				sink.Push(edge);
			}
			contour = contour->Next;
		}
	}

	private static float EdgeXAt(in SvgChanEdge edge, double y)
	{
		// x of the edge at height y, with t clamped so heights just outside the edge, within
		// boundary tolerances, stay on its end points. The division is safe because horizontal
		// edges are never stored.
		double t = (y - edge.Y0) / ((double)edge.Y1 - edge.Y0);
		if (t < 0) t = 0;
		if (t > 1) t = 1;
		return (float)(edge.X0 + ((double)edge.X1 - edge.X0) * t);
	}

	private static bool ApplyFillRule(int rule, int winding)
	{
		// Rule value 1 tests the parity of the winding number, any other value tests for non-zero;
		// e.g. winding 2 is inside under non-zero but outside under parity.
		if (rule == 1)
			return (winding & 1) != 0;
		return winding != 0;
	}

	/// <summary>Evaluates the path's fill rule AND every clip layer's own rule.
	/// winding[0] is the path; winding[1..2] are clip layers, winding[3] the exclude channel.</summary>
	private static unsafe bool TessIsInside(int* winding, in SvgTessRules rules)
	{
		// A point is inside only if every active channel agrees; the exclude channel removes any
		// area where its winding is non-zero.
		if (!ApplyFillRule(rules.FillRule, winding[0]))
			return false;
		if (rules.HasClip1 && !ApplyFillRule(rules.Clip1Rule, winding[1]))
			return false;
		if (rules.HasClip2 && !ApplyFillRule(rules.Clip2Rule, winding[2]))
			return false;
		if (rules.HasExclude && winding[3] != 0)
			return false;
		return true;
	}

	/// <summary>Sorts edge indices by their keys: insertion sort for small inputs, otherwise an
	/// explicit-stack median-of-three quicksort with insertion sort for ranges below 16.</summary>
	private static unsafe void SortIndicesByKey(int* indices, float* keys, int count)
	{
		// Sorts the index array, not the keys, which are looked up through each index; used for
		// edges by top y and for active edges by x at mid-slab.
		if (count < 24)
		{
			for (int i = 1; i < count; i++)
			{
				int index = indices[i];
				float key = keys[index];
				int j = i - 1;
				while (j >= 0 && keys[indices[j]] > key)
				{
					indices[j + 1] = indices[j];
					j--;
				}
				indices[j + 1] = index;
			}
			return;
		}
		// 128 ints hold 64 lo/hi pairs; pushing only the larger side keeps the stack depth
		// logarithmic in count.
		var stack = stackalloc int[128];
		int sp = 0;
		stack[sp++] = 0;
		stack[sp++] = count - 1;
		while (sp > 0)
		{
			int hi = stack[--sp];
			int lo = stack[--sp];
			while (lo < hi)
			{
				if (hi - lo < 16)
				{
					for (int i = lo + 1; i <= hi; i++)
					{
						int index = indices[i];
						float key = keys[index];
						int j = i - 1;
						while (j >= lo && keys[indices[j]] > key) { indices[j + 1] = indices[j]; j--; }
						indices[j + 1] = index;
					}
					break;
				}
				// Median-of-three pivot selection.
				int mid = lo + ((hi - lo) >> 1);
				// Orders lo, mid and hi so the pivot is their median, which avoids worst-case
				// splits on already sorted input.
				if (keys[indices[mid]] < keys[indices[lo]]) { int t = indices[mid]; indices[mid] = indices[lo]; indices[lo] = t; }
				if (keys[indices[hi]] < keys[indices[lo]]) { int t = indices[hi]; indices[hi] = indices[lo]; indices[lo] = t; }
				if (keys[indices[hi]] < keys[indices[mid]]) { int t = indices[hi]; indices[hi] = indices[mid]; indices[mid] = t; }
				float pivot = keys[indices[mid]];
				int i2 = lo, j2 = hi;
				// Hoare-style partition: afterwards indices[lo..j2] have keys <= pivot and
				// indices[i2..hi] keys >= pivot.
				while (true)
				{
					while (keys[indices[i2]] < pivot) i2++;
					while (keys[indices[j2]] > pivot) j2--;
					if (i2 <= j2)
					{
						int t = indices[i2]; indices[i2] = indices[j2]; indices[j2] = t;
						i2++; j2--;
					}
					if (i2 > j2) break;
				}
				// Push the larger side, loop on the smaller (bounded stack).
				if (j2 - lo < hi - i2)
				{
					if (i2 < hi && sp + 2 <= 128) { stack[sp++] = i2; stack[sp++] = hi; }
					hi = j2;
				}
				else
				{
					if (lo < j2 && sp + 2 <= 128) { stack[sp++] = lo; stack[sp++] = j2; }
					lo = i2;
				}
			}
		}
	}

	private static unsafe void SortFloats(float* values, int count)
	{
		// Plain insertion sort; SortFloatsLarge calls it for short arrays.
		for (int i = 1; i < count; i++)
		{
			float value = values[i];
			int j = i - 1;
			while (j >= 0 && values[j] > value)
			{
				values[j + 1] = values[j];
				j--;
			}
			values[j + 1] = value;
		}
	}

	/// <summary>Slab tessellation of channel edges (0 = path, 1-2 = clip layers, 3 = exclude):
	/// slab boundaries are placed at edge endpoints and edge-edge crossings; within each slab the
	/// active edges are sorted by x and every inside span becomes a trapezoid (one or two
	/// triangles). Span outlines and horizontal caps are returned as boundary segment pairs.</summary>
	private static unsafe void Tessellate(ref SvgBuild b, View<SvgChanEdge> edges, in SvgTessRules rules, out View<SvgTri> tris, out View<Vector2> boundary)
	{
		// Path, clip, exclude and viewport edges share one sweep, so clipping happens through the
		// per-channel inside test rather than by cutting polygons. The output views live in
		// scratch and are valid only until the caller rewinds it.
		tris = default;
		boundary = default;

		int edgeCount = (int)edges.Count;
		if (edgeCount == 0)
			return;

		// 1) Slab boundaries: edge endpoints plus edge-edge crossings.
		var candidates = default(SvgSink<float>);
		// Every endpoint height is a candidate boundary, and the pairwise pass below adds crossing
		// heights, so inside each resulting slab no two edges swap order.
		candidates.Begin(b.Scratch);
		for (int i = 0; i < edgeCount; i++)
		{
			candidates.Push(edges[i].Y0);
			candidates.Push(edges[i].Y1);
		}
		for (int i = 0; i < edgeCount; i++)
		{
			ref var a = ref edges[i];
			for (int j = i + 1; j < edgeCount; j++)
			{
				ref var c = ref edges[j];
				// Quick rejects: no shared y range, or x ranges that do not overlap.
				if (c.Y0 >= a.Y1 || a.Y0 >= c.Y1)
					continue;
				float xMinA = a.X0 < a.X1 ? a.X0 : a.X1;
				float xMaxA = a.X0 < a.X1 ? a.X1 : a.X0;
				float xMinB = c.X0 < c.X1 ? c.X0 : c.X1;
				float xMaxB = c.X0 < c.X1 ? c.X1 : c.X0;
				if (xMinB > xMaxA + 1e-5f || xMinA > xMaxB + 1e-5f)
					continue;
				double dx1 = (double)a.X1 - a.X0, dy1 = (double)a.Y1 - a.Y0;
				double dx2 = (double)c.X1 - c.X0, dy2 = (double)c.Y1 - c.Y0;
				double denom = dx1 * dy2 - dy1 * dx2;
				// Parallel edges have no single crossing point.
				if (denom > -1e-12 && denom < 1e-12)
					continue;
				double rx = (double)c.X0 - a.X0;
				double ry = (double)c.Y0 - a.Y0;
				// t and u are the parameters along a and c; crossings at or near either end are
				// skipped because endpoints are already candidates.
				double t = (rx * dy2 - ry * dx2) / denom;
				double u = (rx * dy1 - ry * dx1) / denom;
				if (t <= 1e-6 || t >= 1 - 1e-6 || u <= 1e-6 || u >= 1 - 1e-6)
					continue;
				float y = (float)(a.Y0 + t * dy1);
				if (y > a.Y0 + 1e-5f && y < a.Y1 - 1e-5f && y > c.Y0 + 1e-5f && y < c.Y1 - 1e-5f)
					candidates.Push(y);
			}
		}
		var boundaries = candidates.End();
		int count = (int)boundaries.Count;
		SortFloatsLarge(boundaries.Ptr, count);
		int merged = 0;
		for (int i = 0; i < count; i++)
		{
			// Sorted heights closer than 1e-5 are merged, keeping the first; fewer than two
			// distinct heights leave no slab.
			if (merged == 0 || boundaries[i] > boundaries[merged - 1] + 1e-5f)
				boundaries[merged++] = boundaries[i];
		}
		if (merged < 2)
			return;

		// 2) Slab walk with edge indices ordered by y0.
		var order = b.Scratch.PushArray<int>(edgeCount);
		// Edges are admitted in order of top y, so a single forward pointer, sortPtr, admits each
		// edge once.
		var keys  = b.Scratch.PushArray<float>(edgeCount);
		for (int i = 0; i < edgeCount; i++)
		{
			order[i] = i;
			keys[i] = edges[i].Y0;
		}
		SortIndicesByKey(order.Ptr, keys.Ptr, edgeCount);

		var active   = b.Scratch.PushArray<int>(edgeCount);
		var xTop     = b.Scratch.PushArray<float>(edgeCount);
		var xBot     = b.Scratch.PushArray<float>(edgeCount);
		var xMid     = b.Scratch.PushArray<float>(edgeCount);
		var midOrder = b.Scratch.PushArray<int>(edgeCount);
		// Each span needs an entering and a leaving edge, so a slab has at most edgeCount / 2
		// spans; four floats per span hold the top and bottom x of its left and right sides.
		var spans    = b.Scratch.PushArray<float>((edgeCount / 2 + 2) * 4);
		int activeCount = 0;
		int sortPtr = 0;

		// slabTris collects triangles, slabBounds the directed side segments as point pairs, and
		// metaSink a flat record per slab for EmitHorizontalCaps: yTop, yBot, span count, then
		// four floats per span.
		var slabTris   = default(SvgChunkedSink<SvgTri>);  slabTris.Begin(b.Scratch);
		var slabBounds = default(SvgChunkedSink<Vector2>);  slabBounds.Begin(b.Scratch);
		var metaSink   = default(SvgChunkedSink<float>);    metaSink.Begin(b.Scratch);

		int* channelWinding = stackalloc int[4];

		for (int slab = 0; slab < merged - 1; slab++)
		{
			double yTop = boundaries[slab];
			double yBot = boundaries[slab + 1];
			// Slabs thinner than 5e-7 are skipped without a record; EmitHorizontalCaps still
			// treats their neighbours as touching.
			if (yBot - yTop < 5e-7)
				continue;

			// Retire edges that ended at or above this slab's top.
			for (int i = activeCount - 1; i >= 0; i--)
			{
				// Swap-removal breaks the ordering, which does no harm because active edges are
				// re-sorted by x in every slab.
				if (edges[active[i]].Y1 <= yTop + 1e-5f)
				{
					active[i] = active[activeCount - 1];
					activeCount--;
				}
			}

			// Admit new edges (sorted by y0, so a forward scan suffices).
			while (sortPtr < edgeCount && edges[order[sortPtr]].Y0 <= yTop + 1e-5f)
			{
				int idx = order[sortPtr];
				sortPtr++;
				// Edges ending at or above the slab top are passed over and never become active.
				if (edges[idx].Y1 > yTop + 1e-5f)
					active[activeCount++] = idx;
			}

			// An empty slab's record has zero spans, so the caps of the slabs on either side are
			// emitted in full.
			if (activeCount == 0)
			{
				// No active edges: record an empty slab.
				float f = (float)yTop; metaSink.Push(f); f = (float)yBot; metaSink.Push(f); f = 0; metaSink.Push(f);
			}
			else
			{
				// No edges cross inside the slab, so their order at mid-height holds for the whole
				// slab, and sorting at mid-height avoids ties where edges meet at the top or
				// bottom.
				double mid = (yTop + yBot) * 0.5;
				for (int i = 0; i < activeCount; i++)
				{
					int idx = active[i];
					xTop[idx] = EdgeXAt(edges[idx], yTop);
					xBot[idx] = EdgeXAt(edges[idx], yBot);
					xMid[idx] = EdgeXAt(edges[idx], mid);
					midOrder[i] = idx;
				}
				SortIndicesByKey(midOrder.Ptr, xMid.Ptr, activeCount);

				channelWinding[0] = 0; channelWinding[1] = 0; channelWinding[2] = 0; channelWinding[3] = 0;
				bool wasInside = false;
				float chordL = 0, chordR = 0;
				int splits = 0;
				for (int i = 0; i < activeCount; i++)
				{
					int idx = midOrder[i];
					// Crossing an edge from left to right adds its Dir to its channel, and inside
					// or outside is re-evaluated after each edge.
					channelWinding[edges[idx].Channel] += edges[idx].Dir;
					bool nowInside = TessIsInside(channelWinding, in rules);
					if (nowInside != wasInside)
					{
						wasInside = nowInside;
						float tx = xTop[idx], bx = xBot[idx];
						// Entering: remember the left side's top and bottom x.
						if (nowInside)
						{
							chordL = tx;
							chordR = bx;
						}
						else
						{
							// Leaving: the span is the trapezoid between the remembered left side
							// and this edge. Zero width at the top or bottom makes it one
							// triangle; zero width at both drops it.
							bool degTop = tx - chordL < 1e-5f;
							bool degBot = bx - chordR < 1e-5f;
							if (!(degTop && degBot))
							{
								Vector2 tl = new Vector2(chordL, (float)yTop);
								Vector2 tr = new Vector2(tx, (float)yTop);
								Vector2 br = new Vector2(bx, (float)yBot);
								Vector2 bl = new Vector2(chordR, (float)yBot);
								SvgTri t0;
								if (degTop)
								{
									t0.A = tl; t0.B = br; t0.C = bl;
									slabTris.Push(t0);
								}
								else if (degBot)
								{
									t0.A = tl; t0.B = tr; t0.C = bl;
									slabTris.Push(t0);
								}
								else
								{
									t0.A = tl; t0.B = tr; t0.C = br;
									slabTris.Push(t0);
									t0.A = tl; t0.B = br; t0.C = bl;
									slabTris.Push(t0);
								}
								// Sides are stored as directed pairs, the left side going up (bl
								// to tl) and the right side going down (tr to br); with top caps
								// running right and bottom caps running left, each outline runs
								// clockwise on screen, which OutwardNormal relies on.
								slabBounds.Push(bl);
								slabBounds.Push(tl);
								slabBounds.Push(tr);
								slabBounds.Push(br);
								spans[splits * 4] = chordL;
								spans[splits * 4 + 1] = tx;
								spans[splits * 4 + 2] = chordR;
								spans[splits * 4 + 3] = bx;
								splits++;
							}
						}
					}
				}

				float boundaryFloat = (float)yTop; metaSink.Push(boundaryFloat);
				boundaryFloat = (float)yBot; metaSink.Push(boundaryFloat);
				boundaryFloat = splits; metaSink.Push(boundaryFloat);
				for (int i = 0; i < splits * 4; i++) metaSink.Push(spans[i]);
			}
		}

		// Caps go into the same boundary sink after all slabs, so the boundary lists side segments
		// first and horizontal caps after them.
		var slabMeta = metaSink.Materialize();
		EmitHorizontalCaps(ref slabBounds, slabMeta);

		tris = slabTris.Materialize();
		boundary = slabBounds.Materialize();
	}

	/// <summary>Emits the horizontal boundary segments of every slab's spans: each top edge
	/// minus the bottom edges of the adjoining slab above, and each bottom edge minus the top
	/// edges of the adjoining slab below.</summary>
	private static void EmitHorizontalCaps(ref SvgChunkedSink<Vector2> boundarySink, View<float> meta)
	{
		// A horizontal stretch of a span is boundary unless the touching slab has a span over it.
		// Example: a slab whose bottom span is [0, 10] above a slab whose top span is [0, 6]
		// yields only [6, 10] at the shared height, running right to left.
		long readPos = 0;
		long prevBase = -1;
		int prevCount = 0;
		float prevBottom = float.MinValue;
		while (readPos < meta.Count)
		{
			float curTop = meta[readPos];
			float curBottom = meta[readPos + 1];
			int curCount = (int)meta[readPos + 2];
			long curBase = readPos + 3;
			readPos = curBase + curCount * 4;

			// Slabs touch when the current top is within 1e-4 of the previous bottom; otherwise
			// nothing is subtracted on either side.
			bool contiguous = prevBase >= 0 && curTop - prevBottom < 0.0001f;

			// Top edges: current spans minus the previous slab's bottom edges.
			for (int i = 0; i < curCount; i++)
			{
				float xl = meta[curBase + i * 4], xr = meta[curBase + i * 4 + 1];
				EmitIntervalMinus(ref boundarySink, curTop, xl, xr, meta, contiguous ? prevBase : -1, contiguous ? prevCount : 0, 2, false);
			}
			// Bottom edges: previous spans minus the current slab's top edges.
			if (prevBase >= 0)
				for (int i = 0; i < prevCount; i++)
				{
					float xl = meta[prevBase + i * 4 + 2], xr = meta[prevBase + i * 4 + 3];
					EmitIntervalMinus(ref boundarySink, prevBottom, xl, xr, meta, contiguous ? curBase : -1, contiguous ? curCount : 0, 0, true);
				}

			prevBase = curBase; prevCount = curCount; prevBottom = curBottom;
		}
		// The last slab's bottoms have no slab below, so they are emitted whole.
		if (prevBase >= 0)
			for (int i = 0; i < prevCount; i++)
			{
				float xl = meta[prevBase + i * 4 + 2], xr = meta[prevBase + i * 4 + 3];
				EmitIntervalMinus(ref boundarySink, prevBottom, xl, xr, meta, -1, 0, 0, true);
			}
	}

	/// <summary>Subtracts the given spans (fieldOffset 0 = top edges, 2 = bottom edges) from
	/// [left, right] at height y and emits the remaining segments; interiorAbove selects their
	/// direction.</summary>
	private static void EmitIntervalMinus(ref SvgChunkedSink<Vector2> boundarySink, float y, float left, float right,
		View<float> meta, long spanOffset, int spanCount, int fieldOffset, bool interiorAbove)
	{
		// Sweeps a cursor from left to right over the spans being subtracted, which Tessellate
		// wrote sorted by x and without overlap; each uncovered gap before a span is emitted, then
		// the cursor jumps past that span.
		float cursor = left;
		for (int i = 0; i < spanCount && cursor < right - 0.0001f; i++)
		{
			float sl = meta[spanOffset + i * 4 + fieldOffset], sr = meta[spanOffset + i * 4 + fieldOffset + 1];
			if (sr <= cursor + 0.0001f)
				continue;
			if (sl >= right - 0.0001f)
				break;
			if (sl > cursor + 0.0001f)
				EmitCapSegment(ref boundarySink, y, cursor, sl < right ? sl : right, interiorAbove);
			if (sr > cursor)
				cursor = sr;
		}
		// Whatever remains after the last covering span is exposed up to right.
		if (cursor < right - 0.0001f)
			EmitCapSegment(ref boundarySink, y, cursor, right, interiorAbove);
	}

	private static void EmitCapSegment(ref SvgChunkedSink<Vector2> boundarySink, float y, float left, float right, bool interiorAbove)
	{
		// Segments shorter than 1e-4 are dropped. Bottom caps (interior above) run right to left
		// and top caps left to right, matching the clockwise direction of the sides.
		if (right - left < 0.0001f)
			return;
		if (interiorAbove)
		{
			boundarySink.Push(new Vector2(right, y));
			boundarySink.Push(new Vector2(left, y));
		}
		else
		{
			boundarySink.Push(new Vector2(left, y));
			boundarySink.Push(new Vector2(right, y));
		}
	}

	private static PgColor PaintColorAt(ref SvgBuild b, Vector2 meshPos)
	{
		// Colour of b.Paint at a mesh-space position; for gradients the position is first mapped
		// back into gradient space through MeshToGradient.
		if (b.Paint.Kind == SvgPaintEval.KindFlat)
			return b.Paint.Flat;

		var gp = PgMath.TransformPoint(meshPos, in b.Paint.MeshToGradient);
		float offset;
		if (b.Paint.Kind == SvgPaintEval.KindLinear)
		{
			var rel = gp - b.Paint.P1;
			// Dir is (p2 - p1) / |p2 - p1|^2, so this projection is 0 at p1 and 1 at p2; e.g. p1
			// (0, 0), p2 (10, 0) and the point (5, 3) give 0.5.
			offset = rel.X * b.Paint.Dir.X + rel.Y * b.Paint.Dir.Y;
		}
		else
		{
			// Radial gradient with a focal point.
			var rf = gp - b.Paint.Focal;
			// Finds t with focal + t * rf on the circle; the offset 1 / t is the fraction of the
			// way from the focal point to the rim. Example: focal = centre (0, 0), r = 10, point
			// (5, 0): rrf 25, t1 0, t2 -100, discriminant 2500, t = 2, offset 0.5.
			var cf = b.Paint.Center - b.Paint.Focal;
			float rrf = rf.X * rf.X + rf.Y * rf.Y;
			if (rrf < 1e-9f)
			{
				offset = 0;
			}
			else
			{
				float t1 = rf.X * cf.X + rf.Y * cf.Y;
				float t2 = cf.X * cf.X + cf.Y * cf.Y - b.Paint.Radius * b.Paint.Radius;
				float discriminant = t1 * t1 - rrf * t2;
				if (discriminant <= 0)
					offset = 1;
				else
				{
					float t = (t1 + PgMath.Sqrt(discriminant)) / rrf;
					offset = t > 1e-6f ? 1f / t : 1f;
				}
			}
		}
		// Spread method applied to the offset before the stop lookup.
		if (b.Paint.Spread == SvgSpread.Repeat)
			offset -= PgMath.Floor(offset);
		else if (b.Paint.Spread == SvgSpread.Reflect)
		{
			// Repeat keeps the fractional part; reflect folds into a triangle wave, e.g. 1.3 gives
			// 0.7 and 2.4 gives 0.4; pad clamps to [0, 1].
			float m = offset - PgMath.Floor(offset / 2f) * 2f;
			offset = m > 1f ? 2f - m : m;
		}
		else
			offset = PgMath.Clamp(offset, 0f, 1f);

		var offsets = b.Paint.StopOffsets;
		var colors = b.Paint.StopColors;
		long count = offsets.Count;
		if (count == 0)
			return new PgColor(0, 0, 0, 1);
		// Before the first or after the last stop the end colour holds. Between stops colours
		// blend linearly, unpremultiplied; two stops at the same offset give a hard step to the
		// later one.
		if (offset <= offsets[0])
			return colors[0];
		if (offset >= offsets[count - 1])
			return colors[count - 1];
		for (long i = 1; i < count; i++)
		{
			if (offset <= offsets[i])
			{
				float span = offsets[i] - offsets[i - 1];
				float t = span > 1e-6f ? (offset - offsets[i - 1]) / span : 1f;
				return PgColor.Lerp(in colors[i - 1], in colors[i], t);
			}
		}
		return colors[count - 1];
	}

	private static float BlurCoverage(float signedDistance, float sigma)
	{
		// Normal CDF approximation: c(d) = 1 / (1 + exp(-1.702 * -d / sigma)).
		float x = -signedDistance / PgMath.Max(sigma, 1e-6f);
		// Callers pass minus the distance for points inside, so coverage is 0.5 on the boundary
		// and rises inward; one sigma inside gives about 0.846.
		return 1f / (1f + (float)System.Math.Exp(-1.702f * x));
	}

	private static unsafe float DistanceToBoundary(ref SvgBuild b, Vector2 p)
	{
		// Brute-force distance from p to the nearest boundary segment (stored as point pairs), one
		// pass over all segments per call; 0 when there are none.
		var segs = b.Blur.SegPoints;
		float best = float.MaxValue;
		for (long i = 0; i + 1 < segs.Count; i += 2)
		{
			var a = segs[i];
			var d = segs[i + 1] - a;
			float len2 = d.X * d.X + d.Y * d.Y;
			var ap = p - a;
			float t = len2 > 1e-8f ? (ap.X * d.X + ap.Y * d.Y) / len2 : 0;
			if (t < 0) t = 0;
			if (t > 1) t = 1;
			float dx = ap.X - d.X * t, dy = ap.Y - d.Y * t;
			float dd = dx * dx + dy * dy;
			if (dd < best) best = dd;
		}
		return best == float.MaxValue ? 0 : PgMath.Sqrt(best);
	}

	private static PgColor EvalVertexColor(ref SvgBuild b, Vector2 pos, int ringLevel, float ringAlphaMul)
	{
		// Ring level 0 is the fill itself, shaded by paint, extra alpha and, under blur, distance
		// to the boundary; fringe rings instead scale alpha by their ring factor and ignore
		// distance.
		var color = PaintColorAt(ref b, pos);
		float alpha = color.A * b.Paint.ExtraAlpha;
		if (ringLevel == 0)
		{
			if (b.Blur.Enabled)
				alpha *= BlurCoverage(-DistanceToBoundary(ref b, pos), b.Blur.Sigma);
		}
		else
		{
			alpha *= ringAlphaMul;
		}
		return new PgColor(color.R, color.G, color.B, alpha);
	}

	//////////////////////////////////////////////////////////////////////////
	// Vertex welding

	private static unsafe void ResetWeld(ref SvgBuild b, long expectedVerts)
	{
		// Capacity is the smallest power of two from 64 that is at least twice the expected count,
		// growth stopping at 2^22; e.g. 100 expected vertices give 256. Keys are zeroed because 0
		// marks an empty slot; values need no clearing.
		int cap = 64;
		while (cap < expectedVerts * 2 && cap < (1 << 22))
			cap <<= 1;
		b.WeldKeys = (ulong*)b.Scratch.PushZeroed(cap * sizeof(ulong));
		b.WeldValues = (int*)b.Scratch.Push(cap * sizeof(int));
		b.WeldCapacity = cap;
		b.WeldCount = 0;
	}

	private static unsafe void GrowWeld(ref SvgBuild b)
	{
		// Doubles the table and reinserts every occupied slot with linear probing; the old arrays
		// stay behind in scratch.
		var oldKeys = b.WeldKeys;
		var oldValues = b.WeldValues;
		int oldCap = b.WeldCapacity;
		int cap = oldCap * 2;
		b.WeldKeys = (ulong*)b.Scratch.PushZeroed(cap * sizeof(ulong));
		b.WeldValues = (int*)b.Scratch.Push(cap * sizeof(int));
		b.WeldCapacity = cap;
		for (int i = 0; i < oldCap; i++)
		{
			if (oldKeys[i] == 0UL)
				continue;
			ulong key = oldKeys[i];
			long slot = (long)Mix64(key) & (cap - 1);
			while (b.WeldKeys[slot] != 0UL)
				slot = (slot + 1) & (cap - 1);
			b.WeldKeys[slot] = key;
			b.WeldValues[slot] = oldValues[i];
		}
	}

	private static ulong Mix64(ulong x)
	{
		// Bit mixer that spreads neighbouring quantized positions across the table, so the low
		// bits used as the slot differ even for keys that differ only slightly.
		x ^= x >> 33;
		x *= 0xff51afd7ed558ccdUL;
		x ^= x >> 33;
		x *= 0xc4ceb9fe1a85ec53UL;
		x ^= x >> 33;
		return x;
	}

	/// <summary>Adds a vertex, returning the welded index for this quantized position and
	/// ring level. Ring level 0 is the fill itself; higher levels are fringe rings.</summary>
	private static unsafe uint AddVertex(ref SvgBuild b, Vector2 pos, int ringLevel, float ringAlphaMul)
	{
		// Snaps the position to a grid of 1 / WeldQuant units; e.g. with WeldQuant 64, x = 1.004
		// and x = 0.998 both snap to 64. The snapped x fills the high 32 bits and y the low 32.
		float q = b.WeldQuant;
		long mx = (long)PgMath.Floor(pos.X * q + 0.5f);
		long my = (long)PgMath.Floor(pos.Y * q + 0.5f);
		ulong key = ((ulong)(int)mx << 32) | (uint)(int)my;
		// Mixing in the ring level keeps fringe vertices apart from fill vertices at the same
		// spot, since their alpha differs; level 0 leaves the key unchanged, so the fill and the
		// inner fringe ring share vertices.
		key ^= (ulong)ringLevel * 0x9E3779B97F4A7C15UL;
		// 0 is the empty-slot marker, so a key of 0 is moved to another fixed value.
		if (key == 0UL)
			key = 0x12345UL;
		long slot = (long)Mix64(key) & (b.WeldCapacity - 1);
		// Linear probing; an equal key returns the index made earlier, so its colour is not
		// evaluated again.
		while (b.WeldKeys[slot] != 0UL)
		{
			if (b.WeldKeys[slot] == key)
				return (uint)b.WeldValues[slot];
			slot = (slot + 1) & (b.WeldCapacity - 1);
		}
		// Grows before the table passes three quarters full and finds the free slot again, since
		// the old slot belongs to the old table.
		if ((b.WeldCount + 1) * 4 > b.WeldCapacity * 3)
		{
			GrowWeld(ref b);
			slot = (long)Mix64(key) & (b.WeldCapacity - 1);
			while (b.WeldKeys[slot] != 0UL)
				slot = (slot + 1) & (b.WeldCapacity - 1);
		}

		// Uv stays zero; DrawSvgMesh draws with the white texture, so the colour comes from the
		// vertex alone.
		var color = EvalVertexColor(ref b, pos, ringLevel, ringAlphaMul);
		var v = default(PgVertex);
		v.Pos = pos;
		v.Uv = Vector2.Zero;
		v.Col = new PgColor4B(color);
		// The index is the vertex's position in the whole mesh, since VertSink spans every element
		// of the build.
		uint index = (uint)b.VertSink.Count;
		b.PushVertex(v);
		b.WeldKeys[slot] = key;
		b.WeldValues[slot] = (int)index;
		b.WeldCount++;
		return index;
	}

	private static void PushTriangle(ref SvgBuild b, uint i0, uint i1, uint i2)
	{
		// Welding can merge two corners of a thin triangle; such degenerate triangles are dropped.
		if (i0 == i1 || i1 == i2 || i0 == i2)
			return;
		b.PushIndex(i0);
		b.PushIndex(i1);
		b.PushIndex(i2);
	}

	//////////////////////////////////////////////////////////////////////////
	// Adaptive boundary subdivision

	/// <summary>True when linear interpolation of the premultiplied endpoint colors deviates
	/// from the paint at the midpoint or either quarter point of the edge.</summary>
	private static bool NeedsSplit(ref SvgBuild b, Vector2 p, Vector2 q)
	{
		// Edges shorter than the split threshold are never split; EmitFilledContours sets it to
		// twice TolLog, or more under blur.
		if ((p - q).LengthSquared() < b.MinSplitLen2)
			return false;
		var cp = EvalVertexColor(ref b, p, 0, 1);
		var cq = EvalVertexColor(ref b, q, 0, 1);
		return SplitError(ref b, p, q, in cp, in cq, 0.5f)
			|| SplitError(ref b, p, q, in cp, in cq, 0.25f)
			|| SplitError(ref b, p, q, in cp, in cq, 0.75f);
	}

	private static bool SplitError(ref SvgBuild b, Vector2 p, Vector2 q, in PgColor cp, in PgColor cq, float t)
	{
		// Compares premultiplied colour, colour times alpha, at parameter t with a linear blend of
		// the end values; a difference above 1.5 / 255 in any channel or in alpha asks for a
		// split.
		var cm = EvalVertexColor(ref b, p + (q - p) * t, 0, 1);
		float lr = cp.R * cp.A + (cq.R * cq.A - cp.R * cp.A) * t;
		float lg = cp.G * cp.A + (cq.G * cq.A - cp.G * cp.A) * t;
		float lb = cp.B * cp.A + (cq.B * cq.A - cp.B * cp.A) * t;
		float la = cp.A + (cq.A - cp.A) * t;
		float dr = PgMath.Abs(cm.R * cm.A - lr);
		float dg = PgMath.Abs(cm.G * cm.A - lg);
		float db = PgMath.Abs(cm.B * cm.A - lb);
		float da = PgMath.Abs(cm.A - la);
		return dr > (1f / 255f) * 1.5f || dg > (1f / 255f) * 1.5f || db > (1f / 255f) * 1.5f || da > (1f / 255f) * 1.5f;
	}

	private static void EmitTriangleAdaptive(ref SvgBuild b, Vector2 pa, Vector2 pb, Vector2 pc, int depth)
	{
		// Bit 1 marks edge ab, 2 bc and 4 ca. An edge's split test uses only its two endpoints and
		// probes points that are the same from either direction, so two triangles sharing an edge
		// at the same depth split it alike and their midpoints weld together.
		int mask = 0;
		if (depth < MaxSubdivisionDepth)
		{
			if (NeedsSplit(ref b, pa, pb)) mask |= 1;
			if (NeedsSplit(ref b, pb, pc)) mask |= 2;
			if (NeedsSplit(ref b, pc, pa)) mask |= 4;
		}
		if (mask == 0)
		{
			PushTriangle(ref b, AddVertex(ref b, pa, 0, 1), AddVertex(ref b, pb, 0, 1), AddVertex(ref b, pc, 0, 1));
			return;
		}
		var mab = (pa + pb) * 0.5f;
		var mbc = (pb + pc) * 0.5f;
		var mca = (pc + pa) * 0.5f;
		// Each pattern splits exactly the marked edges at their midpoints; e.g. mask 3 yields
		// three triangles and mask 7 four.
		switch (mask)
		{
			case 1: // split ab
				EmitTriangleAdaptive(ref b, pa, mab, pc, depth + 1);
				EmitTriangleAdaptive(ref b, mab, pb, pc, depth + 1);
				break;
			case 2: // split bc
				EmitTriangleAdaptive(ref b, pa, pb, mbc, depth + 1);
				EmitTriangleAdaptive(ref b, pa, mbc, pc, depth + 1);
				break;
			case 4: // split ca
				EmitTriangleAdaptive(ref b, pa, pb, mca, depth + 1);
				EmitTriangleAdaptive(ref b, mca, pb, pc, depth + 1);
				break;
			case 3: // split ab and bc
				EmitTriangleAdaptive(ref b, pa, mab, mbc, depth + 1);
				EmitTriangleAdaptive(ref b, pa, mbc, pc, depth + 1);
				EmitTriangleAdaptive(ref b, mab, pb, mbc, depth + 1);
				break;
			case 5: // split ab and ca
				EmitTriangleAdaptive(ref b, pa, mab, mca, depth + 1);
				EmitTriangleAdaptive(ref b, mab, pb, pc, depth + 1);
				EmitTriangleAdaptive(ref b, mab, pc, mca, depth + 1);
				break;
			case 6: // split bc and ca
				EmitTriangleAdaptive(ref b, pa, pb, mbc, depth + 1);
				EmitTriangleAdaptive(ref b, pa, mbc, mca, depth + 1);
				EmitTriangleAdaptive(ref b, mca, mbc, pc, depth + 1);
				break;
			default: // all three
				EmitTriangleAdaptive(ref b, pa, mab, mca, depth + 1);
				EmitTriangleAdaptive(ref b, mab, pb, mbc, depth + 1);
				EmitTriangleAdaptive(ref b, mca, mbc, pc, depth + 1);
				EmitTriangleAdaptive(ref b, mab, mbc, mca, depth + 1);
				break;
		}
	}

	//////////////////////////////////////////////////////////////////////////
	// Boundary fringe (feather or blur)

	/// <summary>Links the boundary segments (point pairs) end to start into chains and emits,
	/// for each chain, a fringe strip with <paramref name="ringCount"/> rings at the given
	/// outward offsets and alphas.</summary>
	private static unsafe void EmitFringe(ref SvgBuild b, View<Vector2> boundaryPairs, int ringCount, float* ringOffsets, float* ringAlphas)
	{
		// boundaryPairs holds directed segments as start, end pairs. Each chain follows segments
		// end to start through a hash of their start points; a chain closes when its end returns
		// to its first point, and otherwise stops at a gap.
		long sampleCount = boundaryPairs.Count / 2;
		if (sampleCount == 0 || ringCount == 0)
			return;

		// Hash of quantized segment start points; segments sharing a start are linked in a list.
		int cap = 64;
		// Hash capacity is a power of two at least twice the segment count; segments whose starts
		// share a key are linked through firstAt and nextAt.
		while (cap < sampleCount * 2)
			cap <<= 1;
		var keys = (ulong*)b.Scratch.PushZeroed(cap * sizeof(ulong));
		var firstAt = (int*)b.Scratch.Push(cap * sizeof(int));
		var nextAt = (int*)b.Scratch.Push(sampleCount * sizeof(int));
		var used = b.Scratch.PushZeroed(sampleCount);
		float q = b.WeldQuant;

		for (long i = 0; i < sampleCount; i++)
		{
			ulong key = QuantKey(boundaryPairs[i * 2], q);
			long slot = (long)Mix64(key) & (cap - 1);
			while (keys[slot] != 0UL && keys[slot] != key)
				slot = (slot + 1) & (cap - 1);
			if (keys[slot] == 0UL)
			{
				keys[slot] = key;
				firstAt[slot] = (int)i;
				nextAt[i] = -1;
			}
			else
			{
				nextAt[i] = firstAt[slot];
				firstAt[slot] = (int)i;
			}
		}

		// Walk unused segments into chains; each chain becomes a strip.
		for (long start = 0; start < sampleCount; start++)
		{
			if (used[start] != 0)
				continue;
			var chain = default(SvgSink<Vector2>);
			chain.Begin(b.Scratch);
			long current = start;
			var first = boundaryPairs[start * 2];
			chain.Push(first);
			bool closed = false;
			// The step bound is the segment count plus one, so a chain cannot loop forever; each
			// segment is marked used once visited.
			for (long step = 0; step <= sampleCount; step++)
			{
				used[current] = 1;
				var inner = boundaryPairs[current * 2 + 1];
				ulong key = QuantKey(inner, q);
				// Closure is tested before pushing, so a closed chain does not repeat its first
				// point.
				if (key == QuantKey(first, q))
				{
					closed = true;
					break;
				}
				chain.Push(inner);
				long slot = (long)Mix64(key) & (cap - 1);
				long next = -1;
				while (keys[slot] != 0UL)
				{
					if (keys[slot] == key)
					{
						// Takes the most recently inserted unused segment starting here; where
						// several boundary pieces meet at one point, insertion order decides which
						// one continues the chain.
						int candidate = firstAt[slot];
						while (candidate >= 0)
						{
							if (used[candidate] == 0)
							{
								next = candidate;
								break;
							}
							candidate = nextAt[candidate];
						}
						break;
					}
					slot = (slot + 1) & (cap - 1);
				}
				if (next < 0)
					break;
				current = next;
			}

			var chainPoints = chain.End();
			if (chainPoints.Count >= 2)
				EmitFringeStrip(ref b, chainPoints, closed, ringCount, ringOffsets, ringAlphas);
		}
	}

	private static ulong QuantKey(Vector2 p, float quant)
	{
		// Same grid snapping as AddVertex without the ring level; 0 is remapped because the hash
		// uses 0 for empty slots.
		long x = (long)PgMath.Floor(p.X * quant + 0.5f);
		long y = (long)PgMath.Floor(p.Y * quant + 0.5f);
		ulong key = ((ulong)(int)x << 32) | (uint)(int)y;
		return key == 0UL ? 0x9E37UL : key;
	}

	private static unsafe void EmitFringeStrip(ref SvgBuild b, View<Vector2> chain, bool closed, int ringCount, float* ringOffsets, float* ringAlphas)
	{
		// An open chain of n points has n - 1 edges, a closed one n.
		long n = chain.Count;
		long edgeCount = closed ? n : n - 1;
		if (edgeCount < 1)
			return;

		// Vertex normals = averaged adjacent edge normals scaled by 1/cos(halfAngle),
		// clamped to a 2x miter.
		var normals = b.Scratch.PushArray<Vector2>(n);
		for (long i = 0; i < n; i++)
		{
			Vector2 dprev, dnext;
			if (closed)
			{
				dprev = chain[i] - chain[(i - 1 + n) % n];
				dnext = chain[(i + 1) % n] - chain[i];
			}
			else
			{
				dprev = i > 0 ? chain[i] - chain[i - 1] : chain[1] - chain[0];
				dnext = i < n - 1 ? chain[i + 1] - chain[i] : chain[n - 1] - chain[n - 2];
			}
			// For the clockwise boundary built by Tessellate these normals point away from the
			// filled area.
			Vector2 nGeomPrev = OutwardNormal(dprev);
			Vector2 nGeomNext = OutwardNormal(dnext);
			Vector2 nGeom = nGeomPrev + nGeomNext;
			float nLen = nGeom.Length();
			// Opposing edges, as at a spike, cancel out; the previous edge's normal is used
			// instead.
			if (nLen < 1e-3f)
			{
				normals[i] = nGeomPrev;
				continue;
			}
			Vector2 nUnit = nGeom * (1f / nLen);
			// cosHalf is the cosine of half the turn; dividing by it keeps ring offsets at full
			// distance from both edges, limited to twice the offset. Example: edges with normals
			// (0, -1) and (1, 0) give cosHalf 0.707 and a vertex normal of (1, -1).
			float cosHalf = nUnit.X * nGeomPrev.X + nUnit.Y * nGeomPrev.Y;
			float scale = 1f / PgMath.Max(cosHalf, 0.5f); // 2x miter clamp
			normals[i] = nUnit * scale;
		}

		// One quad strip per band between consecutive rings; vertices are welded by position
		// and ring level, so adjacent strips share them.
		for (int band = 0; band < ringCount - 1; band++)
		{
			// Band b joins ring b to ring b + 1; four rings make three bands.
			float off0 = ringOffsets[band], off1 = ringOffsets[band + 1];
			float alpha0 = ringAlphas[band], alpha1 = ringAlphas[band + 1];
			int level0 = band, level1 = band + 1;
			uint prev0 = 0, prev1 = 0;
			for (long k = 0; k < edgeCount; k++)
			{
				// On a closed chain the last edge wraps to point 0, whose vertices have the same
				// position and level as those made in the first step and so weld to them.
				long next = (k + 1) % n;
				var pos = chain[next];
				var nrm = normals[next];
				uint curr0, curr1, curr2, curr3;
				if (k == 0)
				{
					var pos0 = chain[0];
					var nrm0 = normals[0];
					curr0 = AddVertex(ref b, pos0 + nrm0 * off0, level0, alpha0);
					curr1 = AddVertex(ref b, pos0 + nrm0 * off1, level1, alpha1);
				}
				else
				{
					curr0 = prev0;
					curr1 = prev1;
				}
				curr2 = AddVertex(ref b, pos + nrm * off0, level0, alpha0);
				curr3 = AddVertex(ref b, pos + nrm * off1, level1, alpha1);
				// Two triangles per edge quad, with inner ring vertices curr0 and curr2 and outer
				// ones curr1 and curr3.
				PushTriangle(ref b, curr0, curr1, curr3);
				PushTriangle(ref b, curr0, curr3, curr2);
				prev0 = curr2;
				prev1 = curr3;
			}
		}
	}

	private static Vector2 OutwardNormal(Vector2 direction)
	{
		// A zero-length direction gives a zero normal. Example: a top cap running right, direction
		// (1, 0), gives (0, -1), pointing up away from the interior below it.
		float len = direction.Length();
		if (len < 1e-7f)
			return Vector2.Zero;
		// Perpendicular (d.y, -d.x), normalized.
		return new Vector2(direction.Y / len, -direction.X / len);
	}

	//////////////////////////////////////////////////////////////////////////
	// Geometry helpers

	private static unsafe void SortFloatsLarge(float* values, int count)
	{
		// Same median-of-three quicksort as SortIndicesByKey but on the values themselves, with
		// insertion sort below 48 values and for ranges under 24.
		if (count < 2)
			return;
		if (count < 48)
		{
			SortFloats(values, count);
			return;
		}
		var stack = stackalloc int[128];
		int sp = 0;
		stack[sp++] = 0;
		stack[sp++] = count - 1;
		while (sp > 0)
		{
			int hi = stack[--sp];
			int lo = stack[--sp];
			while (lo < hi)
			{
				if (hi - lo < 24)
				{
					for (int i = lo + 1; i <= hi; i++)
					{
						float value = values[i];
						int j = i - 1;
						while (j >= lo && values[j] > value) { values[j + 1] = values[j]; j--; }
						values[j + 1] = value;
					}
					break;
				}
				int mid = lo + ((hi - lo) >> 1);
				if (values[mid] < values[lo]) { float t = values[mid]; values[mid] = values[lo]; values[lo] = t; }
				if (values[hi] < values[lo]) { float t = values[hi]; values[hi] = values[lo]; values[lo] = t; }
				if (values[hi] < values[mid]) { float t = values[hi]; values[hi] = values[mid]; values[mid] = t; }
				float pivot = values[mid];
				int i2 = lo, j2 = hi;
				while (true)
				{
					while (values[i2] < pivot) i2++;
					while (values[j2] > pivot) j2--;
					if (i2 <= j2) { float t = values[i2]; values[i2] = values[j2]; values[j2] = t; i2++; j2--; }
					if (i2 > j2) break;
				}
				if (j2 - lo < hi - i2)
				{
					if (i2 < hi && sp + 2 <= 128) { stack[sp++] = i2; stack[sp++] = hi; }
					hi = j2;
				}
				else
				{
					if (lo < j2 && sp + 2 <= 128) { stack[sp++] = lo; stack[sp++] = j2; }
					lo = i2;
				}
			}
		}
	}

	//////////////////////////////////////////////////////////////////////////
	// Paints, gradients, filters

	/// <summary>Classifies a fill/stroke attribute value into paint kind + resolved color.
	/// refId receives the url(#id) target when kind == url; the caller then attempts a
	/// gradient resolve and falls back to color / skip on failure.</summary>
	private static void ParsePaintDesc(View<char> value, in PgColor currentColor, ref int kind, ref PgColor color, ref View<char> refId)
	{
		// Empty input leaves kind, color and refId as they were, which is how fill and stroke
		// inherit from the parent style.
		value = Trim(value);
		if (value.Count == 0)
			return;
		if (Eq(value, "none"))
		{
			kind = SvgPaintKind.None;
			return;
		}
		// url(#id) with an optional fallback paint after the closing paren.
		if (value.Count > 4 && value[0] == 'u' && value[1] == 'r' && value[2] == 'l')
		{
			// A reference keeps a fallback colour from text after the ), as in url(#g) red; alpha
			// -1 records that none was given, for SetupPaint to test.
			kind = SvgPaintKind.Reference;
			refId = ExtractReferenceId(value);
			long p = 0;
			while (p < value.Count && value[p] != ')') p++;
			var fallback = p + 1 < value.Count ? Trim(value.Slice(p + 1, value.Count - p - 1)) : default;
			if (fallback.Count > 0 && ParseColor(fallback, in currentColor, out var fb))
				color = fb;
			else
				color = new PgColor(0, 0, 0, -1);
			return;
		}
		if (Eq(value, "currentColor") || Eq(value, "currentcolor"))
		{
			kind = SvgPaintKind.Color;
			color = currentColor;
			return;
		}
		// A colour ParseColor rejects also leaves the inherited paint unchanged.
		PgColor c;
		if (ParseColor(value, in currentColor, out c))
		{
			kind = SvgPaintKind.Color;
			color = c;
		}
	}

	private static float ParseOpacityValue(View<char> value, float fallback)
	{
		// Accepts a number or a percentage and clamps to [0, 1]; e.g. 50% gives 0.5 and 2 gives 1;
		// empty or non-numeric text keeps fallback.
		value = Trim(value);
		if (value.Count == 0)
			return fallback;
		long pos = 0;
		float v;
		if (!NextNumber(value, ref pos, out v))
			return fallback;
		if (pos < value.Count && value[pos] == '%')
			v /= 100f;
		return PgMath.Clamp(v, 0f, 1f);
	}

	/// <summary>Resolves the current paint into b.Paint (flat or gradient) with opacity and
	/// ancestor-clip alpha factored in. Returns false when the paint is fully transparent
	/// (caller skips the element).</summary>
	private static unsafe bool SetupPaint(ref SvgBuild b, int kind, in PgColor color, View<char> refId, float paintOpacity, ref SvgStyle style, Vector2 localMin, Vector2 localMax)
	{
		// Alpha multipliers of ancestor clip and mask layers.
		float clipMul = 1;
		// Walks the clip chain; plain clip layers carry 1 and masks their luminance alpha, so only
		// masks change extraAlpha.
		var clip = style.Clip;
		while (clip != null)
		{
			clipMul *= clip->AlphaMul;
			clip = clip->Parent;
		}
		// Example: fill-opacity 0.5, group alpha 0.8 and a mask alpha of 0.5 give extraAlpha 0.2,
		// which EvalVertexColor multiplies into every vertex.
		float extraAlpha = paintOpacity * style.GroupAlpha * clipMul;
		if (extraAlpha <= 0.0001f)
			return false;

		// b.Paint is reset, and ExtraAlpha is written before SetupGradientPaint, which reads it
		// for single-stop gradients.
		b.Paint = default;
		b.Paint.ExtraAlpha = extraAlpha;
		if (kind == SvgPaintKind.Color || kind == SvgPaintKind.Shadow)
		{
			if (color.A <= 0.0001f)
				return false;
			b.Paint.Kind = SvgPaintEval.KindFlat;
			b.Paint.Flat = color;
			return true;
		}
		if (kind == SvgPaintKind.Reference)
		{
			SvgXmlNode* target = FindById(ref b, refId);
			// Only linear and radial gradients resolve; any other target falls through to the
			// fallback colour.
			if (target != null && (target->Tag == SvgTag.LinearGradient || target->Tag == SvgTag.RadialGradient))
				return SetupGradientPaint(ref b, target, localMin, localMax, in style.Ctm, in style.CurrentColor);
			// Unresolvable reference: use the fallback color if any.
			if (color.A >= 0f) // -1 sentinel = none authored
			{
				b.Paint.Kind = SvgPaintEval.KindFlat;
				b.Paint.Flat = color;
				return color.A > 0.0001f;
			}
			return false; // treat unresolvable reference as skipped paint
		}
		return false;
	}

	private static unsafe View<char> GradientAttr(ref SvgBuild b, SvgXmlNode* gradient, string name)
	{
		// Looks the attribute up on the gradient and then along its href chain for up to 8
		// elements, so a gradient can take units, transform or coordinates from another; a
		// reference cycle stops after 8 hops.
		SvgXmlNode* node = gradient;
		for (int hops = 0; hops < 8 && node != null; hops++)
		{
			var value = GetAttrOf(node, name);
			if (value.Count > 0)
				return value;
			node = ResolveReference(ref b, GetHref(node));
		}
		return default;
	}

	private static unsafe SvgXmlNode* FindGradientStopsNode(ref SvgBuild b, SvgXmlNode* gradient)
	{
		// Returns the first element in the href chain that has stop children, so stops are taken
		// as a whole from one element rather than merged.
		SvgXmlNode* node = gradient;
		for (int hops = 0; hops < 8 && node != null; hops++)
		{
			var child = node->FirstChild;
			while (child != null)
			{
				if (child->Tag == SvgTag.Stop) return node;
				child = child->NextSibling;
			}
			node = ResolveReference(ref b, GetHref(node));
		}
		return null;
	}

	private static unsafe bool SetupGradientPaint(ref SvgBuild b, SvgXmlNode* gradient, Vector2 localMin, Vector2 localMax, in Matrix4x4 ctm, in PgColor currentColor)
	{
		// Resolves stops, units, spread and geometry of a linear or radial gradient into b.Paint;
		// returns false when no stops exist, and SetupPaint passes that on as skipping the paint.
		var stopsNode = FindGradientStopsNode(ref b, gradient);
		if (stopsNode == null)
			return false;

		// Stops
		int stopCount = 0;
		{
			var child = stopsNode->FirstChild;
			while (child != null)
			{
				if (child->Tag == SvgTag.Stop) stopCount++;
				child = child->NextSibling;
			}
		}
		if (stopCount == 0)
			return false;
		var stopColors = b.Scratch.PushArray<PgColor>(stopCount);
		var stopOffsets = b.Scratch.PushArray<float>(stopCount);
		// Offsets clamped to [0,1] and forced monotone.
		int idx = 0;
		float prevOffset = 0;
		var child2 = stopsNode->FirstChild;
		while (child2 != null)
		{
			if (child2->Tag == SvgTag.Stop)
			{
				// Offsets are clamped to [0, 1] and never decrease; e.g. stops at 0.6 and then 0.3
				// become 0.6 and 0.6, a hard step.
				float offset = ParseCoordinate(GetStyleProp(ref b, child2, "offset"), 0, 1);
				offset = PgMath.Clamp(offset, 0, 1);
				if (idx > 0 && offset < prevOffset) offset = prevOffset;
				prevOffset = offset;
				PgColor stopColor = new PgColor(0, 0, 0, 1);
				// A missing or rejected stop-color keeps the opaque black ParseColor writes first.
				ParseColor(GetStyleProp(ref b, child2, "stop-color"), in currentColor, out stopColor);
				stopColor.A *= ParseOpacityValue(GetStyleProp(ref b, child2, "stop-opacity"), 1f);
				stopColors[idx] = stopColor;
				stopOffsets[idx] = offset;
				idx++;
			}
			child2 = child2->NextSibling;
		}
		// A single stop paints flat, and the result says whether that colour is visible after
		// extra alpha.
		if (stopCount == 1)
		{
			b.Paint.Kind = SvgPaintEval.KindFlat;
			b.Paint.Flat = stopColors[0];
			return stopColors[0].A * b.Paint.ExtraAlpha > 0.0001f;
		}

		// Object-bounding-box units are the default: any value other than userSpaceOnUse.
		bool objectBBox = !Eq(Trim(GradientAttr(ref b, gradient, "gradientUnits")), "userSpaceOnUse");
		float spanX = localMax.X - localMin.X, spanY = localMax.Y - localMin.Y;
		// Object units over a flat box, such as a horizontal or vertical line, cannot be mapped,
		// so the last stop is used as a flat colour.
		if (objectBBox && (spanX < 1e-6f || spanY < 1e-6f))
		{
			// Degenerate bounding box: flat last stop.
			b.Paint.Kind = SvgPaintEval.KindFlat;
			b.Paint.Flat = stopColors[stopCount - 1];
			return true;
		}
		// spreadMethod
		var spread = Trim(GradientAttr(ref b, gradient, "spreadMethod"));
		int spreadKind = SvgSpread.Pad;
		if (Eq(spread, "reflect")) spreadKind = SvgSpread.Reflect;
		else if (Eq(spread, "repeat")) spreadKind = SvgSpread.Repeat;

		// gradientTransform
		Matrix4x4 localGradient = Matrix4x4.Identity;
		var gradientTransformText = GradientAttr(ref b, gradient, "gradientTransform");
		if (gradientTransformText.Count > 0)
			localGradient = ParseTransform(gradientTransformText);
		// Gradient units -> user space -> mesh units
		var unitsToUser = objectBBox
			? Matrix4x4.CreateScale(spanX, spanY, 1) * Matrix4x4.CreateTranslation(localMin.X, localMin.Y, 0)
			: Matrix4x4.Identity;
		// Gradient space to mesh space: the gradient transform, then for object units the
		// bounding-box scale and offset, then the element's CTM. The box is the local, pre-CTM
		// bounds of the unstroked shape, for strokes as well.
		var finalTransform = localGradient * unitsToUser * ctm;
		Matrix4x4 inverse;
		// A non-invertible chain falls back to the last stop as a flat colour.
		if (!PgMath.InvertPlaneTransform(in finalTransform, out inverse))
		{
			b.Paint.Kind = SvgPaintEval.KindFlat;
			b.Paint.Flat = stopColors[stopCount - 1];
			return true;
		}

		// Defaults: x/y 0%, cx/cy 50%, r 50%, x2 100%.
		float userWidth = objectBBox ? 1f : b.LogicalSize.X;
		// In user space, percentages are taken of the logical size, and a radius of the diagonal
		// divided by the square root of two; in object units the basis is 1.
		float userHeight = objectBBox ? 1f : b.LogicalSize.Y;
		float diag = objectBBox ? 1f : PgMath.Sqrt(b.LogicalSize.X * b.LogicalSize.X + b.LogicalSize.Y * b.LogicalSize.Y) * 0.70710678f;
		b.Paint.MeshToGradient = inverse;
		b.Paint.Spread = spreadKind;
		b.Paint.StopColors = stopColors;
		b.Paint.StopOffsets = stopOffsets;

		if (gradient->Tag == SvgTag.LinearGradient)
		{
			float defX2 = objectBBox ? 1f : userWidth;
			var p1 = new Vector2(ParseCoordinate(GradientAttr(ref b, gradient, "x1"), 0, userWidth), ParseCoordinate(GradientAttr(ref b, gradient, "y1"), 0, userHeight));
			// x2 defaults to 100%; every other coordinate defaults to 0.
			var p2 = new Vector2(ParseCoordinate(GradientAttr(ref b, gradient, "x2"), defX2, userWidth), ParseCoordinate(GradientAttr(ref b, gradient, "y2"), 0, userHeight));
			var d = p2 - p1;
			float dLen2 = d.LengthSquared();
			if (dLen2 < 1e-9f)
			{
				b.Paint.Kind = SvgPaintEval.KindFlat;
				b.Paint.Flat = b.Paint.StopColors[stopCount - 1];
				return true;
			}
			b.Paint.Kind = SvgPaintEval.KindLinear;
			b.Paint.P1 = p1;
			// Dir is d divided by its squared length, so PaintColorAt gets the offset from a
			// single dot product.
			b.Paint.Dir = d * (1f / dLen2);
		}
		else
		{
			float defCx = objectBBox ? 0.5f : userWidth * 0.5f;
			float defCy = objectBBox ? 0.5f : userHeight * 0.5f;
			float defR = objectBBox ? 0.5f : diag * 0.5f;
			float cx = ParseCoordinate(GradientAttr(ref b, gradient, "cx"), defCx, userWidth);
			float cy = ParseCoordinate(GradientAttr(ref b, gradient, "cy"), defCy, userHeight);
			float r = ParseCoordinate(GradientAttr(ref b, gradient, "r"), defR, diag);
			if (r <= 1e-7f)
			{
				b.Paint.Kind = SvgPaintEval.KindFlat;
				b.Paint.Flat = b.Paint.StopColors[stopCount - 1];
				return true;
			}
			var faText = GradientAttr(ref b, gradient, "fx");
			var fbText = GradientAttr(ref b, gradient, "fy");
			// fx and fy default to the centre.
			float fx = faText.Count > 0 ? ParseCoordinate(faText, cx, userWidth) : cx;
			float fy = fbText.Count > 0 ? ParseCoordinate(fbText, cy, userHeight) : cy;
			var center = new Vector2(cx, cy);
			var focal = new Vector2(fx, fy);
			var toC = focal - center;
			float dist = toC.Length();
			// A focal point on or outside the circle is pulled in to 0.999 r so the ray test in
			// PaintColorAt keeps a positive discriminant.
			if (dist > r * 0.999f)
				focal = center + toC * (r * 0.999f / dist);

			b.Paint.Kind = SvgPaintEval.KindRadial;
			b.Paint.Center = center;
			b.Paint.Focal = focal;
			b.Paint.Radius = r;
		}
		return true;
	}

	private static unsafe void AddContourEdgesPlain(ref SvgSink<SvgEdge> sink, ref SvgContourList contours)
	{
		// Same edge extraction as AddContourEdges without a channel; clip layers store these, and
		// PushLayerEdges assigns the channel when copying them into a fill.
		var contour = contours.First;
		while (contour != null)
		{
			var pts = contour->Points;
			for (long i = 0; i < pts.Count; i++)
			{
				var p0 = pts[i];
				var p1 = pts[(i + 1) % pts.Count];
				if (p0.Y == p1.Y)
					continue;
				var e = default(SvgEdge);
				if (p0.Y < p1.Y)
				{
					e.X0 = p0.X; e.Y0 = p0.Y; e.X1 = p1.X; e.Y1 = p1.Y; e.Dir = 1;
				}
				else
				{
					e.X0 = p1.X; e.Y0 = p1.Y; e.X1 = p0.X; e.Y1 = p0.Y; e.Dir = -1;
				}
				sink.Push(e);
			}
			contour = contour->Next;
		}
	}

	private static unsafe void NormalizeContourSetOrientation(ref SvgContourList contours)
	{
		// Sums the signed area of all contours together and reverses every contour when the total
		// is negative, so holes keep their orientation opposite to the outlines around them.
		double area = 0;
		var c = contours.First;
		while (c != null)
		{
			var pts = c->Points;
			for (long i = 0; i < pts.Count; i++)
			{
				var p = pts[i];
				var q = pts[(i + 1) % pts.Count];
				area += (double)p.X * q.Y - (double)q.X * p.Y;
			}
			c = c->Next;
		}
		if (area >= 0)
			return;
		c = contours.First;
		while (c != null)
		{
			var pts = c->Points;
			for (long i = 0, j = pts.Count - 1; i < j; i++, j--)
			{
				var t = pts[i];
				pts[i] = pts[j];
				pts[j] = t;
			}
			c = c->Next;
		}
	}

	/// <summary>Flattens the shapes inside a clipPath or mask container (recursing into groups
	/// and use references) into mesh-space contours. For masks, returns the luminance times
	/// opacity of the last shape found (white by default); otherwise 1.</summary>
	private static unsafe float CollectReferencedGeometry(ref SvgBuild b, SvgXmlNode* container, in Matrix4x4 baseCtm, bool isMask, ref SvgContourList outContours, int depth)
	{
		// maxAlpha starts at 1, so a mask with no shapes leaves alpha unchanged. Each shape child
		// contributes its contours in mesh units; fill, stroke and the container's own styling are
		// not applied to the geometry.
		float maxAlpha = 1f;
		var child = container->FirstChild;
		while (child != null)
		{
			var ctm = baseCtm;
			var transformText = GetAttrOf(child, "transform");
			// The child's transform applies before the inherited CTM, as in ResolveCommonStyle.
			if (transformText.Count > 0)
				ctm = ParseTransform(transformText) * ctm;
			// Groups and use elements recurse at most 4 levels deep; deeper ones are skipped.
			if (child->Tag == SvgTag.G && depth < 4)
			{
				float subMax = CollectReferencedGeometry(ref b, child, in ctm, isMask, ref outContours, depth + 1);
				if (isMask)
					maxAlpha = subMax;
			}
			else if (child->Tag == SvgTag.Use && depth < 4)
			{
				var href = ResolveReference(ref b, GetHref(child));
				if (href != null)
				{
					// The use element's x and y translate before its transform and the inherited
					// CTM.
					var offset = Matrix4x4.CreateTranslation(ParseFloatOr(GetAttrOf(child, "x"), 0), ParseFloatOr(GetAttrOf(child, "y"), 0), 0) * ctm;
					// A temporary container on the stack whose only child is the target; clearing
					// the target's NextSibling stops the sibling loop after it, and the link is
					// restored afterwards, leaving the tree as it was.
					var wrapper = default(SvgXmlNode);
					wrapper.FirstChild = href;
					// Temporarily null out href's following sibling so recursion visits only it.
					var origNext = href->NextSibling;
					href->NextSibling = null;
					float subMax = CollectReferencedGeometry(ref b, &wrapper, in offset, isMask, ref outContours, depth + 1);
					if (isMask)
						maxAlpha = subMax;
					href->NextSibling = origNext;
				}
			}
			else
			{
				float geoScale = MatrixMaxScale(in ctm);
				var geo = default(SvgContourList);
				// Tolerance is divided by the CTM scale so flattening error stays near TolLog in
				// mesh units.
				if (BuildElementContours(ref b, child, b.TolLog / geoScale, ref geo))
				{
					NormalizeContourSetOrientation(ref geo);
					TransformContours(ref geo, in ctm);
					// Appends geo's chain to outContours without copying any points.
					if (outContours.First == null)
					{
						outContours.First = geo.First;
						outContours.Last = geo.Last;
					}
					else
					{
						outContours.Last->Next = geo.First;
						outContours.Last = geo.Last;
					}
					outContours.Count += geo.Count;

					if (isMask)
					{
						// Mask content defaults to white; a fill that ParseColor rejects, such as
						// none, becomes transparent black and contributes alpha 0.
						var fill = new PgColor(1, 1, 1, 1);
						var fillText = GetStyleProp(ref b, child, "fill");
						if (fillText.Count > 0 && !ParseColor(fillText, in fill, out fill))
							fill = new PgColor(0, 0, 0, 0); // fill:none → excluded
						// Luminance-weighted colour times alpha and both opacities; e.g. a pure
						// red fill gives 0.2126.
						maxAlpha = (0.2126f * fill.R + 0.7152f * fill.G + 0.0722f * fill.B) * fill.A
							* ParseOpacityValue(GetStyleProp(ref b, child, "fill-opacity"), 1f)
							* ParseOpacityValue(GetStyleProp(ref b, child, "opacity"), 1f);
					}
				}
			}
			child = child->NextSibling;
		}
		return maxAlpha;
	}

	private static unsafe void PushClipLayer(ref SvgBuild b, ref SvgStyle style, SvgXmlNode* container, bool isMask)
	{
		// Clip geometry is built in mesh units with the current CTM, so later transforms on
		// descendants do not move it. The layer lives in scratch and goes in front of the existing
		// chain; because style is a per-element copy, it applies only to this element's subtree.
		var contours = default(SvgContourList);
		float maxSimpleAlpha = CollectReferencedGeometry(ref b, container, in style.Ctm,
			isMask, ref contours, 0);
		var sink = default(SvgSink<SvgEdge>);
		sink.Begin(b.Scratch);
		AddContourEdgesPlain(ref sink, ref contours);
		var edges = sink.End();
		var layer = b.Scratch.PushStructZeroed<SvgClipLayer>();
		layer->Parent = style.Clip;
		layer->Edges = edges;
		// clip-rule belongs to the clipPath's content (inherited from the clipPath), not to the clipped element.
		var clipRule = Trim(GetStyleProp(ref b, container, "clip-rule"));
		// Masks use the non-zero rule; only clip paths read clip-rule, and they read it from the
		// clipPath element itself.
		layer->Rule = !isMask && Eq(clipRule, "evenodd") ? SvgFillRule.EvenOdd : SvgFillRule.NonZero;
		layer->Exclude = false;
		// Masks scale alpha by one uniform factor over their shapes; plain clips keep full alpha.
		layer->AlphaMul = isMask ? PgMath.Clamp(maxSimpleAlpha, 0f, 1f) : 1f;
		style.Clip = layer;
	}

	private static unsafe void ResolveFilter(ref SvgBuild b, View<char> filterValue, ref SvgStyle style)
	{
		// Recognises two patterns instead of running a filter graph. A feDropShadow ends the scan
		// at once with its offset (default 2, 2), deviation (default 2) and flood colour.
		var filter = ResolveReference(ref b, filterValue);
		if (filter == null || filter->Tag != SvgTag.Filter)
			return;
		bool hasGauss = false, hasMerge = false, hasFlood = false;
		float gaussSigma = 0;
		Vector2 offset = Vector2.Zero;
		PgColor flood = new PgColor(0, 0, 0, 1);
		var child = filter->FirstChild;
		while (child != null)
		{
			switch (child->Tag)
			{
				case SvgTag.FeDropShadow:
					style.HasDropShadow = true;
					style.ShadowOffset = new Vector2(ParseFloatOr(GetAttrOf(child, "dx"), 2f), ParseFloatOr(GetAttrOf(child, "dy"), 2f));
					// Only the first number of stdDeviation is read, so one deviation serves both
					// axes.
					style.ShadowSigma = ParseFloatOr(GetAttrOf(child, "stdDeviation"), 2f);
					var sfText = GetStyleProp(ref b, child, "flood-color");
					var sCol = new PgColor(0, 0, 0, 1);
					if (sfText.Count > 0)
						ParseColor(sfText, in style.CurrentColor, out sCol);
					sCol.A *= ParseOpacityValue(GetStyleProp(ref b, child, "flood-opacity"), 1f);
					style.ShadowColor = sCol;
					return;
				case SvgTag.FeGaussianBlur:
					hasGauss = true;
					gaussSigma = ParseFloatOr(GetAttrOf(child, "stdDeviation"), 0f);
					break;
				case SvgTag.FeOffset:
					offset += new Vector2(ParseFloatOr(GetAttrOf(child, "dx"), 0f), ParseFloatOr(GetAttrOf(child, "dy"), 0f));
					break;
				case SvgTag.FeFlood:
					hasFlood = true;
					var ffText = GetStyleProp(ref b, child, "flood-color");
					if (ffText.Count > 0)
						ParseColor(ffText, in style.CurrentColor, out flood);
					flood.A *= ParseOpacityValue(GetStyleProp(ref b, child, "flood-opacity"), 1f);
					break;
				case SvgTag.FeMerge:
				case SvgTag.FeComposite:
				case SvgTag.FeBlend:
					hasMerge = true;
					break;
			}
			child = child->NextSibling;
		}
		// A Gaussian blur combined with a merge, composite, blend, flood or non-zero offset is
		// read as a drop shadow, black unless a flood gave a colour; a blur alone with positive
		// deviation blurs the element itself.
		if (hasGauss && (hasMerge || hasFlood || offset.LengthSquared() > 1e-6f))
		{
			style.HasDropShadow = true;
			style.ShadowOffset = offset;
			style.ShadowSigma = gaussSigma;
			style.ShadowColor = hasFlood ? flood : new PgColor(0, 0, 0, 1);
		}
		else if (hasGauss && gaussSigma > 0)
		{
			style.HasBlur = true;
			style.BlurSigma = gaussSigma;
		}
	}

	/// <summary>Applies CSS-style (class + tag) defaults, transform, color, fill, stroke,
	/// opacity, clip-path, mask and filter properties from <paramref name="node"/> onto
	/// <paramref name="style"/>. Returns false to skip the element (display:none,
	/// visibility:hidden/collapse or zero opacity).</summary>
	private static unsafe bool ResolveCommonStyle(ref SvgBuild b, SvgXmlNode* node, ref SvgStyle style)
	{
		// Display and visibility are checked first so hidden elements cost nothing further. Order
		// matters below: color is resolved before fill and stroke so currentColor refers to this
		// element's colour.
		var display = Trim(GetStyleProp(ref b, node, "display"));
		if (Eq(display, "none"))
			return false;
		var visibility = Trim(GetStyleProp(ref b, node, "visibility"));
		if (Eq(visibility, "hidden") || Eq(visibility, "collapse"))
			return false;

		var transformText = GetAttrOf(node, "transform");
		// The element's transform applies before the parent's CTM.
		if (transformText.Count > 0)
			style.Ctm = ParseTransform(transformText) * style.Ctm;

		var colorText = GetStyleProp(ref b, node, "color");
		PgColor newColor;
		if (colorText.Count > 0 && ParseColor(colorText, in style.CurrentColor, out newColor))
			style.CurrentColor = newColor;

		ParsePaintDesc(GetStyleProp(ref b, node, "fill"), in style.CurrentColor, ref style.FillKind, ref style.FillColor, ref style.FillRefId);
		ParsePaintDesc(GetStyleProp(ref b, node, "stroke"), in style.CurrentColor, ref style.StrokeKind, ref style.StrokeColor, ref style.StrokeRefId);
		// Fill and stroke opacities replace the inherited values when set, while opacity
		// multiplies into GroupAlpha, so nested opacities compound: 0.5 inside 0.5 gives 0.25.
		style.FillOpacity = ParseOpacityValue(GetStyleProp(ref b, node, "fill-opacity"), style.FillOpacity);
		style.StrokeOpacity = ParseOpacityValue(GetStyleProp(ref b, node, "stroke-opacity"), style.StrokeOpacity);
		style.GroupAlpha *= ParseOpacityValue(GetStyleProp(ref b, node, "opacity"), 1f);

		// Unrecognised keywords keep the inherited rule.
		var fillRule = Trim(GetStyleProp(ref b, node, "fill-rule"));
		if (Eq(fillRule, "evenodd")) style.FillRule = SvgFillRule.EvenOdd;
		else if (Eq(fillRule, "nonzero")) style.FillRule = SvgFillRule.NonZero;
		var clipRule = Trim(GetStyleProp(ref b, node, "clip-rule"));
		if (Eq(clipRule, "evenodd")) style.ClipRule = SvgFillRule.EvenOdd;
		else if (Eq(clipRule, "nonzero")) style.ClipRule = SvgFillRule.NonZero;

		var strokeWidthText = GetStyleProp(ref b, node, "stroke-width");
		// stroke-width goes through ParseLength, so 2pt becomes about 2.67, while a percentage
		// keeps the inherited width.
		if (strokeWidthText.Count > 0)
			style.StrokeWidth = ParseLength(strokeWidthText, style.StrokeWidth);
		var capText = Trim(GetStyleProp(ref b, node, "stroke-linecap"));
		if (Eq(capText, "round")) style.LineCap = SvgLineCap.Round;
		else if (Eq(capText, "square")) style.LineCap = SvgLineCap.Square;
		else if (Eq(capText, "butt")) style.LineCap = SvgLineCap.Butt;
		var joinText = Trim(GetStyleProp(ref b, node, "stroke-linejoin"));
		if (Eq(joinText, "round")) style.LineJoin = SvgLineJoin.Round;
		else if (Eq(joinText, "bevel")) style.LineJoin = SvgLineJoin.Bevel;
		else if (Eq(joinText, "miter")) style.LineJoin = SvgLineJoin.Miter;
		var miterText = GetStyleProp(ref b, node, "stroke-miterlimit");
		// Miter limits below 1 are raised to 1.
		if (miterText.Count > 0)
			style.MiterLimit = PgMath.Max(1f, ParseFloatOr(miterText, style.MiterLimit));
		// The dash array is kept as text and parsed per element by BuildStrokeContours.
		var dashText = GetStyleProp(ref b, node, "stroke-dasharray");
		if (dashText.Count > 0)
			style.DashArray = dashText;
		var dashOffsetText = GetStyleProp(ref b, node, "stroke-dashoffset");
		if (dashOffsetText.Count > 0)
			style.DashOffset = ParseFloatOr(dashOffsetText, style.DashOffset);

		var clipPathText = GetStyleProp(ref b, node, "clip-path");
		// Each clip-path or mask adds one layer to the chain, and targets of the wrong kind are
		// ignored; EmitFilledContours uses at most two plain clip layers per fill.
		if (clipPathText.Count > 0)
		{
			var target = ResolveReference(ref b, clipPathText);
			if (target != null && target->Tag == SvgTag.ClipPath)
				PushClipLayer(ref b, ref style, target, false);
		}
		var maskText = GetStyleProp(ref b, node, "mask");
		if (maskText.Count > 0)
		{
			var target = ResolveReference(ref b, maskText);
			if (target != null && target->Tag == SvgTag.Mask)
				PushClipLayer(ref b, ref style, target, true);
		}
		var filterText = GetStyleProp(ref b, node, "filter");
		if (filterText.Count > 0)
			ResolveFilter(ref b, filterText, ref style);

		// GroupAlpha only shrinks down the tree, so a subtree reaching zero is skipped along with
		// all its descendants.
		return style.GroupAlpha > 0.0001f;
	}

	//////////////////////////////////////////////////////////////////////////
	// Traversal

	/// <summary>Iterates child nodes and dispatches each via TraverseElement.</summary>
	public static unsafe void TraverseChildren(ref SvgBuild b, SvgXmlNode* parent, in SvgStyle style)
	{
		// Each child receives the same inherited style by value, so nothing one child resolves
		// reaches its siblings.
		var child = parent->FirstChild;
		while (child != null)
		{
			TraverseElement(ref b, child, in style);
			child = child->NextSibling;
		}
	}

	private static bool IsRenderableTag(int tag)
	{
		// Tags a switch may pick: shapes and containers count, while defs, style, text and the
		// like do not.
		switch (tag)
		{
			case SvgTag.Svg:
			case SvgTag.G:
			case SvgTag.Path:
			case SvgTag.Rect:
			case SvgTag.Circle:
			case SvgTag.Ellipse:
			case SvgTag.Line:
			case SvgTag.Polyline:
			case SvgTag.Polygon:
			case SvgTag.Use:
			case SvgTag.Switch:
			case SvgTag.A:
				return true;
			default:
				return false;
		}
	}

	private static unsafe void TraverseElement(ref SvgBuild b, SvgXmlNode* node, in SvgStyle inherited)
	{
		// Nesting beyond 64 levels is skipped without notice; the counter is restored on the way
		// out.
		if (b.TraverseDepth > 64)
			return;
		b.TraverseDepth++;
		switch (node->Tag)
		{
			case SvgTag.Svg:
			case SvgTag.G:
			case SvgTag.A:
			{
				// Scratch is rewound after the subtree, discarding its clip layers, gradient
				// arrays and contours; emitted vertices sit in the mesh arena and survive.
				var mark = b.Scratch.GetPos();
				var style = inherited;
				if (ResolveCommonStyle(ref b, node, ref style))
				{
					// A nested svg only shifts by x and y; its viewBox, width and height neither
					// scale nor clip the content.
					if (node->Tag == SvgTag.Svg)
					{
						// Nested svg: offset by x/y only.
						float offsetX = ParseFloatOr(GetAttrOf(node, "x"), 0);
						float offsetY = ParseFloatOr(GetAttrOf(node, "y"), 0);
						if (offsetX != 0 || offsetY != 0)
							style.Ctm = Matrix4x4.CreateTranslation(offsetX, offsetY, 0) * style.Ctm;
					}
					TraverseChildren(ref b, node, in style);
				}
				b.Scratch.SetPos(mark);
				break;
			}
			case SvgTag.Use:
			{
				// UseDepth caps use-inside-use chains at 10, which also stops a use that refers to
				// one of its own ancestors.
				if (b.UseDepth >= 10)
					break;
				// A use whose target cannot be resolved draws nothing and resolves no style.
				var target = ResolveReference(ref b, GetHref(node));
				if (target == null)
					break;
				var mark = b.Scratch.GetPos();
				var style = inherited;
				if (ResolveCommonStyle(ref b, node, ref style))
				{
					// x and y translate before the use's own transform and the inherited CTM.
					float offsetX = ParseFloatOr(GetAttrOf(node, "x"), 0);
					float offsetY = ParseFloatOr(GetAttrOf(node, "y"), 0);
					if (offsetX != 0 || offsetY != 0)
						style.Ctm = Matrix4x4.CreateTranslation(offsetX, offsetY, 0) * style.Ctm;
					b.UseDepth++;
					// A referenced symbol or svg is not drawn as an element; only its children
					// are, with the use's style as parent. Other targets are drawn in place of the
					// use, so their own attributes still apply over the use's style.
					if (target->Tag == SvgTag.Symbol || target->Tag == SvgTag.Svg) // symbol/svg: render children only
						TraverseChildren(ref b, target, in style);
					else
						TraverseElement(ref b, target, in style);
					b.UseDepth--;
				}
				b.Scratch.SetPos(mark);
				break;
			}
			case SvgTag.Path:
			case SvgTag.Rect:
			case SvgTag.Circle:
			case SvgTag.Ellipse:
			case SvgTag.Line:
			case SvgTag.Polyline:
			case SvgTag.Polygon:
				// Shapes resolve their own style inside EmitGeometryElement, which also rewinds
				// scratch.
				EmitGeometryElement(ref b, node, in inherited);
				break;
			case SvgTag.Switch:
			{
				// Only the first renderable child is processed.
				var mark = b.Scratch.GetPos();
				var style = inherited;
				if (ResolveCommonStyle(ref b, node, ref style))
				{
					var child = node->FirstChild;
					while (child != null)
					{
						// The first child with a renderable tag is chosen; no attribute of the
						// children takes part in the choice.
						if (IsRenderableTag(child->Tag))
						{
							TraverseElement(ref b, child, in style);
							break;
						}
						child = child->NextSibling;
					}
				}
				b.Scratch.SetPos(mark);
				break;
			}
			default:
				break; // defs / clipPath / mask / unknown: only referenced via resolution
		}
		b.TraverseDepth--;
	}

	//////////////////////////////////////////////////////////////////////////
	// Emit
	private static unsafe void TranslateContours(ref SvgContourList contours, Vector2 offset)
	{
		// In-place shift used for drop shadows: EmitGeometryElement translates, emits and
		// translates back.
		var contour = contours.First;
		while (contour != null)
		{
			var p = contour->Points.Ptr;
			for (var end = p + contour->Points.Count; p < end; p++)
				*p = *p + offset;
			contour = contour->Next;
		}
	}

	private static unsafe void EmitGeometryElement(ref SvgBuild b, SvgXmlNode* node, in SvgStyle parentStyle)
	{
		// Handles one shape: resolves its style, flattens and strokes in local units, moves both
		// into mesh units, then emits shadow, fill and stroke in that order, so later triangles
		// follow earlier ones in the index buffer.
		var mark = b.Scratch.GetPos();
		var style = parentStyle;
		if (ResolveCommonStyle(ref b, node, ref style))
		{
			float scale = MatrixMaxScale(in style.Ctm);
			// Example: TolLog 0.125 under scale(4) gives a local tolerance of 0.03125, which is
			// 0.125 again after the CTM.
			float tolerance = b.TolLog / scale;
			var source = default(SvgContourList);
			if (BuildElementContours(ref b, node, tolerance, ref source))
			{
				// Bounds are local, before the CTM, as object-bounding-box gradients need.
				GetContourBounds(ref source, out var localMin, out var localMax);
				// line elements are never filled.
				bool filled = node->Tag != SvgTag.Line && style.FillKind != SvgPaintKind.None;
				bool stroked = style.StrokeKind != SvgPaintKind.None && style.StrokeWidth > 0f;
				var strokeContours = default(SvgContourList);
				if (stroked)
				{
					// Strokes are built in local units and transformed with the shape, so stroke
					// width scales with the CTM, unevenly under a non-uniform scale.
					BuildStrokeContours(ref b, ref source, style.StrokeWidth * 0.5f, style.LineCap, style.LineJoin, style.MiterLimit, style.DashArray, style.DashOffset, tolerance, ref strokeContours);
					if (strokeContours.Count == 0)
						stroked = false;
				}
				TransformContours(ref source, in style.Ctm);
				if (stroked)
					TransformContours(ref strokeContours, in style.Ctm);
				// Blur sigma in mesh units.
				float blurSigmaMesh = style.HasBlur ? style.BlurSigma * scale : 0f;

				// Drop shadow: same contour geometry, offset in pre-CTM units, drawn with
				// the flood color at its own opacity.
				if (style.HasDropShadow && style.ShadowColor.A > 0.001f)
				{
					// TransformNormal applies the CTM without its translation, so the shadow
					// offset scales and rotates with the element.
					var offsetWorld = Vector2.TransformNormal(style.ShadowOffset, style.Ctm);
					float shadowSigmaMesh = style.ShadowSigma * scale;
					// Shadows reuse the fill and stroke geometry with the shadow colour as flat
					// paint at opacity 1; group opacity and masks still apply through SetupPaint.
					if (filled && SetupPaint(ref b, SvgPaintKind.Color, in style.ShadowColor, default, 1f, ref style, localMin, localMax))
					{
						TranslateContours(ref source, offsetWorld);
						EmitFilledContours(ref b, ref source, style.FillRule, ref style, shadowSigmaMesh);
						TranslateContours(ref source, -offsetWorld);
					}
					if (stroked && SetupPaint(ref b, SvgPaintKind.Color, in style.ShadowColor, default, 1f, ref style, localMin, localMax))
					{
						TranslateContours(ref strokeContours, offsetWorld);
						EmitFilledContours(ref b, ref strokeContours, SvgFillRule.NonZero, ref style, shadowSigmaMesh);
						TranslateContours(ref strokeContours, -offsetWorld);
					}
				}

				// SetupPaint returns false when nothing would be visible, and that pass is
				// skipped.
				if (filled && SetupPaint(ref b, style.FillKind, in style.FillColor, style.FillRefId, style.FillOpacity, ref style, localMin, localMax))
					EmitFilledContours(ref b, ref source, style.FillRule, ref style, blurSigmaMesh);
				if (stroked && SetupPaint(ref b, style.StrokeKind, in style.StrokeColor, style.StrokeRefId, style.StrokeOpacity, ref style, localMin, localMax))
					EmitFilledContours(ref b, ref strokeContours, SvgFillRule.NonZero, ref style, blurSigmaMesh);
			}
		}
		// Everything this element pushed to scratch is dropped; its triangles are already in the
		// mesh sinks.
		b.Scratch.SetPos(mark);
	}

	private static unsafe void EmitFilledContours(ref SvgBuild b, ref SvgContourList contours, int fillRule, ref SvgStyle style, float blurSigmaMesh)
	{
		// Bounds here are in mesh units, after the CTM.
		GetContourBounds(ref contours, out Vector2 min, out Vector2 max);
		if (min.X > max.X)
			return; // empty geometry

		// Cull shapes entirely outside the logical space; shapes crossing its edge get the
		// viewport added as a clip channel below.
		if (max.X < -0.001f || max.Y < -0.001f
			|| min.X > b.LogicalSize.X + 0.001f || min.Y > b.LogicalSize.Y + 0.001f)
			return;
		// Shapes crossing the logical area get the viewport as an extra clip channel below; shapes
		// wholly outside it were culled above.
		bool clippedByViewportEdge = min.X < -0.001f || min.Y < -0.001f
			|| max.X > b.LogicalSize.X + 0.001f || max.Y > b.LogicalSize.Y + 0.001f;

		// Collect path edges (channel 0), clip layers (1-2), exclusions (3) and, if needed,
		// the viewport edges.
		var rawEdgeSink = default(SvgSink<SvgChanEdge>);
		// All channels share one edge sink so Tessellate sweeps path and clip edges together.
		rawEdgeSink.Begin(b.Scratch);
		AddContourEdges(ref rawEdgeSink, ref contours, 0);
		// Path edges are counted before clip edges are added; zero means only clip edges exist,
		// and the fill is abandoned once the sink is closed.
		long rawCount = rawEdgeSink.Count;
		var rules = default(SvgTessRules);
		rules.FillRule = fillRule;
		int clipIndex = 0;
		var layer = style.Clip;
		// The chain runs innermost first, so with more than two plain clip layers the outer ones
		// take no part in this fill.
		while (layer != null)
		{
			if (layer->Exclude)
			{
				PushLayerEdges(ref rawEdgeSink, layer, 3);
				rules.HasExclude = true;
			}
			else if (clipIndex < 2)
			{
				int channel = 1 + clipIndex;
				PushLayerEdges(ref rawEdgeSink, layer, channel);
				if (channel == 1)
				{
					rules.HasClip1 = true;
					rules.Clip1Rule = layer->Rule;
				}
				else
				{
					rules.HasClip2 = true;
					rules.Clip2Rule = layer->Rule;
				}
				clipIndex++;
			}
			layer = layer->Parent;
		}
		// The viewport is two vertical edges, x = 0 going down and x = width going up, spanning y
		// from 0 to the height; between them the channel winding is 1, and above or below that
		// range it is 0 because the edges end there. With both clip channels taken, no viewport
		// channel is added.
		if (clippedByViewportEdge && clipIndex < 2)
		{
			int channel = 1 + clipIndex;
			var e1 = default(SvgChanEdge); e1.X0 = 0; e1.Y0 = 0; e1.X1 = 0; e1.Y1 = b.LogicalSize.Y; e1.Dir = 1; e1.Channel = channel;
			rawEdgeSink.Push(e1);
			var e2 = default(SvgChanEdge); e2.X0 = b.LogicalSize.X; e2.Y0 = 0; e2.X1 = b.LogicalSize.X; e2.Y1 = b.LogicalSize.Y; e2.Dir = -1; e2.Channel = channel;
			rawEdgeSink.Push(e2);
			if (channel == 1) { rules.HasClip1 = true; rules.Clip1Rule = SvgFillRule.NonZero; }
			else { rules.HasClip2 = true; rules.Clip2Rule = SvgFillRule.NonZero; }
		}
		var edgeArray = rawEdgeSink.End();
		if (rawCount == 0)
			return; // nothing to tessellate (no path edges)

		Tessellate(ref b, edgeArray, in rules, out View<SvgTri> slabTris, out View<Vector2> slabBounds);

		if (slabTris.Count > 0)
		{
			// The weld grid follows the tolerance: TolLog 0.125 gives 64 cells per unit, kept
			// between 16 and 16384.
			b.WeldQuant = PgMath.Clamp(8f / b.TolLog, 16f, 16384f);
			// Adaptive splitting stops at edges twice the tolerance long, or 0.35 sigma under blur
			// when that is longer.
			float splitThreshold = b.TolLog * 2f;
			if (blurSigmaMesh > 0f)
				splitThreshold = PgMath.Max(splitThreshold, blurSigmaMesh * 0.35f);
			b.MinSplitLen2 = splitThreshold * splitThreshold;
			if (blurSigmaMesh > 0f)
			{
				// EvalVertexColor reads the blur state for every vertex of this fill; it is
				// cleared at the end so the next fill starts without it.
				b.Blur.Enabled = true;
				b.Blur.Sigma = blurSigmaMesh;
				b.Blur.SegPoints = slabBounds;
			}

			// The table is sized for twice the triangle count and grows if more vertices are
			// welded.
			ResetWeld(ref b, slabTris.Count * 2);
			// Fast path: flat paint, no blur, no split probing needed.
			bool simple = b.Paint.Kind == SvgPaintEval.KindFlat && !b.Blur.Enabled;
			// Flat paint without blur is constant across each triangle, so the split probes are
			// skipped.
			for (long i = 0; i < slabTris.Count; i++)
			{
				ref var t = ref slabTris[i];
				if (simple)
				{
					uint i0 = AddVertex(ref b, t.A, 0, 1f), i1 = AddVertex(ref b, t.B, 0, 1f), i2 = AddVertex(ref b, t.C, 0, 1f);
					PushTriangle(ref b, i0, i1, i2);
				}
				else
				{
					EmitTriangleAdaptive(ref b, t.A, t.B, t.C, 0);
				}
			}
			// Fringe: blur fades over three sigma beyond the rim; feathering fades to zero
			// over the feather width.
			if (b.Blur.Enabled)
			{
				// Blur fringe: rings at 0, 1, 2 and 3 sigma outward with alphas 1, 0.1587, 0.0228
				// and 0, the Gaussian tail fractions; ring 0 uses level 0, so it welds to the
				// fill's own edge vertices and takes its alpha from the blur coverage.
				float sigma = b.Blur.Sigma;
				float* offsets = stackalloc float[4];
				float* alphas = stackalloc float[4];
				offsets[0] = 0; alphas[0] = 1;
				offsets[1] = sigma; alphas[1] = 0.1587f;
				offsets[2] = sigma * 2f; alphas[2] = 0.0228f;
				offsets[3] = sigma * 3f; alphas[3] = 0f;
				EmitFringe(ref b, slabBounds, 4, offsets, alphas);
			}
			else if (b.FeatherLog > 0f)
			{
				// Feather: one band from full alpha at the edge to zero at FeatherLog outward; the
				// shape itself is not shrunk, so it grows by the feather width.
				float* offsets = stackalloc float[2];
				float* alphas = stackalloc float[2];
				offsets[0] = 0; alphas[0] = 1;
				offsets[1] = b.FeatherLog; alphas[1] = 0;
				EmitFringe(ref b, slabBounds, 2, offsets, alphas);
			}
		}
		b.Blur.Enabled = false;
		b.Blur.SegPoints = default;
	}

	private static unsafe void PushLayerEdges(ref SvgSink<SvgChanEdge> sink, SvgClipLayer* layer, int channel)
	{
		// Copies the clip layer's stored edges into this fill's sink under the given channel; the
		// layer itself is shared and left unchanged.
		for (long i = 0; i < layer->Edges.Count; i++)
		{
			ref var e = ref layer->Edges[i];
			var edge = default(SvgChanEdge);
			edge.X0 = e.X0; edge.Y0 = e.Y0; edge.X1 = e.X1; edge.Y1 = e.Y1; edge.Dir = e.Dir;
			edge.Channel = channel;
			sink.Push(edge);
		}
	}
}
