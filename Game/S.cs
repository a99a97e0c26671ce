/// <summary>
/// Holds the game's player-facing texts as static members, most of them expression-bodied
/// properties that pass a lookup key and a Swedish text to GeoLang.T on every read, so S stores and
/// caches no translated text. Six feedback texts instead pass a key and nine language versions to
/// GeoLang.TL. The const strings at the top never go through GeoLang and read the same in every
/// language. Many texts carry composite-format slots such as {0} and {1} that callers fill with
/// string.Format, while SwimTooFar and GuideUnlocked come back already formatted. FindKind and
/// RiddleMaker map a code to a label, and the help arrays are built as label|action strings by the
/// private Row helper.
/// </summary>
public static class S
{
    /// <summary>
    /// A two-slot composite format kept as a const, so it is the same in every language;
    /// string.Format(S.NewsFlash, "Källa", "Runsten") gives "Källa: Runsten", and the caller
    /// supplies both slots.
    /// </summary>
    public const string NewsFlash = "{0}: {1}";

    /// <summary>
    /// These const texts take no part in the GeoLang lookup, so unlike the properties below they do
    /// not change when the game's language changes.
    /// </summary>
    public const string LoginTitle = "TelroRix - Heritage Hunter";
    public const string TvLinkButton = "Logga in med mobilen";
    public const string TvLinkTitle = "Logga in med mobilen";
    /// <summary>
    /// The \n escapes put each of the three numbered steps on its own line wherever the string is
    /// drawn as one block of text.
    /// </summary>
    public const string TvLinkSteps = "1. Skanna QR-koden med mobilens kamera.\n2. Logga in med ditt TelroRix-konto.\n3. Svara Ja – TV:n loggas in.";
    public const string TvLinkAddress = "Utan QR: gå till tvlink.example/tv.php och skriv koden.";
    public const string TvLinkStarting = "Hämtar en kod …";
    public const string TvLinkWaiting = "Väntar på mobilen …";
    /// <summary>
    /// TvLinkExpired covers a code that ran out and TvLinkDenied one turned down on the phone; like
    /// the rest of this group both are const and untranslated.
    /// </summary>
    public const string TvLinkExpired = "Koden har gått ut.";
    public const string TvLinkDenied = "Avbrutet i mobilen.";
    public const string TvLinkAgain = "Ny kod";
    public const string TvLinkHint = "Prova Logga in med mobilen.";

    /// <summary>
    /// From here on each property calls GeoLang.T on every read with a key and a Swedish text; S
    /// keeps no result, so a read after the language changes asks GeoLang again instead of
    /// returning an earlier string.
    /// </summary>
    public static string PlaneNear => GeoLang.T("HH_PlaneNear", "Ett flygplan närmar sig – lyft och flyg i formation!");
    /// <summary>
    /// The {0} slot takes a craft name at the start of the sentence; string.Format(S.WaterBoatHint,
    /// S.Rowboat) gives "Roddbåt – gå ut i vattnet så sitter du i båten." with the Swedish texts.
    /// </summary>
    public static string WaterBoatHint => GeoLang.T("HH_WaterBoatHint", "{0} – gå ut i vattnet så sitter du i båten.");
    public static string WaterDiveHint => GeoLang.T("HH_WaterDiveHint", "Ubåten – gå ut i vattnet och tryck Dyk.");
    public static string Rowboat => GeoLang.T("HH_Rowboat", "Roddbåt");
    /// <summary>
    /// CraftUnlocked has one slot for a craft name such as Rowboat, Sailboat or Submarine; with
    /// Sailboat it yields "Segelbåt upplåst!".
    /// </summary>
    public static string CraftUnlocked => GeoLang.T("HH_CraftUnlocked", "{0} upplåst!");
    public static string RowboatHint => GeoLang.T("HH_RowboatHint",
        "Gå ut i vattnet så ror du med käppen – du kommer längre ut.");
    /// <summary>
    /// Unlike most texts here, SwimTooFar is formatted inside the property with Craft.RowboatAt, so
    /// callers get a finished sentence to use as is; if the looked-up text had a slot beyond {0} or
    /// an unmatched brace, string.Format would throw a FormatException on every read.
    /// </summary>
    public static string SwimTooFar => string.Format(
        GeoLang.T("HH_SwimTooFar", "Du orkar inte simma längre ut – samla {0} småfynd för en roddbåt."), Craft.RowboatAt);
    public static string RowTooFar => GeoLang.T("HH_RowTooFar", "Längre ut kommer du inte med roddbåten.");
    public static string Sailboat => GeoLang.T("HH_Sailboat", "Segelbåt");
    public static string Motorboat => GeoLang.T("HH_Motorboat", "Motorbåt");
    public static string SailHint => GeoLang.T("HH_SailHint", "Nu kommer du ut i skärgården – segla eller kör ut från stranden.");
    /// <summary>
    /// RowTooFar has the rowboat fixed in its wording, while CraftTooFar takes any craft name in
    /// {0}, placed after "med".
    /// </summary>
    public static string CraftTooFar => GeoLang.T("HH_CraftTooFar", "Längre ut kommer du inte med {0}.");
    public static string Submarine => GeoLang.T("HH_Submarine", "Ubåt");
    public static string Dive => GeoLang.T("HH_Dive", "Dyk");
    public static string Surface => GeoLang.T("HH_Surface", "Upp");
    public static string SubHint => GeoLang.T("HH_SubHint", "Dyk med ubåten och leta vrak på botten – bubblor visar var de ligger.");
    public static string Flashlight => GeoLang.T("HH_Flashlight", "Ficklampa");
    public static string KeroseneLamp => GeoLang.T("HH_KeroseneLamp", "Fotogenlykta");
    public static string CarbideLamp => GeoLang.T("HH_CarbideLamp", "Karbidlampa");
    /// <summary>
    /// {0} takes the name of the light, such as Flashlight, KeroseneLamp or CarbideLamp above, and
    /// opens the sentence followed by a colon.
    /// </summary>
    public static string FlashlightHint => GeoLang.T("HH_FlashlightHint",
        "{0}: tryck på knappen när det är mörkt – i underjorden räcker lyktan längre och slagrutan känner fynd längre bort.");
    /// <summary>
    /// DarkHint's {0} follows "tryck på", so it takes a light name such as Flashlight, naming what
    /// the player should switch on.
    /// </summary>
    public static string DarkHint => GeoLang.T("HH_DarkHint", "Det är mörkt – tryck på {0} för att tända den.");
    public static string Balloon => GeoLang.T("HH_Balloon", "Luftballong");
    public static string Plane => GeoLang.T("HH_Plane", "Flygplan");
    public static string TakeOff => GeoLang.T("HH_TakeOff", "Lyft");
    public static string Land => GeoLang.T("HH_Land", "Landa");
    public static string FlightView => GeoLang.T("HH_FlightView", "Vy");
    public static string BalloonHint => GeoLang.T("HH_BalloonHint",
        "Ballongen driver med den riktiga vinden – styr lite med spaken och se långt.");
    public static string PlaneHint => GeoLang.T("HH_PlaneHint",
        "Styr planet med spaken. Flyg nära riktiga flygplan så hamnar de i din flyglogg.");
    public static string FlightLog => GeoLang.T("HH_FlightLog", "Flyglogg");
    /// <summary>
    /// FlightMet takes the met aircraft's name in {0}; FlightLog is the heading text and has no
    /// slot.
    /// </summary>
    public static string FlightMet => GeoLang.T("HH_FlightMet", "Möte i luften: {0}");

    public static string Ladder => GeoLang.T("HH_Ladder", "Stege");
    public static string LadderHint => GeoLang.T("HH_LadderHint", "Gå fram till en husvägg och tryck Stege för att klättra upp på taket.");

    public static string MissionTitle => GeoLang.T("HH_MissionTitle", "Ditt uppdrag");
    /// <summary>
    /// Mission1 to Mission4 are fixed lines shown under MissionTitle; none of them has a slot, so
    /// they need no formatting.
    /// </summary>
    public static string Mission1 => GeoLang.T("HH_Mission1", "Upptäck historien runt dig: gå till platserna på kartan och öppna dem.");
    public static string Mission2 => GeoLang.T("HH_Mission2", "Plocka småfynd på vägen. Mynten ger dig roddbåt, segelbåt, ubåt, ballong och flygplan.");
    public static string Mission3 => GeoLang.T("HH_Mission3", "Följ guider och erövra områden för fler poäng.");
    public static string Mission4 => GeoLang.T("HH_Mission4", "Allt du hittar hamnar i ditt museum.");
    /// <summary>
    /// NextGoal wraps one of the two goal texts below: fill GoalCraft or GoalLevel first, then pass
    /// that result as {0}; string.Format(S.NextGoal, string.Format(S.GoalCraft, S.Sailboat, 12))
    /// gives "Nästa mål: Segelbåt om 12 småfynd".
    /// </summary>
    public static string NextGoal => GeoLang.T("HH_NextGoal", "Nästa mål: {0}");
    public static string GoalCraft => GeoLang.T("HH_GoalCraft", "{0} om {1} småfynd");
    /// <summary>
    /// GoalLevel takes a level name in {0} and the points in {1}; with "Nivå 3" and 250 the Swedish
    /// text reads "Nivå 3 om 250 poäng".
    /// </summary>
    public static string GoalLevel => GeoLang.T("HH_GoalLevel", "{0} om {1} poäng");
    /// <summary>
    /// MissionOpen passes the same key and text as MissionTitle, so both return identical wording,
    /// and editing that key's translation changes both.
    /// </summary>
    public static string MissionOpen => GeoLang.T("HH_MissionTitle", "Ditt uppdrag");
    public static string Lantern => GeoLang.T("HH_Lantern", "Tänd en lykta");
    /// <summary>
    /// {0} is the remaining number of hours, written as the caller passes it; 3 gives "Lyktan lyser
    /// i 3 timmar till".
    /// </summary>
    public static string LanternLit => GeoLang.T("HH_LanternLit", "Lyktan lyser i {0} timmar till");
    public static string LanternNone => GeoLang.T("HH_LanternNone", "Du har inga lyktor kvar.");
    public static string LanternCount => GeoLang.T("HH_LanternCount", "Lyktor: {0}");

    /// <summary>
    /// NoteOfficialFrom takes the sender's name in {0}, in the same way NoteFrom does for an
    /// ordinary note.
    /// </summary>
    public static string NoteOfficialFrom => GeoLang.T("HH_NoteOfficialFrom", "Officiell lapp från {0}");
    public static string CapsuleToggle => GeoLang.T("HH_CapsuleToggle", "Gör lappen till en tidskapsel");
    public static string CapsuleDate => GeoLang.T("HH_CapsuleDate", "Öppnas");
    /// <summary>
    /// CapsuleSealed takes the sealing date in {0} and the opening date in {1}; the slots carry no
    /// format string, so a DateTime passed directly is written with the current culture's default
    /// format.
    /// </summary>
    public static string CapsuleSealed => GeoLang.T("HH_CapsuleSealed", "Förseglad {0} · öppnas {1}");
    public static string CapsuleNotYet => GeoLang.T("HH_CapsuleNotYet", "Tidskapseln är förseglad till {0}.");
    public static string CapsuleFollow => GeoLang.T("HH_CapsuleFollow", "Följ tidskapseln");
    public static string CapsuleFollowing => GeoLang.T("HH_CapsuleFollowing", "Du följer tidskapseln");
    /// <summary>
    /// CapsuleQuota's {0} is when the next capsule may be left, and CapsuleLevel's {0} is the level
    /// from which capsules can be left.
    /// </summary>
    public static string CapsuleQuota => GeoLang.T("HH_CapsuleQuota", "Du har redan lämnat en tidskapsel. Nästa kan lämnas {0}.");
    public static string CapsuleLevel => GeoLang.T("HH_CapsuleLevel", "Tidskapslar kan lämnas från nivå {0}.");

    public static string NoteTitle => GeoLang.T("HH_NoteTitle", "Hemlig lapp");
    /// <summary>
    /// NoteFrom takes the writer's name in {0}; NoteMine is the fixed heading for the player's own
    /// note, and NoteLeftOn takes the date it was left.
    /// </summary>
    public static string NoteFrom => GeoLang.T("HH_NoteFrom", "En lapp från {0}");
    public static string NoteMine => GeoLang.T("HH_NoteMine", "Din lapp");
    public static string NoteLeftOn => GeoLang.T("HH_NoteLeftOn", "Lämnad {0}");
    /// <summary>
    /// The reader count has three forms: NoteNoReaders for zero, NoteReadersOne for exactly one
    /// with the number written out in words, and NoteReaders with the count in {0} for more; with 3
    /// readers the caller gets "3 har hittat din lapp. Svaren kommer under Chattar."
    /// </summary>
    public static string NoteReaders => GeoLang.T("HH_NoteReaders", "{0} har hittat din lapp. Svaren kommer under Chattar.");
    public static string NoteReadersOne => GeoLang.T("HH_NoteReadersOne", "En person har hittat din lapp. Svaren kommer under Chattar.");
    public static string NoteNoReaders => GeoLang.T("HH_NoteNoReaders", "Ingen har hittat din lapp än.");
    /// <summary>
    /// {0} takes the name of the person to answer, placed right after "Svara".
    /// </summary>
    public static string NoteReplyHint => GeoLang.T("HH_NoteReplyHint",
        "Svara {0} – det blir ett samtal som ni båda hittar under Chattar.");
    public static string NoteLeaveTab => GeoLang.T("HH_NoteLeaveTab", "Lämna lapp");
    public static string NoteLeaveTitle => GeoLang.T("HH_NoteLeaveTitle", "Lämna en lapp här");
    public static string NoteLeaveHint => GeoLang.T("HH_NoteLeaveHint",
        "Skriv ett minne av platsen. Lappen läggs i en liten kista där du står – den som hittar den kan läsa och svara dig.");
    public static string NotePlaceholder => GeoLang.T("HH_NotePlaceholder", "Här …");
    public static string NoteLeaveButton => GeoLang.T("HH_NoteLeaveButton", "Lägg lappen i kistan");
    public static string NoteLeft => GeoLang.T("HH_NoteLeft",
        "Lappen ligger nu i en kista här. Du får ett meddelande när någon svarar.");
    public static string NoteEmpty => GeoLang.T("HH_NoteEmpty", "Skriv något på lappen först.");
    /// <summary>
    /// NoteWait covers the daily limit on leaving notes, and NoteFailed any other failure to leave
    /// one; NoteEmpty is for a note with no text.
    /// </summary>
    public static string NoteWait => GeoLang.T("HH_NoteWait", "Du har lämnat många lappar i dag. Försök igen i morgon.");
    public static string NoteFailed => GeoLang.T("HH_NoteFailed", "Det gick inte att lämna lappen. Försök igen.");
    public static string NoteLogin => GeoLang.T("HH_NoteLogin", "Logga in för att lämna och läsa lappar.");
    public static string NoteRepliesTitle => GeoLang.T("HH_NoteRepliesTitle", "Svar");
    public static string NoteRepliesButton => GeoLang.T("HH_NoteRepliesButton", "Läs svaren");
    /// <summary>
    /// NoteRepliesButtonN puts the reply count in parentheses, so two replies read "Läs svaren
    /// (2)", while NoteRepliesButton is the form without a number.
    /// </summary>
    public static string NoteRepliesButtonN => GeoLang.T("HH_NoteRepliesButtonN", "Läs svaren ({0})");
    /// <summary>
    /// The chat delete texts use keys without the HH_ prefix, unlike the note texts around them;
    /// only the key string, not the property name, reaches GeoLang.T.
    /// </summary>
    public static string ChatDeleteThread => GeoLang.T("ChatDeleteThread", "Ta bort samtalet");
    public static string ChatDeleteThreadAsk => GeoLang.T("ChatDeleteThreadAsk", "Samtalet tas bort hos dig. Den andra har kvar sitt.");
    public static string ChatDeleteMessage => GeoLang.T("ChatDeleteMessage", "Ta bort meddelandet");
    public static string ChatDeleteMessageAsk => GeoLang.T("ChatDeleteMessageAsk", "Meddelandet tas bort för er båda.");
    public static string NoteOpenChat => GeoLang.T("HH_NoteOpenChat", "Öppna i Chattar");
    public static string NoteFar => GeoLang.T("HH_NoteFar", "Gå fram till kistan för att läsa lappen.");
    public static string NoteGone => GeoLang.T("HH_NoteGone", "Lappen finns inte längre.");
    public static string NoteDelete => GeoLang.T("HH_NoteDelete", "Ta bort lappen");
    /// <summary>
    /// NoteDeleteSure asks for a second press, so removing a note goes NoteDelete, then this text,
    /// then NoteDeleted.
    /// </summary>
    public static string NoteDeleteSure => GeoLang.T("HH_NoteDeleteSure", "Tryck igen för att ta bort");
    public static string NoteDeleted => GeoLang.T("HH_NoteDeleted", "Lappen är borttagen.");
    public static string NoteReport => GeoLang.T("HH_NoteReport", "Anmäl");
    public static string NoteReported => GeoLang.T("HH_NoteReported", "Tack! Vi tittar på lappen.");
    public static string NoteThank => GeoLang.T("HH_NoteThank", "Tacka för lappen");
    public static string NoteThanked => GeoLang.T("HH_NoteThanked", "Du har tackat för lappen");
    /// <summary>
    /// NoteThanksN takes the count in {0} while NoteThanksOne has "1" written into its text, so a
    /// caller picks NoteThanksOne for exactly one and NoteThanksN otherwise; four gives "4 tack".
    /// </summary>
    public static string NoteThanksN => GeoLang.T("HH_NoteThanksN", "{0} tack");
    public static string NoteThanksOne => GeoLang.T("HH_NoteThanksOne", "1 tack");
    /// <summary>
    /// {0} is the number of days the ink lasts; NoteFading and NoteFaded have no slots and cover
    /// the later states.
    /// </summary>
    public static string NoteInkDays => GeoLang.T("HH_NoteInkDays", "Bläcket räcker {0} dagar till");
    public static string NoteFading => GeoLang.T("HH_NoteFading", "Bläcket håller på att blekna");
    public static string NoteFaded => GeoLang.T("HH_NoteFaded", "Bläcket har bleknat bort.");
    public static string NoteFadeHint => GeoLang.T("HH_NoteFadeHint", "Lappar som ingen tackar för bleknar bort med tiden.");
    public static string NoteThankWait => GeoLang.T("HH_NoteThankWait", "Du har tackat för många lappar i dag.");

    // Gåtor i spelet
    public static string RiddleToggle => GeoLang.T("HH_RiddleToggle", "Gör lappen till en gåta");
    /// <summary>
    /// These property names end in Ph while their keys spell out Placeholder; renaming a property
    /// leaves the lookup unchanged, since only the key string is passed on.
    /// </summary>
    public static string RiddleQuestionPh => GeoLang.T("HH_RiddleQuestionPlaceholder",
        "Frågan – om något man ser just här …");
    public static string RiddleRightPh => GeoLang.T("HH_RiddleRightPlaceholder", "Rätt svar");
    public static string RiddleWrongPh => GeoLang.T("HH_RiddleWrongPlaceholder", "Fel svar");
    public static string RiddleWrongOptPh => GeoLang.T("HH_RiddleWrongOptionalPlaceholder", "Fel svar (valfritt)");
    public static string RiddleHintPh => GeoLang.T("HH_RiddleHintPlaceholder", "Ledtråd (valfritt)");
    public static string RiddleSecretPh => GeoLang.T("HH_RiddleSecretPlaceholder", "Hemligheten – visas när gåtan är löst");
    public static string RiddleLeaveHint => GeoLang.T("HH_RiddleLeaveHint",
        "Ställ en fråga om något man bara ser på platsen. Den som svarar rätt får läsa hemligheten.");
    /// <summary>
    /// RiddleFillIn states the minimum for a riddle: the question, the right answer and at least
    /// one wrong answer; the second wrong answer and the hint are the placeholders marked optional
    /// above.
    /// </summary>
    public static string RiddleFillIn => GeoLang.T("HH_RiddleFillIn", "Skriv frågan, rätt svar och minst ett fel svar.");
    public static string RiddleFrom => GeoLang.T("HH_RiddleFrom", "En gåta från {0}");
    public static string RiddleMine => GeoLang.T("HH_RiddleMine", "Din gåta");
    public static string RiddleAnswerHint => GeoLang.T("HH_RiddleAnswerHint", "Välj svaret – du måste stå på platsen.");
    /// <summary>
    /// {0} is the wait in seconds before the next attempt; passing 30 gives "Fel svar. Försök igen
    /// om 30 s."
    /// </summary>
    public static string RiddleWrongTry => GeoLang.T("HH_RiddleWrongTry", "Fel svar. Försök igen om {0} s.");
    public static string RiddleHintText => GeoLang.T("HH_RiddleHintText", "Ledtråd: {0}");
    public static string RiddleSolved => GeoLang.T("HH_RiddleSolved", "Rätt! Hemligheten:");
    public static string RiddleSecretTitle => GeoLang.T("HH_RiddleSecretTitle", "Hemligheten");
    /// <summary>
    /// RiddleSolvedBy takes a player name in {0}; RiddleNotSolvedYet is the fixed text for a riddle
    /// nobody has solved.
    /// </summary>
    public static string RiddleSolvedBy => GeoLang.T("HH_RiddleSolvedBy", "Löst av {0}");
    public static string RiddleNotSolvedYet => GeoLang.T("HH_RiddleNotSolvedYet", "Ingen har löst den än.");
    public static string RiddleFar => GeoLang.T("HH_RiddleFar", "Gå fram till platsen för att svara.");
    /// <summary>
    /// Maps a riddle-maker level to its title: 3 is gold, 2 silver and 1 bronze, each through its
    /// own key. The switch has no default, so 0, negative numbers and anything above 3 fall through
    /// to the empty string, giving no visible title; RiddleMaker(2) returns the HH_RiddleMaker2
    /// text.
    /// </summary>
    public static string RiddleMaker(int level)
    {
        switch (level)
        {
            case 3: return GeoLang.T("HH_RiddleMaker3", "Gåtmakare i guld");
            case 2: return GeoLang.T("HH_RiddleMaker2", "Gåtmakare i silver");
            case 1: return GeoLang.T("HH_RiddleMaker1", "Gåtmakare i brons");
        }
        return "";
    }
    /// <summary>
    /// FerryTake's {0} is the destination and FerryWaiting's {0} the departure time as text;
    /// FerryArrived takes the arrival place.
    /// </summary>
    public static string FerryTake => GeoLang.T("HH_FerryTake", "Ta färjan mot {0}");
    public static string FerryWaiting => GeoLang.T("HH_FerryWaiting", "Färjan avgår {0}");
    /// <summary>
    /// FerryCancel passes the shared Cancel key with the same Swedish text as Cancel further down,
    /// so the two read the same.
    /// </summary>
    public static string FerryCancel => GeoLang.T("Cancel", "Avbryt");
    public static string FerryArrived => GeoLang.T("HH_FerryArrived", "Framme i {0}");

    /// <summary>
    /// Turns a find-kind code into its label through an exact, case-sensitive string switch with
    /// its own key per code. Anything that matches no case, including null, an empty string or
    /// "Wreck" with a capital, falls to the default label for an ancient remain.
    /// </summary>
    public static string FindKind(string kind)
    {
        switch (kind)
        {
            case "plaque": return GeoLang.T("HH_FindPlaque", "Minnestavla");
            case "memorial": return GeoLang.T("HH_FindMemorial", "Minnesmärke");
            case "art": return GeoLang.T("HH_FindArt", "Konstverk");
            case "fountain": return GeoLang.T("HH_FindFountain", "Fontän");
            case "milestone": return GeoLang.T("HH_FindMilestone", "Milstolpe");
            case "boundary": return GeoLang.T("HH_FindBoundary", "Gränssten");
            case "cross": return GeoLang.T("HH_FindCross", "Vägkors");
            case "ruin": return GeoLang.T("HH_FindRuin", "Ruin");
            case "runestone": return GeoLang.T("HH_FindRunestone", "Runsten");
            // The code torp looks up HH_FindLostFarm, so the code and the key name differ;
            // renaming the code here alone sends that kind to the default label.
            case "torp": return GeoLang.T("HH_FindLostFarm", "Försvunnen gård");
            case "tree": return GeoLang.T("HH_FindTree", "Skyddsvärt träd");
            case "house": return GeoLang.T("HH_FindHouse", "Gammalt hus");
            case "wreck": return GeoLang.T("HH_FindWreck", "Vrak");
            case "under": return GeoLang.T("HH_FindUnder", "Fynd i jorden");
            case "well": return GeoLang.T("HH_FindWell", "Brunn");
            default: return GeoLang.T("HH_FindAncient", "Fornlämning");
        }
    }
    /// <summary>
    /// {0} is the building year or period as the caller gives it, placed after "Byggt".
    /// </summary>
    public static string FindBuilt => GeoLang.T("HH_FindBuilt", "Byggt {0}");

    // Upptäckt
    public static string Discover => GeoLang.T("TabDiscover", "Upptäck");
    public static string Open => GeoLang.T("HH_Open", "Öppna");
    /// <summary>
    /// Claim, Guardian and KindPerson use the Swedish word itself as the key, identical to the text
    /// passed with it, so those keys are looked up exactly as written.
    /// </summary>
    public static string Claim => GeoLang.T("Erövra", "Erövra");
    public static string ReadMore => GeoLang.T("ReadMore", "Läs mer");
    public static string Close => GeoLang.T("Close", "Stäng");
    public static string Guardian => GeoLang.T("Väktare", "Väktare");
    public static string NoGuardian => GeoLang.T("NoGuardian", "Ingen väktare – erövra platsen!");
    public static string You => GeoLang.T("ChatYou", "Du");
    public static string Discovered => GeoLang.T("Discovered", "Upptäckt!");
    public static string Claimed => GeoLang.T("HH_Claimed", "Platsen är din!");
    public static string WrongAnswer => GeoLang.T("HH_WrongAnswer", "Fel svar – försök igen om en stund.");
    /// <summary>
    /// Both quiz templates put the place or object name in {0}; QuizTypeQuestion asks what it is
    /// and QuizSourceQuestion where its story comes from.
    /// </summary>
    public static string QuizTypeQuestion => GeoLang.T("HH_QuizTypeQuestion", "Vad är {0}?");
    public static string QuizSourceQuestion => GeoLang.T("HH_QuizSourceQuestion", "Varifrån kommer berättelsen om {0}?");
    public static string Xp => GeoLang.T("Points", "Poäng");
    /// <summary>
    /// German keeps the capital on the points word, since German nouns are written capitalized;
    /// every other language gets it lower-cased with invariant rules so it reads inside a sentence.
    /// The check compares GeoLang.Lang to "de" exactly, so a value such as "de-DE" takes the
    /// lower-case branch.
    /// </summary>
    public static string XpWord => GeoLang.Lang == "de" ? S.Xp : S.Xp.ToLowerInvariant();
    /// <summary>
    /// TrimEnd(':') strips any trailing colons from the looked-up text, so "Upptäckta:" becomes
    /// "Upptäckta"; a colon elsewhere in the text is kept.
    /// </summary>
    public static string DiscoveredCount => GeoLang.T("Discovered2", "Upptäckta:").TrimEnd(':');
    public static string ClaimedCount => GeoLang.T("HH_ClaimedCount", "Erövrade");
    public static string OnSite => GeoLang.T("HH_OnSite", "på plats");
    public static string MapTapHint => GeoLang.T("HH_MapTapHint", "Tryck där du vill gå – två tryck: spring");
    public static string PhotoShow => GeoLang.T("HH_PhotoShow", "Visa då");
    public static string PhotoAdjust => GeoLang.T("HH_PhotoAdjust", "Passa in");
    public static string PhotoSave => GeoLang.T("HH_PhotoSave", "Spara");
    /// <summary>
    /// PhotoAdjustHintTouch and PhotoAdjustHintKeys describe the same adjust step for touch
    /// gestures and for mouse and keys; the caller chooses between them.
    /// </summary>
    public static string PhotoAdjustHintTouch => GeoLang.T("HH_PhotoAdjustHintTouch",
        "Dra för att flytta bilden, nyp för storlek, vrid med två fingrar");
    public static string PhotoAdjustHintKeys => GeoLang.T("HH_PhotoAdjustHintKeys",
        "Dra med musen, scrolla för storlek, Q/E vrider, Z/X vinklar");
    public static string PhotoSaved => GeoLang.T("HH_PhotoSaved", "Sparat – nästa spelare ser bilden här");
    public static string Cancel => GeoLang.T("Cancel", "Avbryt");
    public static string LevelUpTitle => GeoLang.T("HH_LevelUpTitle", "Ny nivå!");
    /// <summary>
    /// TapToContinue and ClickToContinue are the touch and mouse wordings of the same prompt.
    /// </summary>
    public static string TapToContinue => GeoLang.T("HH_TapToContinue", "Tryck för att fortsätta");
    public static string ClickToContinue => GeoLang.T("HH_ClickToContinue", "Klicka för att fortsätta");
    public static string More => GeoLang.T("ShowMore", "Visa mer");

    // Samling och uppdrag
    public static string AlbumTab => GeoLang.T("Samling", "Samling");
    public static string AlbumTitle => GeoLang.T("HH_AlbumTitle", "Samling och uppdrag");
    /// <summary>
    /// DiscoveredTitle reads the same Discovered key as Discovered above but passes "Upptäckt"
    /// without the exclamation mark as its second argument.
    /// </summary>
    public static string DiscoveredTitle => GeoLang.T("Discovered", "Upptäckt");
    public static string AlbumSetsTitle => GeoLang.T("HH_AlbumSetsTitle", "Samlingar i närheten");
    public static string AlbumEmpty => GeoLang.T("HH_AlbumEmpty", "Inga samlingar här än – gå vidare och upptäck fler platser.");
    /// <summary>
    /// {0} is the finished set's name; the ticket reward is written into the text, not filled in.
    /// </summary>
    public static string AlbumSetDone => GeoLang.T("HH_AlbumSetDone", "Samlingen klar: {0}!  +1 biljett");
    /// <summary>
    /// AlbumGoTo takes the target name in {0} and the distance in metres in {1}; "Runsten" and 140
    /// give "Går till Runsten (140 m)".
    /// </summary>
    public static string AlbumGoTo => GeoLang.T("HH_AlbumGoTo", "Går till {0} ({1} m)");
    public static string QuestsTitle => GeoLang.T("HH_QuestsTitle", "Dagens uppdrag");
    public static string QuestsTomorrow => GeoLang.T("HH_QuestsTomorrow", "Alla klara – nya uppdrag i morgon!");
    public static string QuestDone => GeoLang.T("HH_QuestDone", "Uppdrag klart!");
    public static string QuestsAllDone => GeoLang.T("HH_QuestsAllDone", "Alla dagens uppdrag klara!  +1 biljett");
    /// <summary>
    /// StreakDays takes the number of consecutive days, so 5 yields "5 dagar i rad".
    /// </summary>
    public static string StreakDays => GeoLang.T("HH_StreakDays", "{0} dagar i rad");
    /// <summary>
    /// The quest texts each have one count slot except QuestClaim and QuestPhoto, whose goal is a
    /// single fixed action; QuestWalk's {0} is metres, so 500 gives "Gå 500 meter".
    /// </summary>
    public static string QuestDiscover => GeoLang.T("HH_QuestDiscover", "Upptäck {0} platser");
    public static string QuestVariety => GeoLang.T("HH_QuestVariety", "Upptäck {0} olika sorters platser");
    public static string QuestWalk => GeoLang.T("HH_QuestWalk", "Gå {0} meter");
    public static string QuestClaim => GeoLang.T("HH_QuestClaim", "Erövra en plats");
    public static string GuideTogether => GeoLang.T("HH_GuideTogether", "{0} går guiden med dig");
    /// <summary>
    /// GuideStopByFriend takes the friend's name in {0} and the stop's name in {1}; GuideTogether
    /// takes only the name.
    /// </summary>
    public static string GuideStopByFriend => GeoLang.T("HH_GuideStopByFriend", "{0} kom fram till {1}");
    public static string QuestGuideStops => GeoLang.T("HH_QuestGuideStops", "Besök {0} guidestopp");
    public static string QuestPhoto => GeoLang.T("HH_QuestPhoto", "Visa ett historiskt foto på en fasad");
    public static string QuestRoom => GeoLang.T("HH_QuestRoom", "Gå in i {0} platser och läs om dem");

    public static string Login => GeoLang.T("Login", "Logga in");
    public static string Online => GeoLang.T("HH_Online", "online");
    /// <summary>
    /// The map-data credit line is looked up like any other text, so the credits shown are whatever
    /// the HH_MapAttribution key returns.
    /// </summary>
    public static string Attribution => GeoLang.T("HH_MapAttribution", "© OpenStreetMap-bidragsgivare · OpenFreeMap · Overture Maps Foundation");
    public static string LoadingWorld => GeoLang.T("HH_LoadingWorld", "Bygger världen …");
    public static string Source => GeoLang.T("HH_Source", "Källa");
    /// <summary>
    /// {0} is the distance still to walk in metres; 12 gives "Gå närmare – 12 m kvar".
    /// </summary>
    public static string GoCloser => GeoLang.T("HH_GoCloser", "Gå närmare – {0} m kvar");
    public static string QuizSecondsLeft => GeoLang.T("HH_QuizSecondsLeft", "{0} s kvar");
    /// <summary>
    /// QuizTimeout's key is HuntTimeUp, not an HH_ key; QuizSecondsLeft above is the countdown form
    /// with seconds in {0}.
    /// </summary>
    public static string QuizTimeout => GeoLang.T("HuntTimeUp", "Tiden är ute – försök igen om en stund.");
    public static string NewsListTitle => GeoLang.T("NewsFlashHistory", "Tidningsnotiser");
    public static string NewsListEmpty => GeoLang.T("NewsFlashHistoryEmpty", "Inga notiser än – de kommer när du besöker nya platser.");
    public static string YouOnSite => GeoLang.T("HH_YouOnSite", "Du (på plats med TelroRix)");
    /// <summary>
    /// {0} is the name of the guardian the place has in the app; FenceOther below takes the in-game
    /// holder's name in the same way.
    /// </summary>
    public static string ClaimOwnedInApp => GeoLang.T("HH_ClaimOwnedInApp",
        "{0} är väktare i appen – din erövring gäller bara i spelet tills vidare.");
    public static string FenceOther => GeoLang.T("HH_FenceOther", "Erövrad av {0} – svara rätt för att ta över platsen.");
    public static string StepInHint => GeoLang.T("HH_StepInHint",
        "Upptäckt! Ta ett steg och stanna i föremålet för att komma in i det.");
    public static string FirstDiscoverer => GeoLang.T("FirstDiscoverer", "Du är först att upptäcka den här platsen!");
    /// <summary>
    /// ChatButton, ChatTitle and ChatSection all read the ChatSection key with the same text;
    /// ChatButtonCount is the variant with a number in {0}.
    /// </summary>
    public static string ChatButton => GeoLang.T("ChatSection", "Meddelanden");
    public static string ChatButtonCount => GeoLang.T("HH_ChatButtonCount", "Meddelanden ({0})");
    public static string ChatTitle => GeoLang.T("ChatSection", "Meddelanden");
    public static string ChatWrite => GeoLang.T("ChatWrite", "Skriv meddelande");
    public static string ChatPlaceholder => GeoLang.T("ChatPlaceholder", "Skriv ett meddelande …");
    public static string ChatSend => GeoLang.T("ChatSend", "Skicka");
    public static string ChatYou => GeoLang.T("ChatYou", "Du");
    public static string ChatEmpty => GeoLang.T("ChatEmpty",
        "Inga samtal än. Möt en spelare, klicka på spelaren och skriv när ni är nära varandra.");
    public static string ChatSection => GeoLang.T("ChatSection", "Meddelanden");
    /// <summary>
    /// ChatTooFar has one slot, the allowed range in metres. ChatTooFarNow uses {1} for the current
    /// distance before {0} for the range, so arguments still go in range first:
    /// string.Format(S.ChatTooFarNow, 50, 230) gives "Ni är 230 m ifrån varandra. Gå närmare (inom
    /// 50 m) …".
    /// </summary>
    public static string ChatTooFar => GeoLang.T("ChatTooFar",
        "Ni behöver vara nära varandra (inom {0} m) för att börja chatta. Ett påbörjat samtal kan ni sedan fortsätta var ni än är, under Meddelanden.");
    public static string ChatTooFarNow => GeoLang.T("ChatTooFarNow",
        "Ni är {1} m ifrån varandra. Gå närmare (inom {0} m) för att börja chatta – sedan kan ni fortsätta var ni än är, under Meddelanden.");
    public static string ChatStart => GeoLang.T("ChatStart", "Inga meddelanden än – säg hej!");
    public static string ChatLoading => GeoLang.T("LoadingDot", "Hämtar …");
    public static string ChatFailed => GeoLang.T("ChatFailed", "Det gick inte. Försök igen.");
    public static string ChatWait => GeoLang.T("ChatWait", "Vänta lite innan nästa meddelande.");
    public static string ChatNew => GeoLang.T("HH_ChatNew", "Nytt meddelande!");
    public static string ChatBlock => GeoLang.T("ChatBlock", "Blockera");
    public static string ChatUnblock => GeoLang.T("ChatUnblock", "Avblockera");
    public static string ChatBlocked => GeoLang.T("ChatBlocked", "Blockerad – personen kan inte skriva till dig.");
    public static string ChatBlockedByThem => GeoLang.T("ChatBlockedByThem", "Personen tar inte emot meddelanden från dig.");
    public static string ChatReport => GeoLang.T("ChatReport", "Anmäl");
    public static string ChatReported => GeoLang.T("ChatReported", "Tack – anmälan är skickad.");
    public static string Share => GeoLang.T("Share", "Dela");
    public static string SceneBack => GeoLang.T("Backwards", "Tillbaka");
    public static string SceneShowText => GeoLang.T("ReadMore", "Läs mer …");
    public static string SceneListen => GeoLang.T("Listen", "Lyssna");
    public static string ScenePause => GeoLang.T("Pause", "Pausa");
    public static string SceneMusic => GeoLang.T("Music", "Musik");
    public static string SceneMusicOff => GeoLang.T("TurnOffMusic", "Tyst");
    public static string SceneAudioFailed => GeoLang.T("ProblemLoadingSound", "Ljudet kunde inte spelas.");
    public static string SceneWhen => GeoLang.T("HH_SceneWhen", "När");
    public static string SceneWhere => GeoLang.T("HH_SceneWhere", "Var");
    public static string SceneGuideStops => GeoLang.T("HH_SceneGuideStops", "{0} stopp");
    public static string SceneUserOnline => GeoLang.T("HH_SceneUserOnline", "Spelar online");
    public static string SceneUserOnSite => GeoLang.T("HH_SceneUserOnSite", "På plats med TelroRix-appen");
    public static string SceneUserOnlineInfo => GeoLang.T("HH_SceneUserOnlineInfo", "Är med i spelet online, inte på plats.");
    public static string SceneUserOnSiteInfo => GeoLang.T("HH_SceneUserOnSiteInfo", "Är på plats just nu med TelroRix-appen.");
    public static string KindPerson => GeoLang.T("Historisk person", "Historisk person");
    public static string KindCreature => GeoLang.T("HH_KindCreature", "Väsen");
    public static string KindGuide => GeoLang.T("GuideGuide", "Guide");
    public static string KindEvent => GeoLang.T("HH_KindEvent", "Evenemang");
    public static string SharedPlace => GeoLang.T("HH_SharedPlace", "Delad plats");
    /// <summary>
    /// ShareCopied is the text for a link already copied, and ShareManual shows the link itself in
    /// {0}.
    /// </summary>
    public static string ShareCopied => GeoLang.T("HH_ShareCopied", "Länken är kopierad – klistra in den där du vill dela platsen.");
    public static string ShareManual => GeoLang.T("HH_ShareManual", "Dela den här länken: {0}");

    /// <summary>
    /// Report, ReportTitle and LoginReport share the ReportProblem key and text, so one translation
    /// covers all three.
    /// </summary>
    public static string Report => GeoLang.T("ReportProblem", "Rapportera problem");
    public static string ReportTitle => GeoLang.T("ReportProblem", "Rapportera problem");
    public static string ReportInfo => GeoLang.T("ReportProblemIntro", "Beskriv vad som hände. Spelets logg och en skärmbild skickas med.");
    public static string ReportPlaceholder => GeoLang.T("ReportProblemPlaceholder", "Vad hände? Var var du?");
    public static string ReportSend => GeoLang.T("SendReportToTelroRix", "Skicka");
    public static string ReportSending => GeoLang.T("HH_ReportSending", "Skickar …");
    public static string ReportThanks => GeoLang.T("ReportSent", "Tack! Rapporten är skickad.");
    public static string ReportFailed => GeoLang.T("ReportSendFailed", "Det gick inte att skicka. Försök igen.");

    // Feedback för alla, felsökning bara i debugläge
    public static string MenuReport => DebugReport.DebugOn ? Report : GiveFeedback;

    // Feedback från appen
    public static string GiveFeedback => GeoLang.T("GiveFeedback", "Ge feedback");
    /// <summary>
    /// The untranslated-list feedback texts use keys without the HH_ prefix, and FeedbackSend
    /// reuses the ChatSend key, while the texts built with TL below carry HH_ keys.
    /// </summary>
    public static string FeedbackIntro => GeoLang.T("GiveFeedbackIntro",
        "Berätta vad du tycker, vad du saknar eller vad som inte fungerar. Vi läser allt.");
    public static string FeedbackPlaceholder => GeoLang.T("GiveFeedbackPlaceholder", "Skriv här …");
    public static string FeedbackSend => GeoLang.T("ChatSend", "Skicka");
    /// <summary>
    /// GeoLang.TL gets the key followed by nine texts in Swedish, English, German, Danish,
    /// Norwegian, Finnish, French, Dutch and Polish order; every TL call in this class keeps that
    /// order.
    /// </summary>
    public static string FeedbackAddImages => GeoLang.TL("HH_FeedbackAddImages",
        "Lägg till bilder", "Add pictures", "Bilder hinzufügen", "Tilføj billeder", "Legg til bilder",
        "Lisää kuvia", "Ajouter des images", "Afbeeldingen toevoegen", "Dodaj zdjęcia");
    public static string FeedbackShot => GeoLang.TL("HH_FeedbackShot",
        "Med skärmbild av spelet", "Include a screenshot of the game", "Mit Bildschirmfoto des Spiels",
        "Med skærmbillede af spillet", "Med skjermbilde av spillet", "Mukana kuvakaappaus pelistä",
        "Avec une capture d'écran du jeu", "Met schermafbeelding van het spel", "Ze zrzutem ekranu gry");
    /// <summary>
    /// FeedbackNote lists what is sent along with the feedback; none of the TL texts has a slot, so
    /// they need no formatting.
    /// </summary>
    public static string FeedbackNote => GeoLang.TL("HH_FeedbackNote",
        "Spelets version, enhet och eventuella felmeddelanden skickas med.",
        "The game's version, device and any error messages are included.",
        "Version des Spiels, Gerät und eventuelle Fehlermeldungen werden mitgeschickt.",
        "Spillets version, enhed og eventuelle fejlmeddelelser sendes med.",
        "Spillets versjon, enhet og eventuelle feilmeldinger sendes med.",
        "Pelin versio, laite ja mahdolliset virheilmoitukset lähetetään mukana.",
        "La version du jeu, l'appareil et les éventuels messages d'erreur sont joints.",
        "De versie van het spel, het apparaat en eventuele foutmeldingen worden meegestuurd.",
        "Wersja gry, urządzenie i ewentualne komunikaty o błędach zostaną dołączone.");
    public static string FeedbackThanks => GeoLang.TL("HH_FeedbackThanks",
        "Tack. Vi har fått din feedback.", "Thank you. We have received your feedback.",
        "Danke. Wir haben dein Feedback erhalten.", "Tak. Vi har modtaget din feedback.",
        "Takk. Vi har mottatt tilbakemeldingen din.", "Kiitos. Olemme saaneet palautteesi.",
        "Merci. Nous avons bien reçu ton avis.", "Bedankt. We hebben je feedback ontvangen.",
        "Dziękujemy. Otrzymaliśmy Twoją opinię.");
    /// <summary>
    /// FeedbackQueued is the wording for a send that did not go through now and is to be sent
    /// later, as opposed to FeedbackThanks for one that did.
    /// </summary>
    public static string FeedbackQueued => GeoLang.TL("HH_FeedbackQueued",
        "Det gick inte att skicka nu. Vi skickar den automatiskt senare.",
        "It couldn't be sent right now. We'll send it automatically later.",
        "Das Senden hat gerade nicht geklappt. Wir senden es später automatisch.",
        "Det kunne ikke sendes nu. Vi sender den automatisk senere.",
        "Det gikk ikke å sende nå. Vi sender den automatisk senere.",
        "Lähettäminen ei onnistunut nyt. Lähetämme sen automaattisesti myöhemmin.",
        "Envoi impossible pour le moment. Nous l'enverrons automatiquement plus tard.",
        "Versturen lukt nu niet. We sturen het later automatisch.",
        "Nie udało się teraz wysłać. Wyślemy automatycznie później.");
    /// <summary>
    /// FeedbackEmpty is the text for submitting with nothing written.
    /// </summary>
    public static string FeedbackEmpty => GeoLang.TL("HH_FeedbackEmpty",
        "Skriv något först.", "Write something first.", "Schreib zuerst etwas.", "Skriv noget først.",
        "Skriv noe først.", "Kirjoita ensin jotain.", "Écris d'abord quelque chose.",
        "Schrijf eerst iets.", "Najpierw coś napisz.");

    /// <summary>
    /// DebugOnText and DebugOffText are the two labels of the debug log switch; the caller picks
    /// one by the log's state.
    /// </summary>
    public static string DebugOnText => GeoLang.T("DebugLogOn", "Felsökningslogg: På");
    public static string DebugOffText => GeoLang.T("DebugLogOff", "Felsökningslogg: Av");

    // HUD och resa
    public static string NearestPlace => GeoLang.T("HH_NearestPlace", "Närmaste plats: {0}, {1} m åt {2}");
    public static string NoPlacesNear => GeoLang.T("HH_NoPlacesNear", "Inga platser hittades här – prova att resa till en annan ort.");
    /// <summary>
    /// {0} is the distance in metres left to the object. NearestPlace above takes a name, a
    /// distance and a direction in {0}, {1} and {2}: "Runsten", 80, "norr" gives "Närmaste plats:
    /// Runsten, 80 m åt norr".
    /// </summary>
    public static string WalkInto => GeoLang.T("HH_WalkInto", "Gå in i föremålet för att upptäcka det – {0} m kvar");
    /// <summary>
    /// {0} takes the new level's name or number, placed before the exclamation mark.
    /// </summary>
    public static string LevelUp => GeoLang.T("HH_LevelUp", "Ny nivå: {0}!");
    public static string Travel => GeoLang.T("HH_Travel", "Resa");
    public static string TravelTitle => GeoLang.T("HH_TravelTitle", "Resekarta – Europa");
    public static string TravelGo => GeoLang.T("HH_TravelGo", "Res dit");
    public static string TravelHome => GeoLang.T("HH_TravelHome", "Hem (min position)");
    public static string TravelPick => GeoLang.T("HH_TravelPick", "Välj en stad på kartan.");
    /// <summary>
    /// TravelTickets takes the ticket count in {0} and a word for the daily free trip in {1}, with
    /// spaced dots between the two parts.
    /// </summary>
    public static string TravelTickets => GeoLang.T("HH_TravelTickets", "Biljetter: {0}   ·   Dagens gratisresa: {1}");
    /// <summary>
    /// TravelNeedsLevel starts lower-case and takes the required level in {0}; TravelTestUnlocked
    /// is fixed and in parentheses.
    /// </summary>
    public static string TravelNeedsLevel => GeoLang.T("HH_TravelNeedsLevel", "kräver {0}");
    public static string TravelTestUnlocked => GeoLang.T("HH_TravelTestUnlocked", "(upplåst i testversionen)");
    public static string HomeName => GeoLang.T("HH_HomeName", "Hemma");
    public static string HomeFromApp => GeoLang.T("HH_HomeFromApp",
        "Ingen position från webbläsaren – du kommer dit du senast använde appen.");
    public static string TravelDemoFree => GeoLang.T("HH_TravelDemoFree",
        "Demo: res fritt – välj en stad, sök eller tryck var som helst på kartan.");
    public static string DiscoverHint => GeoLang.T("HH_DiscoverHint",
        "Stanna i föremålen för att upptäcka dem");
    public static string ZoomHint => GeoLang.T("HH_ZoomHint",
        "Zooma: scrollhjulet, knapparna + och − till höger, eller tangenterna Z och X");
    /// <summary>
    /// The rate of one ticket per five discoveries is written into the text itself, not read from
    /// any value here.
    /// </summary>
    public static string TravelNoTicket => GeoLang.T("HH_TravelNoTicket", "Du har inga biljetter – upptäck fler platser (1 biljett per 5).");
    /// <summary>
    /// TravelGoToHub's {0} is the nearest station or harbour name and {1} its distance in metres;
    /// TravelNoHub is the slotless text for none nearby.
    /// </summary>
    public static string TravelGoToHub => GeoLang.T("HH_TravelGoToHub",
        "Gå till en station eller hamn för att resa – närmast: {0} ({1} m)");
    public static string TravelNoHub => GeoLang.T("HH_TravelNoHub", "Ingen station eller hamn i närheten – gå mot stadens centrum.");
    /// <summary>
    /// TravelOnTheWay and TravelArrived both take the destination name in {0}.
    /// </summary>
    public static string TravelOnTheWay => GeoLang.T("HH_TravelOnTheWay", "Reser till {0} …");
    public static string TravelArrived => GeoLang.T("HH_TravelArrived", "Välkommen till {0}!");
    public static string TicketEarned => GeoLang.T("HH_TicketEarned", "+1 biljett!");
    public static string NoLocation => GeoLang.T("NoPlaceInfo", "Platstjänster är inte tillgängliga på den här enheten.");
    public static string Station => GeoLang.T("HH_Station", "Station");
    public static string Subway => GeoLang.T("HH_Subway", "Tunnelbana");
    public static string Ferry => GeoLang.T("HH_Ferry", "Färja");
    public static string TravelSearch => GeoLang.T("SeekDot", "Sök");
    public static string TravelHistory => GeoLang.T("HH_TravelHistory", "Mina resor");
    public static string PassWall => GeoLang.T("HH_PassWall", "Du tar dig igenom muren …");
    public static string HelpTab => GeoLang.T("HH_HelpTab", "Tangenter");
    public static string DockMap => GeoLang.T("Map", "Karta");
    public static string DockNews => GeoLang.T("HH_DockNews", "Notiser");
    public static string DockChat => GeoLang.T("ChatMyChats", "Chatt");
    /// <summary>
    /// The ": {0}" tail is appended after the lookup, so every language keeps the slot whatever its
    /// translation; with "Vals" the Swedish result reads "Spelar nu: Vals".
    /// </summary>
    public static string MusicNowPlaying => GeoLang.T("CarPlayingNow", "Spelar nu") + ": {0}";
    public static string DockMusic => GeoLang.T("Music", "Musik");
    public static string MusicTitle => GeoLang.T("Music", "Musik");
    public static string MusicNothing => GeoLang.T("HH_MusicNothing", "Ingen musik just nu.");
    public static string MusicOffText => GeoLang.T("HH_MusicOffText", "Musiken är avstängd.");
    public static string MusicSrcStory => GeoLang.T("HH_MusicSrcStory", "Till berättelsen");
    public static string MusicSrcQuiz => GeoLang.T("HH_MusicSrcQuiz", "Under quizet");
    public static string MusicSrcFree => GeoLang.T("HH_MusicSrcFree", "När du går fritt");
    public static string MusicListenFull => GeoLang.T("HH_MusicListenFull", "Lyssna på hela");
    public static string MusicTurnOff => GeoLang.T("TurnOffMusic", "Stäng av musiken");
    public static string MusicTurnOn => GeoLang.T("TurnOnMusic", "Sätt på musiken");
    public static string MusicQuaneTo => GeoLang.T("HH_MusicQuaneTo", "QuaneTo-rummet");
    public static string NewsArrived => GeoLang.T("HH_NewsArrived", "Ny notis: {0}");
    public static string HelpTabTouch => GeoLang.T("HH_HelpTabTouch", "Hjälp");
    public static string HelpTitle => GeoLang.T("HH_HelpTitle", "Tangenter och mus");
    public static string HelpTitleTouch => GeoLang.T("HH_HelpTitleTouch", "Så styr du");
    public static string TravelHistoryEmpty => GeoLang.T("HH_TravelHistoryEmpty",
        "Inga resor än – sök eller tryck på kartan för att resa någonstans.");
    public static string TravelSearchHint => GeoLang.T("HH_TravelSearchHint", "Sök ort eller plats … eller tryck på kartan");
    public static string TravelSearchFailed => GeoLang.T("HH_TravelSearchFailed", "Sökningen fungerade inte just nu.");
    public static string TravelSearchNone => GeoLang.T("HH_TravelSearchNone", "Hittade ingen plats med det namnet.");
    /// <summary>
    /// Each coordinate is written with three decimals by the 0.000 custom format, so 59.32938
    /// becomes 59.329; without a format provider string.Format uses the current culture, which
    /// decides whether the separator is a point or a comma.
    /// </summary>
    public static string TravelPoint => GeoLang.T("HH_TravelPoint", "Vald plats ({0:0.000}, {1:0.000})");
    public static string Yes => GeoLang.T("HH_Yes", "kvar");
    public static string No => GeoLang.T("HH_No", "använd");
    public static string Settings => GeoLang.T("Settings", "Inställningar");
    public static string Language => GeoLang.T("Language", "Språk");
    /// <summary>
    /// LangAuto and LangDevice name the two automatic language choices, by browser and by device.
    /// </summary>
    public static string LangAuto => GeoLang.T("HH_LangAuto", "Webbläsarens språk");
    public static string LangDevice => GeoLang.T("HH_LangDevice", "Enhetens språk");
    public static string MuseumTab => GeoLang.T("HH_Museum", "Mitt museum");
    public static string SettingsLangNote => GeoLang.T("HH_SettingsLangNote", "Spelet startar om med det valda språket.");

    /// <summary>
    /// Builds one help row as label|action: the label comes from "HH_" + k with the second
    /// argument, the action from "HH_" + k + "Do" with the third. Row("KeysZX", "Z / X", "Zooma in
    /// / ut") looks up HH_KeysZX and HH_KeysZXDo and gives "Z / X|Zooma in / ut" with the Swedish
    /// texts.
    /// </summary>
    static string Row(string k, string key, string what)
        => GeoLang.T("HH_" + k, key) + "|" + GeoLang.T("HH_" + k + "Do", what);
    /// <summary>
    /// A new array is built on each read, so every row is looked up again and a caller can change
    /// the array it got without affecting the next read. The last row's action holds a \n, so it
    /// spans two lines.
    /// </summary>
    public static string[] HelpRows => new[]
    {
        Row("KeysWalk", "W A S D / pilar", "Gå"),
        Row("KeysSprint", "Shift", "Springa fort"),
        Row("KeysRun", "Shift + Ctrl", "Springa (vanlig fart)"),
        Row("KeysTurn", "Q / E", "Vrida kameran"),
        Row("KeysMouse", "Höger musknapp", "Dra för att vrida och luta"),
        Row("KeysScroll", "Scrollhjul", "Zooma"),
        Row("KeysZX", "Z / X", "Zooma in / ut"),
        Row("KeysPlusMinus", "+ / -", "Zooma ett steg"),
        Row("KeysPage", "Page Up / Down", "Zooma in / ut"),
        Row("KeysClick", "Klicka", "Öppna föremål och spelare"),
        Row("KeysTab", "Tab / Enter / Esc", "Knappar i rutor (Esc = tillbaka)"),
        Row("KeysQuiz", "1–4", "Svara på quizet"),
        Row("KeysStop", "Stanna i föremål", "Upptäck – ta ett steg och\nstanna igen för rummet")
    };
    public static string HelpTabTv => GeoLang.T("HH_HelpTabTv", "Hjälp");
    /// <summary>
    /// The TV rows use Row with Tv-prefixed keys; the final row is the same KeysStop row as in the
    /// keyboard list, sharing its keys and texts.
    /// </summary>
    public static string[] HelpRowsTv => new[]
    {
        Row("TvWalk", "Touchyta / spak", "Gå – åt sidan vrider"),
        Row("TvLook", "Höger spak", "Titta runt"),
        Row("TvZoom", "Avtryckarna", "Zooma in / ut"),
        Row("TvSprint", "Tryck ned spaken", "Springa fort"),
        Row("TvSelect", "Klick / A", "Platsens knapp (Erövra …)"),
        Row("TvMenu", "Play/Paus / Y", "Spelets knappar"),
        Row("TvArrows", "Pilarna / styrkorset", "Flytta markeringen"),
        Row("TvBack", "Menu / B", "Tillbaka – stänger rutan"),
        Row("KeysStop", "Stanna i föremål", "Upptäck – ta ett steg och\nstanna igen för rummet")
    };
    /// <summary>
    /// Two rows are joined by hand because their action keys break Row's k + "Do" pattern:
    /// HH_TouchDragAny pairs with HH_TouchDragDo and HH_TouchStick with HH_TouchStickHideDo. Both
    /// still use the same "|" separator.
    /// </summary>
    public static string[] HelpRowsTouch => new[]
    {
        Row("TouchWalkTap", "Tryck på marken", "Gå dit (långt bort = springa)"),
        Row("TouchDoubleTap", "Dubbeltryck på marken", "Spring fort dit"),
        Row("TouchObjectTap", "Tryck på ett föremål", "Gå dit och öppna det"),
        GeoLang.T("HH_TouchDragAny", "Dra med ett finger") + "|" +
        GeoLang.T("HH_TouchDragDo", "Vrida och luta kameran"),
        Row("TouchPinch", "Två fingrar", "Nyp för att zooma"),
        Row("TouchZoom", "+ / -", "Zooma"),
        GeoLang.T("HH_TouchStick", "Styrspaken") + "|" +
        GeoLang.T("HH_TouchStickHideDo", "Gå själv – knappen i hörnet gömmer den"),
        Row("KeysStop", "Stanna i föremål", "Upptäck – ta ett steg och\nstanna igen för rummet")
    };

    // Inloggning i Unity
    public static string LoginInfo => GeoLang.T("RegTextLogin",
        "Logga in med ditt TelroRix-konto – samma e-post och kod som i TelroRix-appen.");
    /// <summary>
    /// LoginRegisterInfo and LoginForgotInfo explain the register and forgot-code modes;
    /// LoginForgotInfo reads the Fillemail key.
    /// </summary>
    public static string LoginRegisterInfo => GeoLang.T("HH_LoginRegisterInfo",
        "Skapa ett TelroRix-konto. Koden mejlas till dig och fungerar också i TelroRix-appen.");
    public static string LoginForgotInfo => GeoLang.T("Fillemail",
        "Fyll i din e-post så mejlar vi din kod.");
    public static string LoginName => GeoLang.T("EnterName", "Namn");
    public static string LoginEmail => GeoLang.T("EmailAdressPlaceholder", "E-post");
    /// <summary>
    /// LoginCode shares the PromoCodePlaceHolder key with GuideCodePlaceholder; their second
    /// arguments differ.
    /// </summary>
    public static string LoginCode => GeoLang.T("PromoCodePlaceHolder", "Kod (samma kod som i appen)");
    public static string LoginButton => GeoLang.T("Login", "Logga in");
    public static string LoginRegisterButton => GeoLang.T("Register", "Registrera");
    public static string LoginForgotButton => GeoLang.T("RequestCode", "Skicka min kod");
    public static string LoginToRegister => GeoLang.T("NoCode", "Nytt konto");
    public static string LoginToForgot => GeoLang.T("ForgotPassword", "Glömt koden?");
    public static string LoginToLogin => GeoLang.T("LogInHere", "Tillbaka till inloggning");
    /// <summary>
    /// The three sign-in provider buttons each have their own key; LoginOr is the divider wording
    /// before the e-mail and code form.
    /// </summary>
    public static string LoginApple => GeoLang.T("ContinueWithApple", "Fortsätt med Apple");
    public static string LoginGoogle => GeoLang.T("ContinueWithGoogle", "Fortsätt med Google");
    public static string LoginFacebook => GeoLang.T("ContinueWithFacebook", "Fortsätt med Facebook");
    public static string LoginOr => GeoLang.T("HH_LoginOr", "eller med e-post och kod");
    /// <summary>
    /// LoginCancelled covers a sign-in the player stopped and LoginSocialFailed one that failed;
    /// LoginAppleUnavailable and LoginNoEmail cover narrower provider cases.
    /// </summary>
    public static string LoginCancelled => GeoLang.T("Aborted", "Inloggningen avbröts.");
    public static string LoginSocialFailed => GeoLang.T("SocialLoginFailed", "Inloggningen misslyckades. Försök igen.");
    public static string AppleLinkText => GeoLang.T("AppleLinkText",
        "Du döljer din e-post för Apple. Har du redan ett konto? Logga in med e-post och kod, så kopplas Apple till kontot.");
    public static string AppleLinkNew => GeoLang.T("AppleLinkNew", "Skapa nytt konto med Apple");
    public static string LoginAppleUnavailable => GeoLang.T("HH_LoginAppleUnavailable", "Apple-inloggningen fungerar inte på den här enheten. Kontrollera att du är inloggad med ditt Apple-ID, eller logga in med e-post och kod.");
    public static string LoginNoEmail => GeoLang.T("SocialLoginNoEmail", "Kontot saknar e-postadress. Logga in med e-post och kod i stället.");
    public static string LoginReport => GeoLang.T("ReportProblem", "Rapportera problem");
    public static string AttachShots => GeoLang.T("AttachScreenshots", "Bifoga skärmdumpar");
    public static string LoginGuest => GeoLang.T("HH_LoginGuest", "Spela utan konto");
    public static string LoginGuestNote => GeoLang.T("RegTextScore",
        "Utan konto sparas inte dina upptäckter i TelroRix, och chatten är avstängd.");
    public static string LoginWorking => GeoLang.T("HH_PleaseWait", "Ett ögonblick …");
    /// <summary>
    /// Each login error has its own text: wrong credentials, too many attempts, no network.
    /// LoginServerOld and LoginSendFailed both read the UnknownError key but pass different second
    /// arguments.
    /// </summary>
    public static string LoginWrong => GeoLang.T("WrongPassword", "Fel e-post eller kod.");
    public static string LoginWait => GeoLang.T("HH_LoginWait", "För många försök. Vänta en stund och försök igen.");
    public static string LoginNoNet => GeoLang.T("InternetProblem",
        "Ingen kontakt med TelroRix. Kontrollera nätet och försök igen.");
    public static string LoginServerOld => GeoLang.T("UnknownError",
        "Inloggningen i appen är inte aktiverad på servern än.");
    public static string LoginFillIn => GeoLang.T("HH_FillInAll", "Fyll i alla fält.");
    public static string LoginSendFailed => GeoLang.T("UnknownError", "Det gick inte att skicka koden. Försök igen.");
    public static string LoginNoAccount => GeoLang.T("HH_LoginNoAccount", "Det finns inget konto med den e-postadressen.");
    /// <summary>
    /// {0} is the e-mail address the code was sent to, shown back to the player.
    /// </summary>
    public static string LoginCodeSent => GeoLang.T("HH_LoginCodeSent", "Koden är skickad till {0}. Skriv in den nedan.");
    public static string LoginLocating => GeoLang.T("CarWaitingForLocation", "Hämtar din position …");
    /// <summary>
    /// HomeFromAppNative is the wording without the browser that HomeFromApp mentions; both say the
    /// home point falls back to the last app position.
    /// </summary>
    public static string HomeFromAppNative => GeoLang.T("HH_HomeFromAppNative",
        "Ingen position – du kommer dit du senast använde TelroRix-appen.");

    // Guider och köp
    public static string GuideChecking => GeoLang.T("HH_GuideChecking", "Hämtar guiden …");
    public static string GuideNoNet => GeoLang.T("InternetProblem", "Ingen kontakt med TelroRix just nu.");
    public static string GuideNotFound => GeoLang.T("GuideToFar", "Guiden finns inte längre i närheten.");
    /// <summary>
    /// GuideStops repeats SceneGuideStops exactly, key and text, with the stop count in {0}.
    /// </summary>
    public static string GuideStops => GeoLang.T("HH_SceneGuideStops", "{0} stopp");
    public static string GuideOpen => GeoLang.T("HH_GuideOpen", "Öppen");
    /// <summary>
    /// {0} is the unlock end as text from the caller; GuideOpen has no slot.
    /// </summary>
    public static string GuideOpenUntil => GeoLang.T("HH_GuideOpenUntil", "Upplåst till {0}");
    public static string GuideLocked => GeoLang.T("GuideLockedDesc",
        "Låst – lås upp guiden i 24 timmar eller köp dagspass (alla guider). Gäller också i TelroRix-appen.");
    public static string GuideLockedLogin => GeoLang.T("HH_GuideLockedLogin", "Låst – logga in för att låsa upp guiden.");
    /// <summary>
    /// GuideBuy and GuideDayPass each take one value in {0}, filled by the caller after the verb.
    /// </summary>
    public static string GuideBuy => GeoLang.T("BuyGuide", "Lås upp {0}");
    public static string GuideDayPass => GeoLang.T("BuyDayPass", "Dagspass {0}");
    public static string GuideCode => GeoLang.T("PromoCode", "Kod");
    public static string GuideCodePlaceholder => GeoLang.T("PromoCodePlaceHolder", "Skriv koden");
    public static string GuideCodeUse => GeoLang.T("VerifyCode", "Använd");
    public static string GuideCodeWrong => GeoLang.T("ErrorPromoCode", "Koden fungerade inte.");
    /// <summary>
    /// Formatted inside the property: the GuideUnlocked text gets the looked-up GuideGuide word in
    /// {0}, so callers receive "Guide är upplåst" in Swedish; a looked-up text with a slot beyond
    /// {0} would make string.Format throw a FormatException on each read.
    /// </summary>
    public static string GuideUnlocked => string.Format(GeoLang.T("GuideUnlocked", "{0} är upplåst"),
        GeoLang.T("GuideGuide", "Guide"));
    public static string GuideStart => GeoLang.T("StartGuide", "Starta guiden");
    public static string GuideStop => GeoLang.T("ExitGuide", "Avsluta guiden");
    public static string GuideLoadingStops => GeoLang.T("HH_GuideLoadingStops", "Hämtar guidens stopp …");
    public static string GuideNoStops => GeoLang.T("NoObjectsInGuide", "Guiden har inga stopp med position.");
    /// <summary>
    /// GuideStarted takes the guide's name in {0} and the number of stops in {1}.
    /// </summary>
    public static string GuideStarted => GeoLang.T("HH_GuideStarted",
        "Guiden {0} har startat – {1} stopp. Följ raden nertill.");
    public static string GuideReached => GeoLang.T("HH_GuideReached", "Du är vid {0}!");
    /// <summary>
    /// GuideNext has six slots: guide name, stops reached, total stops, next stop's name, its
    /// distance and its direction. string.Format(S.GuideNext, "Gamla stan", 2, 7, "Kyrkan", "120
    /// m", "norr") gives "Gamla stan: 2/7 · Nästa: Kyrkan, 120 m åt norr"; {4} has no unit in the
    /// text, so the caller adds it.
    /// </summary>
    public static string GuideNext => GeoLang.T("HH_GuideNext", "{0}: {1}/{2} · Nästa: {3}, {4} åt {5}");
    /// <summary>
    /// GuideDone takes the guide's name in {0}, and GuideReached above takes the stop's name.
    /// </summary>
    public static string GuideDone => GeoLang.T("YouFinishedGuide", "{0}: alla stopp besökta!");
    public static string PayTestNote => GeoLang.T("HH_PayTestNote",
        "(Testläge: kort 4242 4242 4242 4242, valfritt datum och CVC.)");
    /// <summary>
    /// PayReady, PayOpen and PayInBrowser describe the payment step that happens outside the game;
    /// none has a slot.
    /// </summary>
    public static string PayReady => GeoLang.T("HH_PayReady", "Betalsidan är klar – tryck på knappen för att öppna den.");
    public static string PayOpen => GeoLang.T("HH_PayOpen", "Öppna betalningen");
    public static string PayInBrowser => GeoLang.T("HH_PayInBrowser",
        "Betala i webbläsaren – guiden låses upp här när betalningen är klar.");
    public static string StoreLogin => GeoLang.T("HH_StoreLogin",
        "Logga in för att köpa – köpet sparas på ditt TelroRix-konto.");
    public static string StoreNotReady => GeoLang.T("NotAvailableCheckBackLater", "Butiken är inte tillgänglig just nu.");
    public static string StoreBusy => GeoLang.T("HH_StoreBusy", "Ett köp pågår redan.");
    /// <summary>
    /// StoreCancelled reads the Canceled key, a different key from Cancel, so it is translated
    /// separately.
    /// </summary>
    public static string StoreCancelled => GeoLang.T("Canceled", "Köpet avbröts.");
    public static string StoreFailed => GeoLang.T("PurchaseFailed", "Köpet gick inte igenom.");
    public static string StoreDeferred => GeoLang.T("HH_StoreDeferred", "Köpet väntar på godkännande.");
    /// <summary>
    /// StoreDeferred and StoreVerifyLater cover a purchase that is not yet final: awaiting
    /// approval, or made but not yet confirmed.
    /// </summary>
    public static string StoreVerifyLater => GeoLang.T("HH_StoreVerifyLater",
        "Köpet är gjort men kunde inte bekräftas än – det bekräftas automatiskt nästa gång.");

    // Konto
    public static string AccountButton => GeoLang.T("HH_Account", "Konto");
    /// <summary>
    /// ZoomHintTouch sits among the account texts but is the touch form of ZoomHint above.
    /// </summary>
    public static string ZoomHintTouch => GeoLang.T("HH_ZoomHintTouch", "Zooma: nyp med två fingrar");
    /// <summary>
    /// AccountTitle and AccountButton share the HH_Account key and text.
    /// </summary>
    public static string AccountTitle => GeoLang.T("HH_Account", "Konto");
    public static string AccountLoggedIn => GeoLang.T("HH_AccountLoggedIn", "Inloggad som {0}");
    public static string AccountGuest => GeoLang.T("CarNotSignedIn", "Du spelar utan konto.");
    public static string AccountLogin => GeoLang.T("Login", "Logga in");
    public static string AccountLogout => GeoLang.T("Logout", "Logga ut");
    public static string AccountDelete => GeoLang.T("DeleteAccount", "Radera kontot");
    /// <summary>
    /// The confirm text asks for a second press, so deletion takes two presses; AccountDeleteYes
    /// reads the same DeleteAccount key as AccountDelete with a longer second argument.
    /// </summary>
    public static string AccountDeleteConfirm => GeoLang.T("DeleteAccountConfirm",
        "Kontot och dina uppgifter i TelroRix raderas, också i TelroRix-appen. Tryck igen för att radera.");
    public static string AccountDeleteYes => GeoLang.T("DeleteAccount", "Ja, radera kontot");
    public static string AccountDeleted => GeoLang.T("DeleteAccountDone", "Kontot är raderat.");
    /// <summary>
    /// AccountDeletePending covers a request accepted but not yet carried out, AccountDeleted one
    /// already done.
    /// </summary>
    public static string AccountDeletePending => GeoLang.T("DeleteAccountPending",
        "Begäran är mottagen – kontot raderas inom 30 dagar.");
    public static string AccountDeleteFailed => GeoLang.T("DeleteAccountFailed",
        "Det gick inte att radera kontot. Försök igen eller mejla support@mail.example.");

    // Brunnar (underjorden)
    public static string WellDown => GeoLang.T("HH_WellDown", "Gå ner");
    public static string WellUp => GeoLang.T("HH_WellUp", "Gå upp");
    public static string WellOffer => GeoLang.T("HH_WellOffer", "Offra ett mynt");
    /// <summary>
    /// {0} is the extra seconds of lantern time from the offering; 20 gives "…lyktan brinner 20 s
    /// längre nästa gång."
    /// </summary>
    public static string WellOffered => GeoLang.T("HH_WellOffered",
        "Brunnen tog emot myntet – lyktan brinner {0} s längre nästa gång.");
    /// <summary>
    /// UnderEnter's {0} is the lantern time in seconds on entering below ground.
    /// </summary>
    public static string UnderEnter => GeoLang.T("HH_UnderEnter",
        "Spegelstaden. Lyktan räcker i {0} s – hitta en brunn och ta dig upp.");
    /// <summary>
    /// WellOfferedAlready is the text for a second offering at the same well on the same day.
    /// </summary>
    public static string WellOfferedAlready => GeoLang.T("HH_WellOfferedAlready",
        "Du har redan offrat vid den här brunnen i dag.");
    public static string KnockSent => GeoLang.T("HH_KnockSent",
        "Du knackar uppåt – går någon förbi här med TelroRix kan den svara, och ni får båda bonus.");
    /// <summary>
    /// KnockAnswered's {0} is the name of the player who answered the knock.
    /// </summary>
    public static string KnockAnswered => GeoLang.T("HH_KnockAnswered",
        "{0} svarade på din knackning – bonus till er båda!");
    /// <summary>
    /// StreamLitBy takes a player name in {0} and a stream name in {1}; StreamMapped takes the
    /// stream name in {0}. HiddenStream is a lower-case phrase that reads correctly in those
    /// mid-sentence slots.
    /// </summary>
    public static string StreamLitBy => GeoLang.T("HH_StreamLitBy",
        "{0} har gått längs {1} ovan jord – bäcken lyser.");
    public static string StreamMapped => GeoLang.T("HH_StreamMapped",
        "Du kartlade {0} under jorden.");
    public static string HiddenStream => GeoLang.T("HH_HiddenStream", "den gömda bäcken");
    /// <summary>
    /// TicketApp has the +1 written into the text, like TicketEarned.
    /// </summary>
    public static string TicketApp => GeoLang.T("HH_TicketApp",
        "+1 biljett – du var ute med TelroRix i dag");
    public static string UnderLanternLow => GeoLang.T("HH_UnderLanternLow",
        "Lyktan håller på att slockna!");
    /// <summary>
    /// WellOpenedBy takes a name in {0} and the seconds added to the lantern in {1}.
    /// </summary>
    public static string WellOpenedBy => GeoLang.T("HH_WellOpenedBy",
        "{0} öppnade brunnen – lyktan brinner {1} s längre.");
    /// <summary>
    /// CatGuards' {0} is a name at the start of the sentence, such as FolkCat.
    /// </summary>
    public static string CatGuards => GeoLang.T("HH_CatGuards",
        "{0} håller råttorna borta härifrån.");
    /// <summary>
    /// The four Folk texts are capitalized names that fit name slots such as CatGuards' {0} or
    /// RiddleWrong's {0}.
    /// </summary>
    public static string FolkWellwife => GeoLang.T("HH_FolkWellwife", "Brunnsgumman");
    public static string FolkCat => GeoLang.T("HH_FolkCat", "Gårdskatten");
    public static string FolkPilot => GeoLang.T("HH_FolkPilot", "Lotsen");
    public static string FolkVillage => GeoLang.T("HH_FolkVillage", "Byn");
    /// <summary>
    /// {0} is the seconds the lantern loses.
    /// </summary>
    public static string UnderRats => GeoLang.T("HH_UnderRats",
        "Råttor! Lyktan fladdrar – {0} s mindre.");
    public static string RiddleWho => GeoLang.T("HH_RiddleWho", "Vem är jag?");
    /// <summary>
    /// RiddleRight begins lower-case with no subject, so it reads as the tail of a longer line; {0}
    /// is the seconds gained, and RiddleWho above is the fixed question.
    /// </summary>
    public static string RiddleRight => GeoLang.T("HH_RiddleRight",
        "rätt – lyktan brinner {0} s längre");
    /// <summary>
    /// RiddleWrong takes in {0} the name of the one who draws back.
    /// </summary>
    public static string RiddleWrong => GeoLang.T("HH_RiddleWrong",
        "Fel – {0} drar sig undan.");
    public static string DeepEnter => GeoLang.T("HH_DeepEnter",
        "Sägnernas djup. Väsnen här nere är vakna – gå fram och lyssna.");
    /// <summary>
    /// UnderLanternOut and UnderLanternLow are the end and the warning of the lantern time; neither
    /// has a slot.
    /// </summary>
    public static string UnderLanternOut => GeoLang.T("HH_UnderLanternOut",
        "Lyktan slocknade – du tar dig upp där du gick ner.");
    /// <summary>
    /// WispTold takes a place name in {0}; WispName and WispMisled are fixed texts.
    /// </summary>
    public static string WispName => GeoLang.T("HH_WispName", "Lyktgubbe");
    public static string WispTold => GeoLang.T("HH_WispTold", "Sägen från {0}");
    public static string WispMisled => GeoLang.T("HH_WispMisled", "Lyktgubben ledde dig vilse!");
}
