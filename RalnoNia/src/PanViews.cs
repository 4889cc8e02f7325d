/*
 * Declares C-style names for C# primitive types through file-scoped using aliases, and an empty
 * static unsafe class that carries ref-safety warning suppressions. The aliases only rename types:
 * size_t, uintptr_t and uintptr_cxx_t all map to nuint, the cs_ prefixed names repeat the same
 * mapping, and cs_char_t maps to char.
 */
using System.Runtime.CompilerServices;

using float32_t = float;
using int8_t = sbyte;
using int16_t = short;
using int32_t = int;
using int64_t = long;
using float64_t = double;
using uintptr_cxx_t = nuint;
using uintptr_t = nuint;
using size_t = nuint;
using uint8_t = byte;
using uint16_t = ushort;
using uint32_t = uint;
using uint64_t = ulong;
using cs_char_t = char;
using cs_s8_t = sbyte;
using cs_s16_t = short;
using cs_s32_t = int;
using cs_s64_t = long;
using cs_f32_t = float;
using cs_f64_t = double;
using cs_uptr_t = nuint;
using cs_u8_t = byte;
using cs_u16_t = ushort;
using cs_u32_t = uint;
using cs_u64_t = ulong;

namespace RalnoNia;
/// <summary>
/// The five suppressions cover CS0820, CS8157, CS0823, CS8174 and CS9079, all concerning a ref
/// local named value and its escape scope, and they apply to the whole class.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Compiler Warning", "CS0820:Cannot assign ref local 'value' to 'View<TToken>.Data' because the former has wider safe-to-return scope than the latter", Justification = "If temporary state is required by expression, otherwise assigned as ref value.")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Compiler Warning", "CS8157:Cannot return 'value' by reference because it was initialized to another value with a narrower safe-to-return scope", Justification = "If temporary state is required by expression, otherwise returned as ref value.")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Compiler Warning", "CS0823:Use of variable 'value' in this context may expose referenced variables outside of their declaration scope", Justification = "If temporary state is required by expression, otherwise returned as ref value.")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Compiler Warning", "CS8174:Cannot use a ref local 'value' in this context because it may expose referenced variables outside of their declaration scope", Justification = "If temporary state is required by expression, otherwise returned as ref value.")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Compiler Warning", "CS9079:Cannot ref-assign 'value' to 'Data' because 'value' can only escape the current method through return.", Justification = "If temporary state is required by expression, otherwise assigned as ref value.")]
public static unsafe class PanViews
{
}
