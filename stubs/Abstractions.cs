// Stand-ins for the framework's logger, clock and dictionary extensions, and for Unosquare.Swan's
// GetOrAdd, which no registry here serves.
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.Abstractions
{
    public static class Clock
    {
        public static DateTime Now => DateTime.Now;
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    public static class Logger
    {
        public static void Debug(string message, Exception exception = null) => Write("DEBUG", message, exception);

        public static void Info(string message, Exception exception = null) => Write("INFO", message, exception);

        public static void Warn(string message, Exception exception = null) => Write("WARN", message, exception);

        public static void Error(string message, Exception exception = null) => Write("ERROR", message, exception);

        private static void Write(string level, string message, Exception exception) =>
            Console.WriteLine($"{level} {Clock.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{(exception is null ? "" : Environment.NewLine + exception)}");
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Extensions
{
    public static class DictionaryExtensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) =>
            dictionary.TryGetValue(key, out TValue value) ? value : default;
    }
}

namespace Unosquare.Swan
{
    public static class DictionaryExtensions
    {
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
        {
            if (!dictionary.TryGetValue(key, out TValue value))
            {
                value = valueFactory(key);
                dictionary.Add(key, value);
            }
            return value;
        }
    }
}
