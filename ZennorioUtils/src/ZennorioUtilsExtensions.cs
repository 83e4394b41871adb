/*
 * Adds entries to an `IDictionary` such as `Exception.Data` without ever throwing. Every value is
 * stored as `ZennorioUtils.ToDebugString` text. Keys that already exist get numbered copies
 * instead of an overwrite. The delegate overloads run the value factory inside the call and store
 * its exception text when it throws. A null dictionary is ignored.
 */
using System;
using System.Collections;

namespace Zennorio.Utils
{
    public static class ZennorioUtilsExtensions
    {
        public static void SafeAdd(this IDictionary exceptionData, string key, string value)
        {
            // The cast picks the object overload, so this call does not recurse into itself.
            SafeAdd(exceptionData, key, (object)value);
        }
        public static void SafeAdd(this IDictionary exceptionData, string key, Func<string> getValue)
        {
            // Wrapping as `Func<object>` routes to the delegate overload, so the delegate runs and
            // its result is stored instead of the delegate itself.
            SafeAdd(exceptionData, key, new Func<object>(() => getValue.Invoke()));
        }
        public static void SafeAdd(this IDictionary exceptionData, string key, object value)
        {
            if (exceptionData == null)
            {
                return;
            }
            if (key == null)
            {
                // A null key becomes the text <null>, since dictionary keys cannot be null.
                key = ZennorioUtils.ToDebugString(null as string);
            }
            try
            {
                var uniqueKey = key;
                int index = 2;
                // For example, if "Path" and "Path_2" already exist, the entry is stored as
                // "Path_3".
                while (exceptionData.Contains(uniqueKey))
                {
                    uniqueKey = FormattableString.Invariant($"{key}_{index++}");
                }
                exceptionData.Add(uniqueKey, ZennorioUtils.ToDebugString(value));
            }
            catch (Exception ex)
            {
                // Failures such as a read-only or fixed-size dictionary are reported and the entry
                // is dropped.
                ZennorioUtils.RaiseSilentErrorLog("Failed to add key-value pair to Exception.Data!", exception: ex);
            }
        }
        public static void SafeAdd(this IDictionary exceptionData, string key, Func<object> getValue)
        {
            if (exceptionData == null)
            {
                return;
            }
            object value;
            try
            {
                // A null delegate gives a null value, which is stored as <null>.
                value = getValue?.Invoke();
            }
            catch (Exception ex)
            {
                try
                {
                    value = ex.ToString();
                }
                catch (Exception ex2)
                {
                    ZennorioUtils.RaiseSilentErrorLog("Failed to convert exception to string!", exception: ex2);
                    value = null;
                }
            }
            SafeAdd(exceptionData, key, value);
        }
    }
}
