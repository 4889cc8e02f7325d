/*
 * Holds an editable grid of rectangular blocks and groups over a fixed number of columns and
 * open-ended rows, and performs the editor's operations on it: inserting at the first free spot,
 * resizing by dragged edges, dragging blocks or groups, and inserting or removing a row. A block
 * that lies wholly inside a group is treated as its member and moves with it. Edits to positions,
 * controls or list membership bump _version, which keys the drag plan cached by Plan, and Commit
 * writes an accepted plan back. A small JSON helper reports deserialization failures through its
 * result instead of throwing.
 */
using System;
using RalnoNia.Memory;
using RalnoNia;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Linq;
using IXDATOR.Ui;
using IXDATOR.Data;

namespace IXDATOR.Client.Ui.Panels.Objects
{
	internal class EditLayout
	{
		public int Columns;
		private List<LayoutBlock> _blocks;
		private List<LayoutGroup> _groups;
		/// <summary>
		/// Part of the plan cache key, so a plan built before one of these edits is not returned
		/// after it.
		/// </summary>
		private int _version;
		private LayoutPlan? _plan;
		/// <summary>
		/// Starts at version -1, which _version (starting at 0 and only incremented) does not
		/// match, so the first Plan call builds.
		/// </summary>
		private (System.Guid id, int row, int column, int version) _planKey;
        public EditLayout(LayoutData data)
        {
            Columns = 4;
            _blocks = data.Blocks;
            _groups = data.Groups;
			_planKey = (new(), 0, 0, -1);
		}
		/// <summary>
		/// Only assigning a new list bumps _version; edits made directly on the returned list leave
		/// the plan cache key unchanged.
		/// </summary>
		public List<LayoutBlock> Blocks
		{
			get => _blocks;
			set
			{
				_blocks = value;
				_version++;
			}
		}
		public List<LayoutGroup> Groups
		{
			get => _groups;
			set
			{
				_groups = value;
				_version++;
			}
		}
        public LayoutData ToData()
        {
            LayoutData data = new LayoutData();
            data.Blocks = _blocks;
            data.Groups = _groups;
            return data;
        }
        /// <summary>
        /// Takes a plan from Plan; its sequences become fresh lists, and the version bump makes the
        /// next Plan call rebuild even at the same drag cell.
        /// </summary>
        public void Commit(LayoutPlan plan)
		{
			_blocks = plan.Blocks.ToList();
			_groups = plan.Groups.ToList();
			_version++;
		}
		/// <summary>
		/// The lowest bottom edge of any item, or 0 when empty; e.g. a block at row 2 with height 3
		/// gives 5. SeamAt and GapAt use it as their row limit.
		/// </summary>
		public int RowCount()
		{
			int rows = 0;
			foreach (LayoutBlock block in _blocks)
			{
				rows = System.Math.Max(rows, block.Row + block.Height);
			}
			foreach (LayoutGroup group in _groups)
			{
				rows = System.Math.Max(rows, group.Row + group.Height);
			}
			return rows;
		}
		private bool CutsAnyGroup(LayoutBlock block) => StraddlesAny(block, _groups);
		/// <summary>
		/// Cutting means sharing a cell without lying wholly inside; e.g. a group at column 0,
		/// width 2 and a block at column 1, width 2 on the same rows share column 1, but the
		/// block's right edge 3 passes the group's 2.
		/// </summary>
		private static bool StraddlesAny(LayoutBlock block, List<LayoutGroup> groups)
		{
			foreach (LayoutGroup group in groups)
			{
				if (OverlapsRect(block.Row, block.Column, block.Width, block.Height,
						group.Row, group.Column, group.Width, group.Height) && !Contains(group, block))
					return true;
			}
			return false;
		}
		// a block riding inside its group moves with it and must be exempt from the cuts check
		private static bool Contains(LayoutGroup group, LayoutBlock block) =>
			block.Column >= group.Column
			&& block.Column + block.Width <= group.Column + group.Width
			&& block.Row >= group.Row
			&& block.Row + block.Height <= group.Row + group.Height;
		public int IndexOfBlock(Guid id) => _blocks.FindIndex(x => x.Id == id);
		/// <summary>
		/// Keeps the footprint; an unknown id is ignored and _version stays put, as in the setters
		/// below.
		/// </summary>
		public void ReplaceControl(Guid id, LayoutControl newControl, bool canGrow)
        {
            int idx = IndexOfBlock(id);
            if (idx == -1)
                return;
            _blocks[idx] = _blocks[idx] with { LayoutControl = newControl, CanGrow = canGrow };
            _version++;
        }
        public void SetControlData(Guid id, string data)
        {
            int idx = IndexOfBlock(id);
            if (idx == -1)
                return;
            LayoutBlock block = _blocks[idx];
            _blocks[idx] = block with { LayoutControl = block.LayoutControl with { ControlData = data } };
            _version++;
        }
        public void SetCanGrow(Guid id, bool canGrow)
        {
            int idx = IndexOfBlock(id);
            if (idx == -1)
                return;
            _blocks[idx] = _blocks[idx] with { CanGrow = canGrow };
            _version++;
        }
        /// <summary>
        /// Also keeps FreeSpot from scanning forever, since a width above Columns leaves its column
        /// loop empty.
        /// </summary>
        public void AutoInsert(int width, int height, LayoutControl layoutControl, bool canGrow = false)
        {
            if (width <= 0 || height <= 0 || width > Columns)
                return;
            (int row, int column) = FreeSpot(width, height);
            _blocks.Add(new LayoutBlock
            {
                Id = Guid.NewGuid(),
                Width = width,
                Height = height,
                LayoutControl = layoutControl,
                Row = row,
                Column = column,
                CanGrow = canGrow,
            });
            _version++;
        }
        public void AutoInsertGroup(int width, int height, string name)
        {
            if (width <= 0 || height <= 0 || width > Columns)
                return;
            (int row, int column) = FreeSpot(width, height);
            _groups.Add(new LayoutGroup
            {
                Id = Guid.NewGuid(),
                Name = name,
                Width = width,
                Height = height,
                Row = row,
                Column = column
            });
            _version++;
        }
        // first top-to-bottom, then side-to-side footprint that touches nothing
        public (int row, int column) FreeSpot(int width, int height)
        {
            for (int row = 0; ; row++)
            {
                for (int column = 0; column <= Columns - width; column++)
                {
                    if (!AnyItemOverlaps(row, column, width, height))
                        return (row, column);
                }
            }
        }
		// blocks and groups share one space, so an insert must clear both
        private bool AnyItemOverlaps(int row, int column, int width, int height)
        {
            foreach (LayoutBlock block in _blocks)
            {
                if (OverlapsRect(row, column, width, height, block.Row, block.Column, block.Width, block.Height))
                    return true;
            }
            foreach (LayoutGroup group in _groups)
            {
                if (OverlapsRect(row, column, width, height, group.Row, group.Column, group.Width, group.Height))
                    return true;
            }
            return false;
        }
		public int IndexOfGroup(Guid id) => _groups.FindIndex(x => x.Id == id);
		public void RemoveGroup(Guid id)
		{
			int idx = IndexOfGroup(id);
			if (idx == -1)
				return;
			_groups.RemoveAt(idx);
			_version++;
		}
		public void SetGroup(int idx, LayoutGroup group)
		{
			_groups[idx] = group;
			_version++;
		}
		// one answer per drag step; row, column and the layout version all move with the data
		public LayoutPlan? Plan(Guid id, int row, int column)
		{
			var key = (id, row, column, _version);
			if (_planKey == key)
				return _plan;
			int groupIdx = IndexOfGroup(id);
			_planKey = key;
			// The key is stored before building, so a repeat call with the same id, cell and
			// version returns this same object.
			_plan = groupIdx == -1 ? BuildBlockPlan(id, row, column) : BuildGroupPlan(groupIdx, row, column);
			return _plan;
		}
		/// <summary>
		/// Clamps the dragged group into the grid and carries its members by the same offset, then
		/// relocates each other group it now overlaps, with that group's members, to the nearest
		/// free spot over the dragged group's old footprint, and lets Rearrange fit the rest. Null
		/// if a displaced group has no room.
		/// </summary>
		private LayoutPlan? BuildGroupPlan(int idx, int row, int column)
		{
			LayoutGroup group = _groups[idx];
			LayoutGroup placed = group with
			{
				Row = System.Math.Max(0, row),
				Column = System.Math.Clamp(column, 0, Columns - group.Width)
			};
			// A copy, so _groups is untouched until Commit; groups relocated earlier in the loop
			// are obstacles for later ones.
			var world = new List<LayoutGroup>(_groups);
			world[idx] = placed;
			var carried = new List<LayoutBlock>();
			// Membership is read at the old position, so blocks only partly inside are not
			// carried.
			Carry(group, placed, carried);
			for (int i = 0; i < world.Count; i++)
			{
				if (i == idx)
					continue;
				if (!OverlapsRect(placed.Row, placed.Column, placed.Width, placed.Height, world[i].Row, world[i].Column, world[i].Width, world[i].Height))
					continue;
				if (!TryPlaceGroupInside(world[i], group, world, i, out LayoutGroup inside))
					return null;
				Carry(world[i], inside, carried);
				world[i] = inside;
			}
			// The carried members lead, the old group footprint is where stranded blocks are
			// placed, and a group drag reports no dragged block.
			return Rearrange(CollectionsMarshal.AsSpan(carried), AsBlock(group), world, dragged: default);
		}
		// its whole members move too, or they'd be left straddling a group's edge
		private void Carry(LayoutGroup from, LayoutGroup to, List<LayoutBlock> into)
		{
			int row = to.Row - from.Row;
			int column = to.Column - from.Column;
			foreach (LayoutBlock block in _blocks)
			{
				if (!Contains(from, block))
					continue;
				LayoutBlock carried = block;
				carried.Row += row;
				carried.Column += column;
				into.Add(carried);
			}
		}
		/// <summary>
		/// Range of top-left corners at which a width-by-height item shares at least one cell with
		/// the origin, clamped at 0 and the right grid edge. E.g. origin row 2, column 1, size 2 by
		/// 2, and a 3-wide, 1-high item on four columns: rows 2..3, columns max(0, -1) = 0 to
		/// min(1, 2) = 1.
		/// </summary>
		private (int minRow, int maxRow, int minCol, int maxCol) PlacementBounds(
			int originRow, int originColumn, int originWidth, int originHeight,
			int width, int height)
		{
			return (
				System.Math.Max(0, originRow - height + 1),
				originRow + originHeight - 1,
				System.Math.Max(0, originColumn - width + 1),
				System.Math.Min(Columns - width, originColumn + originWidth - 1)
			);
		}
		// nearest legal spot over the dragged group's old place, or false if the group will not fit
		private bool TryPlaceGroupInside(LayoutGroup group, LayoutGroup origin, List<LayoutGroup> world, int ignore, out LayoutGroup placed)
		{
			(int minRow, int maxRow, int minCol, int maxCol) = PlacementBounds(
				origin.Row, origin.Column, origin.Width, origin.Height,
				group.Width, group.Height);
			placed = default;
			int best = int.MaxValue;
			// A candidate replaces the best only when strictly closer by Manhattan distance to the
			// origin's top-left, so ties go to the first in row-major order.
			for (int row = minRow; row <= maxRow; row++)
			{
				for (int column = minCol; column <= maxCol; column++)
				{
					int distance = System.Math.Abs(row - origin.Row) + System.Math.Abs(column - origin.Column);
					if (distance >= best)
						continue;
					LayoutGroup candidate = group with { Row = row, Column = column };
					if (OverlapsAnyGroup(candidate, world, ignore))
						continue;
					placed = candidate;
					best = distance;
				}
			}
			return best < int.MaxValue;
		}
		/// <summary>
		/// world already holds the dragged group at its new place and any groups moved before; the
		/// group being placed is skipped by index.
		/// </summary>
		private static bool OverlapsAnyGroup(LayoutGroup candidate, List<LayoutGroup> world, int ignore)
		{
			for (int i = 0; i < world.Count; i++)
			{
				if (i == ignore)
					continue;
				if (OverlapsRect(candidate.Row, candidate.Column, candidate.Width, candidate.Height,
						world[i].Row, world[i].Column, world[i].Width, world[i].Height))
					return true;
			}
			return false;
		}
		// moved items lead, so everything else flows around them wherever it lands
		private LayoutPlan? Rearrange(ReadOnlySpan<LayoutBlock> moved, LayoutBlock vacated, List<LayoutGroup> groups, LayoutBlock dragged)
		{
			List<LayoutBlock> settled = new(_blocks.Count);
			List<LayoutBlock> stranded = new();
			foreach (LayoutBlock block in _blocks)
			{
				if (Moves(block.Id, moved))
					continue;
				if (OverlapsAny(block, moved))
					stranded.Add(block);
				else
					settled.Add(block);
			}
			foreach (LayoutBlock block in moved)
				settled.Add(block);
			foreach (LayoutBlock block in stranded)
			{
				if (!TryPlaceInside(block, vacated, CollectionsMarshal.AsSpan(settled), groups, out LayoutBlock placed))
					return null;
				settled.Add(placed);
			}
			// refuse any plan that leaves a block straddling a group's edge
			foreach (LayoutBlock block in settled)
			{
				if (StraddlesAny(block, groups))
					return null;
			}
			return new LayoutPlan(settled, groups, dragged);
		}
		private static bool Moves(Guid id, ReadOnlySpan<LayoutBlock> moved)
		{
			foreach (LayoutBlock block in moved)
			{
				if (block.Id == id)
					return true;
			}
			return false;
		}
		private static bool OverlapsAny(LayoutBlock block, ReadOnlySpan<LayoutBlock> moved)
		{
			foreach (LayoutBlock other in moved)
			{
				if (Overlaps(block, other))
					return true;
			}
			return false;
		}
		// giving a group its row/column lets one placement loop drag blocks and groups both
		private static LayoutBlock AsBlock(LayoutGroup group) => new()
		{
			Id = group.Id,
			Width = group.Width,
			Height = group.Height,
			Row = group.Row,
			Column = group.Column
		};
		/// <summary>
		/// Retreats one edge at a time until no other group is overlapped and no block is cut.
		/// Returns true only when the footprint differs; on false, resized is the group as stored.
		/// </summary>
		public bool ResizeGroup(int idx, Edge edges, int column, int row, out LayoutGroup resized)
		{
			resized = _groups[idx];
			(int left, int top, int right, int bottom) = DraggedEdges(
				edges, resized.Row, resized.Column, resized.Width, resized.Height, column, row);
			for (;;)
			{
				LayoutGroup candidate = resized with
				{
					Column = left,
					Row = top,
					Width = right - left,
					Height = bottom - top
				};
				if (GroupFits(candidate))
				{
					bool changed = candidate.Column != resized.Column || candidate.Row != resized.Row
						|| candidate.Width != resized.Width || candidate.Height != resized.Height;
					resized = candidate;
					return changed;
				}
				// retreat the crossing edge one cell, the same way Resize walks back
				if (left < resized.Column)
					left++;
				else if (right > resized.Column + resized.Width)
					right--;
				else if (top < resized.Row)
					top++;
				else if (bottom > resized.Row + resized.Height)
					bottom--;
				else
					break;
			}
			return false;
		}
		// blocks and groups share one space; a group may freely have blocks inside it
		private bool GroupFits(LayoutGroup candidate)
		{
			// Blocks wholly inside are allowed, so growing a group over free blocks adopts them; a
			// block only partly covered fails.
			foreach (LayoutGroup other in _groups)
			{
				if (other.Id == candidate.Id)
					continue;
				if (OverlapsRect(candidate.Row, candidate.Column, candidate.Width, candidate.Height,
						other.Row, other.Column, other.Width, other.Height))
					return false;
			}
			foreach (LayoutBlock block in _blocks)
			{
				if (Contains(candidate, block))
					continue;
				if (OverlapsRect(candidate.Row, candidate.Column, candidate.Width, candidate.Height,
						block.Row, block.Column, block.Width, block.Height))
					return false;
			}
			return true;
		}
		/// <summary>
		/// The last block with the id is dragged; its dropped copy leads and is reported as
		/// dragged, while its old footprint is where displaced blocks go.
		/// </summary>
		private LayoutPlan? BuildBlockPlan(Guid draggedId, int row, int column)
		{
			LayoutBlock dragged = default;
			foreach (LayoutBlock block in _blocks)
			{
				if (block.Id == draggedId)
					dragged = block;
			}
			LayoutBlock moved = Position(dragged, row, column);
			return Rearrange(new ReadOnlySpan<LayoutBlock>(ref moved), dragged, _groups, moved);
		}
		/// <summary>
		/// The seam is a line on the top edge of row that must be an item edge (row 0 always is),
		/// crosses no item, and extends sideways while open; true only if an item at or below
		/// shares its columns. E.g. block A on row 0, columns 0..1 and B on row 1 across all four:
		/// at (1, 2) every cell is B's top, the seam spans 0..3 and B makes it true.
		/// </summary>
		public bool SeamAt(int row, int column, out Seam seam)
		{
			seam = default;
			if (row < 0 || row >= RowCount() || column < 0 || column >= Columns)
				return false;
			if (row > 0 && !IsBoundary(row))
				return false;
			if (!IsOpenBoundary(row, column))
				return false;
			int left = column, right = column;
			while (left > 0 && IsOpenBoundary(row, left - 1))
				left--;
			while (right + 1 < Columns && IsOpenBoundary(row, right + 1))
				right++;
			seam = new Seam(row, left, right - left + 1);
			foreach (LayoutBlock block in _blocks)
			{
				if (block.Row >= row && SharesColumns(block.Column, block.Width, seam.Column, seam.Width))
					return true;
			}
			foreach (LayoutGroup group in _groups)
			{
				if (group.Row >= row && SharesColumns(group.Column, group.Width, seam.Column, seam.Width))
					return true;
			}
			return false;
		}
		/// <summary>
		/// True when the free run around column has something below sharing its columns and all of
		/// that can rise one row without hitting anything. E.g. A at (0, 0) and B on row 1, columns
		/// 1..2: the gap is columns 1..3 and B rises freely; with B on columns 0..1 it would hit A,
		/// so false.
		/// </summary>
		public bool GapAt(ScratchArena scratch, int row, int column, out Gap gap)
		{
			gap = default;
			if (row < 0 || row >= RowCount() || column < 0 || column >= Columns)
				return false;
			if (Occupied(row, column, out _))
				return false;
			int left = column, right = column;
			while (left > 0 && !Occupied(row, left - 1, out _))
				left--;
			while (right + 1 < Columns && !Occupied(row, right + 1, out _))
				right++;
			gap = new Gap(row, left, right - left + 1);
			Span<int> items = Items(scratch, out Span<bool> moving, out Span<bool> landed);
			int seeded = Seed(items, moving, gap.Row, gap.Column, gap.Width, below: true);
			return seeded > 0 && Landing(items, moving, -1, landed) == 0;
		}
		private bool IsBoundary(int row)
		{
			foreach (LayoutBlock block in _blocks)
			{
				if (block.Row == row || block.Row + block.Height == row)
					return true;
			}
			foreach (LayoutGroup group in _groups)
			{
				if (group.Row == row || group.Row + group.Height == row)
					return true;
			}
			return false;
		}
		private bool IsOpenBoundary(int row, int column) =>
			!Occupied(row, column, out int top) || top == row;
		// `top` is the occupying item's first row, or 0 when the cell is free
		private bool Occupied(int row, int column, out int top)
		{
			// Groups come first, so a cell inside a group reports the group's top even where a
			// member begins lower; seams thus never run through a group's interior.
			foreach (LayoutGroup group in _groups)
			{
				if (group.Row <= row && row < group.Row + group.Height
					&& group.Column <= column && column < group.Column + group.Width)
				{
					top = group.Row;
					return true;
				}
			}
			foreach (LayoutBlock block in _blocks)
			{
				if (block.Row <= row && row < block.Row + block.Height
					&& block.Column <= column && column < block.Column + block.Width)
				{
					top = block.Row;
					return true;
				}
			}
			top = 0;
			return false;
		}
		/// <summary>
		/// Pushes down everything at or below the seam row sharing its columns, plus whatever those
		/// would land on, so nothing left in place is overlapped.
		/// </summary>
		public void InsertRow(ScratchArena scratch, Seam seam)
		{
			Span<int> items = Items(scratch, out Span<bool> moving, out Span<bool> landed);
			Seed(items, moving, seam.Row, seam.Column, seam.Width, below: false);
			// Each pass adds the items hit by the current moving set; it ends because each pass
			// adds at least one and the set is finite.
			while (Landing(items, moving, +1, landed) > 0)
			{
				for (int i = 0; i < items.Length; i++)
					moving[i] |= landed[i];
			}
			Shift(items, moving, +1);
		}
		/// <summary>
		/// On false nothing changes. Unlike GapAt it does not require anything to move, so an empty
		/// seed still bumps _version.
		/// </summary>
		public bool RemoveRow(ScratchArena scratch, Gap gap)
		{
			Span<int> items = Items(scratch, out Span<bool> moving, out Span<bool> landed);
			Seed(items, moving, gap.Row, gap.Column, gap.Width, below: true);
			if (Landing(items, moving, -1, landed) != 0)
				return false;
			Shift(items, moving, -1);
			return true;
		}
		// groups are encoded as -(index + 1); blocks inside a group move with it and are left out
		private Span<int> Items(ScratchArena scratch, out Span<bool> moving, out Span<bool> landed)
		{
			// Arrays are sized for every item but items is sliced to the listed units, with moving
			// and landed indexed in step. E.g. two groups and three blocks, block 1 inside group
			// 0: [-1, -2, 0, 2].
			int count = _blocks.Count + _groups.Count;
			Span<int> items = scratch.PushArray<int>(count).AsSpan();
			moving    = scratch.PushArray<bool>(count).AsSpan();
			landed = scratch.PushArray<bool>(count).AsSpan();
			int next = 0;
			for (int i = 0; i < _groups.Count; i++)
				items[next++] = -(i + 1);
			for (int i = 0; i < _blocks.Count; i++)
			{
				if (MemberOf(_blocks[i]) == -1)
					items[next++] = i;
			}
			return items.Slice(0, next);
		}
		private int MemberOf(LayoutBlock block) => MemberOf(block, _groups);
		private static int MemberOf(LayoutBlock block, List<LayoutGroup> groups)
		{
			for (int i = 0; i < groups.Count; i++)
			{
				if (Contains(groups[i], block))
					return i;
			}
			return -1;
		}
		public void SortReadingOrder() => SortReadingOrder(_blocks, _groups);
		/// <summary>
		/// Members sort by their group's top-left, others by their own, so a group's members stay
		/// together and break ties by their own position. E.g. a group at (3, 0) with a member at
		/// (4, 1) and a free block at (3, 2): the member's key (3, 0) puts it first. _version is
		/// not bumped.
		/// </summary>
		private static void SortReadingOrder(List<LayoutBlock> blocks, List<LayoutGroup> groups)
		{
			blocks.Sort((a, b) =>
			{
				var (aRow, aColumn) = OrderKey(a, groups);
				var (bRow, bColumn) = OrderKey(b, groups);
				if (aRow != bRow)
					return aRow.CompareTo(bRow);
				if (aColumn != bColumn)
					return aColumn.CompareTo(bColumn);
				return a.Row != b.Row ? a.Row.CompareTo(b.Row) : a.Column.CompareTo(b.Column);
			});
		}
		private static (int row, int column) OrderKey(LayoutBlock block, List<LayoutGroup> groups)
		{
			int owner = MemberOf(block, groups);
			return owner == -1 ? (block.Row, block.Column) : (groups[owner].Row, groups[owner].Column);
		}
		private (int row, int column, int width, int height) ItemRect(int owner)
		{
			if (owner >= 0)
			{
				LayoutBlock block = _blocks[owner];
				return (block.Row, block.Column, block.Width, block.Height);
			}
			LayoutGroup group = _groups[-owner - 1];
			return (group.Row, group.Column, group.Width, group.Height);
		}
		/// <summary>
		/// With below, only items starting strictly under row are seeded; without it, those
		/// starting at row are included. They must also share a column with the span.
		/// </summary>
		private int Seed(ReadOnlySpan<int> items, Span<bool> moving, int row, int column, int width, bool below)
		{
			moving.Clear();
			int count = 0;
			for (int i = 0; i < items.Length; i++)
			{
				(int rowI, int columnI, int widthI, _) = ItemRect(items[i]);
				bool edge = below ? rowI > row : rowI >= row;
				if (edge && SharesColumns(columnI, widthI, column, width))
				{
					moving[i] = true;
					count++;
				}
			}
			return count;
		}
		/// <summary>
		/// Marks each stationary item that a moving item would overlap after moving by direction
		/// rows and returns the count, or -1 at once if a moving item would go above row 0.
		/// </summary>
		private int Landing(ReadOnlySpan<int> items, Span<bool> moving, int direction, Span<bool> landed)
		{
			landed.Clear();
			int count = 0;
			for (int i = 0; i < items.Length; i++)
			{
				if (!moving[i])
					continue;
				(int row, int column, int width, int height) = ItemRect(items[i]);
				row += direction;
				if (row < 0)
					return -1;
				for (int j = 0; j < items.Length; j++)
				{
					if (moving[j] || landed[j])
						continue;
					(int rowJ, int columnJ, int widthJ, int heightJ) = ItemRect(items[j]);
					if (OverlapsRect(row, column, width, height, rowJ, columnJ, widthJ, heightJ))
					{
						landed[j] = true;
						count++;
					}
				}
			}
			return count;
		}
		private void Shift(ReadOnlySpan<int> items, ReadOnlySpan<bool> moving, int direction)
		{
			for (int i = 0; i < items.Length; i++)
			{
				if (!moving[i])
					continue;
				int owner = items[i];
				if (owner >= 0)
				{
					LayoutBlock block = _blocks[owner];
					block.Row += direction;
					_blocks[owner] = block;
					continue;
				}
				// a group carries its members, or they'd be left straddling its edge
				int idx = -owner - 1;
				LayoutGroup group = _groups[idx];
				// Membership uses the group's old position, which holds because group is written
				// back only after its members move.
				for (int j = 0; j < _blocks.Count; j++)
				{
					if (!Contains(group, _blocks[j]))
						continue;
					LayoutBlock member = _blocks[j];
					member.Row += direction;
					_blocks[j] = member;
				}
				group.Row += direction;
				_groups[idx] = group;
			}
			_version++;
		}
		// a drag stops where the footprint would cross another block or a group edge
		public bool Resize(Guid id, Edge edges, int column, int row, out LayoutBlock resized)
		{
			resized = default;
			foreach (LayoutBlock block in _blocks)
			{
				if (block.Id == id)
					resized = block;
			}
			if (resized.Id != id)
				return false;
			(int left, int top, int right, int bottom) = DraggedEdges(
				edges, resized.Row, resized.Column, resized.Width, resized.Height, column, row);
			// walk the crossing cut back one cell and retry until the footprint is clear again
			for (;;)
			{
				LayoutBlock candidate = resized with
				{
					Column = left,
					Row = top,
					Width = right - left,
					Height = bottom - top
				};
				if (!Overlaps(candidate, CollectionsMarshal.AsSpan(_blocks)) && !CutsAnyGroup(candidate))
				{
					bool changed = candidate.Column != resized.Column || candidate.Row != resized.Row
						|| candidate.Width != resized.Width || candidate.Height != resized.Height;
					resized = candidate;
					return changed;
				}
				if (left < resized.Column)
					left++;
				else if (right > resized.Column + resized.Width)
					right--;
				else if (top < resized.Row)
					top++;
				else if (bottom > resized.Row + resized.Height)
					bottom--;
				else
					break;
			}
			return false;
		}
		public void Apply(LayoutBlock block)
		{
			for (int i = 0; i < _blocks.Count; i++)
			{
				if (_blocks[i].Id != block.Id)
					continue;
				_blocks[i] = block;
				_version++;
				return;
			}
		}
		/// <summary>
		/// Flagged edges move to the pointer while keeping one cell: left and top stay short of the
		/// opposite edge, right stays past the original column and within Columns, bottom has only
		/// a lower bound. E.g. column 1, width 2 dragged by Right to column 0 gives width 1; to
		/// column 6 on four columns, width 3.
		/// </summary>
		private (int left, int top, int right, int bottom) DraggedEdges(Edge edges,
			int row, int column, int width, int height, int toColumn, int toRow)
		{
			int left = column;
			int top = row;
			int right = column + width;
			int bottom = row + height;
			if (edges.HasFlag(Edge.Left))
				left = System.Math.Clamp(toColumn, 0, right - 1);
			if (edges.HasFlag(Edge.Right))
				right = System.Math.Clamp(toColumn, column + 1, Columns);
			if (edges.HasFlag(Edge.Top))
				top = System.Math.Clamp(toRow, 0, bottom - 1);
			if (edges.HasFlag(Edge.Bottom))
				bottom = System.Math.Max(row + 1, toRow);
			return (left, top, right, bottom);
		}
		private static bool SharesColumns(int itemColumn, int itemWidth, int column, int width)
		{
			return itemColumn < column + width && column < itemColumn + itemWidth;
		}
		/// <summary>
		/// E.g. a width-2 block dropped at column 3 on four columns lands at column 2.
		/// </summary>
		private LayoutBlock Position(LayoutBlock block, int row, int column)
		{
			block.Row = System.Math.Max(0, row);
			block.Column = System.Math.Clamp(column, 0, Columns - block.Width);
			return block;
		}
		// nearest legal spot to where the block came from; false when none is free
		private bool TryPlaceInside(LayoutBlock block, LayoutBlock origin, ReadOnlySpan<LayoutBlock> world, List<LayoutGroup> groups, out LayoutBlock placed)
		{
			(int minRow, int maxRow, int minCol, int maxCol) = PlacementBounds(
				origin.Row, origin.Column, origin.Width, origin.Height,
				block.Width, block.Height);
			placed = default;
			int best = int.MaxValue;
			for (int row = minRow; row <= maxRow; row++)
			{
				for (int column = minCol; column <= maxCol; column++)
				{
					int distance = System.Math.Abs(row - origin.Row) + System.Math.Abs(column - origin.Column);
					if (distance >= best)
						continue;
					LayoutBlock candidate = block with { Row = row, Column = column };
					if (Overlaps(candidate, world) || StraddlesAny(candidate, groups))
						continue;
					placed = candidate;
					best = distance;
				}
			}
			return best < int.MaxValue;
		}
		/// <summary>
		/// Same-id entries are skipped, so a list still holding the block's old footprint can be
		/// used.
		/// </summary>
		private static bool Overlaps(LayoutBlock block, ReadOnlySpan<LayoutBlock> others)
		{
			foreach (LayoutBlock other in others)
			{
				if (other.Id != block.Id && Overlaps(block, other))
					return true;
			}
			return false;
		}
		private static bool Overlaps(LayoutBlock a, LayoutBlock b)
		{
			return OverlapsRect(a.Row, a.Column, a.Width, a.Height, b.Row, b.Column, b.Width, b.Height);
		}
		/// <summary>
		/// Half-open spans, so touching edges do not overlap: column 0 width 2 and column 2 fail 2
		/// &lt; 0 + 2.
		/// </summary>
		private static bool OverlapsRect(int aRow, int aColumn, int aWidth, int aHeight, int bRow, int bColumn, int bWidth, int bHeight)
		{
			return aColumn < bColumn + bWidth
				&& bColumn < aColumn + aWidth
				&& aRow < bRow + bHeight
				&& bRow < aRow + aHeight;
		}
		public void RemoveLayoutBlock(Guid id)
		{
			int idx = IndexOfBlock(id);
			if (idx == -1)
				return;
			_blocks.RemoveAt(idx);
			_version++;
		}
	}
	public static class JsonSerializer2
	{
		public static (TValue, bool) Deserialize<TValue>(
		string json,
		JsonSerializerOptions? options = null)
		{
			try
			{
				TValue? value = JsonSerializer.Deserialize<TValue>(json, options);
				// A JSON null literal yields null and counts as failure without recording an
				// error.
				if (value == null)
					return (default(TValue), false);
				return (value, true);
			}
			catch (Exception error)
			{
				// Any exception, such as malformed JSON, is recorded by message and reported as
				// failure.
				Errors.AddError(error.Message);
				return (default(TValue), false);
			}
		}
	}
}
