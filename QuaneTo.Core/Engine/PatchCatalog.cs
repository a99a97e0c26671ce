using System.IO;
using QuaneTo.Core.Model;

namespace QuaneTo.Core.Engine;

/// <summary>A patch's published metadata, kept as patchInfo.json in its folder.</summary>
public static class PatchCatalog
{
    const string MetaFile = "patchInfo.json";

    /// <summary>Defaults when the patch has no meta file yet.</summary>
    public static PatchMeta LoadMeta(PatchStore store, int id) => store.Load<PatchMeta>(id, MetaFile) ?? new();

    public static void SaveMeta(PatchStore store, int id, PatchMeta meta) => store.Save(id, MetaFile, meta);

    public static PatchSummary Summary(PatchStore store, PatchInfo info)
    {
        var meta = LoadMeta(store, info.Id);
        var mapping = store.Load<DropdownData>(info.Id, PatchStore.DropdownFile) ?? new();
        mapping.Normalize();
        return new PatchSummary(info.Id, info.Name, meta.Description, meta.Author, meta.Icon, meta.Published,
                                PatchSensors.Of(mapping));
    }
}

/// <summary>Where a patch's own files travel with it.</summary>
public static class PatchTransfer
{
    /// <summary>The loops a patch imported live in its folder's loops/ sub-folder.</summary>
    public static string LoopDir(PatchStore store, int patchId) => Path.Combine(store.PatchDir(patchId), "loops");
}

/// <summary>A whole patch in one object: name, meta, scale, options and mapping (a piece's base, a scene's or a role's patch).</summary>
public sealed class PatchBundle
{
    public string Name { get; set; } = "";
    public PatchMeta Meta { get; set; } = new();
    public ScaleKeyData Scale { get; set; } = new();
    public HostOptions Options { get; set; } = new();
    public DropdownData Mapping { get; set; } = new();
}
