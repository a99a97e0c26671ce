using Xunit;

// Guided walks while billing never completes: the pass panel, a refused code and the checkout that stays unpaid.
public class GuideTests
{
    [Fact]
    public void LockedGuideOffersPassesRefusesCodesAndStaysLockedAfterCheckout()
    {
        var output = Host.Play(Host.SignUp("Guida", "guida@example.se").Concat(new[]
        {
            "wait 10", "click Hoppa över", "click " + S.Close,
            // The guide stands at the start: a step off and back discovers it, the next opens its room.
            "key A 0.3", "wait 3", "key D 0.25", "wait 5", "screen",
            "click " + S.GuideCode, "click " + S.GuideCodePlaceholder, "type GRATIS", "click " + S.GuideCodeUse, "wait 2", "screen",
            "click " + string.Format(S.GuideBuy, "19 kr"), "wait 6", "click " + S.Close, "wait 1", "screen",
        }).ToArray());
        var s = Host.Screens(output);
        Assert.Contains("Gamla stan runt\n5 stopp · " + S.GuideLocked, s[0]);
        Assert.Contains("[Lås upp 19 kr]\n[Dagspass 49 kr]\n[Kod]", s[0]);
        Assert.Contains("Koden \"GRATIS\" är inte giltig.", s[1]);
        Assert.Matches(@"OpenURL https://www\.telrorix\.se/heritage-hunter-game/checkout\.php\?session=cs_\w+", output);
        Assert.Contains(S.GuideLocked, s[2]);
        Assert.DoesNotContain(S.GuideUnlocked, output);
    }
}
