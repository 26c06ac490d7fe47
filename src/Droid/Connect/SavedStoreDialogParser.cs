/*
 * Turns the saved store dialogs JSON string into a map from dialog UUID to a list of value sets,
 * each set mapping a field name to its values; ConnectorHelper.ImportSavedStoreDialogs writes
 * these into cloned dialogs. Each array item's StoreDialog object supplies the UUID and a Fields
 * object, and items for the same UUID append their sets in array order. A field with a Keywords
 * array gives all of its strings; any other field gives its single FieldValue.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mobile4.Droid.Connect
{
    public static class SavedStoreDialogParser
    {
        static readonly string uuid_key = "UUID";
        static readonly string fields_key = "Fields";
        static readonly string storedialog_key = "StoreDialog";
        static readonly string fieldvalue_key = "FieldValue";
        static readonly string keywords_key = "Keywords";

        /// <summary>
        /// For
        /// [{"StoreDialog":{"UUID":"a","Fields":{"Tags":{"Keywords":["x","y"]},"Name":{"FieldValue":"n"}}}}]
        /// the result maps a to one set, {Tags: [x, y], Name: [n]}.
        /// </summary>
        public static Dictionary<string, List<Dictionary<string, List<string>>>> ParseSavedStoreDialogsJSON(this string jsonArrayAsString)
        {
            var result = new Dictionary<string, List<Dictionary<string, List<string>>>>();
            
            JArray savedStoreDialogsToken = JsonConvert.DeserializeObject<JArray>(jsonArrayAsString);
            foreach (JToken tokenItem in savedStoreDialogsToken)
            {
                var storeDialogToken = tokenItem.SelectToken(storedialog_key);
                //empty token - no values for any store dialog fields have been set
                if (storeDialogToken != null && storeDialogToken.HasValues)
                {
                    string uuid = (string)storeDialogToken.Value<string>(uuid_key);

                    List<Dictionary<string, List<string>>> setValues = null;
                    if (result.ContainsKey(uuid))
                        setValues = result[uuid];
                    else
                        setValues = new List<Dictionary<string, List<string>>>();
                    
                    //empty token - no values for any store dialog fields have been set
                    var fieldsToken = storeDialogToken.Value<JObject>(fields_key);
                    if (fieldsToken != null && fieldsToken.HasValues)
                    {
                        var fields = fieldsToken.Properties().Select((JProperty p) => p.Name).ToList();

                        Dictionary<string, List<string>> values = new Dictionary<string, List<string>>();
                        foreach (String field in fields)
                        {
                            var parsedValues = new List<string>();

                            JObject fieldValue = fieldsToken[field].Value<JObject>();
                            var keywordsToken = fieldValue[keywords_key];

                            // Keywords is checked first; a field without it takes FieldValue,
                            // which becomes a single null entry when absent.
                            if (keywordsToken != null)//keywordsvalue
                            {
                                var keywordsArrayToken = (JArray)keywordsToken;
                                foreach (string keyword in keywordsArrayToken.Values<string>())
                                    parsedValues.Add(keyword);
                            }
                            else
                                parsedValues.Add((string)fieldValue.Value<string>(fieldvalue_key));

                            values.Add(field, parsedValues);
                        }
                        setValues.Add(values);
                    }

                    // The UUID is entered even when the item had no fields, so it can map to an
                    // empty list.
                    result[uuid] = setValues;
                }
            }
            return result;
        }
    }
}
