/*
 * Keeps a local cache of sample sets described by a JSON manifest from a server, and turns a set
 * name into a loaded SampleSet. GetManifestAsync keeps the manifest in memory for ten minutes,
 * writes each good copy to library.json in the cache folder, and falls back to that file when the
 * fetch fails. Find, IsDownloaded and DownloadAsync read the in-memory manifest, so
 * GetManifestAsync must have run before they see any set. Downloads pass through one shared
 * semaphore, and each file is hash-checked and written via a .part file. Resolve chains these
 * steps: own folder, then cache, then download.
 */
using QuaneTo.Core.Audio;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System;
using System.Collections.Generic;

namespace QuaneTo.Core.Audio;

/// <summary>
/// Sample-Bibliothek vom Server.
///
/// Geladen werden nur die Dateien eines Satzes, die lokal fehlen oder
/// beschädigt sind; alles andere liegt schon im Cache.
///
/// Auflösung eines Namens: 1. der eigene Ordner des Programms,
/// 2. der Cache der bereits geladenen Sätze, 3. der Server. Fehlt die
/// Verbindung, ist das ein Hinweis im Log — kein Aussetzer.
/// </summary>
public sealed class SampleLibrary
{
    public const string DefaultBaseUrl = "https://samples.example/samples/";

    private readonly HttpClient _http;
    private readonly Log _log;
    /// <summary>
    /// Lets only one DownloadAsync run at a time on this instance, so PrefetchAsync and Resolve
    /// never write into a set folder concurrently.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);
    /// <summary>Zeitstempel des geladenen Verzeichnisses.</summary>
    private DateTime _fetchedAt = DateTime.MinValue;

    /// <summary>
    /// Null until a fetch succeeds or library.json is read; while null, Find returns null for every
    /// name.
    /// </summary>
    private Manifest? _manifest;
    public string BaseUrl { get; }
    public string CacheDirectory { get; }

    public SampleLibrary(HttpClient http, string cacheDirectory, Log? log = null,
                         string baseUrl = DefaultBaseUrl)
    {
        _http = http; _log = log; CacheDirectory = cacheDirectory;
        // Adds a trailing slash so the relative parts appended later ("library.json", "files/…")
        // join onto the base path instead of replacing its last segment.
        BaseUrl = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
    }

    private string ManifestPath => Path.Combine(CacheDirectory, "library.json");

    // ---- Manifest --------------------------------------------------------

    /// <summary>
    /// Das Verzeichnis vom Server — und die lokale Kopie, falls der Server
    /// nicht erreichbar ist. So kann man offline mit dem arbeiten, was schon mal
    /// da war.
    /// </summary>
    public async Task<Manifest?> GetManifestAsync(bool refresh = false, CancellationToken ct = default)
    {
        // A manifest read only from library.json leaves _fetchedAt unchanged, so the next call
        // tries the server again.
        if (_manifest is not null && !refresh
            && DateTime.UtcNow - _fetchedAt < TimeSpan.FromMinutes(10))
            return _manifest;                             // gerade erst geladen
        try
        {
            // Die Zeitmarke umgeht zwischengespeicherte Fassungen von CDN und Browser.
            var t = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute;
            // t counts whole minutes, so every request within the same minute uses the same URL.
            var url = BaseUrl + "library.json?t=" + t;
            var json = await PortableShims.GetStringAsync(_http, url, ct);
            var m = JsonSerializer.Deserialize<Manifest>(json);
            // Only a manifest with a non-null sets array replaces the current one and is written
            // to disk; JSON null or a document without sets falls through to the disk fallback.
            if (m?.Sets is not null)
            {
                _manifest = m;
                _fetchedAt = DateTime.UtcNow;
                Directory.CreateDirectory(CacheDirectory);
                await File.WriteAllTextAsync(ManifestPath, json, ct);
                return _manifest;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        { _log?.Warn("samples", "library list: " + e.Message); }

        // The file is read only when nothing is in memory, so an older in-memory manifest beats
        // the disk copy; an unreadable file is ignored and null is returned.
        if (_manifest is null && File.Exists(ManifestPath))
            try
            {
                var json = await File.ReadAllTextAsync(ManifestPath, ct);
                _manifest = JsonSerializer.Deserialize<Manifest>(json);
            }
            catch { }
        return _manifest;
    }

    /// <summary>
    /// First an exact, case-sensitive id match, then a name match that ignores case.
    /// </summary>
    public SetEntry? Find(string? idOrName)
        => idOrName is null ? null
           : _manifest?.Sets.FirstOrDefault(s => s.Id == idOrName)
             ?? _manifest?.Sets.FirstOrDefault(s => string.Equals(s.Name, idOrName,
                                                    StringComparison.OrdinalIgnoreCase));

    private string SetDir(SetEntry s)
    {
        // An empty CacheDirectory means the current directory; the separator added to the prefix
        // stops a sibling such as /cache2 from matching root /cache.
        var root = Path.GetFullPath(string.IsNullOrEmpty(CacheDirectory) ? "." : CacheDirectory);
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) || root.EndsWith(Path.AltDirectorySeparatorChar)
            ? root : root + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, s.Id ?? ""));
        // The id must resolve strictly inside the root: with root /c, id "../x" gives /x, which
        // lacks prefix "/c/", and ids "" or "." give /c itself, which is not longer than the
        // prefix, so all three throw.
        if (full.Length <= prefix.Length || !full.StartsWith(prefix, StringComparison.Ordinal))
            throw new InvalidDataException($"{s.Name}: invalid set id '{s.Id}'");
        return Path.Combine(CacheDirectory, s.Id);
    }

    /// <summary>
    /// Checks sizes only, not hashes. Kits also need the empty "kit" marker, which DownloadAsync
    /// writes after all files. A non-kit set with no files counts as downloaded.
    /// </summary>
    public bool IsDownloaded(SetEntry s)
    {
        if (s.Kind == "kit" && !File.Exists(Path.Combine(SetDir(s), "kit"))) return false;
        return s.Files.All(f =>
        {
            // Directory parts of manifest names are dropped, so "a/b.wav" is looked up as "b.wav"
            // in the set folder.
            var p = new FileInfo(Path.Combine(SetDir(s), Safe(f.Name)));
            return p is { Exists: true } && p.Length == f.Size;
        });
    }

    // ---- Download --------------------------------------------------------

    /// <summary>Einen Satz laden. Die Fortschrittsmeldung liefert Bruchteile
    /// 0…1 über alle Dateien zusammen.</summary>
    public async Task<string> DownloadAsync(SetEntry s, IProgress<double>? progress = null,
                                             CancellationToken ct = default)
    {
        // Held for the whole set, cleanup included, and released in finally even when a file
        // fails.
        await _one.WaitAsync(ct);
        try
        {
            var dir = SetDir(s);
            Directory.CreateDirectory(dir);
            // total is at least 1 so an empty set cannot divide by zero; files of 3 MB and 1 MB
            // report 0.75, then 1.0.
            long done = 0, total = Math.Max(1, s.Bytes);

            foreach (var f in s.Files)
            {
                var path = System.IO.Path.Combine(dir, Safe(f.Name));
                var fi = new FileInfo(path);
                // A file that already has the right size counts as done and is not fetched again,
                // so an interrupted set resumes file by file.
                if (fi is { Exists: true } && fi.Length == f.Size)
                {
                    done += f.Size;
                    progress?.Report((double)done / total);
                    continue;
                }
                // Server files are addressed by the first 16 characters of their hash, not by
                // their name.
                var bytes = await PortableShims.GetByteArrayAsync(_http,
                    BaseUrl + "files/" + f.Hash.Substring(0, 16) + ".wav", ct);
                // Prüf­summe nach dem Laden — ein abgebrochener Download darf
                // nicht als fertige Datei liegenbleiben.
                var got = PortableShims.ToHexString(PortableShims.HashData(bytes)).ToLowerInvariant();
                // Both sides are lowercased so an upper-case manifest hash still matches. On a
                // mismatch nothing is written for this file and the set stops, but earlier files
                // stay.
                if (got != f.Hash.ToLowerInvariant())
                    throw new InvalidDataException($"{s.Name}: {f.Name} is damaged (hash)");
                // Writing to .part and then moving with overwrite means the final name only ever
                // holds a complete, hash-checked file.
                await File.WriteAllBytesAsync(path + ".part", bytes, ct);
                PortableShims.Move(path + ".part", path, true);
                done += f.Size;
                progress?.Report((double)done / total);
            }

            var marker = System.IO.Path.Combine(dir, "kit");
            // A marker left by an earlier kit version of the set is removed when the set is no
            // longer a kit.
            if (s.Kind == "kit") await File.WriteAllTextAsync(marker, "", ct);
            else if (File.Exists(marker)) File.Delete(marker);

            // alte Reste weg (Dateien, die nicht mehr zum Satz gehören)
            var keep = s.Files.Select(f => Safe(f.Name)).Append("kit").ToHashSet();
            // Deletes any top-level file whose name is neither a current file nor "kit", including
            // leftover .part files; subfolders are not touched.
            foreach (var old in Directory.GetFiles(dir))
                if (!keep.Contains(System.IO.Path.GetFileName(old)))
                    File.Delete(old);

            _log?.Info("samples", $"'{s.Name}' ready ({s.SizeText})");
            return dir;
        }
        finally { _one.Release(); }
    }

    /// <summary>
    /// Sätze vorab laden. Kein Ziel hängt vom anderen ab: ein fehlender Satz
    /// ist ein Warnhinweis, kein Aussetzer.
    /// </summary>
    public async Task PrefetchAsync(IEnumerable<string> names, CancellationToken ct = default)
    {
        // Empty names and duplicates are dropped; if none remain, the manifest is not requested at
        // all.
        var wanted = names.Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
        if (wanted.Count == 0) return;
        // Find needs the manifest; if neither the server nor library.json provides one, nothing is
        // prefetched.
        if (await GetManifestAsync(ct: ct) is null) return;
        foreach (var n in wanted)
        {
            var s = Find(n);                  // unbekannte Namen leise überspringen
            if (s is null || IsDownloaded(s)) continue;
            // Each set is tried on its own: a failure is logged and the loop continues, but
            // cancellation ends the whole prefetch.
            try { await DownloadAsync(s, ct: ct); }
            catch (Exception e) when (e is not OperationCanceledException)
            { _log?.Warn("samples", $"prefetch '{n}': {e.Message}"); }
        }
    }

    /// <summary>Den Cache eines Satzes löschen (freien Platz schaffen).</summary>
    public void Delete(SetEntry s)
    {
        // Errors are swallowed, including SetDir rejecting the id, so the set may stay partly or
        // wholly cached.
        try { if (Directory.Exists(SetDir(s))) Directory.Delete(SetDir(s), true); }
        catch { }
    }

    public long CachedBytes
    {
        get
        {
            // Sums every file under the cache root: all set folders plus library.json and any
            // .part leftovers.
            if (!Directory.Exists(CacheDirectory)) return 0;
            return new DirectoryInfo(CacheDirectory).EnumerateFiles("*", SearchOption.AllDirectories)
                   .Sum(f => f.Length);
        }
    }

    // ---- Auflösung des Namens vom Satz ------------------------------------

    /// <summary>
    /// 1. der eigene Ordner → 2. Cache → 3. vom Server.
    /// </summary>
    public async Task<SampleSet?> Resolve(string name, string? localDirectory = null,
                                           Func<string, DecodedAudio>? decode = null,
                                           IProgress<double>? progress = null,
                                           CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(name)) return null;
        decode ??= WavReader.Read;

        // A folder with the set's name under localDirectory wins even if the manifest lists the
        // set; loading and decoding run on the thread pool.
        if (localDirectory is not null &&
            Directory.Exists(System.IO.Path.Combine(localDirectory, name)))
            return await Task.Run(() => SampleSet.Load(System.IO.Path.Combine(localDirectory, name), decode!, _log), ct);

        var entry = Find(name);
        // Without refresh, GetManifestAsync may still return its in-memory list if it is younger
        // than ten minutes.
        if (entry is null || !IsDownloaded(entry))
        {
            // die Liste nachladen (ein neuer Satz könnte online gestellt sein)
            await GetManifestAsync(false, ct);
            entry = Find(name);
        }
        if (entry is null)
        {
            _log?.Warn("samples", $"no sample set '{name}' (not in the library, no own folder)");
            return null;
        }
        // A partly present set is completed by DownloadAsync, which skips files that already have
        // the right size.
        var dir = IsDownloaded(entry) ? SetDir(entry) : await DownloadAsync(entry, progress, ct);
        return await Task.Run(() => SampleSet.Load(dir, decode!, _log), ct);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Keeps only the last path component, so "../x.wav" becomes "x.wav" inside the set folder.
    /// </summary>
    private static string Safe(string fileName) => System.IO.Path.GetFileName(fileName);

    // ---- Manifest --------------------------------------------------------

    public sealed record Manifest(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("updated")] string Updated,
        [property: JsonPropertyName("sets")] SetEntry[] Sets);

    /// <summary>
    /// Id names the cache folder, Name is matched case-insensitively by Find, and Kind "kit"
    /// controls the marker file.
    /// </summary>
    public sealed record SetEntry(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("kind")] string Kind,
        [property: JsonPropertyName("category")] string Category,
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("license")] string License,
        [property: JsonPropertyName("credit")] string Credit,
        [property: JsonPropertyName("files")] FileEntry[] Files)
    {
        /// <summary>
        /// Computed from the file list rather than read from JSON; DownloadAsync uses it as the
        /// progress total.
        /// </summary>
        [JsonIgnore] public long Bytes => Files.Sum(f => f.Size);
        /// <summary>
        /// Two files totalling 3,145,728 bytes give "2 sounds · 3.0 MB", dividing by 1048576 bytes
        /// per MB.
        /// </summary>
        [JsonIgnore] public string SizeText =>
            $"{Files.Length} sound{(Files.Length == 1 ? "" : "s")} · {Bytes / 1048576.0:0.0} MB";
    }

    /// <summary>
    /// Hash is compared, lowercased, with the hex digest of the downloaded bytes; Size is the
    /// length that the skip check and IsDownloaded require.
    /// </summary>
    public sealed record FileEntry(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("hash")] string Hash,
        [property: JsonPropertyName("size")] long Size);
}
