/*
 * Loads and saves notes and paper settings as JSON files in one folder, through static Read and
 * Write helpers that TimetableStore also calls. A missing file gives an empty list or default
 * settings. A file that fails to parse, or parses to null, becomes an InvalidDataException naming
 * what was being read.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Dradarex.Core;

/// <summary>挂挂在本机数据文件夹中的存储。</summary>
public sealed class DataStore(string directory)
{
    /// <summary>Shared by the stores, export and the bridge; Chinese is written as is.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    private readonly string notesPath = Path.Combine(directory, "notes.json");

    public List<Note> LoadNotes() => File.Exists(notesPath) ? Read<List<Note>>(notesPath, "记事") : [];

    public void SaveNotes(List<Note> notes) => Write(notesPath, notes);

    private readonly string papersPath = Path.Combine(directory, "papers.json");

    public PaperSettings LoadPaperSettings() => File.Exists(papersPath) ? Read<PaperSettings>(papersPath, "论文简报设置") : new PaperSettings();

    public void SavePaperSettings(PaperSettings settings) => Write(papersPath, settings);

    internal static T Read<T>(string path, string what)
    {
        // A literal null in the file deserializes to null, so it is turned into a JsonException
        // here and gets the same damaged-file message.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? throw new JsonException(); }
        catch (JsonException) { throw new InvalidDataException($"{what}文件已损坏，无法读取：{path}"); }
    }

    internal static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions));
    }
}
