/*
 * Saves named draft slots, each a list of section keys, to drafts.json under
 * LocalApplicationData\QuabeZo. Every call reads the whole file again.
 */
using System.Text.Json;

namespace QuabeZo.Services;

public static class DraftStorageService
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuabeZo", "drafts.json");

    public static Dictionary<string, List<string>> LoadAll()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new Dictionary<string, List<string>>();
            // A missing, unreadable or invalid file yields an empty dictionary.
            return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, List<string>>();
        }
        catch
        {
            return new Dictionary<string, List<string>>();
        }
    }

    public static bool SaveSlot(string slotName, IEnumerable<string> keys)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Read-modify-write: other slots are kept and this slot is replaced; if the existing
            // file is unreadable, those other slots are lost on save.
            var all = LoadAll();
            // Keys are deduplicated case-insensitively, keeping the first spelling.
            all[slotName] = keys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// An unknown slot returns an empty list.
    /// </summary>
    public static List<string> LoadSlot(string slotName) =>
        LoadAll().TryGetValue(slotName, out var list) ? list : new List<string>();
}
