/*
 * Keeps a style sheet as a handle around one block of sheet data taken from an AllocationContext.
 * Create fills that block and adds the sheet to a shared list under a lock, and Dispose takes it
 * out of the list and frees everything the sheet owns. Each text source is processed as soon as it
 * is added. A reload resets the sheet and processes the stored sources again in the order they
 * were added. Styles are found or made in a dictionary keyed by TagId.Id. The nested types pack
 * macro definitions into single allocations, expand @parameter references into text for a new
 * Reader, build the easing-name map, and parse shape, value and effect-parameter expressions,
 * rewinding the reader on failure.
 */
using System;
using System.Collections.Generic;


using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using RalnoNia;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public unsafe partial struct StyleSheet : IDisposable
{
    /// <summary>
    /// These three properties read through DataPtr with no check, so they need a sheet that was
    /// made by Create and has not been disposed; Dispose sets the handle to default, which leaves
    /// DataPtr null.
    /// </summary>
    public PgString Name => DataPtr->Name;
    public IssueContext IssueContext => DataPtr->IssueContext;
    public AllocationContext AllocationContext => DataPtr->AllocationContext;

    // This entire class is absolutely not safe for concurrent accesses, by design.
    // I have all but confirmed that you "should" design all public APIs that front threadlocal
    // memory to have users of that API declare a "thread" object that they then pass to all API calls the rely on
    // thread locals. If you want to me make RalnoNia thread-safe, I will; whether such a feature is included in the
    // official plan of record, I haven't decided. I have considered many models of thread safety, with Mutex locks
    // inside the library, a channel-based lock-free error queue logged asynchronusly by the accessing thread,
    // Local-Task-Storage which allows per-thread memory chunks to be given to a task and freed when the task ends
    // (though thread pools make this obv not work), and C++ style thread_local which would use C# [ThreadStatic] allocs
    // to hang thread local memory off the thread itself as a per-module resource but be drag unfriendly.
    // In C we do not have to face this choice, but in C# we do.
    public static partial class Internal
    {
        /// <summary>
        /// One counter for all sheets, read and bumped only through Interlocked.Increment, so each
        /// Create or UpdateVersion call gets a value that no earlier call got.
        /// </summary>
        public static int VersionCounter;

        static Internal()
        {
            // Because Create increments before it stores the value, the first sheet ever made gets
            // VersionId 2.
            VersionCounter = 1;
        }
    }

    /// <summary>
    /// Uses the global allocator and a default IssueContext, so the three-argument Create makes an
    /// issue context that the sheet owns.
    /// </summary>
    public static StyleSheet Create(string name)
    {
        return Create(name, AllocationContext.GlobalContext, default);
    }

    /// <summary>
    /// The default IssueContext here means Create makes a new issue context that the sheet owns and
    /// Dispose frees.
    /// </summary>
    public static StyleSheet Create(string name, AllocationContext allocationContext)
    {
        // if this is a thread context style sheet, there just wont be an error panel
        return Create(name, allocationContext, default);
    }

    /// <summary>
    /// The block is zeroed, so any field not set below starts out empty. The name is copied into
    /// the sheet's own allocator. The sheet is added to AllStyleSheets last, so the global reload
    /// never sees a sheet that is only partly set up.
    /// </summary>
    public static StyleSheet Create(string name, AllocationContext allocationContext, IssueContext issueContext)
    {
        StyleSheetData* ptr = allocationContext.AllocZeroed<StyleSheetData>();
        // Each new sheet gets a fresh counter value, so it never shares its starting version with
        // an earlier sheet or with an earlier UpdateVersion call.
        ptr->VersionId = Interlocked.Increment(ref Internal.VersionCounter);
        ptr->AllocationContext = allocationContext;
        // A default IssueContext has a null Ptr. In that case the sheet makes its own context and
        // records that it owns it, so Dispose frees it. A context passed in by the caller is
        // stored but never disposed here.
        if (issueContext.Ptr == null)
        {
            // A null name shows up as NULL in the label. For example, the name "ui" gives the
            // label "Issues for StyleSheet 'ui' ".
            ptr->IssueContext = IssueContext.Create(("Issues for StyleSheet '" + (name ?? "NULL") + "' ").AsSpan());
            ptr->OwnsIssueContext = true;
        }
        else
        {
            ptr->IssueContext = issueContext;
            ptr->OwnsIssueContext = false;
        }

        ptr->Name = PgString.Allocate(name, allocationContext);
        ptr->Sources = ArenaList<TextSourceEntry>.Create(allocationContext);
        ptr->Styles = ArenaDictionary<int, GuiStyle>.Create(allocationContext);

        // The struct only carries DataPtr, so this copy, the copy stored in AllStyleSheets and the
        // returned copy all point at the same data.
        StyleSheet sheet = new StyleSheet { DataPtr = ptr };
        // In this code, AllStyleSheets is changed or walked only between Claim and Release. The
        // try/finally makes sure the lock is released even if Add throws.
        StyleSheet.Internal.AllStyleSheetsLock.Claim();
        try
        {
            // The list is made on the first Create and always comes from GlobalContext, not from
            // the sheet's allocator. Freeing one sheet's allocator therefore never takes the
            // registry with it.
            if (Internal.AllStyleSheets.IsAllocated == false)
            {
                Internal.AllStyleSheets = ArenaList<StyleSheet>.Create(AllocationContext.GlobalContext);
            }

            Internal.AllStyleSheets.Add(sheet);
        }
        finally
        {
            StyleSheet.Internal.AllStyleSheetsLock.Release();
        }

        return sheet;
    }

    /// <summary>
    /// Teardown order matters. The sheet first leaves the registry so a global reload cannot reach
    /// it. Then styles are freed, then the name and owned sources, then the lists. The data block
    /// itself is freed last, because every earlier step reads fields from it.
    /// </summary>
    public void Dispose()
    {
        Internal.AllStyleSheetsLock.Claim();
        try
        {
            // not robust! but fine.
            if (Internal.AllStyleSheets.IsAllocated)
            {
                for (int i = 0; i < Internal.AllStyleSheets.Count; i++)
                {
                    if (Internal.AllStyleSheets[i].DataPtr == DataPtr)
                    {
                        // RemoveAt(i--) makes the loop look at index i again on the next pass. If
                        // the removal moves the next entry into slot i, that entry is still
                        // checked, so duplicate registrations of the same DataPtr all go. For
                        // example, [A,B,B] removing B becomes [A].
                        Internal.AllStyleSheets.RemoveAt(i--);
                    }
                }
            }
        }
        finally
        {
            StyleSheet.Internal.AllStyleSheetsLock.Release();
        }


        // When reloading a stylesheet, this is called but the issuecontext isn't reset
        // so it stacks old issues with new issues giving duplicate issues
        // better to reset the style sheet! (not reset styles)
        ClearStyleSheet();

        DataPtr->Name.FreeMemory(DataPtr->AllocationContext);
        // The enumerator yields pointers to entries, which are cast to TextSourceEntry* so the
        // entries can be read in place.
        var sources = (*DataPtr).Sources.GetEnumerator();
        while (sources.MoveNext())
        {
            var source = (TextSourceEntry*)sources.Current;
            // Only entries made by AddSourceFromResourceIdentifier or AddSourceFromString set this
            // flag. Sources passed to AddTextSource stay with the caller and are not disposed
            // here.
            if (source->DataOwnedByStyleSheet)
            {
                source->TextSource.Dispose(); // make sure to copy location before freeing text source 
            }
        }

        DataPtr->Sources.Dispose();
        DataPtr->Styles.Dispose(); // Free this LAST

        // A context passed in by the caller is left alone; only one made by Create is disposed.
        if (DataPtr->OwnsIssueContext)
        {
            DataPtr->IssueContext.Dispose();
        }

        DataPtr->AllocationContext.Free(DataPtr);
        // Assigning default clears only this copy of the handle. Other copies, such as the one the
        // caller got back from Create, still hold the address that was just freed.
        this = default;
    }

    /// <summary>
    /// Replaces the sheet's version with the next counter value. ClearStyleSheet calls it after
    /// dropping every style, so the version changes whenever the contents are thrown away.
    /// </summary>
    public void UpdateVersion()
    {
        DataPtr->VersionId = Interlocked.Increment(ref Internal.VersionCounter);
    }
    
    /// <summary>
    /// An allocator whose Handle is null falls back to GlobalContext. The sheet gets one owned
    /// source from the identifier, and that source is processed before the method returns. Parse
    /// issues go to an issue context owned by the sheet.
    /// </summary>
    public static StyleSheet CreateFromResourceIdentifier(string resourceIdentifier,
        string? sourceName = null,
        AllocationContext styleSheetAllocator = default)
    {
        if (styleSheetAllocator.Handle == null)
        {
            styleSheetAllocator = AllocationContext.GlobalContext;
        }

        var style = Create("StyleSheet created for source '" + resourceIdentifier + "'", styleSheetAllocator);
        style.AddSourceFromResourceIdentifier(resourceIdentifier, sourceName);
        return style;
    }

    /// <summary>
    /// Like CreateFromResourceIdentifier, but the source text comes from the string and sourceName
    /// names both the sheet and the source.
    /// </summary>
    public static StyleSheet CreateFromString(string styleSheetString, string sourceName = "String from code API call",
        AllocationContext styleSheetAllocator = default)
    {
        if (styleSheetAllocator.Handle == null)
        {
            styleSheetAllocator = AllocationContext.GlobalContext;
        }

        StyleSheet style = Create("StyleSheet created for source '" + sourceName + "'", styleSheetAllocator);
        style.AddSourceFromString(styleSheetString, sourceName);

        return style;
    }

    /// <summary>
    /// Always uses GlobalContext. Each source is stored as not owned, so the caller still owns them
    /// all, and they are processed in span order, so a later source can build on an earlier one.
    /// </summary>
    public static StyleSheet Create(Span<TextSource> textSources)
    {
        StyleSheet style = StyleSheet.Create("StyleSheet created from multiple text sources",
            AllocationContext.GlobalContext);

        foreach (var source in textSources)
        {
            style.AddTextSource(source);
        }

        return style;
    }

    /// <summary>
    /// Only looks up, never creates. On a hit it returns a copy of the stored GuiStyle value; on a
    /// miss it returns default and false.
    /// </summary>
    public bool TryGetStyle(TagId id, out GuiStyle style)
    {
        if (DataPtr->Styles.TryGetValue(id.Id, out var styleDataPtr))
        {
            style = *styleDataPtr;
            return true;
        }

        style = default;
        return false;
    }

    /// <summary>
    /// Turns the span into a TagId and hands off to the TagId overload, so both routes use the same
    /// key.
    /// </summary>
    public GuiStyle GetOrCreateStyle(ReadOnlySpan<char> id)
    {
        return GetOrCreateStyle(TagId.FromString(id));
    }
    /// <summary>
    /// Same as the span overload, but for a managed string.
    /// </summary>
    public GuiStyle GetOrCreateStyle(string id)
    {
        return GetOrCreateStyle(TagId.FromString(id));
    }

    /// <summary>
    /// The wildcard id is always sent to GetWildcardStyle and never stored in Styles. Any other id
    /// is looked up by TagId.Id. A miss makes the style with this sheet's allocator and issue
    /// context and stores it, so later calls with the same id return the stored value.
    /// </summary>
    public GuiStyle GetOrCreateStyle(TagId id)
    {
        if (id == TagId.Wildcard)
        {
            // require calling this method instead
            return GetWildcardStyle();
        }

        if (DataPtr->Styles.TryGetValue(id.Id, out GuiStyle* ptr))
        {
            return *ptr;
        }

        GuiStyle style = (GuiStyle)GuiStyleData.Create(this, id, AllocationContext, DataPtr->IssueContext);
        // The TryGetValue above has just missed, so Set adds a new key here and the previous value
        // it would report is thrown away.
        DataPtr->Styles.Set(id.Id, style, out _);
        return style;
    }

    /// <summary>
    /// Walks every registered sheet while holding the registry lock. Only sheets with at least one
    /// stored source are reloaded; a sheet built only through code has nothing to process again, so
    /// it keeps its styles.
    /// </summary>
    public static void ResetStylesAndReloadAndReprocessAllStyleSheetsWithSources()
    {
        StyleSheet.Internal.AllStyleSheetsLock.Claim();
        try
        {
            for (int i = 0; i < StyleSheet.Internal.AllStyleSheets.Count; i++)
            {
                StyleSheet sheet = StyleSheet.Internal.AllStyleSheets[i];
                if (sheet.DataPtr->Sources.Count > 0)
                {
                    sheet.ResetStylesAndReloadAndReprocessAllSources();
                }
            }
        }
        finally
        {
            Internal.AllStyleSheetsLock.Release();
        }
    }

    public void ResetStylesAndReloadAndReprocessAllSources()
    {
        // ResetStyleSheet runs here, not ClearStyleSheet. The Styles dictionary entries are not
        // freed, so GuiStyle values that callers already hold stay pointing at their data.
        ResetStyleSheet(); // this has to come first; macros and style vars have no key; to overwrite, we just have to reprocess this

        // load the sources from sheet
        // one of these sources might be a macro source! but lets assume the programmer has ordered them properly
        // if not... well they'll see in the debug layout boo hiss ~(._.)~
        var enumerator = DataPtr->Sources.GetEnumerator();
        // Sources run again in the order they were added, and that includes sources owned by the
        // caller. This keeps earlier definitions available to later sources, just as on the first
        // pass.
        while (enumerator.MoveNext())
        {
            var entry = (TextSourceEntry*)enumerator.Current;
            ProcessTextSource(entry->TextSource);
        }
    }

    public void AddSourceFromResourceIdentifier(string resourceIdentifier, string? sourceName = null)
    {
        // The entry is added to Sources before it is filled in, so it is already stored when
        // processing starts. The ownership flag makes Dispose free the source made below.
        TextSourceEntry* entry = DataPtr->Sources.Add();
        entry->DataOwnedByStyleSheet = true;
        //note that this function just below this one might invalidate the references AddSource may relocate the
        // memory that entry will point to (when the list is expanded)
        TextSource.InitResourceIdentifierSource(ref entry->TextSource, DataPtr->AllocationContext,
            resourceIdentifier, sourceName);
        // Reads entry->TextSource after Init has filled it in place, so the processed source is
        // the same one that is stored for reloads.
        ProcessTextSource(entry->TextSource);
    }

    public void AddSourceFromString(string stringSource, string? sourceName = null)
    {
        TextSourceEntry* entry = DataPtr->Sources.Add();
        entry->DataOwnedByStyleSheet = true;
        // Same pattern as the resource-identifier path: the string text is placed in an owned
        // entry that Dispose will free.
        TextSource.InitStringSource(ref entry->TextSource, DataPtr->AllocationContext, stringSource, sourceName);
        ProcessTextSource(entry->TextSource);
    }

    /// <summary>
    /// Stores a copy of the caller's TextSource, marked as not owned. Dispose never frees it, so
    /// the caller must keep its data alive for any later reload.
    /// </summary>
    public void AddTextSource(TextSource source)
    {
        TextSourceEntry* entry = DataPtr->Sources.Add();
        entry->DataOwnedByStyleSheet = false;
        entry->TextSource = source;
        ProcessTextSource(source);
    }

    /// <summary>
    /// Unlike the reload path, this frees every style's data and empties the dictionary. Any
    /// GuiStyle value read earlier then points at freed memory. The version is bumped last, so the
    /// new id stands for an empty sheet.
    /// </summary>
    public void ClearStyleSheet()
    {
        ResetStyleSheet();
        var enumerator = DataPtr->Styles.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var entry = (ArenaDictionary<int, GuiStyle>.Entry*)enumerator.Current;
            // Frees through the same sheet allocator that GetOrCreateStyle passed to
            // GuiStyleData.Create.
            AllocationContext.Free(entry->Value.StylePtr);
        }

        DataPtr->Styles.Clear();
        UpdateVersion();
    }

    /// <summary>
    /// Does nothing when no variables exist. Otherwise, one execution context holding this Gui and
    /// this sheet is shared across all variables. Only variables with a program are evaluated
    /// again, in list order, so a variable can see values that earlier variables updated in this
    /// pass.
    /// </summary>
    public void UpdateGlobalVariables(Gui gui)
    {
        if (DataPtr->Variables.Items.Count == 0)
        {
            return;
        }

        ProgramExecutionContext context = new ProgramExecutionContext { Gui = gui, StyleSheet = this };
        var enumerator = DataPtr->Variables.Items.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var variable = (StyleVariableData*)enumerator.Current;
            if (variable->Program.Ptr != null)
            {
                variable->UpdateRuntimeValue(ref context);
            }
        }
    }

    static StyleSheet()
    {
        // The default transition has zero duration and Linear easing, which means a change using
        // it takes effect at once.
        DefaultTransitionParams = new TransitionParams { Duration = 0f, Easing = Easing.Linear };
    }

    public partial struct MacroStorage
    {
        /// <summary>
        /// Giving a name that already exists frees the old contents and refills the same slot. The
        /// returned pointer is then the same Macro slot as before. A new name creates the list on
        /// first use with ctx and adds a slot. Either way the builder copies its data into memory
        /// taken from ctx.
        /// </summary>
        public Macro* SetMacro(ref MacroBuilder builder, AllocationContext ctx)
        {
            Macro* macro = FindMacro(builder.Name);
            if (macro != null)
            {
                macro->FreeMemory(ctx);
            }
            else
            {
                if (List.IsAllocated == false)
                {
                    List = ArenaList<Macro>.Create(ctx);
                }

                macro = List.Add();
            }

            builder.AllocateContentsIntoMacro(macro, ctx);
            return macro;
        }

        /// <summary>
        /// A linear scan that returns the first macro whose name equals the given string. It
        /// returns null when the list was never made or nothing matches.
        /// </summary>
        public Macro* FindMacro(PgString name)
        {
            if (!List.IsAllocated)
                return null;

            for (int i = 0; i < List.Count; i++)
            {
                Macro* macro = List.GetPtr(i);
                if (name == macro->Name.AsSpan())
                {
                    return macro;
                }
            }

            return null;
        }

        /// <summary>
        /// Same search for a span. SequenceEqual compares char by char, so "Pad" and "pad" count as
        /// different names.
        /// </summary>
        public Macro* FindMacro(ReadOnlySpan<char> name)
        {
            if (!List.IsAllocated)
                return null;

            for (int i = 0; i < List.Count; i++)
            {
                Macro* macro = List.GetPtr(i);
                if (name.SequenceEqual(macro->Name.AsSpan()))
                {
                    return macro;
                }
            }

            return null;
        }

        /// <summary>
        /// Each macro holds one block, which is freed first; the list's own storage goes after.
        /// </summary>
        public void FreeMemory(AllocationContext allocationContext)
        {
            var enumerator = List.GetEnumerator();
            while (enumerator.MoveNext())
            {
                ((Macro*)enumerator.Current)->FreeMemory(allocationContext);
            }

            List.Dispose();
        }
    }


    public ref partial struct MacroBuilder
    {
        /// <summary>
        /// Packs the name, the text, the Parameter array and each parameter name into one block, so
        /// FreeMemory needs a single Free. Each section starts on an 8-byte boundary. For example,
        /// a 3-char name takes bytes 0 to 5, the text starts at 8, and 10 chars of text end at 28,
        /// so the array starts at 32.
        /// </summary>
        public void AllocateContentsIntoMacro(Macro* macro, AllocationContext allocationContext)
        {
            int size = CalculateRequiredAllocSize();
            byte* ptr = allocationContext.Alloc(size);
            int offset = 0;

            macro->PtrToFree = ptr;
            macro->NameLocation = NameLocation;
            macro->TextLocation = TextLocation;
            macro->Name = new View<char>((char*)ptr, Name.Length);
            Name.CopyTo(macro->Name.AsSpan());
            offset += Name.Length * 2;
            // (x+7)&~7 rounds up to a multiple of 8: 6 becomes 8, 8 stays 8 and 28 becomes 32.
            offset = (offset + 7) & ~7;

            macro->Text = new View<char>((char*)(ptr + offset), (Text.Length));
            Text.CopyTo(macro->Text.AsSpan());
            offset += Text.Length * 2;
            offset = (offset + 7) & ~7;

            // The array is filled by walking the builder's linked list, so ParameterCount must
            // equal the number of nodes. ReadMacroParametersIfAny bumps the count each time it
            // links a node, which keeps the two equal.
            macro->Parameters = new View<Macro.Parameter>((Macro.Parameter*)(ptr + offset), ParameterCount);
            offset += sizeof(Macro.Parameter) * ParameterCount;
            offset = (offset + 7) & ~7;

            Parameter* param = FirstParam;
            int index = 0;
            for (; param != null; param = param->Next)
            {
                ref Macro.Parameter p = ref macro->Parameters[index++];
                p.Location = param->Location;
                p.Name = new View<char>((char*)(ptr + offset), param->Name.Count);
                param->Name.CopyTo(p.Name);
                offset += (int)param->Name.Count * 2;
                offset = (offset + 7) & ~7;
            }
        }


        /// <summary>
        /// Must repeat exactly the steps of AllocateContentsIntoMacro, rounding included, or the
        /// block and the offsets written into it will not match.
        /// </summary>
        public int CalculateRequiredAllocSize()
        {
            int size = 0;
            size += Name.Length * 2;
            size = (size + 7) & ~7;
            size += Text.Length * 2;
            size = (size + 7) & ~7;
            size += sizeof(Macro.Parameter) * ParameterCount;
            size = (size + 7) & ~7;

            Parameter* iterator = FirstParam;
            int count = 0;
            for (; iterator != null; iterator = iterator->Next)
            {
                count++;
                size += (int)iterator->Name.Count * 2;
                size = (size + 7) & ~7;
            }

            return size;
        }

        public bool ReadMacroParametersIfAny(ref Reader reader)
        {
            if (reader.EatSemantic('('))
            {
                reader.SkipToNextSemanticTokenOrFileEnd();
                Parameter* prevParam = null;
                Reader.Position parameterStart = reader.Pos;
                while (reader.EatSemantic('@'))
                {
                    if (reader.TryReadIdentifier(out ReadOnlySpan<char> identifier) == false)
                    {
                        reader.LogErrorForNextSemanticToken("Expected macro parameter name.");
                        return false;
                    }

                    Parameter* param = reader.ScratchArena.PushStructZeroed<Parameter>();
                    param->Name = reader.ScratchArena.PushArray(identifier);
                    // parameterStart is taken before the '@', and the length adds one for that
                    // '@', so for "@size" the location covers all five characters.
                    param->Location = Reader.MakeLocation(parameterStart, identifier.Length + 1);
                    if (prevParam == null)
                    {
                        FirstParam = param;
                    }
                    else
                    {
                        prevParam->Next = param;
                    }

                    ParameterCount++;
                    prevParam = param;
                    if (reader.EatSemantic(','))
                    {
                        // the limitation of this is that this would allow 
                        // ` @a(,)`
                        reader.SkipToNextSemanticTokenOrFileEnd();
                        parameterStart = reader.Pos;
                        continue;
                    }

                    // With no comma, the list has ended, and the closing parenthesis is checked
                    // next.
                    break;
                }

                if (reader.ExpectSemantic(')') == false)
                {
                    return false;
                }
            }

            return true;
        }
    }

    public partial struct Macro
    {
        /// <summary>
        /// Builds text such as "pad(a, b)" for the name pad with parameters a and b. It lives in
        /// the given scratch arena, so it is only good while that arena's data is.
        /// </summary>
        public View<char> MakeSignatureString(ScratchArena arena)
        {
            var stringBuilder = arena.GetScratchList<char>();
            stringBuilder.PushArray(Name.AsSpan());
            stringBuilder.Push('(');
            for (int i = 0; i < Parameters.Count; i++)
            {
                if (i > 0)
                {
                    stringBuilder.PushArray(", ".AsSpan());
                }

                stringBuilder.PushArray(Parameters[i].Name.AsSpan());
            }

            stringBuilder.Push(')');
            return stringBuilder.GetValues();
        }

        /// <summary>
        /// Name, Text and Parameters all point into PtrToFree, so none of them can be used after
        /// this.
        /// </summary>
        public void FreeMemory(AllocationContext ctx)
        {
            ctx.Free(PtrToFree);
        }

        public View<char> BuildTextToParse(ScratchArena scratch, View<View<char>> parameterSubstitutions)
        {
            if (parameterSubstitutions.Count != Parameters.Count)
            {
                PgDebug.Panic(
                    $"Invalid substituion parameter count; expected {Parameters.Count} but got {parameterSubstitutions.Count}");
            }

            if (Parameters.Count == 0)
            {
                return Text;
            }

            ScratchList<char> stringBuilder = scratch.GetScratchList<char>();

            int index = 0;
            Span<char> view = Text.AsSpan();
            while (index < Text.Count)
            {
                Span<char> remaining = view.Slice(index);
                // The index is relative to remaining. Adding it to index moves index onto the '@'
                // in the full text.
                int macroRefIndex = remaining.IndexOf('@');
                if (macroRefIndex == -1)
                {
                    stringBuilder.PushArray(remaining);
                    break;
                }
                else
                {
                    stringBuilder.PushArray(remaining.Slice(0, macroRefIndex));
                    index += macroRefIndex;
                }

                // Steps past the '@'. The scan then takes the longest run of identifier
                // characters, so with a parameter named a, "@ab" reads as "ab", matches nothing
                // and is copied back unchanged.
                index++;
                int beginIdentifierIndex = index;
                // this finds invalid parameters as well, 
                while (index < view.Length && Reader.IsValidIdentifierChar(view[index]))
                {
                    index++;
                }

                // An '@' with no identifier characters after it gives an empty name. That is
                // copied back as a lone '@' whenever no parameter has an empty name.
                Span<char> param = view.Slice(beginIdentifierIndex, index - beginIdentifierIndex);

                bool found = false;
                for (int i = 0; i < Parameters.Count; i++)
                {
                    if (Parameters[i].Name.AsSpan().SequenceEqual(param))
                    {
                        stringBuilder.PushArray(parameterSubstitutions[i].AsSpan());
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // We don't put a specific error here, this should be done by reader.ReadToMacroParamEnd
                    stringBuilder.Push('@');
                    stringBuilder.PushArray(param);
                }
            }

            return stringBuilder.GetValues();
        }

        /// <summary>
        /// Makes an array with one slot per declared parameter. With no '(' there are zero
        /// arguments. Arguments are raw text read up to each separator. Extra arguments are counted
        /// but not stored, so the array is never overrun. For example, three arguments to a
        /// two-parameter macro log "expected 2 but got 3".
        /// </summary>
        public bool ReadMacroReferenceParametersIfAny(ref Reader reader, in Reader.Position macroStartPos,
            out View<View<char>> parameters)
        {
            long paramCount = Parameters.Count;
            parameters = reader.ScratchArena.PushArray<View<char>>(paramCount);
            int actualParamCount = 0;
            // This semantic eat is just part of the text after the keyword
            if (reader.EatSemantic('('))
            {
                do
                {
                    // Stops at ')' right away, so "()" gives zero arguments and a trailing comma
                    // before ')' adds no empty argument.
                    if (reader.PeekSemantic(')'))
                    {
                        break;
                    }

                    reader.SkipToNextSemanticTokenOrFileEnd();
                    Reader.Position startPos = reader.Pos;
                    ReadOnlySpan<char> refTxt = reader.ReadToMacroParamEnd();
                    if (actualParamCount < parameters.Count)
                    {
                        parameters[actualParamCount] = reader.ScratchArena.PushArray(refTxt);
                    }

                    actualParamCount++;
                } while (reader.EatSemantic(','));

                if (reader.ExpectSemantic(')') == false)
                {
                    return false;
                }
            }

            if (actualParamCount != paramCount)
            {
                reader.LogErrorAtPositionFromTo(
                    $"Got wrong number of parameters for macro '{MakeSignatureString(reader.ScratchArena).AsSpan()}'"
                    + $"; expected {paramCount} but got {actualParamCount}.",
                    macroStartPos, reader.Pos);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The copy keeps the outer reader's arena and settings but reads the macro text from index
        /// 0. The line is set to where the macro text started, and IndexOfLastLineStart to minus
        /// the start column, so an index-minus-line-start column for index 0 lands on
        /// StartCharacterInLine. The cached token distance is cleared because it referred to the
        /// old text.
        /// </summary>
        public Reader MakeMacroReader(ref Reader reader, View<char> macroText)
        {
            Reader macroReader = reader;
            macroReader.Text = macroText.AsSpan();
            macroReader.Internal.Pos.Index = 0;
            macroReader.Internal.Pos.Line = TextLocation.StartLine;
            macroReader.Internal.Pos.IndexOfLastLineStart = -TextLocation.StartCharacterInLine;
            macroReader.IndexOfCachedSemanticTokenDistance = -1;
            macroReader.AnyErrorsLogged = false; // Limitation
            macroReader.ExtraErrorLoggingIndex = TextLocation.Index; // Summary information for errors logged in macro
            return macroReader;
        }


        public Reader BuildMacroTextAndMakeReader(ref Reader reader, View<View<char>> parameters)
        {
            // parameters must have one entry per declared parameter, as
            // ReadMacroReferenceParametersIfAny ensures when it returns true, or BuildTextToParse
            // panics.
            View<char> macroText = BuildTextToParse(reader.ScratchArena, parameters);
            return MakeMacroReader(ref reader, macroText);
        }
    }

    public static partial class Parser
    {
       /// <summary>
       /// Builds the map once and returns early on later calls. It casts 0 to 30 to Easing and
       /// turns each PascalCase name into lowercase with hyphens, so "EaseInOut" becomes
       /// "ease-in-out" and "Linear" becomes "linear".
       /// </summary>
       public static void Init()
    {
        if (EasingMap != null)
            return;
        EasingMap = new Dictionary<string, Easing>(31);
        StringBuilder builder = new StringBuilder();
        // Automatically map all easing types to their string counterparts with UpperCase characters turned into hypens followed by lowercase, with the first word of the name not hyphenated always 
        // ie: EaseInOut => "ease-in-out"
        for (int i = 0; i < 31; i++)
        {
            Easing easing = (Easing)i;
            string name = easing.ToString();

            builder.Clear();
            for (int n = 0; n < name.Length; n++)
            {
                char c = name[n];
                if (char.IsUpper(c))
                {
                    // Skipping the hyphen for the first capital stops names from starting with
                    // '-'.
                    if (n > 0)
                        builder.Append('-');
                    builder.Append(char.ToLower(c));
                }
                else
                {
                    builder.Append(c);
                }
            }

            EasingMap[builder.ToString()] = easing;
        }
    }
        /// <summary>
        /// Parses by precedence climbing: first one primary operand, then as many binary operators
        /// as parse at minPrecedence or above. A failed operator try rewinds to just before it and
        /// ends the loop, so that text is left for the caller. False comes back only when the
        /// primary fails, and then the position is restored.
        /// </summary>
        public static bool ParseShapeExpression(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value,
            int minPrecedence = 0)
        {
            // if something fails, reset the state to try the next strategy
            Reader.Position backupPoint = reader.Pos;
            if (!TryParsePrimaryExpression(ref reader, ref builder, out value))
            {
                reader.SetPos(backupPoint);
                return false;
            }

            while (true)
            {
                backupPoint = reader.Pos;
                if (!TryParseBinaryOperators(ref reader, ref builder, minPrecedence, value,
                        out SdShapeData* newValue))
                {
                    reader.SetPos(backupPoint);
                    break;
                }

                value = newValue;
            }

            return true;
        }

        public static bool ParseEffectParameters(ref Reader reader, EffectType effectType,
            in SignatureSet signatures,
            ReadOnlySpan<char> effectIdentifier, out TempStyleEffect result)
        {
            // The buffer is sized to the largest signature. The comma check below stops parsing
            // before parameterCount can index past it.
            Span<ParsedShapeParameter> evaluatedParams = stackalloc ParsedShapeParameter[signatures.MaxParameters];

            reader.SkipToNextSemanticTokenOrFileEnd();

            Reader.Position parametersBeginPos = reader.Pos;
            result = default;
            int parameterCount = 0;

            if (!reader.ExpectSemantic('('))
            {
                return false;
            }

            while (true)
            {
                reader.SkipToNextSemanticTokenOrFileEnd();
                Reader.Position pos = reader.Pos;
                // Each parameter is a full value expression, so "a + b" counts as one parameter.
                if (ParseValueExpression(ref reader, out evaluatedParams[parameterCount].Value))
                {
                    switch (evaluatedParams[parameterCount].Value.GetExprType())
                    {
                        // Int values count as Float for signature matching; only the six listed
                        // types are accepted.
                        case StyleVariableDataType.Float:
                        case StyleVariableDataType.Int:
                            evaluatedParams[parameterCount].Type = ParameterType.Float;
                            break;
                        case StyleVariableDataType.Vector2:
                            evaluatedParams[parameterCount].Type = ParameterType.Vector2;
                            break;
                        case StyleVariableDataType.Vector3:
                            evaluatedParams[parameterCount].Type = ParameterType.Vector3;
                            break;
                        case StyleVariableDataType.Vector4:
                            evaluatedParams[parameterCount].Type = ParameterType.Vector4;
                            break;
                        case StyleVariableDataType.Color:
                            evaluatedParams[parameterCount].Type = ParameterType.Color;
                            break;

                        default:
                            reader.LogErrorAtPositionFromTo(
                                $"Invalid type '{evaluatedParams[parameterCount].Value.GetExprType()}' for effect parameter",
                                "Allowed types are: "
                                + nameof(StyleVariableDataType.Float) + ", "
                                + nameof(StyleVariableDataType.Int) + ", "
                                + nameof(StyleVariableDataType.Vector2) + ", "
                                + nameof(StyleVariableDataType.Vector3) + ", "
                                + nameof(StyleVariableDataType.Vector4) + " and "
                                + nameof(StyleVariableDataType.Color) + ".",
                                pos, reader.Pos);
                            result = default;
                            return false;
                    }
                }
                else
                {
                    reader.LogErrorForNextSemanticToken("Expected a valid effect parameter expression."
                    );
                    result = default;
                    return false;
                }

                parameterCount++;

                if (reader.EatSemantic(','))
                {
                    // For example, with a maximum of 2, a comma after the second parameter logs
                    // "Too many parameters given (2+)" and stops before a third is parsed.
                    if (parameterCount >= signatures.MaxParameters)
                    {
                        reader.LogErrorAtPositionFromTo(
                            $"Too many parameters given ({parameterCount}+); no constructor signature for shape '{effectIdentifier}' has that many parameters (max is {signatures.MaxParameters}).",
                            parametersBeginPos, reader.Pos);
                        result = default;
                        return false;
                    }

                    continue;
                }

                break;
            }


            // Signatures are tried in array order and the first whose count and types fit wins, so
            // order matters when more than one could fit.
            for (int i = 0; i < signatures.Signatures.Length; i++)
            {
                Signature signature = signatures.Signatures[i];

                if (signature.Parameters.Length != parameterCount)
                {
                    continue;
                }

                bool matching = true;
                for (int n = 0; n < parameterCount; n++)
                {
                    ParameterType given = evaluatedParams[n].Type;
                    ParameterType expected = signature.Parameters[n].Type;
                    if (given == expected)
                    {
                        continue;
                    }

                    // A single Float is accepted where a Vector4 is expected. The constant path
                    // spreads it to all four components, and the dynamic path wraps it in a
                    // MakeVec4FromSingleFloat node.
                    if (expected == ParameterType.Vector4 && given == ParameterType.Float)
                    {
                        continue;
                    }

                    matching = false;
                    break;
                }

                if (!matching)
                {
                    continue;
                }

                // we found a matching signature
                TempStyleEffect effect = new TempStyleEffect();
                effect.Effect.EffectType = effectType;
                // DataOffset counts from just past the first uint of Effect. The instruction path
                // below adds sizeof(uint) back, because its offsets start at the beginning of
                // Effect.
                byte* data = (byte*)&effect.Effect + sizeof(uint);
                for (int n = 0; n < parameterCount; n++)
                {
                    ref ParsedShapeParameter given = ref evaluatedParams[n];

                    // Constants are written into the effect bytes now, while non-constant
                    // expressions become instructions that write the same offset later.
                    if (given.Value.IsConstant)
                    {
                        switch (evaluatedParams[n].Type)
                        {
                            // If it is a float shape param, then it is possible
                            // it is a vector4 for degenerate constructors
                            case ParameterType.Float:
                                if (signature.Parameters[n].Type == ParameterType.Vector4)
                                {
                                    *(Vector4*)(data + signature.Parameters[n].DataOffset) =
                                        new Vector4(given.Value.AsConstantFloat());
                                }
                                else
                                {
                                    *(float*)(data + signature.Parameters[n].DataOffset) =
                                        given.Value.AsConstantFloat();
                                }

                                break;
                            case ParameterType.Vector2:
                                *(Vector2*)(data + signature.Parameters[n].DataOffset) =
                                    given.Value.ConstantData.Vector2;
                                break;
                            case ParameterType.Vector3:
                                *(Vector3*)(data + signature.Parameters[n].DataOffset) =
                                    given.Value.ConstantData.Vector3;
                                break;
                            case ParameterType.Vector4:
                                *(Vector4*)(data + signature.Parameters[n].DataOffset) =
                                    given.Value.ConstantData.Vector4;
                                break;
                            case ParameterType.Color:
                                *(PgColor*)(data + signature.Parameters[n].DataOffset) =
                                    given.Value.ConstantData.Color;
                                break;
                            
                            default:
                                // We just validated it up above
                                PgDebug.NotImplemented("Parameter type " +
                                                       evaluatedParams[n].Type.ToString());
                                result = default;
                                return false;
                        }
                    }
                    else
                    {
                        ExpressionNode* expression;
                        if (given.Type == ParameterType.Float &&
                            signature.Parameters[n].Type == ParameterType.Vector4)
                        {
                            expression = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
                            expression->NodeType =
                                ExpressionType.MakeVec4FromSingleFloat;
                            expression->ValueType = StyleVariableDataType.Vector4;
                            expression->MakeVecFromSingleFloat.Value =
                                given.Value.Node;
                        }
                        else
                        {
                            expression = given.Value.Node;
                        }

                        // The program builder is started on the first non-constant parameter, in
                        // the scratch arena, so an effect made only of constants has HasProgram
                        // false.
                        if (!effect.HasProgram)
                        {
                            effect.ProgramBuilder.StartWriting(reader.ScratchArena);
                            effect.HasProgram = true;
                        }
                        DataToInstructionTransform transform = signature.Parameters[n].Transform;
                        switch (transform)
                        {
                            
                            case DataToInstructionTransform.None:
                                Instructions
                                    .Write_SetDataPointerOffset_To_Expression(
                                        ref effect.ProgramBuilder,
                                        signature.Parameters[n].DataOffset + sizeof(uint),
                                        expression);
                                break;
                            case DataToInstructionTransform.ColorPack4To1:
                                ExpressionNode* color =
                                    reader.ScratchArena.PushStructZeroed<ExpressionNode>();
                                color->NodeType = ExpressionType.ColorPack4To1;
                                // Picks the packed type from the source expression's size: 4 bytes
                                // gives UInt8, 8 gives UInt16, 12 gives UInt24 and 16 gives Int.
                                int size = Instructions.SizeOfType(expression->ValueType);
                                switch (size)
                                {
                                    case 4:  color->ValueType = StyleVariableDataType.UInt8;
                                        break;
                                    case 8: color->ValueType = StyleVariableDataType.UInt16;
                                        break;
                                    case 12: color->ValueType = StyleVariableDataType.UInt24;
                                        break;
                                    case 16: color->ValueType = StyleVariableDataType.Int;
                                        break;
                                    default:
                                        // wrong Color shape coding
                                        PgDebug.NotImplemented($"Size for color pack {size}");
                                        result = default;
                                        return false;
                                }

                                color->ColorPack4To1.Value = expression;

                                Instructions
                                    .Write_SetDataPointerOffset_To_Expression(
                                        ref effect.ProgramBuilder,
                                        signature.Parameters[n].DataOffset + sizeof(uint),
                                        color);
                                break;
                            
                            default:
                                // We just validated it up above
                                PgDebug.NotImplemented("Expression data transform type: " +
                                                       signature.Parameters[n].Transform.ToString());
                                result = default;
                                return false;


                        }
                    }
                }

                // result is set before the closing parenthesis is checked and cleared again if the
                // check fails, so a failed call never hands back a half-finished effect.
                result = effect;
                if (!reader.ExpectSemantic(')'))
                {
                    result = default;
                    return false;
                }

                return true;
            }


            // Reached only when no signature fits. The message lists the valid signatures by
            // formatting the whole set into the string.
            reader.LogErrorAtPositionFromTo(
                $"No matching signature found for effect '{effectIdentifier}'",
                $"The valid signatures are: {signatures}",
                parametersBeginPos, reader.Pos);
            result = default;
            return false;
        }

        /// <summary>
        /// Parses a primary value, then any postfix tails, then binary operators at minPrecedence
        /// or above, rewinding before any operator that fails. Last come trailing descriptors, if
        /// allowed. It returns false only when the primary fails, and then the reader is back where
        /// it started.
        /// </summary>
        public static bool ParseValueExpression(ref Reader reader, out ValueExpressionParsingResult value,
            int minPrecedence = 0, bool allowLoosePostDescriptors = true, bool allowConstantFolding = true)
        {
            // Try to parse the left operand
            // if something fails, reset the state to try the next strategy
            Reader.Position backupPoint = reader.Pos;
            if (!TryParsePrimaryValueExpression(ref reader, out value))
            {
                reader.SetPos(backupPoint);
                return false;
            }

            // This just handles array reference expression tails
            while (TryParseFixUpValueExpression(ref reader, value,
                       out ValueExpressionParsingResult fixedUpValue))
            {
                value = fixedUpValue;
            }

            // Handle operators and their right operands, in correct precedence order.
            while (true)
            {
                backupPoint = reader.Pos;
                if (!TryParseBinaryOperatorExpression(ref reader, minPrecedence, value,
                        out ValueExpressionParsingResult newValue))
                {
                    reader.SetPos(backupPoint);
                    break;
                }

                value = newValue;
            }

            // When allowLoosePostDescriptors is false, trailing descriptors stay unread for the
            // caller to handle.
            while (allowLoosePostDescriptors &&
                   TryParsePostDescriptor(ref reader, value, out ValueExpressionParsingResult postfixFixedValue))
            {
                value = postfixFixedValue;
            }

            return true;
        }

    }
}
