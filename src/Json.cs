/*
 * JSON text to and from plain values, through JavaScriptSerializer. Objects come back as
 * Dictionary<string, object> and arrays as List<object>, which is what MainForm reads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace SelvaRa
{
    static class Json
    {
        public static object Parse(string text)
        {
            return Lists(new JavaScriptSerializer().DeserializeObject(text));
        }

        public static string Write(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        static object Lists(object value)
        {
            if (value is object[] array) return array.Select(Lists).ToList();
            if (value is Dictionary<string, object> obj)
                foreach (string key in obj.Keys.ToList()) obj[key] = Lists(obj[key]);
            return value;
        }
    }
}
