/*
 * Adds character-level scanning to the stylesheet reader: peeking, eating and advancing through
 * the text while keeping line and line-start counts, and finding the next "semantic" token by
 * skipping whitespace and comments. The distance to that token is cached per index, which SetPos
 * invalidates. Recovery helpers skip a bad statement and its brace body, then log one error over
 * the skipped range. ProgramBuilder collects instruction bytes between StartWriting and
 * AllocateFinalProgram, tracking stack depth and a scratch-allocated list of variable reads, then
 * copies everything into one allocation. TextSource copies strings into buffers from an allocation
 * context that Dispose later frees.
 */
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;
using static RalnoNia.StyleSheet;
using static RalnoNia.StyleSheet.Reader;
namespace RalnoNia;
public partial struct StyleSheet
{
	public ref partial struct Reader
	{
		/// <summary>
		/// The shape goes to the active modifier when it has data, otherwise to the current style;
		/// both paths build from the same scratch arena and allocation context.
		/// </summary>
		public unsafe StyleShape* CurrentScope_SetShape(ReadOnlySpan<char> name, in Parser.ShapeBuilder shapeBuilder)
		{
			return CurrentModifier.DataPtr is not null
				? CurrentModifier.Shapes.SetShapeFromBuilder(name, ref ScratchArena, in shapeBuilder, AllocationContext)
				: (*CurrentStyle).Shapes.SetShapeFromBuilder(name, ref ScratchArena, in shapeBuilder, AllocationContext);
		}
		/// <summary>
		/// Allocates a new string of everything left, so it suits debugging output such as ToString
		/// rather than parsing.
		/// </summary>
		public string Remaining => Text[Pos.Index..].ToString();
		public char Current => Peek(0);
		public void SetPos(Position pos)
		{
			if (pos.Index != this.Internal.Pos.Index)
			{
				this.Internal.Pos = pos;
				// Marks the cached semantic distance as unusable so the next lookup rescans from
				// the new index.
				IndexOfCachedSemanticTokenDistance = -1;
			}
		}
		/// <summary>
		/// Reads a float value.
		/// </summary>
		/// <param name="value"></param>
		/// <returns>True if reading the float value was successful i.e. we encountered a valid float value and indeed advanced the reader by reading in (and storing) the float value.</returns>
		public bool ReadFloatValue(out float value)
		{
			// Only the characters are counted here; nothing is consumed unless parsing succeeds.
			// For "-12.5px" the offset reaches 5, "-12.5" is parsed and "px" is left. There is no
			// exponent or leading-dot form, so "1e5" reads just "1" and ".5" fails.
			int offset = 0;
			if (Peek(offset) == '-')
			{
				offset++;
			}
			if (!char.IsDigit(Peek(offset)))
			{
				value = default;
				return false;
			}
			while (char.IsDigit(Peek(offset)))
			{
				offset++;
			}
			if (Peek(offset) == '.')
			{
				offset++;
				while (char.IsDigit(Peek(offset)))
				{
					offset++;
				}
			}
			var text = Text.Slice(Pos.Index, offset);
			if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
			{
				value = default;
				return false;
			}
			Advance(offset);
			return true;
		}
		public bool Eat(string str)
		{
			if ((Text.Length < (Pos.Index + str.Length)))
			{
				return false;
			}
			for (int i = 0; i < str.Length; i++)
			{
				// Only the text side is lowercased, so str matches text in any case only when str
				// itself is lowercase.
				if (char.ToLower(Text[Pos.Index + i]) != str[i])
				{
					// we got str starting at our position, but with differing content
					return false;
				}
			}
			Advance(str.Length);
			return true;
		}
		public bool Peek(char c)
		{
			return Current == c;
		}
		public bool Eat(char c)
		{
			if (Current == c)
			{
				Advance(1);
				return true;
			}
			return false;
		}
		/// <summary>
		/// The error text covers only the first line of the skipped statement, with tabs and
		/// newlines turned into spaces, while the logged range spans the whole statement and any
		/// brace body.
		/// </summary>
		public unsafe void SkipNextStatementAndPotentiallyBodyAndLogInvalidMemberError(bool isRoot, bool isModifier)
		{
			SkipToNextSemanticTokenOrFileEnd();
			var startPosition = Pos;
			SkipToEndOfCurrentStatement();
			if (EatSemantic('{'))
			{
				SkipToSemanticScopeEnd('{', '}');
				ExpectSemantic('}');
			}
			var finalPos = Pos;
			var startOffset = finalPos.Index - startPosition.Index;
			var text = Text.Slice(startPosition.Index, startOffset);
			var newlineIndex = text.IndexOf('\n');
			if (newlineIndex >= 0)
			{
				text = text[..newlineIndex];
			}
			var invalidText = (text.ToString()
				.Replace("\n", " ")
				.Replace("\t", " ")
				.Replace("\r", ""));
			// Root-level members get a stylesheet message; otherwise the message names the current
			// style, so CurrentStyle must be set in that case.
			if (isRoot)
			{
				LogErrorAtPositionFromTo($"Invalid stylesheet member declaration '{invalidText}'."
					, startPosition
					, finalPos);
				return;
			}
			LogErrorAtPositionFromTo($"Invalid style member declaration '{invalidText}'" +
				$"{(isModifier ? " in modifier" : "")}" +
				$" for style '{(*CurrentStyle).Id.Name}'."
				, startPosition
				, finalPos);
		}
		public void SkipToNextSemanticTokenOrFileEnd()
		{
			var advanceCount = GetDistanceToNextSemanticTokenOrFileEnd();
			Advance(advanceCount);
		}
		/// <summary>
		/// On a missing '}' it skips to the matching brace, which leaves the reader on that brace
		/// without consuming it.
		/// </summary>
		public void ExpectEndOfCurrentScopeBody()
		{
			if (!ExpectSemantic('}'))
			{
				SkipToSemanticScopeEnd('{', '}');
			}
		}
		public int GetDistanceToNextSemanticTokenOrFileEnd()
		{
			// The cache is keyed by index, so after any Advance the key no longer matches and the
			// distance is rescanned.
			if (IndexOfCachedSemanticTokenDistance == Pos.Index)
			{
				return CachedSemanticTokenDistance;
			}
			var result = GetDistanceToNextSemanticTokenOrFileEnd(Pos.Index);
			IndexOfCachedSemanticTokenDistance = Pos.Index;
			CachedSemanticTokenDistance = result;
			return result;
		}
		/// <summary>
		/// Returns how many characters lie between fromIndex and the next character that is neither
		/// whitespace nor inside a comment. For "  // x\n  a" from 0 the result is 10, pointing at
		/// 'a'. End of text reads as '\0', which is not whitespace, so the scan always stops there.
		/// </summary>
		public int GetDistanceToNextSemanticTokenOrFileEnd(int fromIndex)
		{
			var baseOffset = fromIndex;
			var offset = fromIndex;
			while (true)
			{
				var c = Read(offset);
				if (!char.IsWhiteSpace(c))
				{
					if (c == '/')
					{
						if (Read(offset + 1) == '/')
						{
							offset += 2;
							while (true)
							{
								c = Read(offset);
								if (c == '\n')
								{
									break;
								}
								if (c == '\0')
								{
									return (offset - baseOffset);
								}
								offset += 1;
							}
						}
						else if (Read(offset + 1) == '*')
						{
							var restOfString = Text[offset..];
							var endOfComment = restOfString.IndexOf("*/".AsSpan());
							if (endOfComment < 0)
							{
								LogErrorAtCurrentPosition("Unterminated multiline comment; expected '*/'.");
								// This count is measured from the reader's current position, not
								// from fromIndex, so it reaches the end of the text.
								return (Text.Length - Pos.Index);
							}
							offset += endOfComment + 1;
						}
						else
						{
							break;
						}
					}
					else
					{
						break;
					}
				}
				offset += 1;
			}
			return (offset - baseOffset);
		}
		public bool Expect(char c)
		{
			if (Current != c)
			{
				LogErrorAtCurrentPosition($"Expected '{c}', but got '{Current}'.", logLength: 1);
				return false;
			}
			Advance(1);
			return true;
		}
		public bool ExpectSemantic(char c)
		{
			// Leading whitespace and comments are consumed only on a match; on failure the
			// position is unchanged.
			var tempOffset = GetDistanceToNextSemanticTokenOrFileEnd();
			if (Peek(tempOffset) == c)
			{
				Advance(tempOffset + 1);
				return true;
			}
			// The error quotes the whole next identifier when one follows, else a single
			// character. For "foo;" where ';' is expected, it reports "Expected ';', but got
			// 'foo'" with length 3.
			var nextIdentifierLength = 1;
			if (IsValidIdentifierStartChar(Peek(tempOffset)))
			{
				while (IsValidIdentifierChar(Peek(tempOffset + nextIdentifierLength)))
				{
					nextIdentifierLength++;
				}
			}
			var nextStringRepresentation = Text.Slice((Pos.Index + tempOffset), Math.Min(nextIdentifierLength, Text.Length - (Pos.Index + tempOffset)));
			LogErrorAtCurrentPositionOffset($"Expected '{c}', but got '{nextStringRepresentation}'.", tempOffset, nextIdentifierLength);
			return false;
		}
		public bool PeekSemantic(char c)
		{
			var advance = GetDistanceToNextSemanticTokenOrFileEnd();
			return Peek(advance) == c;
		}
		public bool EatSemantic(char c)
		{
			var advance = GetDistanceToNextSemanticTokenOrFileEnd();
			if (Peek(advance) == c)
			{
				Advance(advance + 1);
				return true;
			}
			return false;
		}
		public bool Peek(string str)
		{
			if (Text.Length < Pos.Index + str.Length)
			{
				return false;
			}
			for (int i = 0; i < str.Length; i++)
			{
				if (char.ToLower(Text[Pos.Index + i]) != str[i])
				{
					// we got str starting at our position, but with differing content
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Takes an absolute index, unlike Peek, which is relative to the current position; both
		/// return '\0' past the end.
		/// </summary>
		public char Read(int index)
		{
			if (index >= Text.Length)
			{
				return '\0';
			}
			return Text[index];
		}
		/// <summary>
		/// The default offset is 1, the character after Current.
		/// </summary>
		public char Peek(int offset = 1)
		{
			if (Pos.Index + offset >= Text.Length)
			{
				return '\0';
			}
			return Text[Pos.Index + offset];
		}
		[MethodImpl(MethodImplOptions.AggressiveOptimization)]
		public ReadOnlySpan<char> Advance(int amount = 1)
		{
			ReadOnlySpan<char> advanced;
			// Clamps the move to the end of the text, so advancing too far stops there instead of
			// throwing.
			if (Text.Length < Pos.Index + amount)
			{
				advanced = Text[Pos.Index..];
			}
			else
			{
				advanced = Text.Slice(Pos.Index, amount);
			}
			for (int i = 0; i < advanced.Length; i++)
			{
				if (advanced[i] == '\n')
				{
					this.Internal.Pos.Line += 1;
					// The line start is recorded as the index of the '\n' itself, which
					// MakeLocation uses to compute columns.
					this.Internal.Pos.IndexOfLastLineStart = Pos.Index + i;
				}
			}
			this.Internal.Pos.Index += advanced.Length;
			return advanced;
		}
		public void SkipToSemanticScopeEnd(char scopeStartChar, char scopeEndChar)
		{
			// The opening character must already be eaten, hence the depth of 1. The loop stops on
			// the matching closer without consuming it; for "a { b } } c" it stops at the second
			// '}'. Characters inside comments are skipped, so braces there are not counted.
			var scopeDepth = 1;
			while (!IsAtEndOfFile)
			{
				var numSkippedToNextToken = GetDistanceToNextSemanticTokenOrFileEnd();
				Advance(numSkippedToNextToken);
				var c = Current;
				if (c == scopeEndChar)
				{
					scopeDepth -= 1;
					if (scopeDepth <= 0)
					{
						break;
					}
				}
				else if (c == scopeStartChar)
				{
					scopeDepth += 1;
				}
				Advance(1);
			}
		}
		public ReadOnlySpan<char> SkipToEndOfCurrentStatement()
		{
			var tempOffset = 0;
			// Stops before ';', '{' or '}' and returns the consumed span. The scan jumps over
			// comments between characters, so a brace inside a comment does not end the statement.
			var maxBoundedLength = (Text.Length - this.Pos.Index);
			while (tempOffset < maxBoundedLength)
			{
				var c = Peek(tempOffset);
				switch (c)
				{
					case ';':
					case '{':
					case '}':
					case '\0':
						return Advance(tempOffset);
					default:
						tempOffset += 1;
						var distanceToNextToken = GetDistanceToNextSemanticTokenOrFileEnd(this.Pos.Index + tempOffset);
						tempOffset += distanceToNextToken;
						break;
				}
			}
			return Advance(maxBoundedLength);
		}
		public ReadOnlySpan<char> SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny()
		{
			var startPosition = Pos;
			SkipToEndOfCurrentStatement();
			if (EatSemantic('{'))
			{
				SkipToSemanticScopeEnd('{', '}');
				ExpectSemantic('}');
			}
			else
			{
				ExpectSemantic(';');
			}
			// The returned span runs from the original position through the closing ';' or '}',
			// including any whitespace or comments skipped on the way.
			var wholeStatementSpan = Text.Slice(startPosition.Index, (Pos.Index - startPosition.Index));
			return wholeStatementSpan;
		}
		public void ReadSelectorLine(out ReadOnlySpan<char> selector)
		{
			// Scans raw text, without skipping comments, up to the first '{' or '(' and leaves
			// that character unread. If neither appears, the rest of the text is consumed and an
			// error is logged.
			var offset = 0;
			var maxBoundedLength = Text.Length - this.Pos.Index;
			while (offset < maxBoundedLength)
			{
				var c = Peek(offset);
				if (c == '{' || c == '(')
				{
					selector = Advance(offset);
					return;
				}
				offset += 1;
			}
			selector = Advance(maxBoundedLength);
			LogErrorAtPosition("Expected '{' to start style body after selector statement.", Pos);
		}
		/// <summary>
		/// Only looks ahead; the comparison is exact and case-sensitive, so "Color" does not match
		/// "color".
		/// </summary>
		public bool PeekIdentifierSemantic(string identifier)
		{
			var startPositionOffset = GetDistanceToNextSemanticTokenOrFileEnd();
			var offset = startPositionOffset;
			if (!IsValidIdentifierStartChar(Peek(offset)))
			{
				return false;
			}
			var identifierStart = offset;
			while (IsValidIdentifierChar(Peek(offset)))
			{
				offset += 1;
			}
			var span = Text.Slice(Pos.Index + identifierStart, offset - identifierStart);
			if (IdentifierEquals(span, identifier.AsSpan()))
			{
				return true;
			}
			return false;
		}
		public bool EatIdentifierSemantic(string identifier)
		{
			var offset = GetDistanceToNextSemanticTokenOrFileEnd();
			var tempOffset = offset;
			if (!IsValidIdentifierStartChar(Peek(tempOffset)))
			{
				return false;
			}
			var identifierStart = tempOffset;
			while (tempOffset < Text.Length && IsValidIdentifierChar(Peek(tempOffset)))
			{
				tempOffset += 1;
			}
			var span = Text.Slice(Pos.Index + offset, tempOffset - identifierStart);
			if (IdentifierEquals(span, identifier.AsSpan()))
			{
				// The advance covers the skipped whitespace and comments as well as the
				// identifier.
				Advance(tempOffset);
				return true;
			}
			return false;
		}
		public bool EatIdentifier(string identifier)
		{
			// No whitespace or comments are skipped; the identifier must start at the current
			// character.
			if (!IsValidIdentifierStartChar(Current))
			{
				return false;
			}
			var startIndex = Pos.Index;
			var offset = Pos.Index;
			while (offset < Text.Length && IsValidIdentifierChar(Text[offset]))
			{
				offset += 1;
			}
			var span = Text[startIndex..offset];
			if (IdentifierEquals(span, identifier.AsSpan()))
			{
				Advance(offset - this.Pos.Index);
				return true;
			}
			return false;
		}
		/// <summary>
		/// Like TryReadIdentifierSemantic but leaves the position unchanged.
		/// </summary>
		public bool PeekValidIdentifierSemantic(out ReadOnlySpan<char> identifier)
		{
			var startPositionOffset = GetDistanceToNextSemanticTokenOrFileEnd();
			var offset = startPositionOffset;
			if (!IsValidIdentifierStartChar(Peek(offset)))
			{
				identifier = default;
				return false;
			}
			var identifierStart = offset;
			while (offset < Text.Length && IsValidIdentifierChar(Peek(offset)))
			{
				offset += 1;
			}
			identifier = Text.Slice(Pos.Index + startPositionOffset, offset - identifierStart);
			return true;
		}
		public bool TryReadIdentifier(out ReadOnlySpan<char> identifier)
		{
			var offset = 0;
			if (!IsValidIdentifierStartChar(Peek(offset)))
			{
				identifier = default;
				return false;
			}
			offset += 1;
			while (IsValidIdentifierChar(Peek(offset)))
			{
				offset += 1;
			}
			identifier = Advance(offset);
			return true;
		}
		public bool TryReadIdentifierSemantic(out ReadOnlySpan<char> identifier)
		{
			var startPositionOffset = GetDistanceToNextSemanticTokenOrFileEnd();
			var offset = startPositionOffset;
			if (!IsValidIdentifierStartChar(Peek(offset)))
			{
				identifier = default;
				return false;
			}
			var identifierStart = offset;
			while (offset < Text.Length && IsValidIdentifierChar(Peek(offset)))
			{
				offset += 1;
			}
			identifier = Text.Slice(Pos.Index + startPositionOffset, offset - identifierStart);
			Advance(offset);
			return true;
		}
		public static bool IdentifierEquals(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
		{
			return (a.SequenceEqual(b));
		}
		public static bool IsValidIdentifierStartChar(char c) => (char.IsLetter(c) || c == '_' || c == '-' || c == '@');
		public static bool IsValidIdentifierChar(char c) => (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '@');
		public override string ToString()
		{
			return $"Remaining: {Remaining}";
		}
		/// <summary>
		/// The column is the distance from the last recorded newline. A '\n' at 10 and a token at
		/// 14 give StartCharacterInLine 4. Max keeps it from going negative.
		/// </summary>
		public static RalnoNia.Debugging.LocationInFile MakeLocation(Position pos, int length) => new RalnoNia.Debugging.LocationInFile()
		{
			Index = pos.Index,
			StartCharacterInLine = PgMath.Max(0, pos.Index - pos.IndexOfLastLineStart),
			StartLine = pos.Line,
			Length = length,
		};
		public ReadOnlySpan<char> ReadToMacroParamEnd()
		{
			var startPosition = Pos;
			while (true)
			{
				// Stops before a top-level ')' or ',' without consuming it. Nested parentheses and
				// braces are skipped whole, so "f(a, b), c" yields "f(a, b)".
				if (PeekSemantic(')') || PeekSemantic(','))
				{
					return Text[startPosition.Index..Pos.Index];
				}
				if (IsAtEndOfFile)
				{
					LogErrorAtCurrentPosition("Unexpected end of file.");
					return Text[startPosition.Index..Pos.Index];
				}
				if (EatSemantic('('))
				{
					SkipToSemanticScopeEnd('(', ')');
					ExpectSemantic(')');
					continue;
				}
				if (EatSemantic('{'))
				{
					SkipToSemanticScopeEnd('{', '}');
					ExpectSemantic('}');
					continue;
				}
				var distance = GetDistanceToNextSemanticTokenOrFileEnd();
				// Advancing at least one character ensures progress when no whitespace precedes
				// the next token.
				Advance(PgMath.Max(distance, 1));
			}
		}
	}
}
public ref partial struct ProgramBuilder
{
	public unsafe void AddVariableReadLocation(TagId name, int offset)
	{
		// Reads are kept as a singly linked list in scratch memory, so their order is the order
		// they were added. The list is copied out later by AllocateFinalProgram.
		var readLocation = Scratch.PushStructZeroed<VariableReadLocation>();
		readLocation->VariableName = name;
		readLocation->InstructionOffset = offset;
		if (FirstVariableRead is null)
		{
			FirstVariableRead = readLocation;
			LastVariableRead = readLocation;
		}
		else
		{
			LastVariableRead->Next = readLocation;
			LastVariableRead = readLocation;
		}
		VariableReadCount++;
	}
	public void PushStackSpace(int space)
	{
		// MaxStackSize keeps the high-water mark. Pushing 3 and then 2 and then popping 4 leaves
		// CurrentStackSize 1 and MaxStackSize 5.
		CurrentStackSize += space;
		MaxStackSize = PgMath.Max(MaxStackSize, CurrentStackSize);
	}
	public bool PopStackSpace(int space)
	{
		CurrentStackSize -= space;
		// Returns false when more was popped than pushed; the size is still lowered.
		return CurrentStackSize >= 0;
	}
	/// <summary>
	/// Must be called once before any Write. The build buffer comes from the global context, not
	/// from scratch, and is released by AllocateFinalProgram.
	/// </summary>
	public void StartWriting(ScratchArena scratch)
	{
		if (HasStartedWriting)
		{
			PgDebug.Panic("Trying to start writing a program that has already started");
		}
		HasStartedWriting = true;
		BuildBuffer = ArenaByteBuffer.Create(AllocationContext.GlobalContext, 512);
		Scratch = scratch;
	}
	public unsafe void Write<T>(T value) where T : unmanaged
	{
		if (!HasStartedWriting)
		{
			PgDebug.Panic("Trying to write to a program that has not been started");
		}
		BuildBuffer.PushStruct(value);
	}
	public unsafe StyleProgram AllocateFinalProgram(AllocationContext allocationContext)
	{
		var result = new StyleProgram();
		result.Ptr = allocationContext.Alloc(BuildBuffer.Position);
		// The checked cast throws an OverflowException if the buffer position cannot fit in a
		// uint.
		result.ProgramLength = checked((uint)BuildBuffer.Position);
		result.ContextDependencies = ContextDependencies;
		// The recursive dependencies start equal to the program's own dependencies.
		result.RecursiveContextDependencies = ContextDependencies;
		result.DependsOnVariables = DependsOnStyleVariables;
		result.StackSize = MaxStackSize;
		if (VariableReadCount > 0)
		{
			// Reads are copied in list order into an array sized by VariableReadCount, so the
			// count must match the list length.
			result.AllVariableReads = allocationContext.AllocViewZeroed<StyleProgram.VariableReadLocation>(VariableReadCount);
			var index = 0;
			for (var cur = FirstVariableRead; cur is not null; cur = cur->Next)
			{
				ref var target = ref result.AllVariableReads[index];
				target.Name = cur->VariableName;
				target.InstructionOffset = cur->InstructionOffset;
				index += 1;
			}
		}
		BuildBuffer.AsView().CopyTo(new View<byte>(result.Ptr, (long)result.ProgramLength));
		// Ending the write state and disposing the buffer lets the builder start another program
		// with StartWriting.
		HasStartedWriting = false;
		BuildBuffer.Dispose();
		return result;
	}
}
public partial struct TextSource : IDisposable
{
	/// <summary>
	/// The source name and text are copied into UTF-16 buffers owned by allocationContext, so the
	/// strings passed in are not needed afterwards. Without a name, the label "In-memory string" is
	/// used.
	/// </summary>
	public static void InitStringSource(ref TextSource source, AllocationContext allocationContext, string stringSource, string? sourceName = null)
	{
		source = default;
		sourceName ??= "In-memory string";
		var sourceNameBuffer = allocationContext.AllocView<char>(sourceName.Length);
		var stringBuffer = allocationContext.AllocView<char>(stringSource.Length);
		sourceName.CopyTo(sourceNameBuffer.AsSpan());
		stringSource.CopyTo(stringBuffer.AsSpan());
		source.Kind = TextSourceKind.String;
		source.SourceName = StringView.FromUnmanaged(sourceNameBuffer.Reinterpret<byte>(), TextEncoding.Utf16);
		source.StyleSheetString = StringView.FromUnmanaged(stringBuffer.Reinterpret<byte>(), TextEncoding.Utf16);
		source.AllocationContext = allocationContext;
	}
	public static void InitResourceIdentifierSource(ref TextSource source, AllocationContext allocationContext, string resourceIdentifier, string? sourceName = null)
	{
		// Same as InitStringSource, but stores the resource identifier instead of the text and
		// uses the identifier as the default name.
		source = default;
		sourceName ??= resourceIdentifier;
		var sourceNameBuffer = allocationContext.AllocView<char>(sourceName.Length);
		var resourceBuffer = allocationContext.AllocView<char>(resourceIdentifier.Length);
		sourceName.CopyTo(sourceNameBuffer.AsSpan());
		resourceIdentifier.CopyTo(resourceBuffer.AsSpan());
		source.Kind = TextSourceKind.ResourceIdentifier;
		source.SourceName = StringView.FromUnmanaged(sourceNameBuffer.Reinterpret<byte>(), TextEncoding.Utf16);
		source.ResourceIdentifier = StringView.FromUnmanaged(resourceBuffer.Reinterpret<byte>(), TextEncoding.Utf16);
		source.AllocationContext = allocationContext;
	}
	/// <summary>
	/// Frees only the buffers that were allocated. Resetting to default nulls every pointer, so
	/// calling Dispose again frees nothing.
	/// </summary>
	public unsafe void Dispose()
	{
		if (SourceName.Bytes.Ptr is not null)
		{
			AllocationContext.Free(SourceName.Bytes.Ptr);
		}
		if (ResourceIdentifier.Bytes.Ptr is not null)
		{
			AllocationContext.Free(ResourceIdentifier.Bytes.Ptr);
		}
		if (StyleSheetString.Bytes.Ptr is not null)
		{
			AllocationContext.Free(StyleSheetString.Bytes.Ptr);
		}
		this = default;
	}
}
public unsafe partial struct GuiStyleDataPtr
{
	/// <summary>
	/// The implicit conversions in both directions let the wrapper and a raw GuiStyleData pointer
	/// be passed wherever the other is expected.
	/// </summary>
	public static implicit operator GuiStyleDataPtr(GuiStyleData* ptr) => new GuiStyleDataPtr()
	{
		Pointer = ptr,
	};
	public static implicit operator GuiStyleData*(GuiStyleDataPtr ptr) => ptr.Pointer;
}
