/*
 * Setters that assign through a ref parameter only when the new value differs, returning whether
 * the stored value changed.
 */
using System;
using System.Collections.Generic;

namespace DormeTix.CSharp.System {
    public static class Compare {
        
        public static bool SetStruct<T> (ref T currentValue, T newValue) where T : struct {
            if (EqualityComparer<T>.Default.Equals(currentValue, newValue)) return false;
            currentValue = newValue;
            return true;
        } // static func
        
        public static bool SetObject<T> (ref T currentValue, T newValue) where T : class {
            // Null to null counts as unchanged; null to a value assigns, and a value to null
            // assigns whenever Equals(null) is false.
            if (currentValue == null && newValue == null) return false;
            else if (currentValue != null && currentValue.Equals (newValue)) return false;
            currentValue = newValue;
            return true;
        } // static func

        public static bool SetObjectNonNull<T> (ref T currentValue, T newValue) where T : class {
            // A null newValue never overwrites the current value.
            if (newValue == null) return false;
            return SetObject (ref currentValue, newValue);
        } // func
        
    } // class
    
} // namespace
