/*
 * Reads and writes one value of type T as a JSON file with a default Newtonsoft serializer;
 * StoreData writes indented JSON that keeps null members, and LoadData reads it back.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace AuraWallpaper.Helpers
{
    public static class JsonStorage<T>
    {
        public static T LoadData(string filePath)
        {
            using (StreamReader reader = File.OpenText(filePath))
            {
                var serializer = new JsonSerializer();
                var data = (T)serializer.Deserialize(reader, typeof(T));
                // A file holding the JSON literal null deserializes to null and throws here
                // instead of being returned.
                if (data == null)
                    throw new ArgumentNullException("json null/corrupt");
                return data;
            }
        }
        public static void StoreData(string filePath, T data)
        {
            var serializer = new JsonSerializer();
            serializer.Formatting = Newtonsoft.Json.Formatting.Indented;
            serializer.NullValueHandling = NullValueHandling.Include;
            // StreamWriter replaces any existing file at the path.
            using (StreamWriter sw = new StreamWriter(filePath))
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                serializer.Serialize(writer, data);
            }
        }
    }
}
