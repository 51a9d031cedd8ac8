namespace DormeTix.DotNet.System
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;

    public static class ArrayExtension
    {
        /// <summary>
        /// 배열이 null이거나 비어있는지 검사합니다.
        /// </summary>
        /// <typeparam name="T">배열 요소의 데이터 타입</typeparam>
        /// <param name="array">검사할 배열 객체</param>
        /// <returns>배열이 null이거나 요소가 0개면 true, 아니면 false</returns>
        public static bool IsNullOrEmpty<T>(this T[] array)
        {
            return array == null || array.Length == 0;
        }

        public static string Combine(this string[] array)
        {
            // Null or empty input returns an empty string, never null.
            if(array.IsNullOrEmpty()) return string.Empty;

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < array.Length; i++)
            {
                // Null and empty elements are skipped and no separator is added, so { "a", null,
                // "b" } gives "ab".
                if (!string.IsNullOrEmpty(array[i]))
                {
                    sb.Append(array[i]);
                }
            }

            return sb.ToString();
        }
    }
}
