using System;
using System.Globalization;

namespace Universal.Common.Extensions
{
    /// <summary>
    /// Provides instance extension methods for String.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Parses the String as a <typeparamref name="T"/> in the invariant culture ("1.5", "True").
        /// </summary>
        /// <exception cref="FormatException">The String is not a valid <typeparamref name="T"/>.</exception>
        public static T Parse<T>(this string @string) where T : IParsable<T>
        {
            return T.Parse(@string, CultureInfo.InvariantCulture);
        }
    }
}
