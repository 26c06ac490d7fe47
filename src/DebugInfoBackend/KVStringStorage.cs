/*
 * Splits a string of at most 4940 characters into up to 20 dictionary pairs: each key holds a
 * two-digit hex pair number, a '#' and up to 122 characters of the text, and each value holds the
 * next up to 125 characters.
 */
using System;
using System.Collections.Generic;

namespace DebugInfoBackend
{
    public static class KVStringStorage
    {
        public static Dictionary<string, string> StoreInDict(this string input)
        {
            int lengthOfKey = 3 + 122;    // 3 places for the key id in hexadecimal (XX#)
            int lengthOfValue = 125;
            int numberOfPairs = 20;
            const string extensionString = "String is too long to be stored in " + "20" + " Key Value Pairs with a capacity of " + "125" + "characters for each key and value";

            Dictionary<string, string> newDict = new Dictionary<string, string>();
            int initialCapacity = (125 - 3 + 125) * 20;

            // The limit is 247 usable characters per pair (122 in the key plus 125 in the value)
            // times 20 pairs; anything longer is rejected before any pair is built.
            if (input.Length > initialCapacity)
            {
                throw new ArgumentException(extensionString);
            }

            for (int i = 0; i < numberOfPairs; i++)
            {
                // Example: 300 characters give key "00#" plus 122 characters with the next 125 as
                // its value, then key "01#" plus the last 53 characters with an empty value
                // marking the end. An empty input gives a single "00#" pair with an empty value.
                int firstSubstringLength = (lengthOfKey - 3) >= input.Length ? input.Length : lengthOfKey - 3;

                // X2 formats the loop index as two uppercase hex digits, 00 to 13.
                string key = i.ToString("X2") + "#" + input.Substring(0, firstSubstringLength);

                input = input.Remove(0, firstSubstringLength);

                if (input.Length == 0)
                {
                    newDict.Add(key, "");   // an empty pair to indicate end of sent info
                    break;
                }

                lengthOfValue = (lengthOfValue > input.Length) ? input.Length : lengthOfValue;

                string value = input.Substring(0, lengthOfValue);
                input = input.Remove(0, lengthOfValue);

                newDict.Add(key, value);

                if (input.Length == 0)  // the key-value pair that was added all at once, indicating end of transmission
                {
                    break;
                }

            }

            return newDict;

        }

    }
}
