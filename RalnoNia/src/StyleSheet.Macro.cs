/*
 * The data halves of stylesheet macros, of the text sources a sheet reads, and of the program
 * builder that expressions are compiled with.
 */
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia;

public partial struct StyleSheet
{
    /// <summary>
    /// A macro as stored in a sheet: its name, parameters and body text, in one allocation.
    /// </summary>
    public unsafe partial struct Macro
    {
        public struct Parameter
        {
            public LocationInFile Location;
            public View<char> Name;
        }

        public byte* PtrToFree;
        public View<char> Name;
        public LocationInFile NameLocation;
        public View<char> Text;
        public LocationInFile TextLocation;
        public View<Parameter> Parameters;
    }

    /// <summary>
    /// A macro while it is read: spans into the text and scratch-allocated parameters.
    /// </summary>
    public unsafe ref partial struct MacroBuilder
    {
        public struct Parameter
        {
            public LocationInFile Location;
            public View<char> Name;
            public Parameter* Next;
        }

        public ReadOnlySpan<char> Name;
        public LocationInFile NameLocation;
        public ReadOnlySpan<char> Text;
        public LocationInFile TextLocation;
        public Parameter* FirstParam;
        public int ParameterCount;
    }
}

public partial struct TextSource
{
    public TextSourceKind Kind;
    public StringView SourceName;
    public StringView StyleSheetString;
    public StringView ResourceIdentifier;
    public AllocationContext AllocationContext;
}

public unsafe ref partial struct ProgramBuilder
{
    public struct VariableReadLocation
    {
        public TagId VariableName;
        public int InstructionOffset;
        public VariableReadLocation* Next;
    }

    public bool HasStartedWriting;
    public ArenaByteBuffer BuildBuffer;
    public ScratchArena Scratch;
    public int CurrentStackSize;
    public int MaxStackSize;
    public ContextVariableFlags ContextDependencies;
    public bool DependsOnStyleVariables;
    public VariableReadLocation* FirstVariableRead;
    public VariableReadLocation* LastVariableRead;
    public int VariableReadCount;
}
