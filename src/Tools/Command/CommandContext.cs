/*
 * Holds the result of one Run parse: positional arguments, option values keyed by long name, and
 * the names of flags present. An action reads these through the lookup helpers. Plain getters
 * throw ArgumentException for a missing option, default getters return the fallback, and Try
 * getters return false. Generic forms convert the stored string with Convert.ChangeType, so
 * GetOptionDefault("expires", 90) turns "30" into 30 and throws on "abc".
 */
using System;
using System.Collections.Generic;

namespace Tools
{
    public class CommandContext
    {
        public List<string> Arguments { get; set; }
        public Dictionary<string, string> Options { get; set; }
        public HashSet<string> Flags { get; set; }

        public bool TryGetOption(string name, out string value)
        {
            // On a miss, value comes back null despite the non-nullable string type.
            return Options.TryGetValue(name, out value!);
        }

        public string GetOption(string name)
        {
            if (Options.TryGetValue(name, out var value))
            {
                return value;
            }
            throw new ArgumentException($"Option '{name}' is required.");
        }

        public string GetOptionDefault(string name, string defaultValue)
        {
            if (Options.TryGetValue(name, out var value))
            {
                return value;
            }
            return defaultValue;
        }

        public T GetOptionDefault<T>(string name, T defaultValue)
        {
            if (Options.TryGetValue(name, out var value))
            {
                // Conversion errors are not caught here and reach the caller; only absence falls
                // back to the default.
                return (T)Convert.ChangeType(value, typeof(T));
            }
            return defaultValue;
        }

        public bool TryGetOption<T>(string name, out T value)
        {
            // Catching everything makes a value that fails to convert look the same as a missing
            // one: both give false and default(T).
            try
            {
                if (Options.TryGetValue(name, out var stringValue))
                {
                    value = (T)Convert.ChangeType(stringValue, typeof(T));
                    return true;
                }
            }
            catch
            {
            }
            value = default!;
            return false;
        }

        public T GetOption<T>(string name)
        {
            if (Options.TryGetValue(name, out var value))
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            throw new ArgumentException($"Option '{name}' is required.");
        }

        public bool HasFlag(string name)
        {
            return Flags.Contains(name);
        }
    }
}
