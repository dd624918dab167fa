/*
 * Wraps Newtonsoft.Json for the program. The static constructor replaces the global default
 * settings once, so every JsonConvert call made without its own settings writes dates as UTC with
 * milliseconds. The helpers turn strings or JSON tokens into typed objects and read properties
 * from loosely typed JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Utility.Json
{
    public static class Serializer
    {
        /// <summary>
        /// This runs before the first use of any member, and it changes JsonConvert.DefaultSettings
        /// for the whole process, not just for this class.
        /// </summary>
        static Serializer()
        {
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc, DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffZ" }; 
        }

        public static string ToJson(object data)
        {
            return JsonConvert.SerializeObject(data);
        }

        public static T ToObject<T>(string jsonString)
        {
            try
            {
                // With Replace, collections and objects created in a constructor are replaced by
                // the JSON values rather than added to.
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    ObjectCreationHandling = ObjectCreationHandling.Replace
                };
                return JsonConvert.DeserializeObject<T>(jsonString, settings);
            }
            catch (JsonException e)
            {
                // Only JsonException is turned into FormatException, carrying the input text;
                // other exceptions pass through unchanged.
                throw new System.FormatException("Json not formatted correctly '" + jsonString + "'", e);
            }
        }

        public static object ToObjectFromType(string jsonString, Type type)
        {
            return JsonConvert.DeserializeObject(jsonString, type);
        }

        public static T ToTypeFromObject<T>(JContainer container)
        {
            return container.ToObject<T>();
        }

        public static object SingleOrArrayHack(object value)
        {
            // https://github.com/JamesNK/Newtonsoft.Json/issues/716#issuecomment-71289135

            // Totes hacky to work around the DeserializeObject<SingleOrArray...<TDevice>>
            var array = value as JArray;
            if (array != null)
            {
                // A JArray is converted to object[], and any other value, including null, is
                // returned unchanged.
                return array.ToObject<object[]>();
            }
            return value;
        }

        public static object GetPropertyValue(object json, string propertyName)
        {
            // EvsaTix SDP mixes _ (underscore) and - (hyphen) in their json names, we replace underscores with the correct character.
            JObject jsonObject = json as JObject;
            object value = null;
            if (jsonObject != null)
            {
                value = jsonObject.GetValue(propertyName);
                // For example, if user_name is not found, user-name is tried; every underscore is
                // replaced.
                if (value == null && propertyName.Contains("_"))
                {
                    string propertyNameAlternative = propertyName.Replace("_", "-");
                    value = jsonObject.GetValue(propertyNameAlternative);
                }

                // Primitive tokens are unwrapped to their CLR value, while objects and arrays stay
                // tokens. An input that isn't a JObject gives null.
                if (value is JValue v)
                {
                    value = v.Value;
                }
            }
            return value;
        }

        public static List<T> ToArray<T>(string jsonString)
        {
            return JsonConvert.DeserializeObject<List<T>>(jsonString);
        }
    }
}
