/*
 * Checks OnlineFeed against the local test server: a place found by name is requested from every
 * feed in the catalogue, and every input must deliver a value in 0..127 while each feed that
 * fetches from the network reports Ok health. StandIn starts the server once and shares it, and
 * ToStandIn sends every request there.
 */
using System.Collections.Concurrent;
using QuaneTo.Core.Online;
using Xunit;

namespace QuaneTo.Core.Tests;

/// <summary>The server stand-in, started once for the tests that call outside services.</summary>
static class StandIn
{
    /// <summary>
    /// Lazy, so the server starts once, on the first read of Url, and all tests share it.
    /// </summary>
    public static readonly Lazy<string> Url = new(() => StubServer.Server.Url(StubServer.Server.Start(0)));
}

/// <summary>Sends every request to the stand-in, keeping the service's host in the Host header.</summary>
sealed class ToStandIn(string url) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        // The Host header is set from the old URI before RequestUri is replaced; only the path and
        // query are carried over to the new address.
        r.Headers.Host = r.RequestUri!.Authority;
        r.RequestUri = new Uri(new Uri(url), r.RequestUri.PathAndQuery);
        return base.SendAsync(r, ct);
    }
}

public sealed class FeedTests
{
    [Fact]
    public async Task EveryFeedFetchesForAPlaceFoundByName_AndSendsItsValues()
    {
        var http = new HttpClient(new ToStandIn(StandIn.Url.Value));
        var place = (await GeoPlace.SearchAsync(http, "Stockholm"))[0];
        using var feed = new OnlineFeed(http);
        var got = new ConcurrentDictionary<string, int>();
        feed.Value += (_, input, v) => got[input] = v;
        feed.Want(OnlineCatalog.Info.Select(s => (s.Prefix, "", place)));
        // Waits up to 150 × 100 ms = 15 s for every catalogue input, stopping early once all have
        // arrived.
        for (int i = 0; i < 150 && !OnlineCatalog.Inputs.All(got.ContainsKey); i++) await Task.Delay(100);
        Assert.All(feed.All.Where(r => r.Source.FetchesFromNetwork), r => Assert.True(r.Health.State == HealthState.Ok, r.Title + ": " + r.Status));
        // An input that never arrived reads as -1 and fails the range.
        Assert.All(OnlineCatalog.Inputs, i => Assert.InRange(got.GetValueOrDefault(i, -1), 0, 127));
    }
}
