// Stand-in for the platform's utility classes, with only the members the service layer calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Kingdee.BOS.Core;

namespace Kingdee.BOS.Util
{
    /// <summary>Guids that sort in the order they are made.</summary>
    public static class SequentialGuid
    {
        private static long last;

        public static Guid NewGuid()
        {
            long ticks = Math.Max(DateTime.UtcNow.Ticks, System.Threading.Interlocked.Increment(ref last));
            System.Threading.Interlocked.Exchange(ref last, ticks);
            byte[] bytes = Guid.NewGuid().ToByteArray();
            byte[] stamp = BitConverter.GetBytes(ticks);
            Array.Reverse(stamp);
            Array.Copy(stamp, 0, bytes, 10, 6);
            return new Guid(bytes);
        }
    }

    public static class ObjectUtils
    {
        /// <summary>A deep copy of a serializable object.</summary>
        public static object CreateCopy(object source)
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
        }

        /// <summary>Null, DBNull, blank text or an empty collection.</summary>
        public static bool IsNullOrEmptyOrWhiteSpace(this object value)
        {
            var collection = value as ICollection;
            if (collection != null)
            {
                return collection.Count == 0;
            }
            return value == null || value is DBNull || string.IsNullOrWhiteSpace(value.ToString());
        }

        /// <summary>Null, DBNull or empty text.</summary>
        public static bool IsNullOrEmpty(object value)
        {
            return value == null || value is DBNull || value.ToString().Length == 0;
        }

        public static long Object2Int64(object value, long defaultValue)
        {
            long result;
            return value != null && long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        public static int Object2Int(object value, int defaultValue)
        {
            int result;
            return value != null && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        /// <summary>The object a binary-serialized byte array holds.</summary>
        public static object GetObject(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(stream);
            }
        }
    }

    public static class StringUtils
    {
        /// <summary>
        /// The table expression over an array parameter: type 1 numbers, 2 strings, 3 unicode
        /// strings; the single column is FID.
        /// </summary>
        public static string GetSqlWithCardinality(int count, string paramName, int type, bool distinct)
        {
            return string.Format("(SELECT /*+ cardinality(b {0}) */ {1}FID FROM TABLE(fn_StrSplit({2},',',{3})) b)", count, distinct ? "DISTINCT " : "", paramName, type);
        }

        /// <summary>The table expression over an array parameter of numbers.</summary>
        public static string GetSqlWithCardinality(int count, string paramName)
        {
            return GetSqlWithCardinality(count, paramName, 1, false);
        }

        public static bool EqualsIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetSqlWithCardinality(int count, string paramName, WrapType wrapType, bool distinct)
        {
            return GetSqlWithCardinality(count, paramName, 2, distinct);
        }

        public static string SubStr(string value, int start, int length)
        {
            if (string.IsNullOrEmpty(value) || start >= value.Length)
            {
                return string.Empty;
            }
            return value.Substring(start, Math.Min(length, value.Length - start));
        }

        public static bool IsEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>JSON text as an array: inner arrays come back as object[], objects as dictionaries.</summary>
        public static Kingdee.BOS.JSON.JSONArray ToJSONArray(this string json)
        {
            var array = new Kingdee.BOS.JSON.JSONArray();
            foreach (var token in Newtonsoft.Json.Linq.JArray.Parse(json))
            {
                array.Add(FromToken(token));
            }
            return array;
        }

        private static object FromToken(Newtonsoft.Json.Linq.JToken token)
        {
            var jarray = token as Newtonsoft.Json.Linq.JArray;
            if (jarray != null)
            {
                return jarray.Select(FromToken).ToArray();
            }
            var jobject = token as Newtonsoft.Json.Linq.JObject;
            if (jobject != null)
            {
                return jobject.Properties().ToDictionary(p => p.Name, p => FromToken(p.Value));
            }
            return ((Newtonsoft.Json.Linq.JValue)token).Value;
        }

        public static T DeserializeObject<T>(this string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
        }

        public static bool IsInt(string value)
        {
            int result;
            return int.TryParse(value, out result);
        }
    }

    public enum WrapType
    {
        Bracket = 1,
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmptyOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNumeric(this string value)
        {
            decimal number;
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out number);
        }
    }

    public enum RoundMode
    {
        MidpointRounding = 0,
    }

    public static class MathUtil
    {
        public static decimal Round(decimal value, int decimals, RoundMode mode)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }

        public static double Round(double value, int decimals)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }
    }

    public static class DateTimeFormatUtils
    {
        /// <summary>A date the database can hold (not the empty default).</summary>
        public static bool IsValidDate(DateTime value)
        {
            return value > new DateTime(1753, 1, 1);
        }

        public static DateTime BeginDateTimeOfDay(DateTime value)
        {
            return value.Date;
        }

        public static DateTime EndDateTimeOfDay(DateTime value)
        {
            return value.Date.AddDays(1).AddSeconds(-1);
        }

        public static DateTime ToDateTime(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        public static DateTime ToDateTime(string value, string format)
        {
            return DateTime.ParseExact(value, format, CultureInfo.InvariantCulture);
        }
    }

    public static class CommonUtil
    {
        public static string GetTypeKeyConfig(string key)
        {
            return HostConfig.Get(key);
        }
    }

    public static class PathUtils
    {
        /// <summary>The site-relative path of a file under a folder of the web server.</summary>
        public static string GetServerPath(string folder, string file)
        {
            return folder.TrimEnd('/') + "/" + file.TrimStart('/');
        }

        public static string UrlEncode(string text)
        {
            return Uri.EscapeDataString(text ?? string.Empty);
        }

        /// <summary>The name with the characters a file name may not hold replaced by '_'.</summary>
        public static string GetValidFileName(string name)
        {
            return string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        }

        /// <summary>The folder a key names (setting TempFilePath for the temp-file folder), with the path appended.</summary>
        public static string GetPhysicalPath(string key, string path)
        {
            string root = HostConfig.Get(key) ?? Path.Combine(Path.GetTempPath(), "kds-" + key);
            Directory.CreateDirectory(root);
            return string.IsNullOrEmpty(path) ? root : Path.Combine(root, path);
        }
    }

    public static class CultureInfoUtils
    {
        public static void SetCurrentLanguage(Context ctx)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(ctx.UserLocale.LCID);
        }
    }

    public static class RecursionLimitUtils
    {
        /// <summary>Counts one more level of a recursion and stops it past the limit.</summary>
        public static void Run(ref int depth, int limit, string name)
        {
            if (++depth > limit)
            {
                throw new InvalidOperationException(name + " recursed deeper than " + limit);
            }
        }
    }

    public static class ListUtils
    {
        public static bool IsEmpty(IEnumerable list)
        {
            return list == null || !list.GetEnumerator().MoveNext();
        }
    }

    public static class CacheUtil
    {
        private static readonly Dictionary<string, object> cache = new Dictionary<string, object>();

        private static readonly Dictionary<string, DateTime> expiries = new Dictionary<string, DateTime>();

        public static object GetCache(string dbId, string region, string key)
        {
            lock (cache)
            {
                object value;
                DateTime expiry;
                string id = dbId + "/" + region + "/" + key;
                if (expiries.TryGetValue(id, out expiry) && expiry <= DateTime.Now)
                {
                    cache.Remove(id);
                    expiries.Remove(id);
                }
                return cache.TryGetValue(id, out value) ? value : null;
            }
        }

        /// <summary>Keeps the value for the given time.</summary>
        public static void SetCache(string dbId, string region, string key, object value, TimeSpan lifetime)
        {
            lock (cache)
            {
                cache[dbId + "/" + region + "/" + key] = value;
                expiries[dbId + "/" + region + "/" + key] = DateTime.Now + lifetime;
            }
        }

        public static void SetCache(string dbId, string region, string key, object value)
        {
            lock (cache)
            {
                cache[dbId + "/" + region + "/" + key] = value;
                expiries.Remove(dbId + "/" + region + "/" + key);
            }
        }
    }

    /// <summary>Deflate compression of stored contents.</summary>
    public class KDZipLib
    {
        public byte[] Zip(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var zip = new DeflateStream(output, CompressionMode.Compress))
                {
                    zip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>Unzips base64 text that Zip wrote.</summary>
        public byte[] UnZipText(string text)
        {
            return UnZip(Convert.FromBase64String(text));
        }

        public byte[] UnZip(byte[] data)
        {
            using (var input = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                input.CopyTo(output);
                return output.ToArray();
            }
        }
    }

    public static class EnumExtensions
    {
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attr = field == null ? null : field.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            return attr == null ? value.ToString() : attr.Description;
        }
    }
}

namespace Kingdee.BOS.Core
{
    public static class KeyConst
    {
        public const string TEMPFILEPATH = "TempFilePath";
    }
}
