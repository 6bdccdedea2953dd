/*
 * Converts DateTime values for JSON using a culture fixed at construction: en-us by default, or
 * one taken from a school context. ReadJson parses strings with that culture, but WriteJson emits
 * the culture-neutral sortable pattern. Null and DateTime.MinValue stand in for each other in both
 * directions.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace BelraNor
{
    public class JsonDateTimeConverter : Newtonsoft.Json.Converters.DateTimeConverterBase
    {
        private System.Globalization.CultureInfo _cultureInfo;

        public JsonDateTimeConverter()
        {
            _cultureInfo = new System.Globalization.CultureInfo("en-us");
        }

        public JsonDateTimeConverter(clBLL.nP3Engine.SchoolContext schoolContext)
        {
            if (schoolContext != null)
            {
                // pull culture info from culture property first, then from school info
                if (schoolContext.Culture != null && schoolContext.Culture.Culture != null)
                    _cultureInfo = schoolContext.Culture.Culture;

                // The school's app culture name is used only when the context has no culture. A
                // null context leaves _cultureInfo null, so ReadJson then returns MinValue or null
                // for every value.
                if (_cultureInfo == null)
                    _cultureInfo = new System.Globalization.CultureInfo(schoolContext.SchoolInfo.AppCultureName);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null || _cultureInfo == null)
            {
                if (objectType == typeof(DateTime))
                    return DateTime.MinValue;
                return null;
            }

            // Matches a reader that already produced a boxed DateTime, so that value is returned
            // without parsing.
            if (reader.Value is DateTime?)
                return (Nullable<DateTime>) reader.Value;

            return DateTime.Parse(reader.Value.ToString(), _cultureInfo);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // MinValue is written as JSON null, the reverse of ReadJson. Other values use the "s"
            // pattern, yyyy-MM-ddTHH:mm:ss, with no fraction or offset.
            if (value == null || (DateTime) value == DateTime.MinValue)
                writer.WriteValue((DateTime?)null);
            else
                writer.WriteValue(((DateTime) value).ToString("s"));
        }
    }
}
