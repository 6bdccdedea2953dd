/*
 * A Json.NET contract resolver that makes members named CalendarType or TwoDigitYearMax read-only
 * and renames Timezone to DatabaseTimezone in JSON. All other members and names keep the default
 * behavior.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Xml.Serialization;
using BelraNor.RE7DataObjects;

namespace BelraNor
{
    public class SchoolContextContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Create the Json properties
        /// </summary>
        /// <param name="member"></param>
        /// <param name="memberSerialization"></param>
        /// <returns></returns>
        protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
        {            
            JsonProperty property = base.CreateProperty(member, memberSerialization);

            // Only Writable changes, so these members are still serialized. Their values in
            // incoming JSON are skipped on deserialization.
            if (ReadOnlyValue(member))
            {
                property.Writable = false;
            }

            return property;
        }

        /// <summary>
        /// Determine whether the property is readonly
        /// </summary>
        /// <param name="member"></param>
        /// <returns></returns>
        private static bool ReadOnlyValue(System.Reflection.MemberInfo member)
        {
            // The match is by member name alone and is case-sensitive, so same-named members on
            // any type are affected.
            switch (member.Name)
            {
                case "CalendarType":
                    return true;
                case "TwoDigitYearMax":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resolve the Json property names
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        protected override string ResolvePropertyName(string propertyName)
        {
            // For example, a Timezone property is written under the key DatabaseTimezone and read
            // back from it.
            switch (propertyName)
            {
                case "Timezone":
                    return "DatabaseTimezone";             
                default:
                    return base.ResolvePropertyName(propertyName);
            }
        }
    }
}
