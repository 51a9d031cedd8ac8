/*
 * Treats a null queue and a queue with no items alike as empty.
 */
using System.Collections.Generic;

namespace DormeTix.CSharp.System.Collections.Generic {
    
    public static class QueueExtension {
        public static bool IsNullOrEmpty<T> (this Queue<T> queue) {
            return queue == null || queue.Count == 0;
        } // func
    } // class
    
} // namespace
