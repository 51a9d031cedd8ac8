using System.Collections.Generic;

namespace DormeTix.CSharp.System.Collections.Generic {
    
    public static class QueueExtension {
        public static bool IsNullOrEmpty<T> (this Queue<T> dic) {
            return dic == null || dic.Count == 0;
        } // func
    } // class
    
} // namespace
