namespace TelroRix.Shared.Game
{
    /// <summary>
    /// The order of the values matters wherever they are stored as numbers.
    /// </summary>
    public enum HubKind { Station, Subway, Ferry }

    /// <summary>
    /// Adding values anywhere but the end changes the numbers of the later ones.
    /// </summary>
    public enum PlaceKind {
        Story, Relic, Artifact, Building, Photo, Sound, Artwork,
        Person, Creature, Other, Event, Guide
    }

}
