/*
 * Scans audio files from two groups of folders on a background thread and keeps only loops with
 * positive beats and tempo. When a file's last-write time matches its cached entry, the stored
 * metadata is reused instead of reading the file again. The name-sorted result is swapped into a
 * lock-guarded list, the category and genre lists are rebuilt, and the cache file is rewritten.
 * Query then filters the current snapshot by category, genre, source, key, descriptor flags and
 * text words, stopping at a cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace QuaneTo.Core.Loops;

public sealed record LoopQuery
{
    /// <summary>
    /// Split on spaces in Query; every word must appear, case-insensitively, in the name,
    /// subcategory, category or genre.
    /// </summary>
    public string Text { get; init; } = "";
    /// <summary>"Acid Jazz", "Acid Rock", "Entertainment"…</summary>
    public string? Category { get; init; }
    public string? Genre { get; init; }
    /// <summary>"with:Cymbal" — Descriptors-flag filter.</summary>
    public IReadOnlyCollection<string> With { get; init; } = Array.Empty<string>();
    /// <summary>Pitched loops are offered only in their own key.</summary>
    public int? FitsKey { get; init; }
    /// <summary>Which universe to search: "Apple", "Mine", or null for everything.</summary>
    public string? Source { get; init; }
}

/// <summary>
/// Index of loop files (factory content and the user's own), with a persistent
/// scan cache and a filtered query.
/// </summary>
public sealed class LoopIndex
{
    /// <summary>(with:X, without:Y) pairs worth toggling in the UI.</summary>
    public static readonly (string With, string Without)[] Descriptors =
    [
        ("Single", "Ensemble"), ("Part", "Fill"),
        ("Acoustic", "Electric"), ("Dry", "Processed"),
        ("Clean", "Distorted"), ("Relaxed", "Intense"),
        ("Cheerful", "Dark"), ("Grooving", "Arrhythmic"), ("Melodic", "Dissonant"),
    ];

    /// <summary>
    /// Guards only the swap of the _all reference; ScanAsync builds a new list each time, so a
    /// reader holding the old list sees it whole.
    /// </summary>
    readonly object _lock = new();
    List<LoopInfo> _all = new();
    public IReadOnlyList<LoopInfo> All { get { lock (_lock) return _all; } }
    public IReadOnlyList<string> Categories { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> Genres { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Logic's content folders. The portable build knows none, so this yields nothing.
    /// </summary>
    public static IEnumerable<string> AppleFolders()
    {
        // Being an iterator, this returns an empty sequence rather than null.
        yield break;
    }
    static readonly string[] Extensions = [".caf", ".aif", ".aiff", ".wav"];

    /// <summary>
    /// Walk the folders (Apple's + ours), with a persistent cache keyed on path and
    /// write time so unchanged files are not read again.
    /// </summary>
    public async Task ScanAsync(IEnumerable<string> appleFolders, IEnumerable<string> ownFolders,
        string cacheFile, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        await Task.Run(() =>
        {
            // A missing cache file, or one that fails to read or parse, leaves this empty, so
            // every file is read fresh.
            Dictionary<string, Cached> cache = new();
            try
            {
                if (File.Exists(cacheFile))
                    cache = JsonSerializer.Deserialize<Dictionary<string, Cached>>(File.ReadAllText(cacheFile)) ?? new();
            }
            catch { }

            var list = new List<LoopInfo>();
            // Holds only files found and accepted in this scan, so entries for files that have
            // vanished or no longer qualify drop out of the saved cache.
            var kept = new Dictionary<string, Cached>();
            int n = 0;
            // Each folder is tagged true or false by group, and that flag is passed to
            // LoopMeta.Read.
            foreach (var (folder, local) in appleFolders.Select(f => (f, true)).Concat(ownFolders.Select(f => (f, false))))
            {
                if (!Directory.Exists(folder)) continue;
                foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    // The extension is lowercased first, so "Beat.WAV" passes.
                    if (!Extensions.Contains(Path.GetExtension(path).ToLowerInvariant())) continue;
                    long ticks = File.GetLastWriteTimeUtc(path).Ticks;
                    // Reuse needs an exact tick match; any change to the write time forces a fresh
                    // read.
                    LoopInfo? info = cache.TryGetValue(path, out var c) && c.Ticks == ticks
                        ? c.Info
                        : LoopMeta.Read(path, local);
                    // Null results, or results with zero beats or tempo, are neither listed nor
                    // cached, so those files are read again on every scan.
                    if (info is { Beats: > 0, Bpm: > 0 })
                    {
                        list.Add(info);
                        kept[path] = new Cached(info, ticks);
                    }
                    // n counts every file with a matching extension, including rejected ones; the
                    // report after the loop gives the exact total.
                    if (++n % 500 == 0) progress?.Report(n);
                }
            }
            progress?.Report(n);
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            lock (_lock) _all = list;
            // Set outside the lock, so for a moment these can lag behind All.
            Categories = [.. PortableShims.Order(list.Select(l => l.Category).Where(s => s.Length > 0).Distinct())];
            Genres = [.. PortableShims.Order(list.Select(l => l.Genre).Where(s => s.Length > 0).Distinct())];
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
                File.WriteAllText(cacheFile, JsonSerializer.Serialize(kept));
            }
            catch { }
        }, ct);
    }

    public List<LoopInfo> Query(LoopQuery q, int max = 400)
    {
        // Empty or all-space text yields no words, so the text filter passes every loop.
        var words = q.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hits = new List<LoopInfo>();
        foreach (var l in All)
        {
            if (q.Category is not null && l.Category != q.Category) continue;
            if (q.Genre is not null && l.Genre != q.Genre) continue;
            if (q.Source == "Apple" && !l.LocalOnly) continue;
            if (q.Source == "Mine" && l.LocalOnly) continue;
            // Loops that are not tonal pass any key filter.
            if (q.FitsKey is int k && l.Tonal && l.Key != k) continue;
            bool flags = true;
            foreach (var want in q.With)
                if (!l.Descriptors.Contains(want)) { flags = false; break; }
            if (!flags) continue;
            foreach (var w in words)
                if (!l.Name.Contains(w, StringComparison.OrdinalIgnoreCase)
                    && !l.Subcategory.Contains(w, StringComparison.OrdinalIgnoreCase)
                    && !l.Category.Contains(w, StringComparison.OrdinalIgnoreCase)
                    && !l.Genre.Contains(w, StringComparison.OrdinalIgnoreCase))
                { flags = false; break; }
            if (!flags) continue;
            hits.Add(l);
            // The limit is checked after adding, so max 0 still returns one hit. Results follow
            // All's name order.
            if (hits.Count >= max) break;
        }
        return hits;
    }

    /// <summary>
    /// Stored as the value in the JSON cache, keyed by full path.
    /// </summary>
    sealed record Cached(LoopInfo Info, long Ticks);
}
