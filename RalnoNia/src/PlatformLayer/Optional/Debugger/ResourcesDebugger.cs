/*
 * Provides the debugger's resources page: a filterable table of the platform's textures and fonts
 * beside an inspector for the one selected. Each Draw call builds the visible rows from the global
 * resource view, marking those the inspected GUI used through a small hash lookup, and then checks
 * the stored selection against those rows. For textures, the inspector downloads the pixels each
 * time, applies the channel mask and uploads the result into a private point-filtered view texture
 * that it rebuilds only when the source or mask changes. Holding Shift over the image picks a
 * pixel, whose values show in a floating panel and, with Details on, in a zoomed view. Create sets
 * up the struct's shared state, DrawToolbar and Draw read and update it, and Dispose releases the
 * textures and pixel list it owns.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public partial struct ResourcesDebugger
{
    /// <summary>
    /// Builds the debugger with RGBA channels shown, no selection and the default split ratio. It
    /// also creates the 2x2 checkerboard texture and the four table columns. The pixel list is
    /// reserved for 1024 * 1024 = 1,048,576 colors up front, enough for a 1024x1024 texture before
    /// it must grow.
    /// </summary>
    public static ResourcesDebugger Create(ref DebuggerCreateContext context)
    {
        AllocationContext allocator = context.Allocator;

        // White on the diagonal and transparent elsewhere. When tiled and tinted in
        // DrawCheckerboard over a solid base rect, this gives two alternating cell colors.
        ReadOnlySpan<PgColor> initialViewColors =
        [
            new PgColor(1f, 1f, 1f, 1f),
            new PgColor(0f, 0f, 0f, 0f),
            new PgColor(0f, 0f, 0f, 0f),
            new PgColor(1f, 1f, 1f, 1f),
        ];

        // Point filtering keeps the four texels as hard-edged squares when the texture is
        // stretched over a large rect.
        PgTexture checkerboardTexture = PgTexture.Create(2, 2, TextureFormat.RgbaBytes, TextureFiltering.Point);

        checkerboardTexture.UploadColors(initialViewColors);

        var resourcesDebugger = new ResourcesDebugger
        {
            ChannelMask = TextureMask.RGBA,
            ViewTextureMask = TextureMask.None,
            SelectedResource = Resource.Invalid,
            ViewTexturePixels = ArenaList<PgColor>.Create(allocator, 1024 * 1024),
            CheckerboardTexture = checkerboardTexture,
            SplitRatio = DefaultSplitRatio,
        };

        // The table is accessed by ref so that the columns are added to the table stored in the
        // debugger field.
        resourcesDebugger.ResourceTable = context.CreateTable();
        ref Table table = ref resourcesDebugger.ResourceTable;
        // Columns are added in the order that DrawResourceCell switches on: 0 type, 1 name, 2
        // handle, 3 used.
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = "resource.type" },
            Title = "Type",
            Width = 80f,
            MinWidth = 56f
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = "resource.name" },
            Title = "Name",
            Width = 260f,
            MinWidth = 120f
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = "resource.handle" },
            Title = "Handle",
            Width = 128f,
            MinWidth = 82f
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = "resource.used" },
            Title = "Used",
            Width = 62f,
            MinWidth = 46f
        });

        return resourcesDebugger;
    }

    /// <summary>
    /// Releases the table, the view texture and its cached metadata, the pixel list and the
    /// checkerboard. Each release is guarded, so the method can run on a debugger whose textures
    /// were never created.
    /// </summary>
    public void Dispose()
    {
        ResourceTable.Dispose();
        DisposeViewTexture(ref this);
        if (ViewTexturePixels.IsAllocated)
            ViewTexturePixels.Dispose();
        if (CheckerboardTexture.Handle.IsNotZero())
            CheckerboardTexture.Dispose();
        // Resetting to default zeroes the handle, so the later handle checks see no checkerboard.
        CheckerboardTexture = default;
    }

    /// <summary>
    /// Draws the filter toggles and one toggle per color channel. The mask is normalized before and
    /// after, so only the R, G, B and A bits are ever stored.
    /// </summary>
    public static void DrawToolbar(ref ResourcesDebugger debugger, Gui gui)
    {
        debugger.ChannelMask = NormalizeTextureMask(debugger.ChannelMask);

        debugger.ShowOnlyUsedInFrame = PgDebuggerState.DrawToolbarToggle(gui, "Used by GUI", debugger.ShowOnlyUsedInFrame);
        debugger.ShowDetails = PgDebuggerState.DrawToolbarToggle(gui, "Details", debugger.ShowDetails);
        // Each channel toggle flips one bit. For example, turning off G on RGBA leaves R|B|A,
        // which ApplyTextureMask then handles as a partial mask.
        debugger.ChannelMask = DrawChannelToggle(gui, "R", TextureMask.R, debugger.ChannelMask);
        debugger.ChannelMask = DrawChannelToggle(gui, "G", TextureMask.G, debugger.ChannelMask);
        debugger.ChannelMask = DrawChannelToggle(gui, "B", TextureMask.B, debugger.ChannelMask);
        debugger.ChannelMask = DrawChannelToggle(gui, "A", TextureMask.A, debugger.ChannelMask);

        debugger.ChannelMask = NormalizeTextureMask(debugger.ChannelMask);
    }

    /// <summary>
    /// Runs one pass of the page. It collects the resources used by the inspected GUI, builds the
    /// filtered rows, drops a selection that is no longer visible, and then lays out the table and
    /// inspector on either side of a draggable splitter.
    /// </summary>
    public static void Draw(ref ResourcesDebugger debugger, Gui gui, Gui inspected, View<Resource> resources)
    {
        debugger.ChannelMask = NormalizeTextureMask(debugger.ChannelMask);

        using var scratch = ScratchArena.Get();
        // The capacity covers every global resource plus one per snapshot of the inspected GUI,
        // with 64 spare. When the inspected GUI is not allocated, its snapshots are not read at
        // all.
        long usedCapacity = resources.Count + (inspected.IsAllocated == false ? 0 : inspected.State.Snapshots.Count) + 64;
        View<Resource> used = CollectUsedResources(inspected, scratch, usedCapacity);
        View<ResourceTableRow> visibleRows = BuildResourceTableRows(ref debugger, resources, used, scratch);
        // This must run after the rows are built, because the selection is checked only against
        // the rows that pass the current filter.
        NormalizeSelection(ref debugger, visibleRows);

        using (gui.Node().Width(Size.Expand()).Height(Size.Expand()).FlowX().Enter())
        {
            PgRect treeRect = gui.CurrentNode.Rect;
            // SplitRatio is stored as a fraction of the width and turned into pixels here. For
            // example, a width of 1000 and a ratio of 0.4 give 400 px, clamped between
            // ResourceListMinWidth and width - InspectorMinWidth - 8. The max is raised to the min
            // when the area is too narrow for both.
            var minSplitRatio = ResourceListMinWidth;
            var maxSplitRatio = PgMath.Max(minSplitRatio, treeRect.Width - InspectorMinWidth - 8f);
            float splitRatio = PgMath.Clamp(treeRect.Width * debugger.SplitRatio, minSplitRatio, maxSplitRatio);

            using (gui.Node().Width(splitRatio).Height(Size.Expand()).FlowY().Enter())
            {
                DebuggerViewUi.DrawInspectorHeader(gui, new DebuggerViewUi.InspectorHeaderArgs
                {
                    Title = "Resources",
                    ChipCount = 2,
                    Chip0 = new DebuggerViewUi.InspectorHeaderChipArgs
                    {
                        Label = "Global",
                        Value = resources.Count.ToString(),
                        ValueColor = gui.GetDebuggerColors().textPrimary
                    },
                    Chip1 = new DebuggerViewUi.InspectorHeaderChipArgs
                    {
                        Label = "Selected GUI",
                        Value = used.Count.ToString(),
                        ValueColor = used.Count > 0 ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().textMuted
                    }
                });

                // Passing the unfiltered count lets the empty state tell "nothing loaded" apart
                // from "everything filtered out".
                DrawResourceTable(ref debugger, gui, resources.Count, visibleRows);
            }

            var splitter = DebuggerVerticalSplitter.Node(gui);
            // The splitter is only drawn once the area has a positive width, which also keeps the
            // division below from dividing by zero. The splitter returns the new width in pixels,
            // and the division converts it back to a ratio so it scales with the window.
            if (treeRect.Width > 0 && DebuggerVerticalSplitter.Draw(
                    gui,
                    splitter,
                    "ResourcesDebuggerSplitter",
                    treeRect,
                    splitRatio,
                    ResourceListMinWidth,
                    InspectorMinWidth,
                    out float newSplitRatio))
                debugger.SplitRatio = newSplitRatio / treeRect.Width;

            DrawResourceInspector(ref debugger, gui);
        }
    }

    /// <summary>
    /// Reads the font that a GUI snapshot refers to. TextFont is an offset into the inspected GUI's
    /// snapshot data buffer, and zero means the snapshot has no font.
    /// </summary>
    private static unsafe bool TryGetFontFromSnapshot(Gui inspected, GuiStateSnapShot snapshot, out PgFont font)
    {
        font = default;
        if (!inspected.IsAllocated || snapshot.TextFont == 0)
            return false;

        long buffer = inspected.State.SnapshotDataBuffer.Position;

        // Checks that offset + sizeof(PgFont) <= Position without adding, so a large offset cannot
        // overflow. For example, with Position 100, offset 96 and a 16-byte font, 16 > 4 and the
        // read is refused.
        if (buffer < 0 || snapshot.TextFont > buffer || sizeof(PgFont) > (buffer - snapshot.TextFont))
            return false;

        unsafe
        {
            PgFont* retrievedFont = inspected.State.SnapshotDataBuffer.ReadStruct<PgFont>(snapshot.TextFont);

            if (retrievedFont == null)
                return false;
            font = *retrievedFont;
        }
        return true;
    }

    /// <summary>
    /// Resolves the texture behind a frame snapshot in two bounds-checked steps, from the snapshot
    /// index to the TextureIndex and then to the texture table entry. The entry's texture is
    /// fetched through GetTextureOrDefault with PgTexture.WhiteTexture as the default.
    /// </summary>
    private static unsafe bool TryGetTextureFromSnapshot(FrameResourceTable* resources, int snapshotIndex, out PgTexture texture)
    {
        texture = default;
        if (resources == null || snapshotIndex < 0 || snapshotIndex >= resources->Snapshots.Count)
            return false;

        ref readonly FrameResourceTable.FrameResourceSnapshot snapshot = ref resources->Snapshots[snapshotIndex];
        if (snapshot.TextureIndex < 0 || snapshot.TextureIndex >= resources->Textures.Count)
            return false;

        texture = resources->Textures[(int)snapshot.TextureIndex].GetTextureOrDefault(PgTexture.WhiteTexture);
        return true;
    }

    /// <summary>
    /// Linear scan of a view for an equal resource; it costs O(n) per call.
    /// </summary>
    private static bool ContainsResource(View<Resource> view, Resource resource)
    {
        for (int i = 0; i < view.Count; i++)
        {
            if (view[i] == resource)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Hides invalid resources and the debugger's own textures, so the inspector's view texture and
    /// checkerboard never appear in the list. With "Used by GUI" on, only resources found in the
    /// used set pass.
    /// </summary>
    private static bool ShouldDrawResource(ref ResourcesDebugger debugger, Resource resource, bool isUsed)
    {
        if (!resource.IsValid || IsDebuggerOwnedResource(ref debugger, resource))
            return false;

        return !debugger.ShowOnlyUsedInFrame || isUsed;
    }

    /// <summary>
    /// Only non-zero texture handles are compared, so a zeroed view texture or checkerboard can
    /// never match a resource.
    /// </summary>
    private static bool IsDebuggerOwnedResource(ref ResourcesDebugger debugger, Resource resource)
    {
        if (resource.Type != ResourceType.Texture || resource.Handle.IsZero())
            return false;

        return resource.Handle == debugger.ViewTexture.Handle || resource.Handle == debugger.CheckerboardTexture.Handle;
    }

    /// <summary>
    /// Filters the global resources into table rows in their original order, tagging each with
    /// whether the inspected GUI used it. Lookups go through a hash table, so the cost stays near
    /// linear and does not grow with resources times used.
    /// </summary>
    private static View<ResourceTableRow> BuildResourceTableRows(
        ref ResourcesDebugger debugger,
        View<Resource> resources,
        View<Resource> used,
        ScratchArena scratch)
    {
        UsedResourceLookup usedLookup = BuildUsedResourceLookup(used, scratch);
        // At least one slot is reserved even for an empty view. Count is then reset to zero and
        // used as the write cursor; with at most one row per resource, the cursor never passes the
        // reserved size.
        View<ResourceTableRow> visibleRows = scratch.PushArray<ResourceTableRow>(PgMath.Max(1, resources.Count));
        visibleRows.Count = 0;

        for (int i = 0; i < resources.Count; i++)
        {
            Resource resource = resources[i];
            bool isUsed = ContainsResource(usedLookup, resource);
            if (!ShouldDrawResource(ref debugger, resource, isUsed))
                continue;

            visibleRows[visibleRows.Count++] = new ResourceTableRow
            {
                Resource = resource,
                IsUsed = isUsed,
            };
        }

        return visibleRows;
    }

    /// <summary>
    /// Sizes the table to 2n + 1 buckets, with at least 3, so that it is always under half full.
    /// For example, 4 used resources give 9 buckets, and none gives 3.
    /// </summary>
    private static UsedResourceLookup BuildUsedResourceLookup(View<Resource> used, ScratchArena scratch)
    {
        int bucketCount = PgMath.Max(3, (int)used.Count * 2 + 1);
        View<UsedResourceLookupBucket> buckets = scratch.PushArray<UsedResourceLookupBucket>(bucketCount);
        // Scratch memory is not assumed to be zeroed, so every bucket is cleared and HasValue
        // starts false.
        for (int i = 0; i < buckets.Count; i++)
            buckets[i] = default;

        var lookup = new UsedResourceLookup
        {
            Buckets = buckets,
        };
        for (int i = 0; i < used.Count; i++)
            AddUsedResource(ref lookup, used[i]);

        return lookup;
    }

    /// <summary>
    /// Inserts with linear probing from the hashed index, wrapping at the end. Invalid resources
    /// are skipped, and a resource already present is left as it is, so duplicates in the used view
    /// take one bucket.
    /// </summary>
    private static void AddUsedResource(ref UsedResourceLookup lookup, Resource resource)
    {
        if (!resource.IsValid || lookup.Buckets.Count == 0)
            return;

        int index = GetResourceLookupIndex(resource, lookup.Buckets.Count);
        for (int attempt = 0; attempt < lookup.Buckets.Count; attempt++)
        {
            ref UsedResourceLookupBucket bucket = ref lookup.Buckets[index];
            if (!bucket.HasValue)
            {
                bucket.HasValue = true;
                bucket.Resource = resource;
                return;
            }

            if (bucket.Resource == resource)
                return;

            // Steps to the next bucket and wraps to 0 past the end. For example, with 9 buckets,
            // index 8 goes to 0.
            index = (index + 1) % (int)lookup.Buckets.Count;
        }
    }

    /// <summary>
    /// Probes the same sequence as AddUsedResource. It can stop at the first empty bucket because
    /// insertion would have placed the resource there or earlier. The attempt limit bounds the loop
    /// even if the table were full.
    /// </summary>
    private static bool ContainsResource(UsedResourceLookup lookup, Resource resource)
    {
        if (!resource.IsValid || lookup.Buckets.Count == 0)
            return false;

        int index = GetResourceLookupIndex(resource, lookup.Buckets.Count);
        for (int attempt = 0; attempt < lookup.Buckets.Count; attempt++)
        {
            UsedResourceLookupBucket bucket = lookup.Buckets[index];
            if (!bucket.HasValue)
                return false;

            if (bucket.Resource == resource)
                return true;

            index = (index + 1) % (int)lookup.Buckets.Count;
        }

        return false;
    }

    /// <summary>
    /// Combines both handle words with XOR, then mixes in the resource type scaled by a large
    /// constant, so a texture and a font with the same handle usually land in different buckets.
    /// The remainder by bucketCount gives an index in [0, bucketCount).
    /// </summary>
    private static int GetResourceLookupIndex(Resource resource, long bucketCount)
    {
        unchecked
        {
            ulong hash = ((ulong)resource.Handle.Data1) ^ ((ulong)resource.Handle.Data2);
            hash ^= (ulong)resource.Type * 1099511628211UL;
            return (int)(hash % (ulong)bucketCount);
        }
    }

    /// <summary>
    /// Draws the filtered rows through the table. The table's callbacks are static function
    /// pointers that receive only an IntPtr, so the debugger and the rows are passed through a
    /// context struct.
    /// </summary>
    private static unsafe void DrawResourceTable(ref ResourcesDebugger debugger, Gui gui, long resourceCount, View<ResourceTableRow> visibleRows)
    {
        if (visibleRows.Count == 0)
        {
            // Tells an empty platform apart from a filter that hides everything, using the
            // unfiltered count.
            DebuggerViewUi.DrawEmptyState(gui, resourceCount == 0
                ? "No platform resources are loaded."
                : "No resources match the active filter.");
            return;
        }

        // Pins the debugger so its address stays fixed while the callbacks dereference it. The
        // context is a local variable, so the pointer taken from it is only valid until this
        // method returns and must not be kept past Table.Draw.
        fixed (ResourcesDebugger* debuggerPointer = &debugger)
        {
            var context = new ResourceTableDrawContext
            {
                Debugger = debuggerPointer,
                VisibleRows = visibleRows,
            };

            debugger.ResourceTable.Draw(gui, new Table.DrawArgs
            {
                UserData = (IntPtr)Unsafe.AsPointer(ref context),
                RowCount = (int)visibleRows.Count,
                RowHeight = 28f,
                AlternatingRows = true,
                IsRowSelected = &IsResourceRowSelected,
                OnRowPressed = &OnResourceRowPressed,
                DrawCell = &DrawResourceCell,
            });
        }
    }

    /// <summary>
    /// Table callback that reports a row as selected when its resource equals the stored selection.
    /// Rows outside the range report false.
    /// </summary>
    private static unsafe bool IsResourceRowSelected(IntPtr userData, int rowIndex)
    {
        var context = (ResourceTableDrawContext*)userData;
        if (!TryGetResourceRow(context, rowIndex, out Resource resource, out _))
            return false;

        return context->Debugger->SelectedResource == resource;
    }

    /// <summary>
    /// Table callback that renders one cell. It looks up the row through the context and picks the
    /// text and color from the column index set up in Create.
    /// </summary>
    private static unsafe void DrawResourceCell(
        Gui gui,
        IntPtr userData,
        int rowIndex,
        int columnIndex,
        bool rowHovered,
        bool rowSelected,
        Interactable rowInteractable)
    {
        var context = (ResourceTableDrawContext*)userData;
        if (!TryGetResourceRow(context, rowIndex, out Resource resource, out bool isUsed))
            return;

        switch (columnIndex)
        {
            case 0:
                // Texture types use the accent color and every other type uses the warning color,
                // so textures and fonts are told apart at a glance.
                DrawResourceTableCell(gui,
                                rowInteractable,
                                resource.Type.ToString(),
                                resource.Type == ResourceType.Texture
                        ? gui.GetDebuggerColors().accent
                        : gui.GetDebuggerColors().warning);
                break;
            case 1:
                DrawResourceTableCell(gui, rowInteractable, FormatResourceName(resource), gui.GetDebuggerColors().textPrimary);
                break;
            case 2:
                DrawResourceTableCell(gui, rowInteractable, $"0x{resource.Handle}", gui.GetDebuggerColors().textMuted);
                break;
            case 3:
                // The Used column stays empty for unused rows instead of showing "no", so the used
                // rows stand out.
                DrawResourceTableCell(
                    gui,
                    rowInteractable,
                    isUsed ? "yes" : "",
                    isUsed ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().textMuted);
                break;
        }
    }

    /// <summary>
    /// Shared cell styling: small text, no wrapping, drawn as selectable text tied to the row's
    /// interactable. A null text is drawn as empty.
    /// </summary>
    private static void DrawResourceTableCell(Gui gui, Interactable rowInteractable, string text, PgColor color)
    {
        gui.SetTextSize(10f);
        gui.SetTextColor(color);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.DrawSelectableCellText(text ?? string.Empty, rowInteractable);
    }

    /// <summary>
    /// Bounds-checked row read shared by the table callbacks. On failure it returns false with a
    /// default resource and isUsed false.
    /// </summary>
    private static unsafe bool TryGetResourceRow(
        ResourceTableDrawContext* context,
        int rowIndex,
        out Resource resource,
        out bool isUsed)
    {
        resource = default;
        isUsed = false;
        if (context == null || rowIndex < 0 || rowIndex >= context->VisibleRows.Count)
            return false;

        ResourceTableRow row = context->VisibleRows[rowIndex];
        resource = row.Resource;
        isUsed = row.IsUsed;
        return true;
    }

    /// <summary>
    /// Shows the selected resource's type and handle, then the details for textures or fonts. Other
    /// types get only the common rows.
    /// </summary>
    private static void DrawResourceInspector(ref ResourcesDebugger debugger, Gui gui)
    {
        using (gui.Node().Width(Size.Expand()).Height(Size.Expand()).FlowY().Padding(12f).Gap(8f).Enter())
        {
            if (!debugger.SelectedResource.IsValid)
            {
                DebuggerViewUi.DrawEmptyState(gui, "Select a resource to inspect.");
                return;
            }

            Resource resource = debugger.SelectedResource;

            DebuggerViewUi.DrawDetailSectionHeader(gui, "Resource");
            DebuggerViewUi.DrawDetailRow(gui, "Type", resource.Type.ToString(), gui.GetDebuggerColors().textPrimary);
            DebuggerViewUi.DrawDetailRow(gui, "Handle", $"0x{resource.Handle}", gui.GetDebuggerColors().textSecondary);

            if (IsInspectableResource(resource) == false)
            {
                // A resource that has died keeps its selection, so the type and handle still show,
                // but the view texture and pixel pick are freed.
                ClearInspectionState(ref debugger);

                DebuggerViewUi.DrawDetailRow(gui, "Status", "Resource is no longer available.", gui.GetDebuggerColors().warning, wrap: true);
                return;
            }

            DebuggerViewUi.DrawDetailRow(gui, "Name", FormatResourceName(resource), gui.GetDebuggerColors().textPrimary);
            // This flag is set by NormalizeSelection from the row that matched, so it reflects the
            // current pass.
            bool usedInFrame = debugger.SelectedResourceUsedInFrame;
            DebuggerViewUi.DrawDetailSectionHeader(gui, "Selected GUI usage");
            DebuggerViewUi.DrawDetailRow(
                gui,
                "Used this frame",
                usedInFrame ? "Yes" : "No",
                usedInFrame ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().textMuted);

            if (resource.Type == ResourceType.Texture)
            {
                DrawTextureInspector(ref debugger, gui, resource);
            }
            else if (resource.Type == ResourceType.Font)
            {
                DrawFontInspector(gui, resource.Font);
            }
        }
    }

    /// <summary>
    /// Keeps the masked copy of the selected texture in sync and draws it over a checkerboard with
    /// its properties and pixel picking. The debugger's own view texture is skipped, so it is never
    /// copied into itself.
    /// </summary>
    private static void DrawTextureInspector(ref ResourcesDebugger debugger, Gui gui, Resource resource)
    {
        PgTexture target = resource.Texture;
        if (target.Handle == debugger.ViewTexture.Handle)
            return;

        int width = target.Width;
        int height = target.Height;
        TextureFormat format = target.Format;
        TextureFiltering filtering = target.Filtering;
        int msaaSamples = target.MsaaSamples;
        uint byteSize = target.GetByteSize();

        // Rebuilding replaces the view texture and caches every property used for the next
        // comparison. It also resets the picked pixel to (0,0), selected only when pixels were
        // downloaded, so a mask change also moves the pick back to the origin.
        if (ShouldRebuildViewTexture(ref debugger, target, width, height, format, filtering, msaaSamples, byteSize))
        {
            DisposeViewTexture(ref debugger);
            debugger.ViewTexture = BuildViewTexture(ref debugger, target, width, height, format);
            debugger.ViewTextureOriginalHandle = target.Handle;
            debugger.ViewTextureMask = debugger.ChannelMask;
            debugger.ViewTextureWidth = width;
            debugger.ViewTextureHeight = height;
            debugger.ViewTextureFormat = format;
            debugger.ViewTextureFiltering = filtering;
            debugger.ViewTextureMsaaSamples = msaaSamples;
            debugger.ViewTextureByteSize = byteSize;
            debugger.SelectedPixelX = 0;
            debugger.SelectedPixelY = 0;
            debugger.SelectedPixelXF = 0f;
            debugger.SelectedPixelYF = 0f;
            debugger.SelectedPixel = GetPixel(debugger.ViewTexturePixels.AsView(), 0, 0, width);
            debugger.HasSelectedPixel = debugger.ViewTexturePixels.Count > 0;
        }
        else
        {
            // When nothing changed, the texture is still downloaded and re-uploaded every pass, so
            // the view follows live changes. The previous pick is then clamped to the current
            // size.
            RefreshViewTexture(ref debugger, target, width, height, format);
            RefreshSelectedPixel(ref debugger, width, height);
        }

        DebuggerViewUi.DrawDetailRow(gui, "Dimensions", $"{width}w {height}h", gui.GetDebuggerColors().textSecondary);
        DebuggerViewUi.DrawDetailRow(gui, "Size", DebuggerViewUi.FormatBytes(byteSize), gui.GetDebuggerColors().textSecondary);
        DebuggerViewUi.DrawDetailRow(gui, "Format", format.ToString(), gui.GetDebuggerColors().textSecondary);
        DebuggerViewUi.DrawDetailRow(gui, "Filtering", filtering.ToString(), gui.GetDebuggerColors().textSecondary);
        DebuggerViewUi.DrawDetailRow(gui, "MSAA", msaaSamples.ToString(), gui.GetDebuggerColors().textSecondary);
        DebuggerViewUi.DrawDetailRow(gui, "Channels", debugger.ChannelMask.ToString(), gui.GetDebuggerColors().textSecondary);

        // Falls back to the source texture when no view texture exists, for example when the size
        // is zero and BuildViewTexture returned default.
        PgTexture displayTexture = debugger.ViewTexture.Handle.IsNotZero() ? debugger.ViewTexture : target;
        LayoutNode pixelViewNode = gui.Node().Width(Size.Expand()).Height(Size.Expand()).MinHeight(PixelZoomHeight).ContentAlign(0.5f, 0.5f);
        using (pixelViewNode.Enter())
        {
            PgRect viewRect = pixelViewNode.Rect.Padding(12f);
            // Dimensions are raised to 1 so that FitRect gets a non-empty aspect rect even for a
            // zero-sized texture.
            PgRect imageRect = DebuggerViewUi.FitRect(new PgRect(0, 0, PgMath.Max(1, width), PgMath.Max(1, height)), viewRect);
            DrawCheckerboard(ref debugger, gui, imageRect, ComputeCheckerboardSize(width, height));
            gui.DrawTexture(imageRect, displayTexture);
            gui.DrawSdRect(imageRect).Stroke(gui.GetDebuggerColors().borderStrong);

            Interactable imageInteractable = gui.GetInteractable(imageRect);
            // Picking only happens while Shift is held and the cursor is over the image. Otherwise
            // the last pick stays and only its marker is drawn.
            bool pickPixelFlag = (gui.Input.OnKeyHold(Key.LeftShift) || gui.Input.OnKeyHold(Key.RightShift)) && imageInteractable.OnHover();
            if (pickPixelFlag)
            {
                // Stores both the integer pixel and its fractional position, and reads the color
                // from ViewTexturePixels rather than the GPU texture.
                var pick = ResolvePixelPick(imageRect, width, height, gui.Input.MousePosition);
                debugger.SelectedPixelXF = pick.PixelX;
                debugger.SelectedPixelYF = pick.PixelY;
                debugger.SelectedPixelX = pick.X;
                debugger.SelectedPixelY = pick.Y;
                debugger.SelectedPixel = GetPixel(debugger.ViewTexturePixels.AsView(), pick.X, pick.Y, width);
                debugger.HasSelectedPixel = pick.IsValid;
                DrawPixelMarker(gui, imageRect, width, height, debugger.SelectedPixelX, debugger.SelectedPixelY);
                DrawPixelInfo(gui, debugger.SelectedPixel, debugger.SelectedPixelXF, debugger.SelectedPixelYF, debugger.SelectedPixelX, debugger.SelectedPixelY, width, height);
            }
            else if (debugger.HasSelectedPixel)
            {
                DrawPixelMarker(gui, imageRect, width, height, debugger.SelectedPixelX, debugger.SelectedPixelY);
            }
        }

        // The zoom and value rows need a pick and the Details toggle on.
        if (debugger.ShowDetails && debugger.HasSelectedPixel)
            DrawPixelDetails(ref debugger, gui, displayTexture, width, height);
    }

    /// <summary>
    /// Reports whether the font looks monospaced and draws a sample of letters and digits in it. A
    /// font that is no longer alive shows an empty state instead.
    /// </summary>
    private static void DrawFontInspector(Gui gui, PgFont font)
    {
        if (font.IsAlive == false)
        {
            DebuggerViewUi.DrawEmptyState(gui, "The selected font is no longer available.");
            return;
        }

        // Compares the advances of a narrow letter, two wide letters and a period. Any difference
        // larger than float.Epsilon marks the font as proportional.
        bool monospace = true;
        ReadOnlySpan<char> monospaceTestLetters = "iMW.";
        float firstAdvance = font.GetGlyph(new Codepoint(monospaceTestLetters[0])).AdvanceX;
        for (int i = 1; i < monospaceTestLetters.Length; i++)
        {
            float advance = font.GetGlyph(new Codepoint(monospaceTestLetters[i])).AdvanceX;
            if (MathF.Abs(advance - firstAdvance) > float.Epsilon)
            {
                monospace = false;
                break;
            }
        }

        DebuggerViewUi.DrawDetailRow(
            gui,
            "Monospace",
            monospace ? "True" : "False",
            monospace ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().textSecondary);

        using (gui.Node()
                    .Width(Size.Expand())
                    .Height(Size.Expand())
                    .ContentAlign(0.5f, 0.5f)
                    .Enter())
        using (gui.EnterStateScope())
        {
            gui.SetTextFont(font);
            gui.SetTextSize(22f);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.SetTextAlign(0.5f, 0.5f);
            gui.DrawText("ABCDEFGHIJKLMNOPQRSTUVWXYZ\nabcdefghijklmnopqrstuvwxyz\n0123456789");
        }
    }

    /// <summary>
    /// The view texture is rebuilt when it does not exist, when the source handle or mask changed,
    /// or when any cached property of the source differs. Each cached value is written in
    /// DrawTextureInspector right after a rebuild.
    /// </summary>
    private static bool ShouldRebuildViewTexture(
        ref ResourcesDebugger debugger,
        PgTexture target,
        int width,
        int height,
        TextureFormat format,
        TextureFiltering filtering,
        int msaaSamples,
        uint byteSize)
    {
        return debugger.ViewTexture.Handle.IsZero() ||
               debugger.ViewTextureOriginalHandle != target.Handle ||
               debugger.ViewTextureMask != debugger.ChannelMask ||
               debugger.ViewTextureWidth != width ||
               debugger.ViewTextureHeight != height ||
               debugger.ViewTextureFormat != format ||
               debugger.ViewTextureFiltering != filtering ||
               debugger.ViewTextureMsaaSamples != msaaSamples ||
               debugger.ViewTextureByteSize != byteSize;
    }

    /// <summary>
    /// Creates a point-filtered RgbaBytes copy of the target with the mask applied. A zero handle
    /// or a non-positive size clears the pixel list and returns a default texture, which
    /// DrawTextureInspector then treats as no view texture.
    /// </summary>
    private static PgTexture BuildViewTexture(ref ResourcesDebugger debugger, PgTexture target, int width, int height, TextureFormat format)
    {
        PgTexture result = default;
        if (target.Handle.IsZero() || width <= 0 || height <= 0)
        {
            debugger.ViewTexturePixels.Reset();
            return result;
        }

        using var scratch = ScratchArena.Get();
        // The count is computed in long, so that width * height cannot overflow int before the
        // scratch allocation.
        View<PgColor> pixels = scratch.PushArray<PgColor>((long)width * height);
        DownloadAndMaskTexturePixels(ref debugger, target, pixels, format);
        result = PgTexture.Create(new PgTextureArgs
        {
            DebugName = "Debugger Inspect Texture",
            Width = width,
            Height = height,
            TextureFormat = TextureFormat.RgbaBytes,
            TextureFiltering = TextureFiltering.Point,
            IsRenderTarget = false,
            MsaaSamples = 0,
        });
        result.UploadColors(pixels);
        return result;
    }

    /// <summary>
    /// Re-downloads the masked pixels into the existing view texture without recreating it. A zero
    /// handle or a non-positive size also clears the pixel pick, since no pixel can be read.
    /// </summary>
    private static void RefreshViewTexture(ref ResourcesDebugger debugger, PgTexture target, int width, int height, TextureFormat format)
    {
        if (target.Handle.IsZero() || width <= 0 || height <= 0)
        {
            debugger.ViewTexturePixels.Reset();
            ClearPixelSelection(ref debugger);
            return;
        }

        using var scratch = ScratchArena.Get();
        View<PgColor> pixels = scratch.PushArray<PgColor>((long)width * height);
        DownloadAndMaskTexturePixels(ref debugger, target, pixels, format);
        if (debugger.ViewTexture.Handle.IsNotZero())
            debugger.ViewTexture.UploadColors(pixels);
    }

    /// <summary>
    /// Downloads the target's colors into the span and stores them in ViewTexturePixels before the
    /// mask loop runs. The masked span is what the callers upload.
    /// </summary>
    private static void DownloadAndMaskTexturePixels(ref ResourcesDebugger debugger, PgTexture target, View<PgColor> pixels, TextureFormat format)
    {
        target.DownloadColors(pixels);
        debugger.ViewTexturePixels.Reset();
        debugger.ViewTexturePixels.EnsureCapacity(pixels.Count);
        debugger.ViewTexturePixels.AddRange(pixels);

        // Only these formats are treated as carrying alpha. For every other format,
        // ApplyTextureMask forces alpha to 1 so that the image does not show as transparent.
        var hasTransparency = format == TextureFormat.ArgbBytes ||
                              format == TextureFormat.RgbaBytes ||
                              format == TextureFormat.RgbaFloats;
        for (int i = 0; i < pixels.Count; i++)
            pixels[i] = ApplyTextureMask(pixels[i], debugger.ChannelMask, hasTransparency);
    }

    /// <summary>
    /// Dead fonts and textures get a placeholder name instead of going through resource.ToString().
    /// </summary>
    private static string FormatResourceName(Resource resource)
    {
        if (!resource.IsValid)
            return "Invalid Resource";
        if (resource.Type == ResourceType.Font && !resource.Font.IsAlive)
            return "(unavailable font)";
        if (resource.Type == ResourceType.Texture && !resource.Texture.IsAlive)
            return "(unavailable texture)";

        return resource.ToString();
    }

    /// <summary>
    /// Fonts and textures are inspectable only while alive. Any other valid type is accepted
    /// without a check.
    /// </summary>
    private static bool IsInspectableResource(Resource resource)
    {
        if (!resource.IsValid)
            return false;

        return resource.Type switch
        {
            ResourceType.Font => resource.Font.IsAlive,
            ResourceType.Texture => resource.Texture.IsAlive,
            _ => true,
        };
    }

    /// <summary>
    /// Maps a pixel to what the channel toggles show. A single channel is drawn as opaque
    /// grayscale, RGB as opaque color and RGBA unchanged, while None gives transparent black. For
    /// example, with mask G a pixel (0.2, 0.8, 0.1, 0.5) becomes (0.8, 0.8, 0.8, 1).
    /// </summary>
    private static PgColor ApplyTextureMask(PgColor pixel, TextureMask mask, bool hasTransparency)
    {
        mask = NormalizeTextureMask(mask);

        if (!hasTransparency)
            pixel.A = 1f;

        return mask switch
        {
            TextureMask.None => PgColor.TransparentBlack,
            TextureMask.R => new PgColor(pixel.R, pixel.R, pixel.R, 1f),
            TextureMask.G => new PgColor(pixel.G, pixel.G, pixel.G, 1f),
            TextureMask.B => new PgColor(pixel.B, pixel.B, pixel.B, 1f),
            TextureMask.A => new PgColor(pixel.A, pixel.A, pixel.A, 1f),
            TextureMask.RGB => new PgColor(pixel.R, pixel.G, pixel.B, 1f),
            TextureMask.RGBA => pixel,
            _ => ApplyPartialTextureMask(pixel, mask),
        };
    }

    /// <summary>
    /// Handles masks with two or three channels, or other mixes. Missing color channels are zeroed,
    /// and a missing alpha becomes 1. For example, R|A on (0.2, 0.8, 0.1, 0.5) gives (0.2, 0, 0,
    /// 0.5), and R|G on the same pixel gives (0.2, 0.8, 0, 1).
    /// </summary>
    private static PgColor ApplyPartialTextureMask(PgColor pixel, TextureMask mask)
    {
        if ((mask & TextureMask.R) == 0)
            pixel.R = 0f;
        if ((mask & TextureMask.G) == 0)
            pixel.G = 0f;
        if ((mask & TextureMask.B) == 0)
            pixel.B = 0f;
        if ((mask & TextureMask.A) == 0)
            pixel.A = 1f;

        if ((mask & TextureMask.RGB) == 0 && (mask & TextureMask.A) != 0)
            return new PgColor(pixel.A, pixel.A, pixel.A, 1f);

        return pixel;
    }

    /// <summary>
    /// Strips any bits outside R, G, B and A, so every switch on the mask sees only known
    /// combinations.
    /// </summary>
    private static TextureMask NormalizeTextureMask(TextureMask mask)
    {
        return mask & TextureMask.RGBA;
    }

    /// <summary>
    /// Keeps an existing pick valid after a refresh. It is clamped into the current bounds and its
    /// color is read again from the new pixels. A missing size or no downloaded pixels clear the
    /// pick.
    /// </summary>
    private static void RefreshSelectedPixel(ref ResourcesDebugger debugger, int width, int height)
    {
        if (!debugger.HasSelectedPixel)
            return;

        if (width <= 0 || height <= 0 || debugger.ViewTexturePixels.Count == 0)
        {
            ClearPixelSelection(ref debugger);
            return;
        }

        int previousX = debugger.SelectedPixelX;
        int previousY = debugger.SelectedPixelY;
        debugger.SelectedPixelX = PgMath.Clamp(debugger.SelectedPixelX, 0, width - 1);
        debugger.SelectedPixelY = PgMath.Clamp(debugger.SelectedPixelY, 0, height - 1);
        // If clamping moved the integer pixel, for example after the texture shrank, the
        // fractional position snaps to the new pixel's corner. Otherwise it is kept within the
        // same cell.
        debugger.SelectedPixelXF = previousX == debugger.SelectedPixelX
            ? NormalizeSelectedPixelCoordinate(debugger.SelectedPixelXF, debugger.SelectedPixelX, width)
            : debugger.SelectedPixelX;
        debugger.SelectedPixelYF = previousY == debugger.SelectedPixelY
            ? NormalizeSelectedPixelCoordinate(debugger.SelectedPixelYF, debugger.SelectedPixelY, height)
            : debugger.SelectedPixelY;
        debugger.SelectedPixel = GetPixel(debugger.ViewTexturePixels.AsView(), debugger.SelectedPixelX, debugger.SelectedPixelY, width);
    }

    /// <summary>
    /// Clamps the fractional coordinate to [pixel, min(length, pixel + 1)]. For example, a
    /// coordinate of 5.7 with pixel 5 and length 8 stays 5.7, while 6.2 becomes 6. NaN or infinity
    /// falls back to the integer pixel.
    /// </summary>
    private static float NormalizeSelectedPixelCoordinate(float coordinate, int pixel, int length)
    {
        if (!float.IsFinite(coordinate))
            return pixel;

        float pixelEnd = PgMath.Min(length, pixel + 1);
        return PgMath.Clamp(coordinate, pixel, pixelEnd);
    }

    /// <summary>
    /// Reads a row-major pixel. For example, with width 4, (1, 2) is index 9. An index outside the
    /// list returns transparent black instead of throwing.
    /// </summary>
    private static PgColor GetPixel(View<PgColor> pixels, int x, int y, int width)
    {
        int index = PixelCoordToIndex(x, y, width);
        if (index < 0 || index >= pixels.Count)
            return PgColor.TransparentBlack;

        return pixels[index];
    }

    private static int PixelCoordToIndex(int x, int y, int width)
    {
        return y * width + x;
    }

    /// <summary>
    /// Turns the mouse position into texture coordinates. For example, a rect with left 100 and
    /// width 200 on a 64-wide texture, with the mouse at x 150, gives u 0.25, x 16 and PixelX 16.0.
    /// At the right edge, u is 1 and x clamps from 64 to 63.
    /// </summary>
    private static PixelPickState ResolvePixelPick(PgRect textureRect, int textureWidth, int textureHeight, Vector2 mouse)
    {
        if (textureWidth <= 0 || textureHeight <= 0 || textureRect.Width <= 0 || textureRect.Height <= 0)
            return new PixelPickState(false, 0, 0, 0f, 0f, 0f, 0f);

        float u = PgMath.Clamp((mouse.X - textureRect.Left) / textureRect.Width, 0f, 1f);
        float v = PgMath.Clamp((mouse.Y - textureRect.Top) / textureRect.Height, 0f, 1f);
        int x = PgMath.Clamp((int)(u * textureWidth), 0, textureWidth - 1);
        int y = PgMath.Clamp((int)(v * textureHeight), 0, textureHeight - 1);
        return new PixelPickState(true, x, y, u, v, u * textureWidth, v * textureHeight);
    }

    /// <summary>
    /// Places the whole texture, scaled so that PixelZoomPixelsAcross pixels fit the smaller side
    /// of the zoom rect, with the selected pixel centered. For example, at scale 10 the pixel (3,
    /// 2) has its center at (3.5, 2.5) in texture space, so the texture's left edge lands 35 px
    /// left of the rect's center.
    /// </summary>
    private static PixelZoomState ResolvePixelZoom(PgRect zoomRect, int textureWidth, int textureHeight, int selectedPixelX, int selectedPixelY)
    {
        if (textureWidth <= 0 || textureHeight <= 0 || zoomRect.Width <= 0 || zoomRect.Height <= 0)
            return new PixelZoomState(false, default, default, 0f, 0, 0);

        int x = PgMath.Clamp(selectedPixelX, 0, textureWidth - 1);
        int y = PgMath.Clamp(selectedPixelY, 0, textureHeight - 1);
        float scale = PgMath.Min(zoomRect.Width, zoomRect.Height) / PixelZoomPixelsAcross;
        // Guards against a scale that is zero or not finite before rects are built from it. The
        // clamped pixel is still returned.
        if (scale <= 0f || !float.IsFinite(scale))
            return new PixelZoomState(false, default, default, 0f, x, y);

        Vector2 center = zoomRect.Center;
        var pixelCenter = new Vector2(x + 0.5f, y + 0.5f);
        var textureRect = new PgRect(center.X - pixelCenter.X * scale, center.Y - pixelCenter.Y * scale, textureWidth * scale, textureHeight * scale);
        var markerRect = new PgRect(center.X - scale * 0.5f, center.Y - scale * 0.5f, scale, scale);
        return new PixelZoomState(true, textureRect, markerRect, scale, x, y);
    }

    /// <summary>
    /// Outlines one texel of the displayed image. The cell size is the rect size divided by the
    /// texture size, and the stroke is 8% of the smaller cell side, at least 1 px.
    /// </summary>
    private static void DrawPixelMarker(Gui gui, PgRect textureRect, int textureWidth, int textureHeight, int x, int y)
    {
        if (textureWidth <= 0 || textureHeight <= 0)
            return;

        float pixelWidth = textureRect.Width / textureWidth;
        float pixelHeight = textureRect.Height / textureHeight;
        var markerRect = new PgRect(
            textureRect.Left + x * pixelWidth,
            textureRect.Top + y * pixelHeight,
            pixelWidth,
            pixelHeight);
        gui.DrawSdRect(markerRect).Stroke(gui.GetDebuggerColors().warning, PgMath.Max(1f, PgMath.Min(pixelWidth, pixelHeight) * 0.08f));
    }

    /// <summary>
    /// Draws a floating panel just above and to the left of the cursor. It holds a color swatch
    /// over a checkerboard and the pixel's position, UV and color in three formats.
    /// </summary>
    private static void DrawPixelInfo(Gui gui, PgColor pixel, float pixelXF, float pixelYF, int x, int y, int width, int height)
    {
        Vector2 mouse = gui.Input.MousePosition;
        // The 212 px panel is offset by 226, leaving a 14 px gap between its bottom-right corner
        // and the cursor.
        var panelRect = new PgRect(mouse - new Vector2(226f, 226f), new Vector2(212f, 212f));
        using StateScope infoPanelScope = gui.EnterStateScope();
        // Starts from the GUI's base state so that the styles of the inspector do not affect the
        // panel, and uses a high z index so that it draws above the image.
        gui.SetState(gui.State.BaseState);
        gui.SetZIndex(1024);

        using EnteredLayoutNodeScope panelScope = gui.Node()
                                    .PositionRelativeToRoot()
                                    .Width(212f)
                                    .Height(Size.Fit)
                                    .Padding(8f)
                                    .Gap(6f)
                                    .Enter();
        LayoutNode panel = gui.CurrentNode;
        // The node is first laid out relative to the root, and then shifted by the difference so
        // that its top-left corner lands at panelRect.
        panel.SelfOffset(panelRect.Position - panel.Rect.Position);
        gui.DrawSdBackgroundRect(5f)
           .SolidColor(gui.GetDebuggerColors().surfaceElevated)
           .Stroke(gui.GetDebuggerColors().borderStrong)
           .OuterShadow(color: (PgColor)0x00000066, blur: 10f);
        PgRect swatchRect = new PgRect(panel.Rect.Left + 8f, panel.Rect.Top + 8f, 82f, 82f);
        DrawStaticCheckerboard(gui, swatchRect, 12f, (PgColor)0x2A2830FF, (PgColor)0x36323CFF);
        gui.DrawRect(swatchRect, pixel);
        gui.DrawSdRect(swatchRect, 2f).Stroke(gui.GetDebuggerColors().borderStrong);

        // The left padding of 92 is the 8 px panel padding plus the 82 px swatch plus 2 px, so the
        // text starts just right of the swatch.
        using (gui.Node().Width(Size.Expand()).Height(82f).PaddingLeft(92f).Gap(3f).FlowY().Enter())
        {
            gui.SetTextSize(10f);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.DrawText($"XY {x}, {y}");
            gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
            // Since pixelXF is u * width, dividing by width gives back u. For example, 16.5 on a
            // 64-wide texture prints 0.2578. The widths are raised to 1 to avoid dividing by zero.
            gui.DrawText($"UV {pixelXF / PgMath.Max(1, width):0.0000}, {pixelYF / PgMath.Max(1, height):0.0000}");
            gui.DrawText(FormatColorBytes(pixel));
            gui.DrawText(FormatColorFloats(pixel));
            gui.SetTextColor(gui.GetDebuggerColors().accent);
            gui.DrawText(FormatColorHex(pixel));
        }
    }

    /// <summary>
    /// Shows the zoomed neighbourhood of the picked pixel and its values in the inspector, reading
    /// the color cached in SelectedPixel.
    /// </summary>
    private static void DrawPixelDetails(ref ResourcesDebugger debugger, Gui gui, PgTexture texture, int width, int height)
    {
        PgColor pixel = debugger.SelectedPixel;
        using (gui.Node().Width(Size.Expand()).Height(Size.Fit).Padding(8f).Gap(6f).FlowY().Enter())
        {
            gui.DrawSdBackgroundRect(4f).SolidColor(gui.GetDebuggerColors().surface).Stroke(gui.GetDebuggerColors().borderStrong);
            DrawPixelZoom(ref debugger, gui, texture, width, height);
            DebuggerViewUi.DrawDetailRow(gui, "Pixel", $"{debugger.SelectedPixelX}, {debugger.SelectedPixelY}", gui.GetDebuggerColors().textPrimary);
            DebuggerViewUi.DrawDetailRow(gui, "UV", $"{debugger.SelectedPixelXF / PgMath.Max(1, width):0.0000}, {debugger.SelectedPixelYF / PgMath.Max(1, height):0.0000}", gui.GetDebuggerColors().textSecondary);
            DebuggerViewUi.DrawDetailRow(gui, "RGBA bytes", FormatColorBytes(pixel), gui.GetDebuggerColors().textSecondary);
            DebuggerViewUi.DrawDetailRow(gui, "RGBA floats", FormatColorFloats(pixel), gui.GetDebuggerColors().textSecondary);
            DebuggerViewUi.DrawDetailRow(gui, "Hex", FormatColorHex(pixel), gui.GetDebuggerColors().accent);
        }
    }

    /// <summary>
    /// Draws a framed area where the texture is magnified around the picked pixel, with the pixel
    /// outlined. The clip rect keeps the oversized texture rect inside the frame.
    /// </summary>
    private static void DrawPixelZoom(ref ResourcesDebugger debugger, Gui gui, PgTexture texture, int width, int height)
    {
        using (gui.Node().Width(Size.Expand()).Height(PixelZoomHeight).Enter())
        using (gui.EnterStateScope())
        {
            PgRect zoomRect = gui.CurrentNode.Rect.Padding(2f);
            gui.DrawSdRect(zoomRect, 3f).SolidColor(gui.GetDebuggerColors().surfaceElevated).Stroke(gui.GetDebuggerColors().borderStrong.WithAlpha(0.65f));

            // The inner 6 px padding keeps the zoomed image off the rounded frame.
            zoomRect = zoomRect.Padding(6f);
            PixelZoomState zoom = ResolvePixelZoom(zoomRect, width, height, debugger.SelectedPixelX, debugger.SelectedPixelY);
            if (!zoom.IsVisible)
                return;

            gui.SetClipRect(zoomRect);
            DrawCheckerboard(ref debugger, gui, zoomRect, ComputeCheckerboardSize(width, height));
            gui.DrawTexture(zoom.TextureRect, texture);
            gui.DrawSdRect(zoom.MarkerRect.Expand(1f)).Stroke(gui.GetDebuggerColors().borderStrong);
            gui.DrawSdRect(zoom.MarkerRect).Stroke(gui.GetDebuggerColors().warning, PgMath.Max(1f, zoom.Scale * 0.08f));
        }
    }

    /// <summary>
    /// Fills the rect with a base color, then tiles the 2x2 checkerboard texture tinted with a
    /// second color. Each texture repeat covers 2 * size px, so every cell is size px. For example,
    /// a 200 px wide rect with a cell size of 8 spans 12.5 repeats in U.
    /// </summary>
    private static void DrawCheckerboard(ref ResourcesDebugger debugger, Gui gui, PgRect rect, float size, bool moveUvs = true)
    {
        // Without the checkerboard texture, the cells are drawn one rect at a time instead.
        if (debugger.CheckerboardTexture.Handle.IsZero())
        {
            DrawStaticCheckerboard(gui, rect, size, (PgColor)0x2A2830FF, (PgColor)0x36323CFF);
            return;
        }

        gui.DrawRect(rect, (PgColor)0x2A2830FF);

        float checkerboardDimensions = PgMath.Max(1, size) * 2;
        float checkerboardCounts = rect.Width / checkerboardDimensions;
        float checkerboardHeightCounts = rect.Height / checkerboardDimensions;
        PgUvRect checkerboardUv;
        if (moveUvs)
        {
            // Shifting the UVs by the rect position keeps the pattern fixed to screen space, so
            // moving or resizing the rect does not make the cells slide.
            float horizontalOffset = rect.X / checkerboardDimensions;
            float verticalOffset = rect.Y / checkerboardDimensions;

            checkerboardUv = new PgUvRect(horizontalOffset, verticalOffset, horizontalOffset + checkerboardCounts, verticalOffset + checkerboardHeightCounts);
        }
        else
        {
            checkerboardUv = new PgUvRect(0, 0, checkerboardCounts, checkerboardHeightCounts);
        }
        gui.DrawTexture(rect, debugger.CheckerboardTexture, checkerboardUv, (PgColor)0x36323CFF);
    }

    /// <summary>
    /// Draws a checkerboard from rects: the whole area in the first color, then every cell with odd
    /// x + y in the second. The cell size is raised to 2, and partial cells at the edges are
    /// counted by rounding up.
    /// </summary>
    private static void DrawStaticCheckerboard(Gui gui, PgRect rect, float cellSize, PgColor a, PgColor b)
    {
        gui.DrawRect(rect, a);
        cellSize = PgMath.Max(2f, cellSize);
        int columns = PgMath.Max(1, (int)PgMath.Ceiling(rect.Width / cellSize));
        int rows = PgMath.Max(1, (int)PgMath.Ceiling(rect.Height / cellSize));
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < columns; x++)
            {
                if (((x + y) & 1) == 0)
                    continue;

                var cell = new PgRect(rect.Left + x * cellSize, rect.Top + y * cellSize, cellSize, cellSize);
                gui.DrawRect(cell, b);
            }
        }
    }

    /// <summary>
    /// Picks a power-of-two cell size that grows with the texture's larger side, capped at 128. For
    /// example, a max side of 256 gives 256^0.7778 ≈ 74.6, log2 ≈ 6.22, which rounds to 6, so the
    /// size is 0.125 * 64 = 8. A zero size returns 0.125 * 128 = 16.
    /// </summary>
    private static float ComputeCheckerboardSize(int width, int height)
    {
        const float defaultSize = 0.125f;
        const float maxSize = 128.0f;
        const float minSizeToFill = 0.125f;
        const float scaleFactor = 0.7778f;

        float maxDim = PgMath.Max(width, height);
        if (maxDim <= 0)
            return defaultSize * maxSize;

        float logSize = PgMath.Round(PgMath.Log(((defaultSize * PgMath.Pow(maxDim, scaleFactor)) / minSizeToFill), 2f));
        return PgMath.Min(defaultSize * PgMath.Pow(2f, logSize), maxSize);
    }

    /// <summary>
    /// Prints the color as four 0-255 components, converted through PgColor4B.
    /// </summary>
    private static string FormatColorBytes(PgColor pixel)
    {
        var c = new PgColor4B(pixel);
        return $"{c.R}, {c.G}, {c.B}, {c.A}";
    }

    private static string FormatColorFloats(PgColor pixel)
    {
        // Uses the invariant culture so that the decimal separator is always '.'. The format keeps
        // one to three decimals, so 0.5 prints as 0.5f and 0.12345 as 0.123f.
        return string.Create(CultureInfo.InvariantCulture, $"{pixel.R:0.0##}f, {pixel.G:0.0##}f, {pixel.B:0.0##}f, {pixel.A:0.0##}f");
    }

    /// <summary>
    /// Prints the packed RGBA value as eight uppercase hex digits after '#'.
    /// </summary>
    private static string FormatColorHex(PgColor pixel)
    {
        uint rgba = PgColor.ToRGBAUint(pixel);
        return $"#{rgba:X8}";
    }

    /// <summary>
    /// Frees the view texture and resets every cached property that ShouldRebuildViewTexture
    /// compares, so the next texture inspection rebuilds from scratch. The pixel list is cleared
    /// but not freed.
    /// </summary>
    private static void DisposeViewTexture(ref ResourcesDebugger debugger)
    {
        if (debugger.ViewTexture.Handle.IsNotZero())
        {
            debugger.ViewTexture.Dispose();
            debugger.ViewTexture = default;
        }

        debugger.ViewTextureOriginalHandle = default;
        debugger.ViewTextureMask = TextureMask.None;
        debugger.ViewTextureWidth = 0;
        debugger.ViewTextureHeight = 0;
        debugger.ViewTextureFormat = TextureFormat.RgbaFloats;
        debugger.ViewTextureFiltering = TextureFiltering.Point;
        debugger.ViewTextureMsaaSamples = 0;
        debugger.ViewTextureByteSize = 0;
        if (debugger.ViewTexturePixels.IsAllocated)
            debugger.ViewTexturePixels.Reset();
    }

    /// <summary>
    /// Keeps the selection only if it is a valid resource that the debugger does not own and it
    /// appears in the rows that pass the current filter. Toggling "Used by GUI" can therefore drop
    /// the selection. A matched row also refreshes the used flag for the inspector.
    /// </summary>
    private static void NormalizeSelection(ref ResourcesDebugger debugger, View<ResourceTableRow> visibleRows)
    {
        if (!debugger.SelectedResource.IsValid || IsDebuggerOwnedResource(ref debugger, debugger.SelectedResource))
        {
            ClearSelection(ref debugger);
            return;
        }

        for (int i = 0; i < visibleRows.Count; i++)
        {
            ResourceTableRow row = visibleRows[i];
            if (row.Resource != debugger.SelectedResource)
                continue;

            debugger.SelectedResourceUsedInFrame = row.IsUsed;
            return;
        }

        ClearSelection(ref debugger);
    }

    /// <summary>
    /// Selecting the current resource again does nothing, so the pixel pick survives. A new
    /// selection clears the pick and frees the view texture unless it is already a copy of the same
    /// texture.
    /// </summary>
    private static void SelectResource(ref ResourcesDebugger debugger, Resource resource)
    {
        if (debugger.SelectedResource == resource)
            return;

        debugger.SelectedResource = resource;
        ClearPixelSelection(ref debugger);

        if (debugger.ViewTexture.Handle.IsNotZero())
        {
            bool keepViewTexture = resource.Type == ResourceType.Texture && debugger.ViewTextureOriginalHandle == resource.Handle;
            if (!keepViewTexture)
                DisposeViewTexture(ref debugger);
        }
    }

    /// <summary>
    /// Clears the selection and its used flag as well as the pick and the view texture.
    /// </summary>
    private static void ClearSelection(ref ResourcesDebugger debugger)
    {
        debugger.SelectedResource = Resource.Invalid;
        debugger.SelectedResourceUsedInFrame = false;
        ClearInspectionState(ref debugger);
    }

    private static void ClearInspectionState(ref ResourcesDebugger debugger)
    {
        ClearPixelSelection(ref debugger);
        DisposeViewTexture(ref debugger);
    }

    /// <summary>
    /// Clears the pick and returns its coordinates and color to zero, so a later GetPixel or marker
    /// starts from the origin.
    /// </summary>
    private static void ClearPixelSelection(ref ResourcesDebugger debugger)
    {
        debugger.HasSelectedPixel = false;
        debugger.SelectedPixel = default;
        debugger.SelectedPixelX = 0;
        debugger.SelectedPixelY = 0;
        debugger.SelectedPixelXF = 0f;
        debugger.SelectedPixelYF = 0f;
    }

    /// <summary>
    /// Returns the mask with one channel bit set or cleared to match the toggle. When the toggle
    /// did not change, the mask is returned as it was.
    /// </summary>
    private static TextureMask DrawChannelToggle(Gui gui, string label, TextureMask channel, TextureMask mask)
    {
        bool active = (mask & channel) != 0;
        bool next = PgDebuggerState.DrawToolbarToggle(gui, label, active);
        if (next == active)
            return mask;

        return next ? (mask | channel) : (mask & ~channel);
    }

    private readonly partial struct PixelPickState
    {
        /// <summary>
        /// Result of ResolvePixelPick: whether the pick is valid, the integer texel, the normalized
        /// UV and the fractional texel position.
        /// </summary>
        public PixelPickState(bool isValid, int x, int y, float u, float v, float pixelX, float pixelY)
        {
            IsValid = isValid;
            X = x;
            Y = y;
            U = u;
            V = v;
            PixelX = pixelX;
            PixelY = pixelY;
        }
    }

    private readonly partial struct PixelZoomState
    {
        /// <summary>
        /// Result of ResolvePixelZoom: whether anything can be drawn, the scaled texture rect, the
        /// rect of the centered texel, the scale and the clamped texel.
        /// </summary>
        public PixelZoomState(bool isVisible, PgRect textureRect, PgRect markerRect, float scale, int x, int y)
        {
            IsVisible = isVisible;
            TextureRect = textureRect;
            MarkerRect = markerRect;
            Scale = scale;
            X = x;
            Y = y;
        }
    }
}
