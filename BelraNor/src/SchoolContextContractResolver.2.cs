/*
 * Adjusts Json.NET's default contract resolution in two ways. Members named CalendarType or
 * TwoDigitYearMax are marked non-writable, so deserialization reads past their values and leaves
 * them unchanged. A property named Timezone is written and read under the JSON name
 * DatabaseTimezone.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace BelraNor
{
    public class SchoolContextContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);

            if (ReadOnlyValue(member))
                prop.Writable = false;

            return prop;
        }

        private static bool ReadOnlyValue(MemberInfo member)
        {
            switch (member.Name)
            {
                case "CalendarType":
                case "TwoDigitYearMax":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only the exact, case-sensitive name Timezone is renamed. Every other name falls through
        /// to the default resolution.
        /// </summary>
        protected override string ResolvePropertyName(string propertyName)
        {
            if (propertyName == "Timezone")
                return "DatabaseTimezone";

            return base.ResolvePropertyName(propertyName);
        }
    }
}
