/*
 * The data half of StyleSheet: what one sheet holds (its sources, styles, global variables and
 * macros), the registry of every live sheet, and the pass that reads a text source into the sheet.
 */
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public unsafe struct StyleSheetData
{
    public PgString Name;
    public int VersionId;
    public AllocationContext AllocationContext;
    public IssueContext IssueContext;
    public bool OwnsIssueContext;
    public ArenaList<TextSourceEntry> Sources;
    public ArenaDictionary<int, GuiStyle> Styles;
    public GuiStyle WildcardStyle;
    public VariableStorage Variables;
    public StyleSheet.MacroStorage StyleMacros;
    public StyleSheet.MacroStorage MixinMacros;
    public StyleSheet.MacroStorage ShapeMacros;
    public StyleSheet.MacroStorage EffectMacros;
    public StyleSheet.MacroStorage ConstMacros;
}

public unsafe partial struct StyleSheet
{
    public StyleSheetData* DataPtr;

    public ref MacroStorage StyleMacros => ref DataPtr->StyleMacros;
    public ref MacroStorage MixinMacros => ref DataPtr->MixinMacros;
    public ref MacroStorage ShapeMacros => ref DataPtr->ShapeMacros;
    public ref MacroStorage EffectMacros => ref DataPtr->EffectMacros;
    public ref MacroStorage ConstMacros => ref DataPtr->ConstMacros;

    public static TransitionParams DefaultTransitionParams;

    public struct TransitionParams
    {
        public float Duration;
        public Easing Easing;
    }

    public partial struct MacroStorage
    {
        public ArenaList<Macro> List;
    }

    public static partial class Internal
    {
        public static ArenaList<StyleSheet> AllStyleSheets;
        public static SimpleSpinLock AllStyleSheetsLock;

        /// <summary>
        /// The style the gui's sheet holds for the tag, its cached values brought up to date.
        /// </summary>
        public static bool TryGetCompositeStyle(Gui gui, TagId tagId, out GuiStyleData* style)
        {
            StyleSheet sheet = gui.StyleSheet;
            if (sheet.DataPtr == null || !sheet.TryGetStyle(tagId, out GuiStyle found))
            {
                style = null;
                return false;
            }

            style = found.StylePtr;
            style->UpdateCachedValuesIfVersionIsDifferent(sheet);
            return true;
        }
    }

    public GuiStyle GetWildcardStyle()
    {
        if (DataPtr->WildcardStyle.StylePtr == null)
        {
            DataPtr->WildcardStyle = GuiStyleData.Create(this, TagId.Wildcard, AllocationContext, DataPtr->IssueContext);
        }

        return DataPtr->WildcardStyle;
    }

    /// <summary>
    /// Frees what the sources declared (variables, macros, the wildcard style) and clears every
    /// style's contents; the styles themselves stay, so handles to them stay valid.
    /// </summary>
    public void ResetStyleSheet()
    {
        DataPtr->Variables.FreeMemory(DataPtr->AllocationContext);
        DataPtr->Variables = default;
        DataPtr->StyleMacros.FreeMemory(DataPtr->AllocationContext);
        DataPtr->MixinMacros.FreeMemory(DataPtr->AllocationContext);
        DataPtr->ShapeMacros.FreeMemory(DataPtr->AllocationContext);
        DataPtr->EffectMacros.FreeMemory(DataPtr->AllocationContext);
        DataPtr->ConstMacros.FreeMemory(DataPtr->AllocationContext);
        DataPtr->StyleMacros = default;
        DataPtr->MixinMacros = default;
        DataPtr->ShapeMacros = default;
        DataPtr->EffectMacros = default;
        DataPtr->ConstMacros = default;
        if (DataPtr->WildcardStyle.StylePtr != null)
        {
            DataPtr->WildcardStyle.StylePtr->Dispose();
            AllocationContext.Free(DataPtr->WildcardStyle.StylePtr);
            DataPtr->WildcardStyle = default;
        }

        var enumerator = DataPtr->Styles.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var entry = (ArenaDictionary<int, GuiStyle>.Entry*)enumerator.Current;
            entry->Value.StylePtr->ClearAndFreeMemory_NotThreadSafe();
        }

        UpdateVersion();
    }

    /// <summary>
    /// Reads the source's text and parses it member by member into this sheet; a member that
    /// parses as nothing is skipped and reported with its place.
    /// </summary>
    public void ProcessTextSource(TextSource source)
    {
        string sourceName = source.SourceName.ToString();
        string text;
        if (source.Kind == TextSourceKind.String)
        {
            text = source.StyleSheetString.ToString();
        }
        else
        {
            string path = source.ResourceIdentifier.ToString();
            if (!File.Exists(path))
            {
                DataPtr->IssueContext.AddIssue(IssueKind.Error, $"{sourceName}: stylesheet resource '{path}' not found.", out _);
                return;
            }

            text = File.ReadAllText(path);
        }

        Parser.Init();
        using var scratch = ScratchArena.Get();
        Reader reader = default;
        reader.Text = text.AsSpan();
        reader.SourceName = sourceName.AsSpan();
        reader.IndexOfCachedSemanticTokenDistance = -1;
        reader.ExtraErrorLoggingIndex = -1;
        reader.ScratchArena = scratch;
        reader.AllocationContext = DataPtr->AllocationContext;
        reader.StyleSheet = this;
        while (true)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            if (reader.IsAtEndOfFile)
                break;
            if (!Parser.ParseStyleSheetBaseMemberDeclaration(ref reader))
                reader.SkipNextStatementAndPotentiallyBodyAndLogInvalidMemberError(true, false);
        }

        UpdateVersion();
    }
}
