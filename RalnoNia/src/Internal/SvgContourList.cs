/*
 * Keeps contours in a singly linked list whose nodes come from a scratch arena, appending each new
 * contour at the tail.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public struct SvgContourList
{
	public unsafe SvgContour* First;
	public unsafe SvgContour* Last;
	public int Count;

	public unsafe void Add(ScratchArena scratch, View<Vector2> points, bool closed)
	{
		var c = scratch.PushStruct<SvgContour>();
		c->Points = points;
		c->Closed = closed;
		c->Next = null;
		// An empty list makes the new node both head and tail.
		if (First == null) {
			First = c;
			Last = c;
		} else {
			Last->Next = c;
			Last = c;
		}
		Count++;
	}
}
