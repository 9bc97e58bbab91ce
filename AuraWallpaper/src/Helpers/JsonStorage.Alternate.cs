/*
 * Reads and writes one object of type T as a JSON file through Newtonsoft.Json; LoadData reads
 * back what StoreData writes.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace AuraWallpaper.Helpers;

public static class JsonStorage<T>
{
    public static T LoadData(string filePath)
    {
        using var reader = File.OpenText(filePath);

        var serializer = new JsonSerializer();

        // A null result, such as a file containing only the JSON literal null, or an object not of
        // type T, is reported as ArgumentNullException.
        if (serializer.Deserialize(reader, typeof(T)) is not T returnData)
            throw new ArgumentNullException("json null/corrupt");

        return returnData;
    }

    public static void StoreData(string filePath, T data)
    {
        var serializer = new JsonSerializer // 创建JsonSerializer对象, 为了设置序列化时的一些Json格式细节.
        {
            Formatting = Formatting.Indented, // 方便查看, 给每个元素设置一个单独行.
            NullValueHandling = NullValueHandling.Include // 空值/默认值也保存到文件.
        };

        // This StreamWriter constructor overwrites any existing file rather than appending.
        using var sw = new StreamWriter(filePath);
        using JsonWriter writer = new JsonTextWriter(sw);
        // 把数据对象按照目标格式输出到目标文件对应的输出流.
        serializer.Serialize(writer, data);
    }
}
