using Xunit;

// The player's own records: the mission card, the news list, the album, the museum's stations, and the rewards and feature banners of a level.
public class MuseumTests : IDisposable
{
    // After sign-in: close the start cards and walk onto Stortorget (about 5 m east of the start) and stop.
    static readonly string[] WalkOn = { "click " + S.Close, "click Hoppa över", "key W 0.7", "wait 1", "key D 0.6", "wait 3" };

    // Stortorget is left unclaimed for the other tests (the stand-in's test-only route).
    public void Dispose()
    {
        using var http = new HttpClient();
        var req = new HttpRequestMessage(HttpMethod.Post, Host.Url + "/stub/unclaim") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = "1001" }) };
        req.Headers.Host = "stub";
        http.Send(req).EnsureSuccessStatusCode();
    }

    [Fact]
    public void TheFirstStartShowsTheMissionAndADiscoveryShowsInTheNewsTheAlbumAndTheMuseum()
    {
        var s = Host.Screens(Host.Play(Host.SignUp("Samlare", "samlare@example.se").Concat(new[] { "wait 12", "screen" }).Concat(WalkOn).Concat(new[]
        {
            "click Notiser", "wait 1", "screen", "click Notiser", "click Samling", "wait 2", "screen",
            "click Mitt museum", "wait 3", "screen", "click ›", "wait 1", "screen",
            "click ›", "click ›", "click ›", "click ›", "click ›", "click ›", "click ›", "click ›", "wait 1", "screen",
        }).ToArray()));
        Assert.Contains("Ditt uppdrag\n1.\nUpptäck historien runt dig", s[0]);
        Assert.Contains("Nästa mål: Vandrare om 100 poäng", s[0]);
        Assert.Matches(@"Tidningsnotiser\n(Kröningen som slutade i blod|Nytt börshus invigt) / ", s[1]);   // one of the area's news (data/news.tsv)
        Assert.Contains("Upptäckt\nBerättelse\n1\n", s[2]);
        Assert.Contains("Märken\n", s[3]);                                                       // the album's badges (userbadges.php)
        Assert.Contains("0/1\nKyrkvandrare", s[3]);
        Assert.Contains("Mitt museum\nSamlare / Nivå: Scout / Poäng: 20 / 100 poäng / Upptäckt: 1 / Erövrade: 0\n", s[3]);
        Assert.Contains("Upptäckt\nTryck på en skylt för att läsa mer och se bilder. / Berättelse   1\n", s[4]);   // Stortorget's exhibit
        Assert.Matches(@"Topplista\nTotalt:   (Plats|Utanför topp) \d+   ·   20 poäng / ", s[5]);   // the accounts of earlier tests may rank higher
        Assert.Contains("10/15", s[5]);
    }

    [Fact]
    public void ClaimingRaisesTheLevelAndTheUnlockedCollectionsOpenTheMuseumAtTheirStation()
    {
        Dispose();
        var s = Host.Screens(Host.Play(Host.SignUp("Nivatagare", "nivatagare@example.se").Concat(new[] { "wait 12" }).Concat(WalkOn).Concat(new[]
        {
            "key A 0.25", "wait 3", "click " + S.Claim, "wait 3", "click 1520", "wait 1", "screen", "wait 3", "screen", "click Visa", "wait 1", "screen", "wait 2", "screen",
        }).ToArray()));
        Assert.Contains("+100 poäng", s[0]);
        Assert.Contains("[Ny nivå! 2 Vandrare", s[1]);                    // the level-up reward
        Assert.Contains("[Svara rätt på frågan vid en upptäckt plats så blir den din.]", s[1]);   // level 2 opens claiming
        Assert.Contains("Nytt: Samlingar", s[2]);                         // and the collections, whose toast opens their station
        Assert.Contains("Samlingar\nKyrka   0 av 5 i Sverige", s[3]);
        Assert.Contains("3/15", s[3]);
    }
}
