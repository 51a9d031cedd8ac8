using System;
using System.Collections.Generic;

namespace DormeTix.CSharp.System {
    public static class Compare {
        
        public static bool SetStruct<T> (ref T cV, T nV) where T : struct {
            if (EqualityComparer<T>.Default.Equals(cV, nV)) return false;
            cV = nV;
            return true;
        } // static func
        
        public static bool SetObject<T> (ref T cV, T nV) where T : class {
            if (cV == null && nV == null) return false;
            else if (cV != null && cV.Equals (nV)) return false;
            cV = nV;
            return true;
        } // static func

        public static bool SetObjectNonNull<T> (ref T cV, T nV) where T : class {
            if (nV == null) return false;
            return SetObject (ref cV, nV);
        } // func
        
    } // class
    
} // namespace
