/*
 * Compares strings ordinally while ignoring case, for use as a dictionary or set comparer.
 */
using System;
using System.Collections.Generic;

namespace Core.Comparer
{
    /// <summary>
    /// Compares strings ordinally, ignoring case.
    /// </summary>
    public class CaseinsensativeComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hashing ignores case the same way Equals does, so "Abc" and "ABC" share one hash.
        /// </summary>
        public int GetHashCode(string obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
        }
    }
}
