/*
 * The expression tree that the stylesheet parser builds from value expressions and that
 * Instructions.WriteExpression compiles to a style program, and the result of parsing one value
 * expression: either a constant, or a node to compile.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

public partial struct StyleSheet
{
    public static partial class Parser
    {
        /// <summary>
        /// Selects which member of ExpressionNode's payload at offset 8 is meaningful.
        /// </summary>
        public enum ExpressionType
        {
            Constant,
            BinaryOp,
            UnaryOp,
            Cast,
            LoadContextVariable,
            LoadStyleVariable,
            MakeVec2,
            MakeVec3,
            MakeVec4,
            MakeColor,
            MakeVec4FromSingleFloat,
            ColorPack4To1,
            Swizzle,
            MathFunction,
        }

        public enum BinaryOp
        {
            Add,
            Subtract,
            Multiply,
            Divide,
        }

        public enum UnaryOp
        {
            Negate,
        }

        /// <summary>
        /// NodeType sits at offset 0 and ValueType at offset 4. All payload members overlap from
        /// offset 8, so writing one overwrites the others, and only the member matching NodeType
        /// may be read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public unsafe struct ExpressionNode
        {
            [StructLayout(LayoutKind.Explicit)]
            public struct Data_Constant
            {
                /// <summary>
                /// All constant views share the same bytes. The largest, Vector4, takes 16, and the
                /// node's or result's ValueType tells which view is valid.
                /// </summary>
                [FieldOffset(0)] public float Float;
                [FieldOffset(0)] public int Int;
                [FieldOffset(0)] public bool Boolean;
                /// <summary>
                /// Keyword is stored as an int in the same slot as Int.
                /// </summary>
                [FieldOffset(0)] public int Keyword;
                [FieldOffset(0)] public PgColor Color;
                [FieldOffset(0)] public Vector2 Vector2;
                [FieldOffset(0)] public Vector3 Vector3;
                [FieldOffset(0)] public Vector4 Vector4;
            }

            /// <summary>
            /// Left and Right point to child nodes of the same tree.
            /// </summary>
            public struct Data_BinaryOp
            {
                public BinaryOp Op;
                public ExpressionNode* Left;
                public ExpressionNode* Right;
            }

            public struct Data_UnaryOp
            {
                public UnaryOp Op;
                public ExpressionNode* Operand;
            }

            public struct Data_Cast
            {
                public ExpressionNode* Operand;
            }

            public struct Data_LoadContextVariable
            {
                public ContextVariableFlags Variable;
            }

            public struct Data_LoadStyleVariable
            {
                public TagId Name;
                public int Owner;
                public int Id;
            }

            public struct Data_MakeVec
            {
                public ExpressionNode* X;
                public ExpressionNode* Y;
                public ExpressionNode* Z;
                public ExpressionNode* W;
            }

            public struct Data_MakeColor
            {
                public ExpressionNode* R;
                public ExpressionNode* G;
                public ExpressionNode* B;
                public ExpressionNode* A;
            }

            public struct Data_Value
            {
                public ExpressionNode* Value;
            }

            /// <summary>
            /// SourceComponentCount is the width of the swizzled value and ComponentCount the width
            /// of the result. Components packs one source index per byte, so an int holds at most
            /// four.
            /// </summary>
            public struct Data_Swizzle
            {
                public ExpressionNode* Value;
                public int SourceComponentCount;
                public int ComponentCount;
                /// <summary>The source component of each result component, one byte each.</summary>
                public int Components;
            }

            /// <summary>
            /// Arg1 to Arg3 point to argument nodes, and how many of them are used depends on Type.
            /// </summary>
            public struct Data_MathFunction
            {
                public enum MathFunctionType
                {
                    Cos,
                    Sin,
                    Max,
                    Min,
                    Lerp,
                    LerpColorRgb,
                    LerpColorHsv,
                    LerpColorHsl,
                    LerpColorHcl,
                }

                public MathFunctionType Type;
                public ExpressionNode* Arg1;
                public ExpressionNode* Arg2;
                public ExpressionNode* Arg3;
            }

            [FieldOffset(0)] public ExpressionType NodeType;
            /// <summary>
            /// ValueType is the type the node produces, and
            /// ValueExpressionParsingResult.GetExprType reads it for non-constant results.
            /// </summary>
            [FieldOffset(4)] public StyleVariableDataType ValueType;
            [FieldOffset(8)] public Data_Constant Constant;
            [FieldOffset(8)] public Data_BinaryOp BinaryOp;
            [FieldOffset(8)] public Data_UnaryOp UnaryOp;
            [FieldOffset(8)] public Data_Cast Cast;
            [FieldOffset(8)] public Data_LoadContextVariable LoadContextVariable;
            [FieldOffset(8)] public Data_LoadStyleVariable LoadStyleVariable;
            /// <summary>
            /// The three vector kinds share one layout at the same offset, so which field name is
            /// used does not change the bytes.
            /// </summary>
            [FieldOffset(8)] public Data_MakeVec MakeVec2;
            [FieldOffset(8)] public Data_MakeVec MakeVec3;
            [FieldOffset(8)] public Data_MakeVec MakeVec4;
            [FieldOffset(8)] public Data_MakeColor MakeColor;
            /// <summary>
            /// The payload for the MakeVec4FromSingleFloat node type.
            /// </summary>
            [FieldOffset(8)] public Data_Value MakeVecFromSingleFloat;
            [FieldOffset(8)] public Data_Value ColorPack4To1;
            [FieldOffset(8)] public Data_Swizzle Swizzle;
            [FieldOffset(8)] public Data_MathFunction MathFunction;
        }

        /// <summary>
        /// One parsed value expression: a constant of ConstantType, or a node of an expression tree.
        /// </summary>
        public unsafe struct ValueExpressionParsingResult
        {
            /// <summary>
            /// IsConstant decides whether ConstantType and ConstantData, or Node, carry the result.
            /// </summary>
            public bool IsConstant;
            public StyleVariableDataType ConstantType;
            public ExpressionNode.Data_Constant ConstantData;
            public ExpressionNode* Node;

            /// <summary>
            /// For a non-constant result, Node is dereferenced, so it must be set.
            /// </summary>
            public StyleVariableDataType GetExprType() => IsConstant ? ConstantType : Node->ValueType;

            /// <summary>
            /// An Int constant is converted, for example 3 becomes 3.0f. Any other constant type is
            /// read through the Float view of the shared bytes.
            /// </summary>
            public float AsConstantFloat() => ConstantType == StyleVariableDataType.Int ? ConstantData.Int : ConstantData.Float;
        }
    }
}
