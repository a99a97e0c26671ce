using Xunit;

// The music room's job, played through the host: given the room setting (room-server.txt in the cache folder) pointing at
// the server stand-in, the game joins the room of the player's place and the music panel shows the room's piece.
public class MusicTests
{
    [Fact]
    public void GameJoinsThePlacesRoomAndTheMusicPanelShowsItsPiece()
    {
        var data = Directory.CreateTempSubdirectory("hh-play-").FullName;
        Directory.CreateDirectory(Path.Combine(data, "cache"));
        File.WriteAllText(Path.Combine(data, "cache", "room-server.txt"), Host.Url);
        // A key press is the gesture the game waits for before it listens.
        var screen = Host.Screens(Host.Play(new[] { "wait 2", "click " + S.LoginGuest, "wait 10", "key Space", "wait 1", "click " + S.DockMusic, "wait 1", "screen" }, data)).Single();
        Assert.Contains("\n" + S.MusicTitle + "\nKlockorna i Gamla stan / Rumsstandin / ", screen);
        Assert.Contains(S.MusicQuaneTo + "\n", screen);
    }
}
