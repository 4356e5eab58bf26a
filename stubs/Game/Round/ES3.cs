// Game stand-in (the save library): keys kept in a real JSON file per save file name, in the game folder's Saves directory. A plain stand-in, not the library.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class ES3
{
    static string PathOf(string filePath) => Path.Combine(BepInEx.Paths.GameRootPath, "Saves", filePath);

    static JsonObject Read(string filePath)
    {
        string path = PathOf(filePath);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
    }

    static void Write(string filePath, JsonObject data)
    {
        string path = PathOf(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        JsonObject data = Read(filePath);
        data[key] = JsonSerializer.SerializeToNode(value);
        Write(filePath, data);
    }

    /// <summary>The key's value, or defaultValue when the file or key is missing.</summary>
    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        JsonObject data = Read(filePath);
        return data.TryGetPropertyValue(key, out JsonNode node) && node != null ? node.Deserialize<T>() : defaultValue;
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        JsonObject data = Read(filePath);
        if (data.Remove(key)) Write(filePath, data);
    }
}
