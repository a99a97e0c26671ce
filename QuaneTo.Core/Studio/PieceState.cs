using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaneTo.Core.Studio;

/// <summary>One event on a timeline — Kind names the shape, Title names the moment, Input/Link carry optional
/// detail.</summary>
public sealed record TimelineEvent(
    [property: JsonPropertyName("at")] DateTime At,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("input")] string? Input = null,
    [property: JsonPropertyName("link")] string? Link = null)
{
    public const string Measurement = "measurement", News = "news", Scene = "scene",
                        Joined = "joined", Left = "left", Event = "event", Decision = "decision", Goal = "goal",
                        Change = "change";            // a data input changed
}

/// <summary>One person taking part in the piece.
/// <list type="bullet">
/// <item><b>Id</b> — names the person.</item>
/// <item><b>Role</b> — free text: what they play right now.</item>
/// <item><b>Since</b> — orders the list by join time.</item>
/// <item><b>Active</b> — 0..1 presence; at or above 0.5 the person counts as active.</item>
/// <item><b>Drives</b> — the scene this person is steering right now; null where unset.</item>
/// </list></summary>
public sealed record Participant(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("since")] DateTime Since,
    [property: JsonPropertyName("active")] double Active = 0,
    [property: JsonPropertyName("drives")] string? Drives = null);

/// <summary>The players seen in one glance — how many there are, by role, and what share of them is active now.</summary>
/// <param name="Playing">Everyone there.</param>
/// <param name="Active">Those at or above the active line.</param>
public sealed record Engagement(int Playing, int Active, IReadOnlyList<RoleEngagement> Roles) { public double Share => Playing == 0 ? 0 : (double)Active / Playing; }
public sealed record RoleEngagement(string Role, int Playing, int Active);

/// <summary>The live snapshot of one piece — per named key the current (time, value) pair, the timeline's
/// recent events, and the people taking part.</summary>
public sealed class PieceState
{
    public const int MaxEvents = 20;                   // most recent events kept
    public const string PeopleKey = "people";          // key of the people count

    /// <summary>The value keys every client reads, named in one place: a data input's value or a property.
    /// The prefixes keep the namespaces apart.</summary>
    public static string InputKey(string input) => "in:" + input;
    public static string PropertyKey(string property) => "prop:" + property;

    private readonly object _lock = new();
    private readonly Dictionary<string, (DateTime at, double value)> _values = [];
    private readonly List<TimelineEvent> _events = [];
    private readonly Dictionary<string, Participant> _people = [];

    public void Set(string key, double value, DateTime at)
    {
        lock (_lock) _values[key] = (at, value);
    }

    public (DateTime at, double value)? Get(string key)
    {
        lock (_lock) return _values.TryGetValue(key, out var v) ? v : null;
    }

    public double? Last(string key) => Get(key)?.value;

    public IReadOnlyList<string> Keys          // stable order: by key
    {
        get { lock (_lock) return [.._values.Keys.Order(StringComparer.Ordinal)]; }
    }

    public void Add(TimelineEvent e)
    {
        lock (_lock)
        {
            _events.Add(e);
            // The sort runs before the trim, so the oldest events by time are dropped, not the
            // earliest added; an event older than all twenty kept is lost at once.
            _events.Sort((a, b) => a.At.CompareTo(b.At));   // replayed history arrives out of order
            // At most MaxEvents remain after every add.
            if (_events.Count > MaxEvents) _events.RemoveRange(0, _events.Count - MaxEvents);
        }
    }

    // A join stores the person, updates the people count and adds a joined event.
    public void Join(Participant p, DateTime at)
    {
        lock (_lock)
        {
            // The people count follows the dictionary, so a rejoin under the same id leaves the
            // count unchanged but still adds a joined event.
            _people[p.Id] = p;                          // a returning id replaces the entry
            _values[PeopleKey] = (at, _people.Count);
        }
        Add(new TimelineEvent(at, TimelineEvent.Joined, p.Name + " joined as " + p.Role));
    }

    // Updates a known person in place — no new event; unknown ids are ignored.
    public void Update(Participant p)
    {
        // Not only Active but Role, Name and Since may change here; the stored count is left alone
        // since the set of ids does not.
        lock (_lock) { if (_people.ContainsKey(p.Id)) _people[p.Id] = p; }
    }

    // The join's mirror: removes the person, updates the people count and adds a left event.
    public void Leave(string id, DateTime at)
    {
        Participant gone;
        lock (_lock)
        {
            // An unknown id returns before any event, so a repeated leave adds nothing.
            if (!_people.Remove(id, out gone!)) return;
            _values[PeopleKey] = (at, _people.Count);
        }
        // The event is added after the lock is released, since Add takes the same lock itself.
        Add(new TimelineEvent(at, TimelineEvent.Left, $"{gone.Name} left"));
    }

    // How many people take part, role by role, and how many of them are active (Active >= 0.5).
    public Engagement Engagement()
    {
        lock (_lock)
        {
            // Roles come out in ordinal order, so the same people always give the same list.
            var roles = _people.Values.GroupBy(p => p.Role).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new RoleEngagement(g.Key, g.Count(), g.Count(p => p.Active >= 0.5))).ToList();
            // Active is a threshold, not a sum: three people at 0.5, 0.49 and 1 give two active.
            return new Engagement(_people.Count, _people.Values.Count(p => p.Active >= 0.5), roles);
        }
    }

    public IReadOnlyList<TimelineEvent> Events { get { lock (_lock) return [.._events]; } }     // chronological

    // The people, by join time.
    public IReadOnlyList<Participant> People { get { lock (_lock) return [.._people.Values.OrderBy(p => p.Since)]; } }

    // The wire format (format stamped, version 1): values as {name: [unix-seconds, value]} pairs, events newest
    // last, people by join order.
    private sealed class Dto
    {
        [JsonPropertyName("format")] public string Format { get; set; } = "quaneto-state";
        [JsonPropertyName("version")] public int Version { get; set; } = 1;
        [JsonPropertyName("values")] public Dictionary<string, double[]> Values { get; set; } = [];
        [JsonPropertyName("events")] public List<TimelineEvent> Events { get; set; } = [];
        [JsonPropertyName("people")] public List<Participant> People { get; set; } = [];
    }

    // Null fields are left out when writing; names match case-insensitively when reading.
    private static readonly JsonSerializerOptions Opts = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNameCaseInsensitive = true };

    public string ToJson()
    {
        var dto = new Dto();
        lock (_lock)
        {
            foreach (var (key, (at, value)) in _values)
                dto.Values[key] = [new DateTimeOffset(at).ToUnixTimeSeconds(), Math.Round(value, 4)];
            dto.Events = [.._events];
            dto.People = [.._people.Values.OrderBy(p => p.Since)];
        }
        return JsonSerializer.Serialize(dto, Opts);
    }

    public static PieceState? FromJson(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<Dto>(json, Opts);
            // Version is read but not checked; only the format stamp gates loading.
            if (dto is null || dto.Format != "quaneto-state") return null;
            var s = new PieceState();
            // A pair that is not exactly two numbers is skipped rather than failing the whole
            // load.
            foreach (var (key, pair) in dto.Values ?? [])
                if (pair.Length == 2) s._values[key] = (DateTimeOffset.FromUnixTimeSeconds((long)pair[0]).UtcDateTime, pair[1]);
            // Loaded events are neither sorted nor trimmed; MaxEvents applies again only on the
            // next Add.
            s._events.AddRange(dto.Events ?? []);
            // A duplicate id keeps the last entry, and the people count value is taken as stored,
            // not recomputed.
            foreach (var p in dto.People ?? []) s._people[p.Id] = p;
            return s;
        }
        catch (JsonException) { return null; }
    }
}
