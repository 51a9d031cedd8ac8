/*
 * String helpers that parse numbers leniently, falling back to 0, and concatenate string arrays
 * while skipping null or empty entries.
 */
using System;
using System.Linq;
using System.Text;

namespace DormeTix.CSharp.System {
    public static class StringExtension {

        /// <summary>
        /// Removes only spaces before parsing with the current culture; unparsable or out-of-range
        /// text gives 0, e.g. "1 234" gives 1234 and "12a" gives 0.
        /// </summary>
        public static int ToInt (this string str) {
            str = str.Replace(" ", "");
            
            try {
                return int.Parse(str);
            } catch {
                return 0;
            } // try catch
        } // func

        public static float ToFloat (this string str) {
            str = str.Replace(" ", "");
            
            try {
                return float.Parse(str);
            } catch {
                return 0;
            } // try catch
        } // func
        
        /// <summary>
        /// e.g. {"a", null, "", "b"} gives "ab"; a null or empty array gives an empty string.
        /// </summary>
        public static string Combine (this string[] strs) {
            var builder = new StringBuilder();
            AppendAll (builder, strs);
            return builder.ToString();
        } // func
        
        public static void AppendAll (this StringBuilder sb, params string[] strs) {
            if (sb == null)                 return;
            if (strs.IsNullOrEmpty ())      return;

            foreach (var s in strs) {
                if (string.IsNullOrEmpty(s)) continue;
                sb.Append(s);
            } // foreach
        } // func
        
    } // static class

} // namespace
