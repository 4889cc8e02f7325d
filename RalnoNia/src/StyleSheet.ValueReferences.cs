/*
 * Value expressions that refer to something declared elsewhere: a const macro ('@name' or
 * '@name(args)', expanded and read as a value), a public static C# field or property
 * ('Type.Member' or 'Namespace.Type.Member', read once by reflection as a constant), and an
 * inline declaration ('name = value'), which declares or sets a variable in the current scope
 * and stands for its value.
 */
using RalnoNia.Internal;
using System.Numerics;
using BindingFlags = System.Reflection.BindingFlags;

namespace RalnoNia;

public unsafe partial struct StyleSheet
{
    public static unsafe partial class Parser
    {
        internal static bool ParseValueMacro(ref Reader reader, out ValueExpressionParsingResult value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var start = reader.Pos;
            if (!reader.EatSemantic('@') || !reader.TryReadIdentifier(out var name))
            {
                // Rewinding lets the next parser start from the same text.
                reader.SetPos(start);
                value = default;
                return false;
            }

            var macro = reader.StyleSheet.ConstMacros.FindMacro(name);
            if (macro == null)
            {
                // A shape macro is left for the shape parser that may try the same text.
                if (reader.StyleSheet.ShapeMacros.FindMacro(name) != null)
                {
                    reader.SetPos(start);
                    value = default;
                    return false;
                }
                // An unknown name is still consumed: the error spans the whole '@name', and a
                // placeholder value stands in for it.
                reader.LogErrorAtPositionFromTo($"No const macro '{name}' has been declared before this use.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            // A macro already being expanded would expand forever, for example '@a' whose text
            // contains '@a', so this is reported instead.
            if (reader.IsInMacro(macro))
            {
                reader.LogErrorAtPositionFromTo($"Macro recursion detected for '{name}'.", $"This macro is already in the middle of expanding. The macro expansion stack is currently '{reader.GetMacroStackString()}'.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            // The macro is pushed before its parameters are read and its text is parsed, so nested
            // references see it. The finally block pops it on every exit, early returns included.
            reader.CurrentMacroStack.Add(macro);
            try
            {
                // If the reference's parameters cannot be read, the result is a placeholder value.
                if (!macro->ReadMacroReferenceParametersIfAny(ref reader, in start, out var parameters))
                {
                    value = CreateNonExistentValue();
                    return true;
                }

                // The expanded text is read by its own reader. Its error flag is merged back into
                // the outer reader on the next lines.
                var macroReader = macro->BuildMacroTextAndMakeReader(ref reader, parameters);
                var parsed = ParseValueExpression(ref macroReader, out value, 0, true);
                reader.AnyErrorsLogged |= macroReader.AnyErrorsLogged;
                // Trailing whitespace is skipped so that only real leftover tokens fail the
                // end-of-file check.
                macroReader.SkipToNextSemanticTokenOrFileEnd();
                // The expansion must be exactly one value. For example, text '1 2' parses '1' but
                // leaves '2', so the reader is not at the end, and the error shows the expanded
                // text.
                if (!parsed || !macroReader.IsAtEndOfFile)
                {
                    reader.LogErrorAtPositionFromTo($"Const macro '{name}' does not expand to one value.",
                        $"The macro expanded to the following text:\n\n{macroReader.Text}", start, reader.Pos);
                    value = CreateNonExistentValue();
                }
                return true;
            }
            finally
            {
                reader.CurrentMacroStack.RemoveLast();
            }
        }

        /// <summary>
        /// A dotted name whose part before the last '.' names a loaded type. A name that is no
        /// type is left untouched for the later forms.
        /// </summary>
        internal static bool ParseValueReflectiveCSharpMemberAccess(ref Reader reader, out ValueExpressionParsingResult value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var start = reader.Pos;
            value = default;
            if (!reader.TryReadIdentifier(out var part))
                return false;
            var path = part.ToString();
            // Joins identifiers separated by '.' into one path, for example 'Math.PI'. A '.' not
            // followed by an identifier start, as in 'a.5', ends the path there.
            while (reader.Current == '.' && Reader.IsValidIdentifierStartChar(reader.Peek(1)))
            {
                reader.Advance(1);
                reader.TryReadIdentifier(out part);
                path += "." + part.ToString();
            }

            // A path with no dot gives no type, so a plain name like 'foo' rewinds and is left for
            // the other forms.
            var lastDot = path.LastIndexOf('.');
            var type = lastDot < 0 ? null : FindType(path[..lastDot]);
            if (type == null)
            {
                reader.SetPos(start);
                return false;
            }

            var memberName = path[(lastDot + 1)..];
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            // A public static field is tried first, then a property without index parameters. A
            // missing member and a member whose value is null both give null here.
            object? member = type.GetField(memberName, flags) is { } field ? field.GetValue(null)
                : type.GetProperty(memberName, flags) is { } property && property.GetIndexParameters().Length == 0 ? property.GetValue(null)
                : null;

            // The member is read once now and stored as a constant, so later changes to it are not
            // seen.
            value = new ValueExpressionParsingResult { IsConstant = true };
            switch (member)
            {
                case float f: value.ConstantType = StyleVariableDataType.Float; value.ConstantData.Float = f; break;
                // A double is narrowed to float and loses precision, for example Math.PI becomes
                // 3.1415927f.
                case double d: value.ConstantType = StyleVariableDataType.Float; value.ConstantData.Float = (float)d; break;
                case int i: value.ConstantType = StyleVariableDataType.Int; value.ConstantData.Int = i; break;
                case bool b: value.ConstantType = StyleVariableDataType.Bool; value.ConstantData.Boolean = b; break;
                case PgColor c: value.ConstantType = StyleVariableDataType.Color; value.ConstantData.Color = c; break;
                case Vector2 v2: value.ConstantType = StyleVariableDataType.Vector2; value.ConstantData.Vector2 = v2; break;
                case Vector3 v3: value.ConstantType = StyleVariableDataType.Vector3; value.ConstantData.Vector3 = v3; break;
                case Vector4 v4: value.ConstantType = StyleVariableDataType.Vector4; value.ConstantData.Vector4 = v4; break;
                // The default case covers both missing members and unsupported types. It still
                // returns true because the part before the last dot did name a type.
                default:
                    reader.LogErrorAtPositionFromTo(
                        member == null ? $"The type '{type.FullName}' has no public static field or property '{memberName}' with a value." : $"The member '{path}' is of type '{member.GetType().Name}', which has no stylesheet value type.",
                        "Readable are float, double, int, bool, PgColor, Vector2, Vector3 and Vector4 members.", start, reader.Pos);
                    value = CreateNonExistentValue();
                    break;
            }
            return true;
        }

        /// <summary>
        /// Looks for an exact full name in each assembly in the order the app domain lists them.
        /// Failing that, it uses the first short-name match from a non-dynamic assembly, for
        /// example 'Vector2'. A full-name match in a later assembly still wins over a short-name
        /// match found earlier.
        /// </summary>
        static Type? FindType(string name)
        {
            Type? byShortName = null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetType(name) is { } exact)
                    return exact;
                if (byShortName != null || assembly.IsDynamic)
                    continue;
                Type[] types;
                // When some types fail to load, the ones that did load are still searched.
                try { types = assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
                byShortName = types.FirstOrDefault(t => t.Name == name);
            }
            return byShortName;
        }

        internal static bool ParseValueDeclarationExpression(ref Reader reader, out ValueExpressionParsingResult value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var start = reader.Pos;
            value = default;
            // Requires an identifier, then '='. The character right after that '=' must not be
            // another '=', so that 'a == b' is not taken as a declaration. For 'x =5', after
            // reading 'x', the distance to '=' is 1 and Peek(2) is '5'.
            if (!reader.TryReadIdentifier(out var name) || !reader.PeekSemantic('=') ||
                reader.Peek(reader.GetDistanceToNextSemanticTokenOrFileEnd() + 1) == '=')
            {
                reader.SetPos(start);
                return false;
            }
            // The end of the name is kept so that name errors underline only the name.
            var nameEnd = reader.Pos;
            reader.EatSemantic('=');

            var id = TagId.FromString(name.ToString());
            if (ReservedVariableNames.Contains(id))
            {
                reader.LogErrorAtPositionFromTo($"The variable name '{name}' is reserved for special pre-declared variables.", start, nameEnd);
                value = CreateNonExistentValue();
                return true;
            }

            // The start of the expression is kept so that a type mismatch underlines only the
            // expression.
            var exprStart = reader.Pos;
            if (!ParseValueExpression(ref reader, out value))
            {
                reader.LogErrorAtPositionFromTo($"Expected a value for '{name}' after '='.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            var type = value.GetExprType();
            // With an invalid expression type, no variable is declared or changed, and the invalid
            // value is returned as is.
            if (type == StyleVariableDataType.INVALID)
                return true;
            // A variable that already exists keeps its type. Assigning, for example, an Int
            // expression to an existing Float variable is refused.
            if (reader.TryGetVariable(id, out var variable, Reader.VariableLookupScope.Modifier))
            {
                if (variable->Type != type)
                {
                    reader.LogErrorAtPositionFromTo($"Variable type mismatch; existing variable '{name}' is of type '{variable->Type}' but expression to assign is of type '{type}'.", exprStart, reader.Pos);
                    value = CreateNonExistentValue();
                    return true;
                }
            }
            else if (!reader.CurrentScope_TryRegisterVariable(id, type, out variable))
            {
                reader.LogErrorAtPositionFromTo($"Failed to register variable '{name}'.", start, nameEnd);
                return true;
            }

            // Any program left from an earlier non-constant assignment is cleared before the
            // constant is stored.
            if (value.IsConstant)
            {
                if (variable->IsProgramControlled)
                    variable->ClearProgram(reader.AllocationContext);
                variable->SetValueFromConstant(in value.ConstantData);
            }
            else
            {
                // A non-constant expression tree is written as instructions in the scratch arena
                // and set as the variable's program.
                ProgramBuilder program = default;
                program.StartWriting(reader.ScratchArena);
                Instructions.WriteExpression(ref program, value.Node);
                variable->SetProgram(ref program, reader.AllocationContext);
            }
            // The parsed value is returned unchanged, so a declaration such as 'a = 3' also stands
            // for 3 where it appears.
            return true;
        }
    }
}
