using Lib.Core.Logging;
using System;

namespace Lib.Core.Utils
{
    public static class ArrayUtils
    {
        /// <summary>
        /// Separator array for string.Split on ':', shared so callers don't allocate one each time.
        /// </summary>
        public static readonly char[] SingletonColon = new char[] { ':' };

        /// <summary>
        /// Joins the arrays.
        /// </summary>
        /// <returns>The arrays.</returns>
        /// <param name="array1">Array1.</param>
        public static T[] Join<T>(T[] array1)
        {
            return array1;
        }

        /// <summary>
        /// Joins the arrays.
        /// </summary>
        /// <returns>The arrays.</returns>
        /// <param name="array1">Array1.</param>
        /// <param name="array2">Array2.</param>
        public static T[] Join<T>(T[] array1, params T[] array2)
        {
            // When one array is empty the other is returned itself, not a copy, so writes to the
            // result can change the caller's array.
            if (array1.Length == 0)
            {
                return array2;
            }

            if (array2.Length == 0)
            {
                return array1;
            }

            T[] joined = new T[array1.Length + array2.Length];
            Array.Copy(array1, 0, joined, 0, array1.Length);
            Array.Copy(array2, 0, joined, array1.Length, array2.Length);

            return joined;
        }

        /// <summary>
        /// Always returns a new array, even for a single input. A null inner array throws.
        /// </summary>
        public static T[] Join<T>(params T[][] arrays)
        {
            int resultLength = 0;
            for(int i=0; i<arrays.Length; ++i)
            {
                resultLength += arrays[i].Length;
            }

            T[] result = new T[resultLength];
            int resultIndex = 0;

            for(int i=0; i<arrays.Length; ++i)
            {
                Array.Copy(arrays[i], 0, result, resultIndex, arrays[i].Length);
                resultIndex += arrays[i].Length;
            }

            return result;
        }
    }
}
