namespace Universal.Common.Extensions
{
    /// <summary>
    /// Specifies options for searching and replacing in strings.
    /// </summary>
    public enum StringReplaceOptions
    {
        /// <summary>
        /// Replace all occurrences
        /// </summary>
        ReplaceAll = 0,

        /// <summary>
        /// Replace first occurrence
        /// </summary>
        ReplaceFirst = 1,

        /// <summary>
        /// Replace last occurrence
        /// </summary>
        ReplaceLast = 2
    }
}
