/*
 * Converts request and response data between JSON text and the loose dictionaries the services
 * use, and reads typed values, points and vectors from them. The getters return a fallback or an
 * empty collection for missing or null keys. The point, vector and element id readers instead
 * throw McpException with E_INVALID_ARGUMENT. Points cross the boundary in millimetres and are
 * converted to and from model units through Units, while vectors pass through unscaled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;
using MstMcp.Model;

namespace MstMcp.Bridge
{
    public static class JsonUtil
    {
        /// <summary>
        /// One shared serializer with a 64 MiB text limit and a nesting depth of 256.
        /// </summary>
        private static readonly JavaScriptSerializer s_serializer = new JavaScriptSerializer
        {
            MaxJsonLength = 64 * 1024 * 1024,
            RecursionLimit = 256
        };

        public static Dictionary<string, object> DeserializeObject(string json)
        {
            // JavaScriptSerializer yields a dictionary for a JSON object and an array for a JSON
            // array, so a top-level array or scalar is rejected here.
            Dictionary<string, object> d = s_serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (d == null) throw new McpException("E_PROTOCOL", "JSON object expected");
            return d;
        }

        public static string Serialize(object value)
        {
            return s_serializer.Serialize(value);
        }

        public static Dictionary<string, object> GetDict(Dictionary<string, object> dict, string key)
        {
            // Returns a new empty dictionary, never null, when the key is missing, null or not an
            // object.
            if (dict == null) return new Dictionary<string, object>();
            object v;
            if (!dict.TryGetValue(key, out v) || v == null) return new Dictionary<string, object>();
            return v as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static List<object> GetList(Dictionary<string, object> dict, string key)
        {
            List<object> result = new List<object>();
            if (dict == null) return result;
            object v;
            if (!dict.TryGetValue(key, out v) || v == null) return result;
            System.Collections.IEnumerable enumerable = v as System.Collections.IEnumerable;
            // A string is itself enumerable over its characters, so it is excluded and gives an
            // empty list.
            if (enumerable == null || v is string) return result;
            foreach (object item in enumerable) result.Add(item);
            return result;
        }

        public static List<string> GetStringList(Dictionary<string, object> dict, string key)
        {
            List<string> result = new List<string>();
            foreach (object item in GetList(dict, key))
            {
                // Null entries are dropped and numbers are converted with the invariant culture,
                // so [12, null, 1.5] gives "12" and "1.5".
                if (item != null) result.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
            }
            return result;
        }

        public static string GetString(Dictionary<string, object> dict, string key, string fallback)
        {
            if (dict == null) return fallback;
            object v;
            if (!dict.TryGetValue(key, out v) || v == null) return fallback;
            // Non-string values are converted, so a number 7 returns "7" rather than the fallback.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static double GetDouble(Dictionary<string, object> dict, string key, double fallback)
        {
            if (dict == null) return fallback;
            object v;
            if (!dict.TryGetValue(key, out v) || v == null) return fallback;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        public static int GetInt(Dictionary<string, object> dict, string key, int fallback)
        {
            if (dict == null) return fallback;
            object v;
            if (!dict.TryGetValue(key, out v) || v == null) return fallback;
            // Convert.ToInt32 rounds a double to the nearest even integer, so 2.5 gives 2 and 3.5
            // gives 4. A value outside int range or a non-numeric string gives the fallback.
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        public static bool GetBool(Dictionary<string, object> dict, string key, bool fallback)
        {
            if (dict == null) return fallback;
            object v;
            if (!dict.TryGetValue(key, out v) || v == null) return fallback;
            // Accepts true or false in any letter case, and numbers, where non-zero is true. Other
            // text such as "yes" returns the fallback.
            try { return Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        public static bool Has(Dictionary<string, object> dict, string key)
        {
            // A key set to null counts as absent.
            return dict != null && dict.ContainsKey(key) && dict[key] != null;
        }

        public static DPoint3d GetPoint(Dictionary<string, object> dict, string key)
        {
            object v;
            if (dict == null || !dict.TryGetValue(key, out v) || v == null) throw new McpException("E_INVALID_ARGUMENT", "missing point: " + key);
            return ToPoint(v);
        }

        public static DPoint3d ToPoint(object value)
        {
            List<double> nums = ToDoubleList(value);
            if (nums.Count < 2) throw new McpException("E_INVALID_ARGUMENT", "point requires at least x,y");
            // A missing z is 0 and entries past the third are ignored, so [10, 20] in millimetres
            // becomes (10, 20, 0) before conversion to model units.
            double z = nums.Count > 2 ? nums[2] : 0;
            return new DPoint3d(Units.MmToUor(nums[0]), Units.MmToUor(nums[1]), Units.MmToUor(z));
        }

        public static DVector3d GetVector(Dictionary<string, object> dict, string key)
        {
            object v;
            if (dict == null || !dict.TryGetValue(key, out v) || v == null) throw new McpException("E_INVALID_ARGUMENT", "missing vector: " + key);
            return ToVector(v);
        }

        public static DVector3d ToVector(object value)
        {
            List<double> nums = ToDoubleList(value);
            if (nums.Count < 2) throw new McpException("E_INVALID_ARGUMENT", "vector requires at least x,y");
            double z = nums.Count > 2 ? nums[2] : 0;
            // Unlike ToPoint, the components are not converted to model units.
            return new DVector3d(nums[0], nums[1], z);
        }

        public static List<DPoint3d> ToPointList(object value)
        {
            List<DPoint3d> result = new List<DPoint3d>();
            System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
            if (enumerable == null || value is string) throw new McpException("E_INVALID_ARGUMENT", "point array expected");
            // Each item must itself be a number array of at least two values.
            foreach (object item in enumerable) result.Add(ToPoint(item));
            return result;
        }

        public static List<double> ToDoubleList(object value)
        {
            List<double> result = new List<double>();
            System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
            if (enumerable == null || value is string) throw new McpException("E_INVALID_ARGUMENT", "number array expected");
            foreach (object item in enumerable)
            {
                try { result.Add(Convert.ToDouble(item, CultureInfo.InvariantCulture)); }
                catch { throw new McpException("E_INVALID_ARGUMENT", "number array contains non-number"); }
            }
            return result;
        }

        public static double[] PointToArray(DPoint3d p)
        {
            return new double[] { Units.UorToMm(p.X), Units.UorToMm(p.Y), Units.UorToMm(p.Z) };
        }

        public static double[] VectorToArray(DVector3d v)
        {
            return new double[] { v.X, v.Y, v.Z };
        }

        public static double[][] RangeToArray(DRange3d range)
        {
            return new double[][] { PointToArray(range.Low), PointToArray(range.High) };
        }

        public static ElementId ParseElementId(string text)
        {
            ulong value;
            // Accepts only a non-negative decimal integer within ulong range, with surrounding
            // whitespace allowed. "123" parses, while "abc" or "-1" throws.
            if (!ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                throw new McpException("E_INVALID_ARGUMENT", "invalid elementId: " + text);
            return new ElementId(ref value);
        }

        public static string ElementIdToString(ElementId id)
        {
            return id.ToString();
        }

        public static string LevelIdToString(LevelId id)
        {
            return id.ToString();
        }
    }
}
