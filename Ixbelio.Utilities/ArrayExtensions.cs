using System;

namespace Ixbelio.Utilities
{
    /// <summary>
    /// Container class for extension methods used on arrays.
    /// </summary>
    public static class ArrayExtensions
    {
        /// <summary>
        /// Extracts a portion of an array.
        /// </summary>
        /// <typeparam name="T">The type of the element in the source array.</typeparam>
        /// <param name="source">The array to extract the element from.</param>
        /// <param name="start">The starting index of the element in the array.</param>
        /// <param name="length">The length of the element in the array.</param>
        /// <returns>The array containing the requested element.</returns>
        public static T[] SubArray<T>(this T[] source, int start, int length)
        {
            // If start is negative, throw exception. Despite the range checks
            // being done by the CLR anyway, we can pre-empt them to throw the
            // right exceptions.
            if (start < 0)
            {
                // Checked before length so that a negative start is reported against "start" even
                // when length is also bad.
                throw new ArgumentOutOfRangeException("start", "Argument may not be negative.");
            }

            // Don't accept negative lengths either.
            if (length < 0)
            {
                // This is an ArgumentException rather than an ArgumentOutOfRangeException. Since
                // the latter derives from the former, catching ArgumentException covers all three
                // checks.
                throw new ArgumentException("Argument may not be negative.", "length");
            }

            // If the start + length is greater than the total array, throw
            // an exception.
            if (start + length > source.Length)
            {
                // A zero length at start equal to source.Length passes and yields an empty array.
                // A null source first fails here with a NullReferenceException.
                throw new ArgumentOutOfRangeException("length", "Argument exceeds array length.");
            }

            // Extract elements to the sub array.
            T[] subArray = new T[length];

            // With length 0 the loop is skipped and an empty, non-null array is returned.
            for (int i = 0; i < length; i++)
            {
                // Elements are assigned, so reference-type elements are shared with the source
                // rather than cloned. For example, start 2 and length 3 give source[2], source[3]
                // and source[4].
                subArray[i] = source[i + start];
            }

            return subArray;
        }

        /// <summary>
        /// Extracts a portion of an array.
        /// </summary>
        /// <typeparam name="T">The type of the element in the source array.</typeparam>
        /// <param name="source">The array to extract the element from.</param>
        /// <param name="start">The starting index of the element in the array.</param>
        /// <returns>The array containing the requested element.</returns>
        public static T[] SubArray<T>(this T[] source, int start)
        {
            // Use the other overload, subtracting the start index from
            // the array length to get the length of the sub array.
            return source.SubArray(start, source.Length - start);
        }

        /// <summary>
        /// Copies a portion of the current array to the destination array.
        /// </summary>
        /// <typeparam name="T">The type of the element in the source array.</typeparam>
        /// <param name="source">The array to copy elements from.</param>
        /// <param name="destination">The destination array.</param>
        /// <param name="sourceStart">The start index in the source array.</param>
        /// <param name="destinationStart">The start index in the destination array.</param>
        /// <param name="count">The number of elements to copy.</param>
        /// <remarks>No checks are performed on the length of the destination array
        /// and the source array must be shorter than or equal to the destination array.</remarks>
        public static void CopyElementsTo<T>(this T[] source, T[] destination, int sourceStart, int destinationStart, int count)
        {
            // For simplicity sake, create a target start index.
            int tStart = destinationStart;

            // Start from the start index of the source array, and go up to
            // the number of elements to be copied relative to the start index.
            for (int i = sourceStart; i < sourceStart + count; i++)
            {
                // Out-of-range indices on either array throw IndexOutOfRangeException partway
                // through, leaving earlier elements already written. A count of zero or less
                // copies nothing. For example, sourceStart 2, destinationStart 0 and count 3 write
                // source[2..4] into destination[0..2].
                destination[tStart++] = source[i];
            }
        }

        /// <summary>
        /// Copies a portion of the current array to the destination array.
        /// </summary>
        /// <typeparam name="T">The type of the element in the source array.</typeparam>
        /// <param name="source">The array to copy elements from.</param>
        /// <param name="destination">The destination array.</param>
        /// <param name="sourceStart">The start index in the source array.</param>
        /// <param name="destinationStart">The start index in the destination array.</param>
        /// <remarks>No checks are performed on the length of the destination array
        /// and the source array must be shorter than or equal to the destination array.</remarks>
        public static void CopyElementsTo<T>(this T[] source, T[] destination, int sourceStart, int destinationStart)
        {
            // Use the other overload, copying the remainder of the
            // array in its entirety.
            source.CopyElementsTo(destination, sourceStart, destinationStart,
                source.Length - sourceStart);
        }

        /// <summary>
        /// Gets a byte array that is the reverse endianness of the 32-bit integer
        /// at the start index of the source byte array.
        /// </summary>
        /// <param name="data">The source byte array.</param>
        /// <param name="start">The start index in the source byte array.</param>
        /// <returns>The reverse endianness of the 32-bit integer at the start index.</returns>
        public static byte[] ReverseEndian32(this byte[] data, int start)
        {
            // Always a new four-byte array, so the caller's data is never modified.
            byte[] endianness = new byte[4];

            // Load the endianness array in the reverse order from
            // the data array.
            for (int i = 0; i < 4; i++)
            {
                // With start 2, the result is data[5], data[4], data[3], data[2]. Requires start +
                // 3 to be a valid index.
                endianness[i] = data[start + 3 - i];
            }

            return endianness;
        }

        /// <summary>
        /// Gets a byte array that is the reverse endianness of the 16-bit integer
        /// at the start index of the source byte array.
        /// </summary>
        /// <param name="data">The source byte array.</param>
        /// <param name="start">The start index in the source byte array.</param>
        /// <returns>The reverse endianness of the 16-bit integer at the start index.</returns>
        public static byte[] ReverseEndian16(this byte[] data, int start)
        {
            // Bytes {0x12, 0x34} at start give {0x34, 0x12}. Requires start + 1 to be a valid
            // index.
            return new byte[] { data[start + 1], data[start] };
        }
    }
}
