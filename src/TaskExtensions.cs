/*
 * Extension helpers of two kinds. Forget overloads accept a task or a WinRT async operation and do
 * nothing with it. The other helpers read typed values out of a string-keyed object dictionary and
 * return a sentinel instead of throwing when a key is absent or holds another type.
 */
using System.Threading.Tasks;
using Windows.Foundation;
using System;
using System.Collections.Generic;


namespace Scriptorium
{
    internal static class TaskExtensions
    {
        /// <summary>
        /// The body is empty. Calling Forget neither awaits the task nor observes its exceptions;
        /// it only consumes the value at the call site.
        /// </summary>
        internal static void Forget(this Task task)
        {
        }


        internal static void Forget(this Task<int> task)
        {
        }

        internal static void Forget(this IAsyncOperation<int> task)
        {
        }

        internal static void Forget(this IAsyncOperation<bool> task)
        {
        }

        internal static void Forget(this IAsyncAction task)
        {
        }

        /// <summary>
        /// Returns null both when the key is missing and when its value is not a string.
        /// </summary>
        internal static String GetDynamicString(this IDictionary<String, Object> data, String key)
        {
            object value;
            if (data.TryGetValue(key, out value))
            {
                return value as String;
            }
            return null;
        }

        /// <summary>
        /// Accepts long or int, widening int. Missing keys and other types return Int64.MinValue as
        /// a sentinel.
        /// </summary>
        internal static long GetDynamicLong(this IDictionary<String, Object> data, String key)
        {
            object value;
            if (data.TryGetValue(key, out value))
            {
                if (value is long)
                {
                    return (long)value;
                }
                else if (value is int)
                {
                    return (int)value;
                }
            }
            return Int64.MinValue;
        }

        internal static DateTime GetDynamicDateTime(this IDictionary<String, Object> data, String key)
        {
            object value;
            DateTime dt;
            if (data.TryGetValue(key, out value) && value is String && DateTime.TryParse((String)value, out dt))
            {
                return dt;
            }
            return DateTime.MinValue;
        }

        internal static DateTime GetDynamicUpdatedTime(this IDictionary<String, Object> data)
        {
            object value;
            DateTime dt;
            // Unlike GetDynamicDateTime, a missing or unparsable updated_time falls back to the
            // current local time rather than MinValue.
            if (data.TryGetValue("updated_time", out value) && value is String && DateTime.TryParse((String)value, out dt))
            {
                return dt;
            }
            return DateTime.Now;
        }

    }
}
