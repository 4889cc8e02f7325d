namespace RalnoNia;

public partial struct StyleSheet
{
    public ref partial struct Reader
    {
        /// <summary>
        /// A place in the text being read: the char index, the zero-based line, and the index where
        /// that line starts (negative when the text continues a line begun elsewhere, as in macros).
        /// </summary>
        public struct Position
        {
            public int Index;
            public int Line;
            public int IndexOfLastLineStart;
        }
    }
}
