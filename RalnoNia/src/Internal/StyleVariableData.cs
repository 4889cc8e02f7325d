/*
 * Stores one style variable with a typed Value and a RuntimeValue, where RuntimeValue can be
 * driven by an optional compiled program. When Program is set, UpdateRuntimeValue evaluates it for
 * the variable's Type. Otherwise it copies Value unchanged. SetProgram, ClearProgram and
 * FreeMemory handle the program's memory in the given AllocationContext.
 */
using System;
using RalnoNia.Memory;
using RalnoNia.Debugging;

namespace RalnoNia.Internal;

public partial struct StyleVariableData
{
	public unsafe bool IsProgramControlled => Program.Ptr != null;

	public void FreeMemory(AllocationContext allocationContext) => ClearProgram(allocationContext);

	public unsafe void ClearProgram(AllocationContext allocationContext)
	{
		if (Program.Ptr != null)
			Program.FreeMemory(allocationContext);

		Program = default;
	}

	public unsafe void UpdateRuntimeValue(ref ProgramExecutionContext programContext)
	{
		// A program, when present, takes priority over the constant Value.
		if (Program.Ptr != null)
		{
			switch (Type)
			{
				case StyleVariableDataType.Float:
					RuntimeValue.Float = Instructions.EvaluateProgram<float>(ref programContext, ref Program);
					break;
				case StyleVariableDataType.Int:
					RuntimeValue.Int = Instructions.EvaluateProgram<int>(ref programContext, ref Program);
					break;
				case StyleVariableDataType.Color:
					RuntimeValue.Color = Instructions.EvaluateProgram<PgColor>(ref programContext, ref Program);
					break;
				case StyleVariableDataType.Vector2:
					RuntimeValue.Vector2 = Instructions.EvaluateProgram<System.Numerics.Vector2>(ref programContext, ref Program);
					break;
				case StyleVariableDataType.Vector3:
					RuntimeValue.Vector3 = Instructions.EvaluateProgram<System.Numerics.Vector3>(ref programContext, ref Program);
					break;
				case StyleVariableDataType.Vector4:
					RuntimeValue.Vector4 = Instructions.EvaluateProgram<System.Numerics.Vector4>(ref programContext, ref Program);
					break;
				case StyleVariableDataType.Bool:
					// Bool variables can hold constants but cannot be driven by a program.
					PgDebug.Panic("Boolean values are not currently supported as program-controlled variables.");
					break;
				default:
					PgDebug.NotImplemented($"Variable type {Type}.");
					break;
			}
		}
		else
			RuntimeValue = Value;
	}

	/// <summary>
	/// Returns null for any enum value not listed.
	/// </summary>
	public static Type? EnumToType(StyleVariableDataType type)
	{
		return type switch
		{
			StyleVariableDataType.Float => typeof(float),
			StyleVariableDataType.Int => typeof(int),
			StyleVariableDataType.Bool => typeof(bool),
			StyleVariableDataType.Color => typeof(PgColor),
			StyleVariableDataType.Vector2 => typeof(System.Numerics.Vector2),
			StyleVariableDataType.Vector3 => typeof(System.Numerics.Vector3),
			StyleVariableDataType.Vector4 => typeof(System.Numerics.Vector4),
			_ => null,
		};
	}

	public void SetProgram(ref ProgramBuilder builder, AllocationContext allocationContext)
	{
		// The previous program is freed first so replacing it does not leave its memory behind.
		ClearProgram(allocationContext);
		Program = builder.AllocateFinalProgram(allocationContext);
	}

	public void SetValueFromConstant(in StyleSheet.Parser.ExpressionNode.Data_Constant constant)
	{
		// Setting RuntimeValue too makes the constant visible before UpdateRuntimeValue runs.
		Value = constant;
		RuntimeValue = constant;
	}

	public StyleVariableData CreateCopy(AllocationContext allocationContext)
	{
		// The struct copy would share the program pointer, so the copy is given its own duplicate
		// of the program.
		var copy = this;
		copy.Program = Program.CreateCopy(allocationContext);
		return copy;
	}
}
