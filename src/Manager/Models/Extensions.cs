/*
 * Copies length elements starting at offset into a new array, optionally reversed:
 * SubArray(new[]{1,2,3,4}, 1, 2, true) gives {3,2}.
 */
using System;

namespace Manager.Models
{
    public static class Extensions
    {
        public static T[] SubArray<T>(this T[] array, int offset, int length, bool reverse = false)
        {
            T[] result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            if(reverse) Array.Reverse(result);
            return result;
        }
    }
}
