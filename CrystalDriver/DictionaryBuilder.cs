/*
 * Parses a semicolon-separated string of key=value pairs into a dictionary, so "a=1;;b=2" yields
 * a→1 and b→2.
 */
using System;
using System.Collections.Generic;

namespace CrystalDriver
{
    class DictionaryBuilder
    {
        public static Dictionary<string, string> buildDictFromString(string values){
            // Keys compare case-sensitively and keep any surrounding spaces.
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            char[] splitCharacter = { ';' };
            // Doubled or trailing semicolons give empty entries that are dropped, so they never
            // reach the key/value split.
            string[] parametersArray = values.Split(splitCharacter, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in parametersArray)
            {
                string[] keyValue = entry.Split(new[] { '=' }, 2);
                // Duplicate keys throw ArgumentException; an entry without '=' throws
                // IndexOutOfRange; a value keeps any further '='.
                parameters.Add(keyValue[0], keyValue[1]);
            }
            return parameters;
        }
    }
}
