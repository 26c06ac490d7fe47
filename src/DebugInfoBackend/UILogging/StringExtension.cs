/*
 * Turns error properties pasted from a crash report into readable text with a developer message
 * section and a timed event log section. DecipherString accepts three input shapes: the raw JSON
 * block, key/value lines joined by a comma and newline, or alternating key and value lines. It
 * collects them into a dictionary, joins their '#'-delimited payloads in sorted key order and
 * splits the result at ";*" into developer-message entries and event entries. Ids in those entries
 * are turned into names through UILogger's mapping table, and input with ';' but no '#' is read as
 * event entries only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DebugInfoBackend.UILogging
{
    public static class StringExtension
    {
        public static string DecipherString(this string input)
        {
            // Trimmed from keys, values and numbers to strip the JSON quoting, braces, commas and
            // line breaks left in pasted text.
            char[] charsToTrim = { '\"', ' ', '\n', '\r', '{', '}', ',' };
            // Pasted properties must contain at least one of these separators, otherwise nothing
            // below could be parsed.
            char[] charsForTest = { '#', ';' };
            //check if not "" and contains necessary chars
            if ((input.Length == 0) || (input.IndexOfAny(charsForTest) == -1))
            {
                return "Please copy the ERROR PROPERTIES into the above textview before clicking \"decipher\".";
            }

            //if input contains the Raw properties, just take the information out of it
            if (input.IndexOf("\"properties\": {", StringComparison.CurrentCulture) != -1)
            {
                // Keeps everything from the first '{' onward and trims the outer braces and
                // quotes, so the raw JSON form is reduced to the same "key": "value" lines as the
                // comma-separated form.
                input = input.Substring((input.IndexOf("{", StringComparison.CurrentCulture)),
                    (input.Length - input.IndexOf("{", StringComparison.CurrentCulture)));
                input = input.Trim(charsToTrim);
            }

            string[] array;
            Dictionary<string, string> dictionary;
            dictionary = new Dictionary<string, string>();
            string developerMessage = "";
            string eventLogs = "";
            string inputWithoutDevMessage = "";
            // All line splitting below uses the current platform's line ending, so pasted text is
            // only split into lines when it uses that ending.
            string newLineString = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "\r\n" : "\n";

            // Set when the input has no '#'; it then holds only event entries and the result
            // leaves out the developer message section.
            bool isSpecificArray = false;
            try
            {
                if (input.IndexOf('#') != -1)
                {
                    //Checks if the input gotten by AppCenter includes the line separation with "," new line
                    if (input.IndexOf("," + newLineString, StringComparison.CurrentCulture) != -1)
                    {
                        array = input.Split(new[] { "," + newLineString }, StringSplitOptions.None);
                        for (int i = 0; i < array.Length; i++)
                        {
                            // Each line is expected to look like "key": "value"; a line without
                            // the ": " separator makes index 1 throw IndexOutOfRangeException,
                            // which the catch below turns into the failure message.
                            string key = array[i].Split(new[] { "\": \"" }, StringSplitOptions.None)[0];
                            string value = array[i].Split(new[] { "\": \"" }, StringSplitOptions.None)[1];
                            key = key.Trim(charsToTrim);
                            value = value.Trim(charsToTrim);
                            if (key.IndexOf("\"", StringComparison.CurrentCulture) == key.Length)
                            {
                                key = key.Substring(0, key.IndexOf("\"", StringComparison.CurrentCulture));
                            }

                            if (value.IndexOf("\"", StringComparison.CurrentCulture) == value.Length)
                            {
                                value = value.Substring(0, value.IndexOf("\"", StringComparison.CurrentCulture));
                            }

                            dictionary.Add(key, value);
                        }
                    }
                    else
                    {
                        // Lines alternate key, value, key, value; an odd line count means the last
                        // key has no value line.
                        input = input.Trim(charsToTrim);
                        array = input.Split(new[] { newLineString }, StringSplitOptions.None);
                        bool hasAnEmptyLastValue = false;
                        if (array.Length % 2 == 1)
                        {
                            hasAnEmptyLastValue = true;
                        }

                        for (int i = 0; i < array.Length; i++)
                        {
                            if ((i == array.Length - 1) & hasAnEmptyLastValue)
                            {
                                // The trailing unpaired key is stored with an empty value.
                                dictionary.Add(array[i], "");
                            }
                            else if ((array[i].IndexOf("#", StringComparison.CurrentCulture) != -1)
                                     && array[i + 1].IndexOf("#", StringComparison.CurrentCulture) != -1)
                            {
                                // Two '#' lines in a row mean the first is a key with no value, so
                                // only one line is consumed here.
                                dictionary.Add(array[i], "");
                            }
                            else
                            {
                                // Normal pairing: the next line is the value, and the extra
                                // increment skips it so the loop moves to the following key.
                                dictionary.Add(array[i], array[i + 1]);
                                i++;
                            }
                        }
                    }


                    List<string> KeyList = new List<string>(dictionary.Keys);
                    // Sorting the keys puts the chunks back in order before their payloads are
                    // joined; the default string comparer decides that order.
                    List<string> sortedKeyList = KeyList.OrderBy(s => s).ToList();

                    string unorderedValueListWithPrio = "";
                    foreach (var key in sortedKeyList)
                    {
                        string newest_EventList = key + dictionary[key];
                        // Joins key and value and keeps only the text between the first and second
                        // '#'. For key "k" and value "x#1|a;*5|2#" this yields "1|a;*5|2"; text
                        // without any '#' throws IndexOutOfRangeException and ends in the failure
                        // message.
                        string eventMessage = newest_EventList.Split(new[] { "#" }, StringSplitOptions.None)[1];
                        unorderedValueListWithPrio += eventMessage;
                    }

                    string unorderedValueList = "";
                    if (unorderedValueListWithPrio.IndexOf(";*", StringComparison.CurrentCulture) != -1)
                    {
                        // ";*" divides the joined payload: text before it holds developer-message
                        // pairs and text after it holds event entries, and anything after a second
                        // ";*" is dropped. Without ";*" both parts stay empty and the final check
                        // returns the failure message.
                        unorderedValueList = unorderedValueListWithPrio.Split(new[] { ";*" }, StringSplitOptions.None)[0];
                        inputWithoutDevMessage = unorderedValueListWithPrio.Split(new[] { ";*" }, StringSplitOptions.None)[1];
                    }


                    List<string> keyValueList = (unorderedValueList.Split(new[] { ";" }, StringSplitOptions.None)).ToList();
                    for (int i = 0; i < keyValueList.Count; i++)
                    {
                        string[] parts = keyValueList[i].Split(new[] { "|" }, StringSplitOptions.None);
                        // Only entries with exactly one '|' are used; "1|a" becomes the mapped
                        // name for "1" followed by ": a".
                        if (parts.Count() == 2)
                        {
                            developerMessage += UILogger.Instance.GetMappingTable().getByID(parts[0]) + ": " + parts[1] + "\n";
                        }
                    }
                }
                else
                {
                    // With no '#', the whole input is treated as ';'-separated event entries; only
                    // outer semicolons are trimmed, and empty entries are skipped below because
                    // they contain no '|'.
                    inputWithoutDevMessage = input.Trim(';');
                    isSpecificArray = true;
                }

                //now analyse EventLogs
                List<string> UnOrderedEventLogs = (inputWithoutDevMessage.Split(new[] { ";" }, StringSplitOptions.None)).ToList();

                for (int i = 0; i < UnOrderedEventLogs.Count; i++)
                {
                    if (UnOrderedEventLogs[i].IndexOf("|", StringComparison.CurrentCulture) != -1)
                    {
                        string milliSeconds = UnOrderedEventLogs[i].Split(new[] { "|" }, StringSplitOptions.None)[0];
                        milliSeconds = milliSeconds.Trim(charsToTrim);
                        // The first part is elapsed milliseconds; a value long.Parse rejects or
                        // cannot hold raises FormatException or OverflowException, both caught.
                        // Example: "65000|7" produces "00:01:05.000: " plus the mapped name for
                        // "7".
                        TimeSpan time = TimeSpan.FromMilliseconds(long.Parse(milliSeconds));
                        // The "hh" specifier shows only the hours component, so whole days are
                        // dropped: 90,000,000 ms (one day and one hour) prints as 01:00:00.000.
                        string runtime = time.ToString(@"hh\:mm\:ss\.fff");
                        string id = UnOrderedEventLogs[i].Split(new[] { "|" }, StringSplitOptions.None)[1];
                        id = id.Trim(charsToTrim);
                        string eventString = UILogger.Instance.GetMappingTable().getByID(id);
                        eventLogs = eventLogs + runtime + ": " + eventString + "\n";
                    }
                }

                if (isSpecificArray)
                {
                    isSpecificArray = false;
                    // Event-only input succeeds if at least one entry carried a '|'.
                    if (eventLogs.Length == 0)
                    {
                        return "Unfortunately the parsing of the ERROR PROPERTIES did fail at some point. Please ensure that you copied the Data from either:\nError Properties section \n or \n RAW section, \nor loaded it from the binary file downloaded from AppCenter";
                    }
                    return "EventLogs:\n\n" + eventLogs;
                }

                // Full input must have produced text for both sections, otherwise the failure
                // message is returned.
                if ((developerMessage.Length == 0) || (eventLogs.Length == 0))
                {
                    return "Unfortunately the parsing of the ERROR PROPERTIES did fail at some point. Please ensure that you copied the Data from either:\nError Properties section \n or \n RAW section, \n or loaded it from the binary file downloaded from AppCenter";
                }
                return "Developer Message created by ExceptionHelper:\n\n" + developerMessage + "\n\n\nEventLogs:\n\n" + eventLogs;
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is OverflowException)
            {
                // Only index, format and overflow errors are mapped to this message; any other
                // exception propagates to the caller.
                return "Unfortunately the parsing of the ERROR PROPERTIES did fail at some point. Please ensure that you copied the Data from either:\nError Properties section \n or \n RAW section, \nor loaded it from the binary file downloaded from AppCenter";
            }
        }
    }
}
