/*
 * Converts a string to an int or a float after deleting every space and returns 0 when parsing
 * fails, e.g. " 1 024 " gives 1024.
 */
namespace DormeTix.DotNet.System
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;
    using global::System.Threading.Tasks;

    public static class StringExtension
    {
        public static int ToInt(this string str)
        {
            str = str.Replace(" ", "");

            return int.TryParse(str, out int result)
                ? result
                : 0;
        }

        public static float ToFloat(this string str)
        {
            str = str.Replace(" ", "");

            return float.TryParse(str, out float result) ? result : 0f;
        }
    }
}
