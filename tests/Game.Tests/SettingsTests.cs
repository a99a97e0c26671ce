/*
 * Each test scripts the game through the host and reads back the lines captured at each "screen"
 * step, in order. The settings test runs twice on one data folder, so the second start checks that
 * the first start's choices were kept.
 */
using Xunit;

// Settings (Visa mer → Inställningar), help, the control wizard, the coach and the admin gate, played through the host.
public class SettingsTests
{
    static readonly string[] Open = { "click " + S.More, "wait 0.5", "click " + S.Settings, "wait 0.5" };

    [Fact]
    public void LanguageTitleOnlyAndMusicChoicesChangeTheGameAndAreKeptForTheNextStart()
    {
        // Both runs of this test share this folder, so the second start reads what the first one
        // saved.
        var data = Directory.CreateTempSubdirectory("hh-settings-").FullName;
        var first = Host.Screens(Host.Play(new[] { "wait 2", "click " + S.LoginGuest, "wait 4" }.Concat(Open).Concat(new[]
        {
            "click Läs bara rubriken", "click " + S.MusicTurnOff, "click English", "wait 3",
        }).Concat(Open).Concat(new[] { "click " + S.GiveFeedback, "wait 0.5", "screen" }).ToArray(), data)).Single();
        // English text here shows that the language choice took effect within the same run.
        Assert.Contains("The game's version, device and any error messages are included.", first);

        // Two screens are taken: index 0 is the settings panel, index 1 the feedback form.
        var again = Host.Screens(Host.Play(new[] { "wait 4" }.Concat(Open).Append("screen").Append("click " + S.GiveFeedback).Append("wait 0.5").Append("screen").ToArray(), data));
        Assert.Contains("[" + S.MusicTurnOn + "]", again[0]);
        Assert.Contains("Include a screenshot of the game", again[1]);
        var prefs = File.ReadAllText(Path.Combine(data, "persistent", "playerprefs.json"));
        // Saved choices are stored as integers: title-only on is 1, and music off is 0.
        Assert.Contains("\"hh_tts_title_only\":1", prefs);
        Assert.Contains("\"hh_music\":0", prefs);
    }

    [Fact]
    public void HelpFromTheSettingsTheControlWizardAndTheCoachLeadTheBeginner()
    {
        var screens = Host.Screens(Host.Play(new[] { "wait 2", "click " + S.LoginGuest, "wait 4", "click Hoppa över" }.Concat(Open).Concat(new[]
        {
            "click " + S.HelpTab, "wait 6", "screen", "key W 3", "wait 4", "screen",
            "click " + S.HelpTab, "wait 0.5", "click " + S.HelpTitleTouch, "wait 0.5", "click Nästa", "wait 0.5", "screen",
        }).ToArray()));
        // Screen 0 is the wizard's first of four steps, where running is not mentioned.
        Assert.DoesNotContain("Springa fort", screens[0]);
        Assert.Contains("1 / 4\nW A S D / pilar\nGå\n", screens[0]);
        // Walking with W for 3 s moves the wizard on to step 2.
        Assert.Contains("2 / 4\nHöger musknapp\n", screens[1]);
        // The touch help's 13 steps include running with Shift.
        Assert.Contains("Springa fort", screens[2]);
        Assert.Contains("2 / 13\nShift\n", screens[2]);
    }

    [Fact]
    public void ASignedInPlayerWhoIsNoAdminHasNoTestEntry()
    {
        // Logout appears because the player is signed in, but a non-admin gets no Test entry.
        var screen = Host.Screens(Host.Play(Host.SignUp("Vanlig", "vanlig@example.se").Append("wait 3").Concat(Open).Append("screen").ToArray())).Single();
        Assert.Contains("[" + S.AccountLogout + "]", screen);
        Assert.DoesNotContain("[Test]", screen);
    }
}
