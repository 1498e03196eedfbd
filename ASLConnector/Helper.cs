namespace ASLConnector
{
    /// <summary>
    /// A helper class containing a variety of functions.
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// Removes all empty spaces in the given string.
        /// </summary>
        /// <param name="str">The given string.</param>
        /// <returns>The string with all the spaces removed.</returns>
        public static string RemoveWhitespace(string str)
        {
            // A null separator array splits on any whitespace character. Empty entries are
            // dropped, so "a b\tc" becomes "abc".
            return string.Join("", str.Split(default(string[]), System.StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
