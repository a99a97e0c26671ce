/*
 * Sorts patch-row input names into the kind of sensor that supplies them, and turns sensors,
 * inputs and outputs into the text and icon-font glyphs the studio shows. ForInput does the
 * classifying. Of runs it over a mapping's active rows to list the sensors a patch needs.
 * InputGlyph tries its own per-input overrides first, then the game-input lookup, and only then
 * falls back to ForInput and Glyph. Category rests on IsOnline, so Game and every other sensor
 * left out of IsOnline count as phone sensors. The label methods fall back to the bare enum name
 * or the raw string when they have no entry, and the class keeps no fields of its own.
 */
namespace QuaneTo.Core.Engine
{
    using System.Collections.Generic;
    using QuaneTo.Core.Model;
    using QuaneTo.Core.Studio;

    /// <summary>
    /// The bridge between device sensors and the studio's patch rows: each row's input names the
    /// sensor it comes from.
    /// </summary>
    public static class PatchSensors
    {
        /// <summary>The sensor an input reads from, or null for an input a device doesn't read.</summary>
        public static SensorType? ForInput(string input)
        {
            // Arms are tried top to bottom. Null or "" is caught first, so the later StartsWith
            // calls never run on null. The exact names come next: Compass North, Barometer and the
            // five GPS fields are settled before any prefix test. Matching is case-sensitive and
            // each prefix must match in full, so "Gyro.Roll" gives Gyro while "gyro.roll", "Gyro"
            // or "Compass" give null. A prefix alone is enough, so an input such as
            // "Quakes.Anything" still maps to Quakes though no label exists for it. "Color " is
            // the one prefix that ends in a space rather than a dot. Anything unmatched falls to
            // the last arm and returns null.
            return input switch
            {
                null or "" => null,
                "Compass North" => SensorType.Compass,
                "Barometer" => SensorType.Barometer,
                "Longitude" or "Latitude" or "Altitude" or "Speed" or "Course" => SensorType.GPS,
                _ when input.StartsWith("Gyro.") => SensorType.Gyro,
                _ when input.StartsWith("Color ") => SensorType.Colors,
                _ when input.StartsWith("MagneticField.") => SensorType.MagneticData,
                _ when input.StartsWith("Orientation.") => SensorType.Orientation,
                _ when input.StartsWith("Acceleration.") => SensorType.Accelerometer,
                _ when input.StartsWith("Mic.") => SensorType.Microphone,
                _ when input.StartsWith("Touch.") => SensorType.Touch,
                _ when input.StartsWith("Stick.") => SensorType.Stick,
                _ when input.StartsWith("Steps.") => SensorType.Steps,
                _ when input.StartsWith("Face.") => SensorType.Face,
                _ when input.StartsWith("Weather.") => SensorType.Weather,
                _ when input.StartsWith("Sky.") => SensorType.Sky,
                _ when input.StartsWith("Air.") => SensorType.Air,
                _ when input.StartsWith("Planes.") => SensorType.Flights,
                _ when input.StartsWith("Space.") => SensorType.Space,
                _ when input.StartsWith("Quakes.") => SensorType.Quakes,
                _ when input.StartsWith("Sea.") => SensorType.Sea,
                _ when input.StartsWith("Bikes.") => SensorType.Bikes,
                _ when input.StartsWith("Power.") => SensorType.Power,
                _ when input.StartsWith("ISS.") => SensorType.Iss,
                _ when input.StartsWith("Plates.") => SensorType.Plates,
                _ when input.StartsWith("Carbon.") => SensorType.Carbon,
                _ when input.StartsWith("Warming.") => SensorType.Warming,
                _ when input.StartsWith("Ice.") => SensorType.Ice,
                _ when input.StartsWith("Clock.") => SensorType.Clock,
                _ when input.StartsWith("Grid.") => SensorType.Grid,
                _ when input.StartsWith("Pulse.") => SensorType.Pulse,
                _ when input.StartsWith("Move.") => SensorType.Move,
                _ when input.StartsWith("Game.") => SensorType.Game,
                _ => null,
            };
        }

        /// <summary>The sensors a mapping's active input rows actually read, once each.</summary>
        public static IReadOnlyList<SensorType> Of(DropdownData mapping)
        {
            // Starts empty. The capacity of 4 only sizes the first backing array, and the list
            // grows past it when a mapping reads more sensors. Sensors keep the order in which
            // their first active row appears, so the result follows row order rather than enum
            // order. Two mappings that read the same sensors from rows in a different order
            // therefore give lists in a different order.
            var sensors = new List<SensorType>(capacity: 4);
            // Rows are walked in the order mapping.Rows yields them. A mapping with no rows gives
            // back an empty list, never null. The mapping itself must not be null, because Rows is
            // read straight off it before any check.
            foreach (var row in mapping.Rows)
            {
                // An inactive row is skipped even when its input names a sensor. Switching a row
                // off therefore drops its sensor from the result, unless another active row still
                // reads that same sensor. It stays in the list as long as at least one active row
                // needs it.
                if (!row.IsActive) { continue; }

                // Classification goes through ForInput alone, so a row counts here exactly when
                // ForInput recognises its input name. Its exact-name and prefix rules apply
                // unchanged. "Compass North" gives Compass, "Touch.X" gives Touch, and "Compass"
                // or a lower-case "touch.x" give null. Whether the name also has an entry in
                // InputLabel or InputGlyph plays no part.
                SensorType? sensor = ForInput(row.Input);
                // Null stands for an empty input as well as a name no sensor reads. Such a row
                // adds nothing and the loop moves on. A mapping whose rows are all like this, or
                // all inactive, yields an empty list.
                if (sensor is null) { continue; }

                // Contains is a linear search, which stays cheap because duplicates never get in:
                // the list holds at most one entry per sensor type. Example: take active rows
                // "Gyro.Roll", "Weather.Temp" and "Gyro.Pitch", then an inactive "Mic.Level". The
                // first row adds Gyro and the second adds Weather. The third adds nothing since
                // Gyro is already there, and the fourth was skipped earlier, so the result is
                // [Gyro, Weather].
                if (!sensors.Contains(sensor.Value)) { sensors.Add(sensor.Value); }
            }

            // The list is handed back typed as IReadOnlyList, so through this type callers see a
            // count, an indexer and enumeration but no Add or Remove. A new list is built on every
            // call, so a result kept from an earlier call does not change when the mapping's rows
            // are later switched on or off. Call Of again to see the sensors the mapping reads
            // now.
            return sensors;
        }

        /// <summary>True when this sensor read comes off the internet rather than a phone sensor.</summary>
        public static bool IsOnline(SensorType s)
            => s is SensorType.Iss or SensorType.Plates or SensorType.Sea or SensorType.Warming
                or SensorType.Sky or SensorType.Air or SensorType.Carbon or SensorType.Ice
                or SensorType.Clock or SensorType.Grid or SensorType.Pulse or SensorType.Move
                or SensorType.Space or SensorType.Quakes or SensorType.Flights or SensorType.Weather
                or SensorType.Power or SensorType.Bikes;

        /// <summary>The studio side panel splits the sensor list into phone sensors and these.</summary>
        public static string Category(SensorType s)
            => IsOnline(s) ? "External sensors (internet)" : "Phone sensors";

        /// <summary>The name a sensor goes by in the studio, as opposed to its bare enum name.</summary>
        public static string Label(SensorType s) => s switch
        {
            SensorType.Gyro => "Tilt",
            SensorType.Compass => "Direction",
            SensorType.Colors => "Camera colors",
            SensorType.GPS => "Location",
            SensorType.MagneticData => "Magnet",
            SensorType.Orientation => "Orientation",
            SensorType.Accelerometer => "Shake",
            SensorType.Barometer => "Height",
            SensorType.Microphone => "Voice",
            SensorType.Touch => "Touch",
            SensorType.Stick => "Drumstick",
            SensorType.Steps => "Steps",
            SensorType.Face => "Face",
            SensorType.Weather => "Weather",
            SensorType.Sky => "Sun & moon",
            SensorType.Air => "Air",
            SensorType.Flights => "Planes",
            SensorType.Space => "Space weather",
            SensorType.Quakes => "Earthquakes",
            SensorType.Sea => "Sea level",
            SensorType.Bikes => "Bike share",
            SensorType.Power => "Electricity price",
            SensorType.Iss => "Space station",
            SensorType.Plates => "Ground motion",
            SensorType.Carbon => "Greenhouse gases",
            SensorType.Warming => "Global warming",
            SensorType.Ice => "Sea ice",
            SensorType.Clock => "Climate Clock",
            SensorType.Grid => "Electricity in Europe",
            SensorType.Pulse => "Europe's pulse",
            SensorType.Move => "The world moving",
            SensorType.Game => "TelroRix game",
            _ => s.ToString(),
        };

        /// <summary>An input's own name: what those numbers mean. The studio names every cell like
        /// this - "Tilt forward/back (Gyro.Pitch)" - so the picker reads the same as the mapping.</summary>
        public static string InputLabel(string input) => input switch
        {
            "Gyro.Roll" => "Tilt left/right (Gyro.Roll)",
            "Gyro.Pitch" => "Tilt forward/back (Gyro.Pitch)",
            "Gyro.Jaw" => "Turn flat (Gyro.Jaw)",
            "Gyro.X" or "Gyro.Y" or "Gyro.Z" => $"Rotation speed {input[input.Length - 1]} ({input})",
            "Compass North" => "Compass direction",
            "Barometer" => "Height (air pressure)",
            "Mic.Level" => "Voice: how loud (Mic.Level)",
            "Mic.Pitch" => "Voice: the note you sing (Mic.Pitch)",
            "Mic.Clap" => "Voice: claps and knocks (Mic.Clap)",
            "Touch.X" => "Touch left/right (Touch.X)",
            "Touch.Y" => "Touch up/down (Touch.Y)",
            "Stick.Hit" => "Drumstick: strike – where you point picks the drum (Stick.Hit)",
            "Stick.Force" => "Drumstick: how hard you strike (Stick.Force)",
            "Steps.Cadence" => "Steps: walking pace, 40–200 steps/min (Steps.Cadence)",
            "Steps.Step" => "Steps: each step (Steps.Step)",
            "Face.Turn" => "Face: turn your head left/right (Face.Turn)",
            "Face.Nod" => "Face: nod up/down (Face.Nod)",
            "Face.Tilt" => "Face: tilt your head (Face.Tilt)",
            "Face.Mouth" => "Face: open your mouth (Face.Mouth)",
            "Face.Smile" => "Face: smile (Face.Smile)",
            "Face.Brows" => "Face: raise your eyebrows (Face.Brows)",
            "Weather.Temp" => "Weather: temperature, −20…+40 °C (Weather.Temp)",
            "Weather.Wind" => "Weather: wind speed, 0…20 m/s (Weather.Wind)",
            "Weather.WindDir" => "Weather: where the wind comes from (Weather.WindDir)",
            "Weather.Clouds" => "Weather: clouds, 0…100 % (Weather.Clouds)",
            "Weather.Rain" => "Weather: rain, 0…10 mm/h (Weather.Rain)",
            "Weather.Humidity" => "Weather: humidity (Weather.Humidity)",
            "Weather.Pressure" => "Weather: air pressure, 960…1050 hPa (Weather.Pressure)",
            "Weather.Sun" => "Weather: daylight – the sun's height (Weather.Sun)",
            "Weather.Gust" => "Weather: the wind blowing live, gusts (Weather.Gust)",
            "Sky.Hour" => "Sun & moon: the local time, 0–24 h (Sky.Hour)",
            "Sky.Day" => "Sun & moon: the day from sunrise to sunset (Sky.Day)",
            "Sky.Sun" => "Sun & moon: the sun's height (Sky.Sun)",
            "Sky.MoonLight" => "Sun & moon: how full the moon is (Sky.MoonLight)",
            "Sky.Moon" => "Sun & moon: the moon's height (Sky.Moon)",
            "Air.Quality" => "Air: air quality index (Air.Quality)",
            "Air.UV" => "Air: UV index, 0–11 (Air.UV)",
            "Air.Dust" => "Air: fine dust PM2.5 (Air.Dust)",
            "Air.Ozone" => "Air: ozone (Air.Ozone)",
            "Air.Pollen" => "Air: pollen, Europe (Air.Pollen)",
            "Planes.Count" => "Planes: how many within ~100 km (Planes.Count)",
            "Planes.Near" => "Planes: how near the nearest is (Planes.Near)",
            "Planes.Height" => "Planes: the nearest one's height (Planes.Height)",
            "Planes.Speed" => "Planes: the nearest one's speed (Planes.Speed)",
            "Planes.Pass" => "Planes: a plane passes by (Planes.Pass)",
            "Space.Kp" => "Space weather: Kp index, 0–9 (Space.Kp)",
            "Space.Wind" => "Space weather: solar wind speed (Space.Wind)",
            "Space.Bz" => "Space weather: solar wind magnetic field Bz (Space.Bz)",
            "Space.Aurora" => "Space weather: chance of aurora here (Space.Aurora)",
            "Quakes.Hit" => "Earthquakes: each new quake in the world (Quakes.Hit)",
            "Quakes.Mag" => "Earthquakes: the new quake's magnitude (Quakes.Mag)",
            "Quakes.Biggest" => "Earthquakes: biggest in the last hour (Quakes.Biggest)",
            "Quakes.Count" => "Earthquakes: how many in the last hour (Quakes.Count)",
            "Quakes.Near" => "Earthquakes: how near the nearest today is (Quakes.Near)",
            "Sea.Level" => "Sea level: above or below normal, −60…+100 cm, Sweden (Sea.Level)",
            "Sea.Rise" => "Sea level: falling (low) or rising (high), ±10 cm/h, Sweden (Sea.Rise)",
            "Bikes.InUse" => "Bikes: how many of the bikes nearby are out riding (Bikes.InUse)",
            "Bikes.Free" => "Bikes: free bikes within 2 km, against the most seen (Bikes.Free)",
            "Bikes.Moves" => "Bikes: bikes taken or returned per minute nearby, 0–20 (Bikes.Moves)",
            "Bikes.Hit" => "Bikes: a bike is taken or returned – a hit (Bikes.Hit)",
            "Bikes.Near" => "Bikes: free bikes at the nearest station, 0–20 (Bikes.Near)",
            "Power.Price" => "Electricity: the price now, 0–3 kr/kWh, Sweden (Power.Price)",
            "Power.Day" => "Electricity: the day's cheapest → 0, dearest → 127, Sweden (Power.Day)",
            "Power.Next" => "Electricity: the next quarter cheaper (low) or dearer (high), Sweden (Power.Next)",
            "ISS.Near" => "Space station: how near it is (10 000 km → 0, overhead → 127) (ISS.Near)",
            "ISS.Up" => "Space station: above the horizon here (ISS.Up)",
            "ISS.Sun" => "Space station: in sunlight or in the earth's shadow (ISS.Sun)",
            "ISS.Pass" => "Space station: passes closest while above the horizon – a hit (ISS.Pass)",
            "ISS.Lat" => "Space station: how far north or south it is, −52…+52° (ISS.Lat)",
            "Plates.Speed" => "Ground motion: how fast the plate drifts here, 0–50 mm/year (Plates.Speed)",
            "Plates.Direction" => "Ground motion: which way it drifts, 0–360° (Plates.Direction)",
            "Plates.Up" => "Ground motion: land rising (high) or sinking (low), ±10 mm/year (Plates.Up)",
            "Plates.Day" => "Ground motion: the latest day's wobble around the drift, ±5 mm (Plates.Day)",
            "Carbon.CO2" => "Greenhouse gases: CO₂ in the air at Mauna Loa, 400–450 ppm (Carbon.CO2)",
            "Carbon.Season" => "Greenhouse gases: CO₂'s yearly wave, −5…+5 ppm from the year's average (Carbon.Season)",
            "Carbon.Rise" => "Greenhouse gases: how fast CO₂ rises, 0–4 ppm a year (Carbon.Rise)",
            "Carbon.Methane" => "Greenhouse gases: methane worldwide, 1850–2000 ppb (Carbon.Methane)",
            "Warming.Air" => "Warming: the world's air above pre-industrial today, 0.5–2.5 °C (Warming.Air)",
            "Warming.Year" => "Warming: the last 12 months above pre-industrial, 0.5–2.5 °C (Warming.Year)",
            "Warming.Sea" => "Warming: the sea surface against 1991–2020, −0.5…+1 °C (Warming.Sea)",
            "Ice.Arctic" => "Sea ice: the Arctic's frozen sea, 3–16 million km² (Ice.Arctic)",
            "Ice.ArcticGap" => "Sea ice: the Arctic against the 1981–2010 normal for the day, −3…+1 million km² (Ice.ArcticGap)",
            "Ice.Antarctic" => "Sea ice: the Antarctic's frozen sea, 2–20 million km² (Ice.Antarctic)",
            "Ice.AntarcticGap" => "Sea ice: the Antarctic against the 1981–2010 normal for the day, −3…+1 million km² (Ice.AntarcticGap)",
            "Clock.Deadline" => "Climate Clock: years left before the carbon budget for 1.5 °C is used up, 0–10 (Clock.Deadline)",
            "Clock.Renewables" => "Climate Clock: the world's energy from renewables, 0–30 % (Clock.Renewables)",
            "Clock.News" => "Climate Clock: good news about the climate – a hit (Clock.News)",
            "Grid.Renewables" => "Electricity in Europe: share from renewables now, 0–100 % (Grid.Renewables)",
            "Grid.Wind" => "Electricity in Europe: share from wind now, 0–60 % (Grid.Wind)",
            "Grid.Solar" => "Electricity in Europe: share from the sun now, 0–60 % (Grid.Solar)",
            "Grid.Fossil" => "Electricity in Europe: share from coal, gas and oil now, 0–100 % (Grid.Fossil)",
            "Pulse.Frequency" => "Europe's pulse: the grid's frequency, 49.95–50.05 Hz – above 50 more is made than used (Pulse.Frequency)",
            "Pulse.Sun" => "Europe's pulse: the sun's height over Europe now, −20…60° (Pulse.Sun)",
            "Pulse.Britain" => "Europe's pulse: Britain's grid frequency, 49.85–50.15 Hz – a grid of its own (Pulse.Britain)",
            "Pulse.Change" => "Europe's pulse: how fast the grid's frequency changes, −1.5…+1.5 mHz a second (Pulse.Change)",
            "Pulse.Emitted" => "Europe's pulse: the world's CO₂ emitted today at the yearly rate, 0–116 Mt (Pulse.Emitted)",
            "Pulse.Tonnes" => "Europe's pulse: another 10,000 tonnes of CO₂ in the air – a hit about every 7½ s (Pulse.Tonnes)",
            "Move.Ships" => "The world moving: ships under way in the Baltic now, 0–400 (Move.Ships)",
            "Move.ShipSpeed" => "The world moving: the ships' mean speed, 0–16 knots (Move.ShipSpeed)",
            "Move.Trains" => "The world moving: trains running in Finland now, 0–200 (Move.Trains)",
            "Move.TrainSpeed" => "The world moving: the trains' mean speed, 0–140 km/h (Move.TrainSpeed)",
            "Move.Roads" => "The world moving: traffic on Finland's roads, vehicles an hour per station, 0–2000 (Move.Roads)",
            "Move.RoadSpeed" => "The world moving: road speed against free flow, 50–130 % – below 100 is queues (Move.RoadSpeed)",
            "Move.Air" => "The world moving: planes in the air over Europe, 0–4000 (Move.Air)",
            _ when GameInputs.Find(input) is { } g => $"TelroRix game: {g.Label} ({g.Input})",
            _ when input.StartsWith("Color ") => $"Camera color {input.Substring(6)}",
            _ when input.StartsWith("Acceleration.") => $"Shake {input[input.Length - 1]} ({input})",
            _ when input.StartsWith("MagneticField.") => $"Magnet {input[input.Length - 1]} ({input})",
            _ when input.StartsWith("Orientation.") => $"Orientation {input[input.Length - 1]} ({input})",
            _ => input,
        };

        /// <summary>An output's own name: what it does to the music.</summary>
        public static string OutputLabel(string output) => output switch
        {
            "noteonoff" => "Short note (noteonoff)",
            "noteon" => "Held note (noteon)",
            "noteoff" => "Note off (noteoff)",
            "velocity" => "How hard (velocity)",
            "ccnr" => "Choose CC (ccnr)",
            "ccvalue" => "CC value (ccvalue)",
            "quant" => "Quantize grid (quant)",
            "scale" => "Scale (scale)",
            "scalekey" => "Key (scalekey)",
            "midipatch" => "Program change (midipatch)",
            "tempo" => "Tempo (BPM)",
            "beatintensity" => "Beat: intensity",
            "beatvariation" => "Beat: variation",
            "beatswing" => "Beat: swing",
            "beatfill" => "Beat: fill (jerk up)",
            "beatstyle" => "Beat: style",
            "beatkick" => "Beat: kick",
            "beatsnare" => "Beat: snare",
            "beathats" => "Beat: hi-hats",
            "beatbreakdown" => "Beat: breakdown (high) / drop (low)",
            "delayamount" => "Delay: amount",
            "arpnote" => "Arpeggio: chord note",
            "Modulation_Wheel" => "Mod wheel / vibrato (CC1)",
            "Expression" => "Expression (CC11)",
            "Resonance" => "Filter resonance (CC71)",
            "FrequencyCutoff" => "Filter brightness (CC74)",
            "nothing" => "Nothing",
            _ => output,
        };

        /// <summary>An icon-font glyph per input, so a check box can show its own sensor as an icon.</summary>
        public static string InputGlyph(string input) => input switch
        {
            "Pulse.Frequency" => "\uF83E",
            "Pulse.Britain" => "\uF0E7", // flash
            "Pulse.Change" => "\uF07D",
            "Pulse.Sun" => "\uF185",
            "Pulse.Emitted" => "\uF275",
            "Pulse.Tonnes" => "\uF5CD",
            "Grid.Renewables" => "\uF06C", // leaf
            "Grid.Wind" => "\uF72E", // wind
            "Grid.Solar" => "\uF5BA",
            "Grid.Fossil" => "\uF06D", // flame
            "Move.Ships" => "\uF21A",
            "Move.ShipSpeed" => "\uF13D",
            "Move.Trains" => "\uF238",
            "Move.TrainSpeed" => "\uF2F2",
            "Move.Roads" => "\uF1B9",
            "Move.RoadSpeed" => "\uF3FD",
            "Move.Air" => "\uF072", // plane
            _ when GameInputs.Find(input) is { } g => g.Glyph,
            _ when ForInput(input) is { } s => Glyph(s),
            _ => "",
        };

        /// <summary>An icon-font glyph per sensor, so a check box can show its group as an icon instead
        /// of plain text.</summary>
        public static string Glyph(SensorType s) => s switch
        {
            SensorType.Gyro => "\uF2F1",
            SensorType.Compass => "\uF14E", // compass
            SensorType.Colors => "\uF030", // camera
            SensorType.GPS => "\uF3C5", // location
            SensorType.MagneticData => "\uF076",
            SensorType.Orientation => "\uF1B2",
            SensorType.Accelerometer => "\uF0E7", // flash
            SensorType.Barometer => "\uF72E", // wind
            SensorType.Microphone => "\uF130",
            SensorType.Touch => "\uF25A",
            SensorType.Stick => "\uF569",
            SensorType.Steps => "\uF554",
            SensorType.Face => "\uF118",
            SensorType.Weather => "\uF6C4", // cloud
            SensorType.Sky => "\uF186",
            SensorType.Air => "\uF72E", // wind
            SensorType.Flights => "\uF072", // plane
            SensorType.Space => "\uF7BF",
            SensorType.Quakes => "\uF83E",
            SensorType.Sea => "\uF773",
            SensorType.Bikes => "\uF206",
            SensorType.Power => "\uF1E6",
            SensorType.Iss => "\uF197",
            SensorType.Plates => "\uF6FC",
            SensorType.Carbon => "\uF75F",
            SensorType.Warming => "\uF769",
            SensorType.Ice => "\uF2DC",
            SensorType.Clock => "\uF2F2",
            SensorType.Grid => "\uF5BA",
            SensorType.Pulse => "\uF21E",
            SensorType.Move => "\uF554",
            SensorType.Game => "\uF6D5",
            _ => "\uF001", // music
        };
    }
}
