/*
 * Turns editing commands into Delete TextModification records written into a caller-supplied
 * buffer, then applies recorded modifications to text. Cut, backspace and delete go over every
 * cursor. Backspace and delete first extend an empty selection by one grapheme, or by one word
 * while left Control is held. Each command then records the selected codepoint range and collapses
 * the cursor to its start. Applying walks the records in order against either a managed string or
 * a StorageString's bytes. After each record, AdjustLaterCursorsAndModifications shifts the
 * cursors and later records to match.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using RalnoNia.Internal;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Text;

public ref partial struct TextEditor
{
    public void CutSelectedText(View<TextModification> textModBuffer, ref long texModCount)
    {
        // The copy is made before any cursor collapses, so it still sees the selections.
        CopySelectedTextToClipboard();

        foreach (ref var cursor in Cursors.Cursors)
        {
            cursor.GetCursorSelectionRange(out var selIndex, out var selCount);
            if (selCount > 0)
            {
                // Each cursor with a selection adds one entry at the running count. The buffer is
                // indexed with no bounds check here.
                textModBuffer[texModCount++] = new TextModification
                {
                    Type = TextModificationType.Delete,
                    CodepointIndex = selIndex,
                    CodepointCount = selCount
                };
                cursor.CollapseToStart();
            }
        }
    }

    public void TriggerBackspace(View<TextModification> textModBuffer, ref long texModCount)
    {
        foreach (ref var cursor in Cursors.Cursors)
        {
            if (!cursor.HasSelection())
            {
                var stepSize = Gui.Input.OnKeyHold(Key.LeftControl) ? StepSize.Word : StepSize.Grapheme;
                // Only End moves, so the stepped-over gap becomes the selection. For example, a
                // caret at gap 5 stepping back one grapheme to 4 deletes index 4, count 1.
                cursor.End.StepBackward(stepSize);
            }

            cursor.GetCursorSelectionRange(out var selIndex, out var selCount);
            if (selCount > 0)
            {
                textModBuffer[texModCount++] = new TextModification
                {
                    Type = TextModificationType.Delete,
                    CodepointIndex = selIndex,
                    CodepointCount = selCount
                };
                // Collapsing to the lower gap leaves the caret where the deleted text began.
                cursor.CollapseToStart();
            }
        }
    }

    public void TriggerDelete(View<TextModification> textModBuffer, ref long texModCount)
    {
        foreach (ref var cursor in Cursors.Cursors)
        {
            if (!cursor.HasSelection())
            {
                var stepSize = Gui.Input.OnKeyHold(Key.LeftControl) ? StepSize.Word : StepSize.Grapheme;
                // Stepping forward puts End after Start, and the range is taken from the lower gap
                // either way.
                cursor.End.StepForward(stepSize);
            }

            cursor.GetCursorSelectionRange(out var selIndex, out var selCount);
            if (selCount > 0)
            {
                textModBuffer[texModCount++] = new TextModification
                {
                    Type = TextModificationType.Delete,
                    CodepointIndex = selIndex,
                    CodepointCount = selCount
                };
                cursor.CollapseToStart();
            }
        }
    }

    public void AdjustCursorsForModifications(View<TextModification> modifications)
    {
        foreach (ref var modification in modifications)
        {
            // None entries are skipped. Every other entry shifts the cursors and the entries of
            // this same view, so the order of entries matters.
            if (modification.Type == TextModificationType.None)
                continue;

            modification.AdjustLaterCursorsAndModifications(Cursors.Cursors, modifications);
        }
    }

    /// <summary>
    /// Applies text edit modifications to a string. Uses a StringBuilder;
    /// returns input unchanged when result.Changed is false or nothing was changed.
    /// </summary>
    public string ApplyTextEditToString(TextEditResult result, string input, out bool changed)
    {
        changed = false;
        // When nothing changed, the input is returned as is, including null.
        if (!result.Changed)
            return input;

        var mods = result.Modifications;
        var sb = new StringBuilder(input ?? "");

        foreach (ref var mod in mods)
        {
            if (mod.Type == TextModificationType.Insert)
            {
                string insertStr = mod.Text.ToString();
                // Indices are in codepoints, but StringBuilder counts UTF-16 chars, so surrogate
                // pairs need converting. The conversion is done on the current builder, so earlier
                // edits are included.
                int charIndex = CodepointIndexToCharIndex(sb, (int)mod.CodepointIndex);
                sb.Insert(charIndex, insertStr);
                mod.AdjustLaterCursorsAndModifications(Cursors.Cursors, mods);
                changed = true;
            }
            else if (mod.Type == TextModificationType.Delete)
            {
                int startChar = CodepointIndexToCharIndex(sb, (int)mod.CodepointIndex);
                // For example, in "a😀b", deleting codepoint 1 with count 1 maps to chars 1 to 3,
                // so removeLen is 2.
                int endChar = CodepointIndexToCharIndex(sb, (int)(mod.CodepointIndex + mod.CodepointCount));
                int removeLen = endChar - startChar;
                // An empty or fully clipped delete still shifts cursors and later records, so they
                // stay in step with the list.
                if (removeLen <= 0)
                {
                    mod.AdjustLaterCursorsAndModifications(Cursors.Cursors, mods);
                    continue;
                }
                sb.Remove(startChar, removeLen);
                mod.AdjustLaterCursorsAndModifications(Cursors.Cursors, mods);
                changed = true;
            }
        }

        return changed ? sb.ToString() : input;
    }

    public void HandleTextEditing(out View<TextModification> modifications)
    {
        var result = HandleTextEditing();
        modifications = result.Modifications;
    }

    /// <summary>
    /// Applies text edit modifications to a StorageString in-place.
    /// </summary>
    public unsafe void ApplyTextEditToStorageString(TextEditResult result, StorageString storageString, out bool changed)
    {
        changed = false;
        if (!result.Changed) return;

        var mods = result.Modifications;
        foreach (ref var mod in mods)
        {
            if (mod.Type == TextModificationType.Insert)
            {
                // The view is rebuilt for each record because earlier records have changed the
                // bytes. lineCount holds the byte offset of the codepoint position.
                var sv = storageString.AsStringView();
                var lineCount = (int)sv.ByteIndexForCodepoint(mod.CodepointIndex);
                View<byte> insertBytes;
                RalnoNia.Memory.ScratchArena transcodeScratch = default;
                // Text in another encoding is transcoded into a scratch arena, which is released
                // once its bytes are copied.
                if (mod.Text.Encoding == storageString.Encoding)
                    insertBytes = mod.Text.Bytes;
                else
                {
                    transcodeScratch = RalnoNia.Memory.ScratchArena.Get();
                    insertBytes = EncodingTranscoder.Transcode(mod.Text.Bytes, mod.Text.Encoding, storageString.Encoding, transcodeScratch);
                }
                int insertBytesCount = (int)insertBytes.Count;
                int oldByteCount = storageString.ByteCount;
                // The list grows first, then the tail is shifted from the back so no byte is
                // overwritten before it moves. For example, inserting 2 bytes at offset 3 of 5
                // bytes moves byte 4 to 6 and byte 3 to 5.
                storageString.ByteList.EnsureCapacity(oldByteCount + insertBytesCount);
                storageString.ByteList.SetCount(oldByteCount + insertBytesCount);
                byte* contentPtr = storageString.ByteList.GetContentPtr();
                for (int i = oldByteCount - 1; i >= lineCount; --i)
                    contentPtr[i + insertBytesCount] = contentPtr[i];
                UnsafeUtils.CopyData(insertBytes.Ptr, &contentPtr[lineCount], insertBytesCount);
                if (transcodeScratch.DataPtr != null)
                    transcodeScratch.Release();
                mod.AdjustLaterCursorsAndModifications(Cursors.Cursors, mods);
                changed = true;
            }
            else if (mod.Type == TextModificationType.Delete)
            {
                var sv = storageString.AsStringView();
                var lineCount = (int)sv.ByteIndexForCodepoint(mod.CodepointIndex);
                var endLineCount = (int)sv.ByteIndexForCodepoint(mod.CodepointIndex + mod.CodepointCount);
                // The codepoint range becomes a byte range in the current encoding, so multi-byte
                // codepoints are removed whole.
                int removeCount = endLineCount - lineCount;
                if (removeCount <= 0)
                {
                    mod.AdjustLaterCursorsAndModifications(Cursors.Cursors, mods);
                    continue;
                }
                byte* contentPtr = storageString.ByteList.GetContentPtr();
                int count = storageString.ByteCount;
                // The tail is shifted left from the front, then the count is cut by the removed
                // length.
                for (int i = lineCount; i < count - removeCount; ++i)
                    contentPtr[i] = contentPtr[i + removeCount];
                storageString.ByteList.SetCount(count - removeCount);
                mod.AdjustLaterCursorsAndModifications(Cursors.Cursors, mods);
                changed = true;
            }
        }
    }

    static int CodepointIndexToCharIndex(StringBuilder sb, int codepointIndex)
    {
        int charIndex = 0;
        // A high and low surrogate pair counts as one codepoint, and a lone surrogate counts as
        // one. Indices past the end map to sb.Length. For example, in "a😀b", codepoint 2 maps to
        // char 3.
        for (int cp = 0; cp < codepointIndex && charIndex < sb.Length; cp++)
        {
            if (char.IsHighSurrogate(sb[charIndex]) && charIndex + 1 < sb.Length && char.IsLowSurrogate(sb[charIndex + 1]))
                charIndex += 2;
            else
                charIndex += 1;
        }
        return charIndex;
    }

    internal unsafe static void UpdateCaretSelectionBoundsByteRange(Caret caret, ref long byteStart, ref long byteEnd)
    {
        // Widens the byte range to cover the whole cluster when the caret rests inside one.
        // Nothing changes with no layout, a caret outside a cluster, or no cluster range found.
        if (caret.LayoutData == null || !caret.CaretRestsInsideCluster())
            return;

        if(!caret.LayoutData->TryGetClusterByteRange(caret.ResolveIndex(), 
                                                     out long clusterStart, 
                                                     out long clusterEnd))
            return;
        
        // A negative bound counts as unset and is replaced with the cluster's bound.
        if(byteStart < 0 || clusterStart < byteStart)
            byteStart = clusterStart;
        
        if(byteEnd < 0 || clusterEnd > byteEnd)
            byteEnd = clusterEnd;
    }
}
