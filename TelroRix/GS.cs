/*
 * Shared enums and host-side contracts for building stories from outside sources. A provider is
 * named by TelroRixProvider, and IKsamStory keeps it as an int. IKsamHost and IGsStoryHost create
 * empty stories, check their fields and assign item types. IGsStory adds image, contact, sound and
 * coordinate-editing members to the base IKsamStory contract. IGsLog gives both hosts one logging
 * surface.
 */
using System;
using System.Collections.Generic;
using MightyLittleGeodesy.Classes;

namespace TelroRix
{
    /// <summary>
    /// No member has an explicit value, so values follow declaration order: TelroRix is 0 and Kb is
    /// 17. Inserting a member in the middle would change the meaning of ints already stored in
    /// IKsamStory.Provider.
    /// </summary>
    public enum TelroRixProvider { TelroRix, Ksam, Musikverket, OpenMaps, Europeana, All, OppetArkiv, SrPlay, OrtsNamn, WikiPedia, Users, Isof, RefreshData, SvenskaKyrkan, UserObjects, Event, Podcast, Kb }
    public enum GeoMediaType { InspeladBerattelse = 0, Text = 1, HistoriskMusik = 2 }
    /// <summary>
    /// Values rise from NotStarted at 0 to Ready at 5, so a higher number means a later stage.
    /// </summary>
    public enum EmbryoLevel { Ready = 5, AlmostReady = 4, Middle = 3, AlmostMiddle = 2, Started = 1, NotStarted = 0 }

    /// <summary>
    /// Every member has an explicit value, so reordering them keeps the stored numbers. Okand sits
    /// below TelroRix at -1. The values 31 and 43 have no name, so casting either int gives an
    /// unnamed enum value.
    /// </summary>
    public enum ItemTypeEnum
    {
        Okand = -1,
        TelroRix = 0,
        ObjektForemal = 1,
        Foto = 2,
        BearbetningInteraktivResurs = 3,
        FilmVideo = 4,
        Ljud = 5,
        Dokument = 6,
        Bok = 7,
        Teckning = 8,
        Konstverk = 9,
        Ritning = 10,
        Karta = 11,
        Samling = 12,
        Miljo = 13,
        Kulturmiljo = 14,
        Kulturlamning = 15,
        Byggnad = 16,
        Person = 17,
        Organisation = 18,
        Grupp = 19,
        HistoriskHandelse = 20,
        Utstallning = 21,
        Koncept = 22,
        Berattelse = 23,
        Modell3D = 24,
        Musik = 25,
        Quiz = 26,
        Time = 27,
        Foretagshistoria = 28,
        Overnaturligt_vasen = 29,
        Spoken_och_gastar = 30,
        Skogsvasen = 32,
        Vattenvasen = 33,
        Bergvasen = 34,
        Tomtar = 35,
        De_Underjordiska = 36,
        Djavulen = 37,
        Haxor_och_trollkarlar = 38,
        Tjuvmjolkande_vasen = 39,
        Overnaturliga_djur = 40,
        Bortbytningar = 41,
        Resande = 42,
        Kloka = 44,
        Myling = 45,
        Historisk_Karaktar = 46,
        Historisk_Person = 47,
        Historisk_Inspelad_Person = 48,
        Guide = 49,
        UserObject = 50,
        MusikStycke = 51,
    };


    public interface IGsLog
    {
        void Write(string msg);
        void Write(string msg, string category);
        /// <summary>
        /// The exception overloads take a tag and, optionally, a category, in the same way as the
        /// message overloads.
        /// </summary>
        void Write(Exception ex, string tag);
        void Write(Exception ex, string tag, string category);
        void DeserializeError(Exception ex, string tag);
    }

    public interface IKsamHost
    {
        IKsamStory NewStory();
        /// <summary>
        /// The story is passed back to the host that made it, so field rules stay with the host
        /// rather than the story.
        /// </summary>
        bool VerifyFields(IKsamStory s);
        bool HasItemTypes { get; }
        void SetItemTypeByProvider(IKsamStory s, TelroRixProvider provider, string key);
        void SetProviderUser(IKsamStory s, string name);
    }

    public interface IGsStoryHost
    {
        IGsStory NewGsStory();
        string Lang { get; }
        /// <summary>
        /// Try-style signature: the bool result comes back together with both coordinates through
        /// out parameters.
        /// </summary>
        bool TryGetLocation(out double lat, out double lon);
        /// <summary>
        /// The two overloads derive the item type from Europeana concept labels or from collection
        /// names.
        /// </summary>
        void SetItemTypeEuropeana(IGsStory s, EdmLabel[] conceptLabels);
        void SetItemTypeEuropeana(IGsStory s, string[] collectionNames);
        void SetItemTypeById(IGsStory s, int id);
    }

    public interface IKsamStory
    {
        string Name { get; set; }
        string StoryId { get; set; }
        double Latitude { get; set; }
        double Longitude { get; set; }
        List<MCoordinate> PolygonData { get; set; }
        /// <summary>
        /// Holds one coordinate list per part, alongside the single flat PolygonData list.
        /// </summary>
        List<List<MCoordinate>> PolygonParts { get; set; }
        MCoordinate CenterCoordinate();
        string StoryText { get; set; }
        string MediaMotive { get; set; }
        string Video { get; set; }
        string Audio { get; set; }
        string YouTubeVideo { get; set; }
        string ExternalUrl { get; set; }
        int TownStory { get; set; }
        string om_town { get; set; }
        /// <summary>
        /// Only ItemTypeSet can be written here, while HasItemType, ItemTypeIsDefault and
        /// ItemTypeId are read-only. Callers therefore change the item type through the host
        /// methods SetItemTypeByProvider, SetItemTypeById or SetItemTypeEuropeana.
        /// </summary>
        bool ItemTypeSet { get; set; }
        bool HasItemType { get; }
        bool ItemTypeIsDefault { get; }
        int ItemTypeId { get; }
        bool HasProviderUser { get; }
        int Antal { get; set; }
        double Vikt { get; set; }
        /// <summary>
        /// Holds a TelroRixProvider value as an int.
        /// </summary>
        int Provider { get; set; }
        bool Linked { get; set; }
        int GeoMediaType { get; set; }
        int EmbryoLevel { get; set; }
        void SetPicture(string image, string imagecopyright = "");
        /// <summary>
        /// The start flag selects the start or end side of the time data. The other overload takes
        /// a period id instead of a DateTime.
        /// </summary>
        void AddTimeData(bool start, DateTime dateTime);
        void AddTimeData(bool start, string periodId);
        void SetTimePeriod();

    }

    public interface IGsStory : IKsamStory
    {
        string ShortDesc { get; set; }
        string Image { get; set; }
        string StoryImage1 { get; set; }
        string StoryImage2 { get; set; }
        string StoryImage3 { get; set; }
        /// <summary>
        /// The skipIfUnknown flag lets the caller choose what happens with a date string that
        /// cannot be read.
        /// </summary>
        void AddTimeDataFromDateString(bool start, string date, bool skipIfUnknown);
        /// <summary>
        /// Takes raw latitude and longitude doubles instead of an MCoordinate. RemoveMCoordinate
        /// takes the same pair.
        /// </summary>
        void AddMCoordinate(double lat, double lon);
        void RemoveMCoordinate(double lat, double lon);
        string ImageCopyRight { get; set; }
        string Adress { get; set; }
        string Email { get; set; }
        string Sound1 { get; set; }
        string Sound1Desc { get; set; }
        string Sound1Name { get; set; }
        string Sound1Link { get; set; }
    }

    /// <summary>
    /// Kept apart from the story interfaces, so only implementing types carry a license string.
    /// </summary>
    public interface IKsamLicensed
    {
        string ItemLicense { get; set; }
    }

}
