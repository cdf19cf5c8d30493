using System.Collections.Generic;

namespace HSUtils
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// A copy of the array without any occurrence of the pattern; the source itself when it or the
        /// pattern is null or the pattern is empty.
        /// </summary>
        public static byte[] FindAndRemoveAllMatchingSubArrays(this byte[] source, byte[] pattern)
        {
            if (source == null || pattern == null || pattern.Length == 0)
                return source;
            List<byte> result = new List<byte>(source.Length);
            int i = 0;
            while (i < source.Length)
            {
                int j = 0;
                while (j < pattern.Length && i + j < source.Length && source[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                {
                    i += pattern.Length;
                    continue;
                }
                result.Add(source[i++]);
            }
            return result.ToArray();
        }

        /// <summary>
        /// A copy of the array without any byte equal to the element; null when the source is null.
        /// </summary>
        public static byte[] FindAndRemoveAllMatchingSubElements(this byte[] source, byte element)
        {
            if (source == null)
                return null;
            return System.Array.FindAll(source, b => b != element);
        }
    }
}
