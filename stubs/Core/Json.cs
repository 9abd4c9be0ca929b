// Stand-in for the platform's JSON objects: an ordered name/value map and an array, written out
// as JSON text.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Kingdee.BOS.JSON
{
    public class JSONObject : Dictionary<string, object>
    {
        public static JSONObject Parse(string json)
        {
            return JsonConvert.DeserializeObject<JSONObject>(json);
        }

        /// <summary>The value under the key as T; the default when it is missing or does not convert.</summary>
        public bool TryGetValue<T>(string key, T defaultValue, out T value)
        {
            object raw;
            value = defaultValue;
            if (!TryGetValue(key, out raw) || raw == null)
            {
                return false;
            }
            try
            {
                value = raw is T ? (T)raw : (T)System.Convert.ChangeType(raw, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (System.Exception e) when (e is System.FormatException || e is System.InvalidCastException || e is System.OverflowException)
            {
                return false;
            }
        }

        public string ToJSONString()
        {
            return ToString();
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public static class KDObjectConverter
    {
        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }

    public static class JSONExtensions
    {
        public static JSONObject ToJSONObject(this string json)
        {
            return KDObjectConverter.DeserializeObject<JSONObject>(json);
        }
    }

    public class JSONArray : List<object>
    {
        public string ToJSONString()
        {
            return ToString();
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.ControlElement
{
    using Kingdee.BOS.JSON;

    /// <summary>A panel of a form's layout; CreateControl gives its client description.</summary>
    public class PanelAppearance
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public int Dock { get; set; }

        public JSONObject CreateControl()
        {
            return new JSONObject { { "xtype", "kdpanel" }, { "id", Id }, { "key", Key }, { "dock", Dock.ToString() } };
        }
    }
}
