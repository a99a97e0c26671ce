/*
 * Keeps patches as JSON files under one root folder: a patch list at the root and one numbered
 * folder per patch. LoadPatch reads each of a patch's five files through Load, where a missing or
 * malformed file gives null so the caller's defaults fill in. It then pads the mapping rows and
 * fills empty scale and key lists from the scale library. Saving creates the patch folder first,
 * and every read and write shares one serializer setting.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using QuaneTo.Core.Engine;

namespace QuaneTo.Core.Model;

/// <summary>
/// The patch library on disk: a patch list in Root and one folder per patch holding its
/// options, mapping, scale, quantize and program as JSON files (plus patchInfo.json and loops/).
/// </summary>
public sealed class PatchStore
{
    const string ListFile = "patches.json";
    internal const string OptionsFile = "options.json", DropdownFile = "mapping.json", ScaleFile = "scale.json",
        QuantFile = "quant.json", ProgramFile = "program.json";

    public string Root { get; }

    public PatchStore(string root)
    {
        Root = root;
        Directory.CreateDirectory(root);
    }

    /// <summary>
    /// Invariant culture keeps folder names plain digits on any locale, e.g. id 7 gives Root/7.
    /// </summary>
    public string PatchDir(int id) => Path.Combine(Root, id.ToString(CultureInfo.InvariantCulture));

    public QuaneToPatchesData LoadPatchList()
    {
        var list = Read<QuaneToPatchesData>(Path.Combine(Root, ListFile)) ?? new();
        // A list file holding "patches": null deserializes with a null list, which this turns back
        // into an empty one.
        list.Patches ??= new();
        return list;
    }

    public void SavePatchList(QuaneToPatchesData list) => Write(Path.Combine(Root, ListFile), list);

    /// <summary>Missing files give defaults; the scale library supplies the scale and key lists.</summary>
    public Patch LoadPatch(int id, ScaleLibrary scales)
    {
        var dropdown = Load<DropdownData>(id, DropdownFile) ?? new();
        dropdown.Normalize();
        var scale = Load<ScaleKeyData>(id, ScaleFile) ?? new();
        // The pattern catches both a null list and an empty one.
        if (scale.Scales is not { Count: > 0 }) scale.Scales = scales.ScaleTypes.ToList();
        if (scale.Keys is not { Count: > 0 }) scale.Keys = scales.Keys.ToList();
        return new Patch
        {
            Options = Load<HostOptions>(id, OptionsFile) ?? new(),
            Dropdown = dropdown,
            Scale = scale,
            Quant = Load<MidiQuantData>(id, QuantFile) ?? new(),
            Program = Load<ProgramData>(id, ProgramFile) ?? new(),
        };
    }

    public void SaveOptions(int id, HostOptions o) => Save(id, OptionsFile, o);
    public void SaveDropdown(int id, DropdownData d) => Save(id, DropdownFile, d);
    public void SaveScale(int id, ScaleKeyData s) => Save(id, ScaleFile, s);
    public void SaveQuant(int id, MidiQuantData q) => Save(id, QuantFile, q);
    public void SaveProgram(int id, ProgramData p) => Save(id, ProgramFile, p);

    internal T? Load<T>(int id, string file) where T : class => Read<T>(Path.Combine(PatchDir(id), file));

    internal void Save<T>(int id, string file, T value)
    {
        // Creating the folder first lets the first save to a new id succeed without setup.
        Directory.CreateDirectory(PatchDir(id));
        Write(Path.Combine(PatchDir(id), file), value);
    }

    /// <summary>A missing or unreadable file gives null, so the caller's defaults apply.</summary>
    static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        // Only JsonException is caught, so an I/O error while reading still throws; a file holding
        // just null also yields null.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json); }
        catch (JsonException) { return null; }
    }

    static void Write<T>(string path, T value) => File.WriteAllText(path, JsonSerializer.Serialize(value, Json));

    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>One patch as loaded from its folder.</summary>
    public sealed class Patch
    {
        public HostOptions Options { get; set; } = new();
        public DropdownData Dropdown { get; set; } = new();
        public ScaleKeyData Scale { get; set; } = new();
        public MidiQuantData Quant { get; set; } = new();
        public ProgramData Program { get; set; } = new();
    }
}
