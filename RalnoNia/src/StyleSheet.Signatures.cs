/*
 * The parser's data for shape and effect constructors: the parameter signatures a constructor
 * accepts (each parameter's name, type and byte offset in the shape or effect data, and how an
 * expression value is turned into instructions), a parsed argument, the dynamic parts of a shape
 * while it is built, an effect while it is parsed, and a selector requirement.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public enum ParameterType
{
    Float,
    Vector2,
    Vector3,
    Vector4,
    Color,
    Shape,
}

public enum DataToInstructionTransform
{
    None,
    /// <summary>The value's components are packed into bytes, as a PgColor4B stores them.</summary>
    ColorPack4To1,
}

public struct Parameter
{
    public string Name;
    public ParameterType Type;
    public int DataOffset;
    public DataToInstructionTransform Transform;

    public override string ToString() => $"{Type} {Name}";
}

public struct Signature
{
    public Parameter[] Parameters;

    public static explicit operator Signature(Parameter[] parameters) => new() { Parameters = parameters };

    public override string ToString() => "(" + string.Join(", ", Parameters) + ")";
}

public struct SignatureSet
{
    public Signature[] Signatures;
    public int MaxParameters;
    public bool HasShapes;

    public static explicit operator SignatureSet(Signature[] signatures)
    {
        var set = new SignatureSet { Signatures = signatures };
        foreach (var signature in signatures)
        {
            set.MaxParameters = Math.Max(set.MaxParameters, signature.Parameters.Length);
            foreach (var parameter in signature.Parameters)
                set.HasShapes |= parameter.Type == ParameterType.Shape;
        }
        return set;
    }

    public override string ToString() => string.Join(" or ", Signatures);
}

public unsafe struct ParsedShapeParameter
{
    public ParameterType Type;
    public StyleSheet.Parser.ValueExpressionParsingResult Value;
    public SdShapeData* Node;
}

public struct RequirementType
{
    public RequirementFlags Type;
    public TagId ModifierTagId;

    public RequirementType(RequirementFlags type, TagId modifierTagId)
    {
        Type = type;
        ModifierTagId = modifierTagId;
    }
}

public partial struct StyleSheet
{
    public static partial class Parser
    {
        /// <summary>
        /// A dynamic part of a shape: an expression written into one shape node's data, or a whole
        /// program of a used shape, moved to where that shape sits in the new tree.
        /// </summary>
        public unsafe struct ShapeExpressionInfo
        {
            public SdShapeData* Shape;
            public int ShapeDataOffset;
            public ExpressionNode* Expr;
            public StyleProgram ProgramToCopy;
            public ShapeExpressionInfo* Next;

            public void WriteToProgram(ref ProgramBuilder builder, SdShapeData* root, AllocationContext allocationContext)
            {
                var shapeOffset = (int)((byte*)Shape - (byte*)root);
                if (ProgramToCopy.Ptr != null)
                {
                    Instructions.Write_ProgramCopy(ref builder, shapeOffset, ProgramToCopy);
                    ProgramToCopy.FreeMemory(allocationContext);
                }
                else if (Expr != null)
                    Instructions.Write_SetDataPointerOffset_To_Expression(ref builder, shapeOffset + SdShapeData.DataOffset + ShapeDataOffset, Expr);
            }
        }

        /// <summary>A shape while it is parsed: its root node and its dynamic parts, in order.</summary>
        public unsafe struct ShapeBuilder
        {
            public SdShapeData* TempRootShape;
            public ShapeExpressionInfo* FirstExpression;
            public ShapeExpressionInfo* LastExpression;

            public void AddExpression(ShapeExpressionInfo* expression)
            {
                expression->Next = null;
                if (FirstExpression == null)
                    FirstExpression = expression;
                else
                    LastExpression->Next = expression;
                LastExpression = expression;
            }
        }

        /// <summary>An effect while it is parsed: its constant data, and the program for its dynamic parameters.</summary>
        public ref struct TempStyleEffect
        {
            public Effect Effect;
            public bool HasProgram;
            public ProgramBuilder ProgramBuilder;
        }
    }
}
