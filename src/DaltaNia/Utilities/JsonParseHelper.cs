/*
 * Wraps DataContractJsonSerializer so that converting between JSON text and objects reports
 * success as a bool instead of throwing. Each direction has a plain overload and one that takes
 * serializer settings, and both follow the same steps.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DaltaNia.Utilities
{
    static class JsonParseHelper
    {
        /// <summary>
        /// 将Json字符串 反序列化为实例
        /// </summary>
        public static bool Deserialize<T>(string json, out T result)
        {
            // result holds default(T) whenever false is returned.
            result = default(T);
            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                // The JSON text is read as UTF-8 bytes; a null json makes GetBytes throw, and the
                // catch turns that into false.
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    object obj = ser.ReadObject(ms);
                    // A read object that is not a T fails here. The JSON literal null reads as
                    // null, which is not a T, so it returns false even when T is a reference type.
                    if (obj is T)
                    {
                        result = (T)obj;
                        return true;
                    }
                }
            }
            catch
            {
                //ignore
            }

            return false;
        }

        /// <summary>
        /// 将Json字符串 反序列化为实例
        /// </summary>
        public static bool Deserialize<T>(string json, DataContractJsonSerializerSettings settings, out T result)
        {
            // Takes the same path as the overload above, with the settings passed to the
            // serializer.
            result = default(T);
            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), settings);
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    object obj = ser.ReadObject(ms);
                    if (obj is T)
                    {
                        result = (T)obj;
                        return true;
                    }
                }
            }
            catch
            {
                //ignore
            }

            return false;
        }

        /// <summary>
        /// 将实例 序列化为Json字符串
        /// </summary>
        public static bool Serialize<T>(T obj, out string json)
        {
            // json stays empty whenever false is returned, including when WriteObject throws for a
            // type the serializer cannot handle.
            json = string.Empty;
            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream ms = new MemoryStream())
                {
                    ser.WriteObject(ms, obj);
                    // Writing leaves the stream at its end; rewinding to zero lets the reader
                    // return what was written instead of an empty string.
                    ms.Position = 0;
                    using (StreamReader reader = new StreamReader(ms))
                    {
                        json = reader.ReadToEnd();
                        return true;
                    }
                }
            }
            catch
            {
                //ignore
            }
            return false;
        }

        /// <summary>
        /// 将实例 序列化为Json字符串
        /// </summary>
        public static bool Serialize<T>(T obj, DataContractJsonSerializerSettings settings, out string json)
        {
            json = string.Empty;
            try
            {
                // Takes the same steps as the plain Serialize, with the settings applied to the
                // serializer.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), settings);
                using (MemoryStream ms = new MemoryStream())
                {
                    ser.WriteObject(ms, obj);
                    ms.Position = 0;
                    using (StreamReader reader = new StreamReader(ms))
                    {
                        json = reader.ReadToEnd();
                        return true;
                    }
                }
            }
            catch
            {
                //ignore
            }
            return false;
        }
    }
}
