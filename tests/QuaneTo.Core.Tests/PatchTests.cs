/*
 * Tests patch storage and editing through PatchStore, StarterPatches and QuaneToEngine, in a
 * temporary directory with a stub MIDI device. Each Engine() call builds a new engine on a new
 * PatchStore over the same directory, so a later engine reads what an earlier one saved. Engines
 * are kept in a list so Dispose can close them before it removes the directory.
 */
using QuaneTo.Core;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Model;
using StubMidi;
using Xunit;

namespace QuaneTo.Core.Tests;

public sealed class PatchTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own directory.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("qt-patch").FullName;
    /// <summary>
    /// Records the messages sent to it, which is how the program change is checked.
    /// </summary>
    readonly MidiDevice _midi = new();
    readonly List<QuaneToEngine> _engines = new();

    /// <summary>
    /// Engines are disposed before the directory is deleted.
    /// </summary>
    public void Dispose() { _engines.ForEach(e => e.Dispose()); Directory.Delete(_dir, true); }

    QuaneToEngine Engine()
    {
        var e = new QuaneToEngine(new PatchStore(_dir), _midi, new Log { WriteToConsole = false });
        _engines.Add(e);
        return e;
    }

    [Fact]
    public void StartersReplaceTheLonePatch0_OnceOnly_AndTheEngineOpensTiltPad()
    {
        var store = new PatchStore(_dir);
        // A new engine selecting patch 0 leaves a store holding only "Patch0", which SeedIfEmpty
        // treats as empty; the second call finds it seeded.
        Engine().SelectPatch(0);                        // a fresh install saves only "Patch0"
        Assert.True(StarterPatches.SeedIfEmpty(store, new ScaleLibrary()));
        Assert.False(StarterPatches.SeedIfEmpty(store, new ScaleLibrary()));
        var e = Engine();
        // The starters take over id 0, so a new engine opens "Tilt Pad".
        Assert.Equal((0, "Tilt Pad"), (e.PatchId, e.PatchList.SelectedPatchName));
        Assert.True(e.PatchList.Patches.Count > 20);
        Assert.Equal(e.PatchList.Patches.Count, e.PatchList.Patches.Select(p => p.Id).Distinct().Count());
        Assert.Equal(ScaleMode.Snap, e.Patch.Options.ScaleMode);
        Assert.False(e.Patch.Options.SendToMidiPort);
        var card = e.CurrentSummary();
        Assert.Equal("QuaneTo", card.Author);
        Assert.Equal(new[] { SensorType.Gyro }, card.Sensors);
    }

    [Fact]
    public void UsedStoreIsNotSeeded_AndCatchUpSkipsNamesAlreadyThere()
    {
        var store = new PatchStore(_dir);
        store.SavePatchList(new QuaneToPatchesData { Patches = [new() { Id = 7, Name = "Shake Drums" }] });
        Assert.False(StarterPatches.SeedIfEmpty(store, new ScaleLibrary()));
        Assert.Single(store.LoadPatchList().Patches);
        // AddNew reports true when it adds starters; the name already present stays single, and
        // the added ones get ids above the existing 7.
        Assert.True(StarterPatches.AddNew(store, new ScaleLibrary()));
        var list = store.LoadPatchList().Patches;
        Assert.Single(list, p => p.Name == "Shake Drums");
        Assert.All(list.Where(p => p.Name != "Shake Drums"), p => Assert.True(p.Id > 7));
    }

    [Fact]
    public void PatchEditsAreSavedAndReloadFromDisk()
    {
        var e = Engine();
        int id = e.AddPatch("Bass");
        Assert.Equal(1, id);                            // one above the default Patch0
        e.UpdateRow(0, "input", "Compass North");
        // "x" is not a number, 200 is above the MIDI note range, and the second 36 is a repeat,
        // leaving [36, 38].
        e.UpdateRow(0, "pads", "36, x,200,38,36");     // invalid and repeated pads dropped
        e.UpdateRow(0, "colour", "red");                // unknown field: ignored
        e.SetScale("Dorian Mode");
        e.SetScale("No Such Scale");                    // unknown scale: ignored
        e.SetKey("D");
        e.SetQuant(6);
        e.SetProgram(5);
        e.RenamePatch(id, "  Deep Bass ");
        // 0xC0 is a program change on the first MIDI channel, here to program 5.
        Assert.Contains(_midi.Sent, m => m is [0xC0, 5]);
        // A fresh store reads from disk, proving that every edit above was saved.
        var store = new PatchStore(_dir);
        var p = store.LoadPatch(id, new ScaleLibrary());
        Assert.Equal("Compass North", p.Dropdown.Rows[0].Input);
        Assert.Equal(new[] { 36, 38 }, p.Dropdown.Rows[0].Pads!);
        Assert.Equal(("Dorian Mode", "D", 6, 5), (p.Scale.SelectedScale, p.Scale.SelectedKey, p.Quant.SelectedQuantLevel, p.Program.SelectedPatch));
        Assert.Equal(DropdownData.Slots, p.Dropdown.Rows.Count);
        // Only the broken scale file falls back to its default (Major).
        File.WriteAllText(Path.Combine(store.PatchDir(id), "scale.json"), "{ not json");   // a broken file gives defaults
        Assert.Equal("Major", store.LoadPatch(id, new ScaleLibrary()).Scale.SelectedScale);
        // A new engine reopens the last selected patch under its trimmed new name.
        var again = Engine();
        Assert.Equal((id, "Deep Bass"), (again.PatchId, again.PatchList.SelectedPatchName));
        Assert.Equal(6, again.Patch.Quant.SelectedQuantLevel);
    }

    [Fact]
    public void DuplicateCopiesFilesAndLoopsUnpublished_DeleteKeepsTheLastPatch()
    {
        var e = Engine();
        e.UpdateRow(0, "input", "Barometer");
        e.UpdateMeta(m => { m.Published = true; m.Source = "community:3"; });
        Directory.CreateDirectory(e.LoopDir);
        File.WriteAllText(Path.Combine(e.LoopDir, "beat.wav"), "x");
        // The copy gets id 1 and becomes selected, so LoopDir now points at its folder, where the
        // loop file was copied.
        int copy = e.DuplicatePatch(0, "Copy");
        Assert.Equal((1, 1), (copy, e.PatchId));
        Assert.Equal("Barometer", e.Patch.Dropdown.Rows[0].Input);
        Assert.True(File.Exists(Path.Combine(e.LoopDir, "beat.wav")));
        var meta = PatchCatalog.LoadMeta(e.Store, copy);
        // The copy's metadata is reset to unpublished with no source, while the original stays
        // published.
        Assert.Equal((false, ""), (meta.Published, meta.Source));
        Assert.True(PatchCatalog.LoadMeta(e.Store, 0).Published);
        Assert.False(e.DeletePatch(42));
        // Deleting the selected patch selects the first remaining one and removes its folder.
        Assert.True(e.DeletePatch(copy));               // the selected one: the first patch takes over
        Assert.Equal(0, e.PatchId);
        Assert.False(Directory.Exists(e.Store.PatchDir(copy)));
        Assert.False(e.DeletePatch(0));                 // the last patch always stays
    }
}
