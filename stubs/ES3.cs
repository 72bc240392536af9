// Stand-in for Easy Save 3: values kept in memory per file and key; loading a missing key throws.
using System.Collections.Generic;

public static class ES3
{
    private static readonly Dictionary<string, Dictionary<string, object>> Files = [];

    public static void Save<T>(string key, T value, string filePath)
    {
        if (!Files.TryGetValue(filePath, out Dictionary<string, object> file)) Files[filePath] = file = [];
        file[key] = value;
    }

    public static T Load<T>(string key, string filePath) =>
        Files.TryGetValue(filePath, out Dictionary<string, object> file) && file.TryGetValue(key, out object value)
            ? (T)value : throw new KeyNotFoundException($"Key \"{key}\" was not found in file \"{filePath}\".");

    public static bool KeyExists(string key, string filePath) => Files.TryGetValue(filePath, out Dictionary<string, object> file) && file.ContainsKey(key);
}
