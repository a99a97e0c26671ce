/*
 * Hub and place categories for the game world; PlaceKind values follow declaration order, running
 * from Story as 0 to Upload as 31.
 */
namespace TelroRix.Shared.Game
{
    /// <summary>
    /// Underground equals Subway and Port equals Ferry, so ToString on a shared value may print
    /// either name.
    /// </summary>
    public enum HubKind { Station, Subway, Ferry, Underground = Subway, Port = Ferry }

    public enum PlaceKind {
        Story, Relic, Artifact, Building, Photo, Sound, Artwork,
        Person, Creature, Other, Event, Guide,
        Mover, Place, Quest, Mystery, Treasure, Nature, Shop, WalkingObject, UnfriendlyNpc, FriendlyNpc,
        Book, RuneStone, Vessel, Church, Camera, Gramophone, Easel, Bust, Troll, Upload,
    }

}
