/*
 * Reads enum values from JSON strings case-insensitively, treating spaces in the text as
 * underscores.
 */
namespace Ixtelin.BigData
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System;

    class SpaceAwareStringEnumConverter : StringEnumConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType,
       object existingValue, JsonSerializer serializer)
        {
            string str = (string)reader.Value;
            // For example, "not logged in" matches a member named Not_Logged_In.
            str = str.Replace(' ', '_');
            return Enum.Parse(objectType, str, true);
        }
    }
}
