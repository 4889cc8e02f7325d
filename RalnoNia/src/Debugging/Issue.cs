/*
 * Records one warning or error. Its text fields are views into memory that an AllocationContext
 * hands out, so the struct holds only pointers and counts. ToString builds a readable multi-line
 * report. CopyContents gives a second Issue whose text buffers come from the allocator passed in.
 * Free returns the buffers of one copy. Each copy owns its own buffers, so each must be freed
 * once, through the allocator its buffers came from.
 */
using RalnoNia.Memory;
using System;
using System.Collections.Generic;
using System.Text;

namespace RalnoNia.Debugging
{
    public struct Issue
    {
        /// <summary>
        /// Because these fields are required, an object initializer must set every one of them.
        /// CopyContents avoids that by starting from default(Issue).
        /// </summary>
        public required int IssueId;
        public required IssueKind Kind;
        public required View<char> MessageTitle;
        public required View<char> MessageDetails;
        public required View<char> FileName;
        public required View<char> CreationStackTrace;
        public required long TimeStamp;
        public required LocationInFile FileLocation;
        public required View<char> SourceSnippet;
        public required int SourceSnippetLineCount;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{Kind}: {MessageTitle.AsSpan().ToString()}");
            sb.AppendLine($"Details: {MessageDetails.AsSpan().ToString()}");
            sb.AppendLine($"File: {FileName.AsSpan().ToString()} {FileLocation}");
            sb.AppendLine($"Creation Stack Trace: {CreationStackTrace.AsSpan().ToString()}");
            sb.AppendLine($"Time: {TimeStamp}");
            sb.AppendLine($"FileLocation in File: {FileLocation}");
            sb.AppendLine("Source Snippet:");
            sb.AppendLine(SourceSnippet.AsSpan().ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Views with a null Ptr are skipped, so text fields never set cost nothing here. Free
        /// leaves the pointers in place, so the struct must not be freed again or read afterwards.
        /// </summary>
        public unsafe void Free(AllocationContext allocator)
        {
            if (MessageTitle.Ptr != null) allocator.Free(MessageTitle.Ptr);
            if (MessageDetails.Ptr != null) allocator.Free(MessageDetails.Ptr);
            if (CreationStackTrace.Ptr != null) allocator.Free(CreationStackTrace.Ptr);
            if (FileName.Ptr != null) allocator.Free(FileName.Ptr);
            if (SourceSnippet.Ptr != null) allocator.Free(SourceSnippet.Ptr);
        }

        /// <summary>
        /// Plain values are assigned directly. Each text view gets a new buffer of the same Count
        /// from the allocator, and its chars are copied into it. The result therefore shares no
        /// buffer with this Issue, and freeing one does not affect the other.
        /// </summary>
        public unsafe Issue CopyContents(AllocationContext allocator)
        {
            // Starting from default means every view is already empty. Each field is then assigned
            // below, so nothing is left over from an earlier value.
            var dest = default(Issue);
            dest.IssueId = IssueId;
            dest.Kind = Kind;
            dest.FileLocation = FileLocation;
            dest.TimeStamp = TimeStamp;
            dest.SourceSnippetLineCount = SourceSnippetLineCount;

            // A null source stays a default view in the copy, so Free on the copy skips it in the
            // same way.
            if (MessageTitle.Ptr != null)
            {
                dest.MessageTitle = allocator.AllocView<char>(MessageTitle.Count);
                MessageTitle.CopyTo(dest.MessageTitle);
            }
            else dest.MessageTitle = default;

            if (MessageDetails.Ptr != null)
            {
                dest.MessageDetails = allocator.AllocView<char>(MessageDetails.Count);
                MessageDetails.CopyTo(dest.MessageDetails);
            }
            else dest.MessageDetails = default;

            if (CreationStackTrace.Ptr != null)
            {
                dest.CreationStackTrace = allocator.AllocView<char>(CreationStackTrace.Count);
                CreationStackTrace.CopyTo(dest.CreationStackTrace);
            }
            else dest.CreationStackTrace = default;

            if (FileName.Ptr != null)
            {
                dest.FileName = allocator.AllocView<char>(FileName.Count);
                FileName.CopyTo(dest.FileName);
            }
            else dest.FileName = default;

            if (SourceSnippet.Ptr != null)
            {
                dest.SourceSnippet = allocator.AllocView<char>(SourceSnippet.Count);
                SourceSnippet.CopyTo(dest.SourceSnippet);
            }
            else dest.SourceSnippet = default;

            return dest;
        }
    }

    /// <summary>
    /// Identifies a location in a file, all values are 0 based
    /// </summary>
    public struct LocationInFile
    {
        /// <summary>
        /// 0-based index within the whole file content
        /// </summary>
        public int Index;
        /// <summary>
        /// Token/span length (in chars or tokens, whatever your Lexer counts)
        /// </summary>
        public int Length;
        /// <summary>
        /// 0-based line index
        /// </summary>
        public int StartLine;
        /// <summary>
        /// 0-based char position within the line
        /// </summary>
        public int StartCharacterInLine;

        public override string ToString()
        {
            return $"Index:{Index} , Length:{Length} , StartLine:{StartLine} , StartCharacterInLine:{StartCharacterInLine} ";
        }
    }


}
