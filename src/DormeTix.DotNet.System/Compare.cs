namespace DormeTix.DotNet.System
{
    /// <summary>
    /// 객체 및 구조체의 비교 연산을 제공하는 확장 클래스입니다.
    /// </summary>
    public static class Compare
    {
        /// <summary>
        /// 구조체 값을 비교하고, 값이 다를 경우 newValue를 할당합니다.
        /// </summary>
        public static bool SetStruct<T>(ref T currentValue, T newValue) where T : struct
        {
            // 구조체는 Null이 될 수 없으므로 즉시 값 비교
            if (global::System.Collections.Generic.EqualityComparer<T>.Default.Equals(currentValue, newValue))
            {
                // Equal values leave the field untouched and return false, so callers can raise
                // change notifications only on a real change.
                return false;
            }

            currentValue = newValue;
            return true;
        }

        /// <summary>
        /// 객체 값을 비교하고, 값이 다를 경우 newValue를 할당합니다.
        /// </summary>
        public static bool SetObject<T>(ref T currentValue, T newValue) where T : class
        {
            // 1. 둘 다 Null인지 검사
            if (currentValue is null && newValue is null)
            {
                return false; // 둘 다 Null이므로 값 동일
            }

            // 2. Null이 아닌 객체의 상세 비교 수행
            if (currentValue is not null && currentValue.Equals(newValue))
            {
                // Equals uses the type's own override, or reference equality without one. A null
                // current value with a non-null new value falls through and is assigned.
                return false;
            }

            // 해당 작업으로 인해 객체의 주소가 변했다면 델리게이트 이벤트를 발생시키기 위해
            // 함수 외부에서 판단가능하도록 true를 반환.
            currentValue = newValue;
            return true;
        }

        /// <summary>
        /// 객체 값을 비교, newValue가 null일 경우 할당하지 않음. null이 아닐경우 값을 비교하고, 값이 다를 경우 newValue를 할당합니다.
        /// </summary>
        public static bool SetObjectNonNull<T>(ref T currentValue, T newValue) where T : class
        {
            // Null 불허: newValue가 Null이면 아예 비교/할당 안 함
            if (newValue is null)
            {
                return false;
            }

            // A non-null value goes through SetObject, so a null current value is replaced and
            // true is returned.
            return SetObject(ref currentValue, newValue);
        }
    }
}
