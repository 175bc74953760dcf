// Stand-in for JavaScriptConvert, the old Json.NET name that no served version of
// Newtonsoft.Json has; it hands on to JsonConvert.
using System;

namespace Newtonsoft.Json
{
    internal static class JavaScriptConvert
    {
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static object DeserializeObject(string value, Type type)
        {
            return JsonConvert.DeserializeObject(value, type);
        }
    }
}
