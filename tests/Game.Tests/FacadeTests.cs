using Xunit;

// Things at the facades and in the square, played through the host.
public class FacadeTests
{
    // The start lines past the update prompt and the first cards.
    static readonly string[] Past = { "click Avbryt", "click Hoppa över", "click Stäng" };

    // The archive photo near the start shows on its facade (P); a player fits it, saves, and the next player sees that pose.
    [Fact]
    public void ArchivePhotoIsShownFittedAndItsPoseKept()
    {
        var saved = Host.Play(Host.SignUp("Foto", "foto@example.se")
            .Concat(new[] { "wait 14" }).Concat(Past).Concat(new[] { "key P", "wait 3", "click " + S.PhotoAdjust, "key Q 1", "wait 1", "key Enter", "wait 2", "screen" }).ToArray(), null);
        Assert.Contains("Foto på fasad: Fasad mot Stortorget", saved);
        Assert.Contains(S.PhotoSaved, Host.Screens(saved)[0]);

        var next = Host.Play(new[] { "wait 2", "click " + S.LoginGuest, "wait 14" }.Concat(Past).Concat(new[] { "key P", "wait 3", "screen" }).ToArray());
        Assert.Matches(@"sparad inpassning \([\d.]+×[\d.]+ m, vriden 1[0-9]°\)", next);
        Assert.Contains("[" + S.PhotoAdjust + "]", Host.Screens(next)[0]);
    }

    // Wetland in the tiles near the start gets a will-o'-wisp once the legends are fetched.
    [Fact]
    public void WispsHoverOverTheWetland()
    {
        var output = Host.Play("wait 2", "click " + S.LoginGuest, "wait 28");
        Assert.Matches(@"Lyktgubbar: [1-9]\d* \(sägner [1-9]\d*, våtmarkspunkter [1-9]", output);
    }

    // Test mode (an admin's) unlocks the crafts: the plane takes off from its button and lands again.
    [Fact]
    public async Task TestModeCraftsFlyFromTheirButtons()
    {
        var data = Directory.CreateTempSubdirectory("hh-craft-").FullName;
        Host.Play(Host.SignUp("Flyg", "flyg@example.se").Append("wait 3").ToArray(), data);
        var cid = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(Path.Combine(data, "persistent", "playerprefs.json")), "\"hh_app_cid\":(\\d+)").Groups[1].Value;
        using (var http = new HttpClient())
        {
            var req = new HttpRequestMessage(HttpMethod.Post, Host.Url + "/stub/admin") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["cid"] = cid }) };
            req.Headers.Host = "stub";
            (await http.SendAsync(req)).EnsureSuccessStatusCode();
        }
        var output = Host.Play(new[] { "wait 16" }.Concat(Past).Concat(new[] { "click Visa mer", "click Inställningar", "wait 1", "click Test", "wait 1",
            "click Testläge: AV", "click Stäng", "key Escape", "wait 2", "click " + S.TakeOff, "wait 10", "screen", "click " + S.Land, "wait 20", "screen" }).ToArray(), data);
        var screens = Host.Screens(output);
        Assert.Contains("[" + S.Land + "]", screens[0]);
        Assert.True(float.Parse(System.Text.RegularExpressions.Regex.Match(screens[0], @"\(x [-\d.]+, y ([-\d.]+)").Groups[1].Value) > 20, screens[0]);
        Assert.Contains("[" + S.TakeOff + "]", screens[1]);
        Assert.True(float.Parse(System.Text.RegularExpressions.Regex.Match(screens[1], @"\(x [-\d.]+, y ([-\d.]+)").Groups[1].Value) < 3, screens[1]);
    }

    // A bench from the decor stands a few steps ahead of the start: walk to it, stand still, and the player sits on it.
    [Fact]
    public void StandingStillByABenchSitsOnIt()
    {
        var output = Host.Play("wait 2", "click " + S.LoginGuest, "wait 16", "click Avbryt", "click Stäng", "wait 1", "key W 3", "wait 5", "screen");
        Assert.Contains("Sätter sig på bänken", output);
        Assert.Contains("place: Stockholm – Gamla stan 59.325160,18.070780", Host.Screens(output)[0]);
    }
}
