/*
 * Keeps the named shapes of a container node, each stored as a flat array of shape nodes plus an
 * optional program built from the shape's expressions. SetShapeFromBuilder finds or appends a
 * shape by name, frees its previous node array and program, then flattens the builder's temporary
 * node tree into a fresh array through CopyShapeData. That copy also repoints the parser's
 * expressions at the copied nodes, which has to happen before the expressions write the program.
 * CopyShapesToComposite copies every shape into another storage, replacing any shape of the same
 * name.
 */
using System;
using System.Runtime.InteropServices;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

[StructLayout(LayoutKind.Sequential)]
public partial struct ShapeStorage // The space that a top-level container node is allowed to declare custom shapes and shapes
{
	public unsafe void FreeMemory(AllocationContext allocationContext)
	{
		// Each shape frees its own data before the list is disposed.
		if (Items.IsAllocated)
		{
			foreach (StyleShape* item in Items)
				item->FreeMemory(allocationContext);

			Items.Dispose();
		}
	}

	public unsafe StyleShape* FindShape(PgString name)
	{
		int shapeIdx = GetShapeIndex(name);
		return shapeIdx == -1 ? null : Items.GetPtr(shapeIdx);
	}

	public unsafe StyleShape* FindShape(ReadOnlySpan<char> name)
	{
		int shapeIdx = GetShapeIndex(name);
		return shapeIdx == -1 ? null : Items.GetPtr(shapeIdx);
	}

	/// Gets the index of a shape by name, or -1 if not found.
	public int GetShapeIndex(PgString name)
	{
		// A name with no characters never matches and returns -1.
		if (name.CharCount is 0)
			return -1;

		for (int i = 0; i < Items.Count; ++i)
		{
			if (Items[i].Name == name)
				return i;
		}

		return -1;
	}

	/// Gets the index of a shape by name, or -1 if not found.
	public int GetShapeIndex(ReadOnlySpan<char> name)
	{
		// A default span returns -1 at once; otherwise names are compared in list order and the
		// first match wins.
		if (name == default)
			return -1;

		for (int i = 0; i < Items.Count; ++i)
		{
			if (Items[i].Name == name)
				return i;
		}

		return -1;
	}

	/// Sets a shape to the given shape data.
	public unsafe StyleShape* SetShapeFromBuilder(
		ReadOnlySpan<char> name,
		ref ScratchArena scratch,
		in StyleSheet.Parser.ShapeBuilder shapeBuilder,
		AllocationContext allocationContext)
	{
		if (!Items.IsAllocated)
		{
			Items = ArenaList<StyleShape>.Create(allocationContext, 1);
		}

		int shapeIdx = GetShapeIndex(name);
		StyleShape* n;
		// A new shape gets a zeroed entry, so RootShape starts null and the free below is skipped;
		// an existing shape keeps its name and slot.
		if (shapeIdx == -1)
		{
			n = Items.AddZeroed();
			(*n).Name = PgString.Allocate(name, allocationContext);
		}
		else
		{
			n = Items.GetPtr(shapeIdx);
		}

		// The previous node array and program are released because the whole shape is rebuilt from
		// the builder.
		if (n->RootShape != null)
		{
			allocationContext.Free((*n).RootShape);
		}

		n->Program.FreeMemory(allocationContext);
		
		// The recursive count covers the root's descendants, and one more slot holds the root
		// itself. Example: a Union of a Circle and a Rectangle, counted as two children, gives 3
		// slots.
		int childCount = shapeBuilder.TempRootShape->CalculateChildCountRecursive() + 1;
		
		n->RootShape = allocationContext.Alloc<SdShapeData>(childCount);
		n->ShapeCount = childCount;

		// index is the next free slot in the flat array and advances as CopyShapeData visits each
		// node.
		int index = 0;
		CopyShapeData(
			shapeBuilder.TempRootShape,
			n->RootShape,
			childCount,
			ref index,
			shapeBuilder.FirstExpression);
		
		n->Size = (*n->RootShape).ComputeSizeApproximation();

		// The expressions were repointed at the new nodes during the copy, so each one writes
		// program code against the stored array instead of the builder's temporary tree.
		if (shapeBuilder.FirstExpression != null)
		{
			ProgramBuilder builder = new();
			builder.StartWriting(scratch);
			
			for (StyleSheet.Parser.ShapeExpressionInfo* expression = shapeBuilder.FirstExpression; expression != null;
			     expression = expression->Next)
			{
				expression->WriteToProgram(ref builder, n->RootShape, allocationContext);
			}

			n->Program = builder.AllocateFinalProgram(allocationContext);
		}

		return n;
	}

	/// <summary>
	/// Copies a node tree in pre-order into the contiguous block data and returns the copy of
	/// shape; the caller supplies a block with a slot for every node.
	/// </summary>
	public static unsafe SdShapeData* CopyShapeData(
		SdShapeData* shape,
		SdShapeData* data,
		int shapeCount,
		ref int index,
		StyleSheet.Parser.ShapeExpressionInfo* firstExpression = null)
	{
		// The node is copied and index advances before any child is visited, so a parent always
		// sits before its children. Example for Union(Circle, Rectangle) starting at 0: Union at
		// 0, Circle at 1, Rectangle at 2.
		var newShape = data + index++;
		*newShape = *shape;

		// Any expression still pointing at the original node is moved to the copy, so later
		// program writing refers to nodes inside data.
		if (firstExpression != null)
		{
			for (StyleSheet.Parser.ShapeExpressionInfo* expression = firstExpression; expression != null;
			     expression = expression->Next)
			{
				if (expression->Shape == shape)
				{
					expression->Shape = newShape;
				}
			}
		}

		// The struct copy above still holds the original child pointers; each composite case
		// overwrites them with pointers to the copied children.
		switch (shape->ShapeType)
		{
			case SdfShapeType.Union:
				newShape->UnionData.A = CopyShapeData(shape->UnionData.A, data, shapeCount, ref index, firstExpression);
				newShape->UnionData.B = CopyShapeData(shape->UnionData.B, data, shapeCount, ref index, firstExpression);
				break;
			case SdfShapeType.Intersect:
				newShape->IntersectData.A = CopyShapeData(
					shape->IntersectData.A, data, shapeCount, ref index, firstExpression);
				newShape->IntersectData.B = CopyShapeData(
					shape->IntersectData.B, data, shapeCount, ref index, firstExpression);
				break;
			case SdfShapeType.Subtract:
				newShape->SubtractData.A = CopyShapeData(
					shape->SubtractData.A, data, shapeCount, ref index, firstExpression);
				newShape->SubtractData.B = CopyShapeData(
					shape->SubtractData.B, data, shapeCount, ref index, firstExpression);
				break;
			case SdfShapeType.UnionSmooth:
				newShape->UnionSmoothData.A = CopyShapeData(
					shape->UnionSmoothData.A, data, shapeCount, ref index, firstExpression);
				newShape->UnionSmoothData.B = CopyShapeData(
					shape->UnionSmoothData.B, data, shapeCount, ref index, firstExpression);
				break;
			case SdfShapeType.Expand:
				newShape->ExpandData.Shape = CopyShapeData(
					shape->ExpandData.Shape, data, shapeCount, ref index, firstExpression);
				break;
			case SdfShapeType.Inverse:
				newShape->InverseData.Shape = CopyShapeData(
					shape->InverseData.Shape, data, shapeCount, ref index, firstExpression);
				break;
			case SdfShapeType.Move:
				newShape->MoveData.Shape = CopyShapeData(shape->MoveData.Shape, data, shapeCount, ref index, firstExpression);
				break;
			case SdfShapeType.Rotate:
				newShape->RotationData.Shape = CopyShapeData(
					shape->RotationData.Shape, data, shapeCount, ref index, firstExpression);
				break;
			case SdfShapeType.Onion:
				newShape->OnionData.Shape = CopyShapeData(
					shape->OnionData.Shape, data, shapeCount, ref index, firstExpression);
				break;
			case SdfShapeType.Mix:
				newShape->MixData.A = CopyShapeData(shape->MixData.A, data, shapeCount, ref index, firstExpression);
				newShape->MixData.B = CopyShapeData(shape->MixData.B, data, shapeCount, ref index, firstExpression);
				break;
			case SdfShapeType.Transform:
				newShape->TransformData.Shape = CopyShapeData(
					shape->TransformData.Shape, data, shapeCount, ref index, firstExpression);
				break;
			// These shapes have no child nodes, so the copy ends here.
			case SdfShapeType.Circle:
			case SdfShapeType.Rectangle:
			case SdfShapeType.RectangleRounded:
			case SdfShapeType.Arc:
			case SdfShapeType.Pie:
			case SdfShapeType.Triangle:
			case SdfShapeType.Ellipse:
				break;
		}

		return newShape;
	}

	internal unsafe void CopyShapesToComposite(ref ShapeStorage otherShapes, GuiStyleData* composite)
	{
		if (!Items.IsAllocated)
			return;

		// The target list is created with room for all of this storage's shapes.
		if (!otherShapes.Items.IsAllocated)
			otherShapes.Items = ArenaList<StyleShape>.Create(composite->AllocationContext, Items.Count);

		foreach (StyleShape* shape in Items)
		{
			ref var stackShape = ref *shape;
			// Lookup uses the PgString name, so a name with no characters never matches and its
			// copy is appended.
			int otherShapeIdx = otherShapes.GetShapeIndex(stackShape.Name);
			StyleShape newShape = stackShape.CreateCopy(composite->AllocationContext);

			// Will overwrite an existing shape
			if (otherShapeIdx >= 0)
			{
				// An existing shape of the same name has its memory freed and is then overwritten
				// in place, keeping its position in the list.
				var existing = otherShapes.Items.GetPtr(otherShapeIdx);
				existing->FreeMemory(composite->AllocationContext);
				*existing = newShape;
			}
			else
			{
				otherShapes.Items.Add(newShape);
			}
		}
	}
}
