/*
 * Parses a bundled JSON catalogue and a bundled XML mod kit template into one shared instance,
 * then turns the JSON tree into sets and dictionaries for checking vehicle files. The constructor
 * reads the vehicles, handling and variations field pools into shared tables of kinds, allowed
 * values and number ranges, then collects flags, layouts, kit, light and siren ids, texture
 * parents, models, colours and rim sizes. ForClient, Count and Node read the kept Raw tree again
 * later, so any change made to Raw shows up in their output. ForClient clones parts of that tree
 * into a new, smaller object for the browser and adds the fixed class, wheel type and flag text
 * tables with per-value usage counts.
 */
using System.Reflection;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belvonia.Tools.Core.Meta;

public sealed class GameKnowledge
{
    /// <summary>
    /// Built by the static initializer on first use of the type, so a missing resource or bad JSON
    /// surfaces as a TypeInitializationException. Static initializers run in source order, so
    /// Classes, WheelTypes, WheelTypeText and FlagText are still null while Load runs; the
    /// constructor must not read them.
    /// </summary>
    public static GameKnowledge Instance { get; } = Load();

    /// <summary>
    /// The whole parsed catalogue. ForClient, Count and Node read it again after construction.
    /// </summary>
    public JsonObject Raw { get; }

    public IReadOnlyList<string> VehicleOrder { get; }

    public IReadOnlyList<string> HandlingOrder { get; }

    /// <summary>
    /// Keyed by field name for the vehicles pool, and by pool plus dot plus field name for the
    /// other two; FieldValues and FieldRanges use the same keys.
    /// </summary>
    public IReadOnlyDictionary<string, string> FieldKinds { get; }

    public IReadOnlyDictionary<string, int> Flags { get; }

    public IReadOnlySet<string> Layouts { get; }

    public IReadOnlyDictionary<int, string> GameKitIds { get; }

    public IReadOnlySet<int> GameLightIds { get; }

    public IReadOnlySet<int> GameSirenIds { get; }

    public IReadOnlySet<string> TxdParents { get; }

    public IReadOnlySet<string> Models { get; }

    /// <summary>
    /// Only the first element of each catalogue value entry is kept, compared case-sensitively; the
    /// usage count beside it is dropped here and read by Count instead.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlySet<string>> FieldValues { get; }

    /// <summary>
    /// Filled only for fields whose catalogue entry has a number object; Integer tells whether only
    /// whole numbers are allowed.
    /// </summary>
    public IReadOnlyDictionary<string, (double Low, double High, bool Integer)> FieldRanges { get; }

    public int ColorCount { get; }

    /// <summary>
    /// One entry per catalogue wheel type, in catalogue order; ForClient pairs entry i with
    /// WheelTypes[i].
    /// </summary>
    public double[] RimRadius { get; }

    public string StatMods { get; }

    private GameKnowledge(JsonObject raw, string statMods)
    {
        Raw = raw;
        StatMods = statMods;
        // Strings gives an empty list when the order node is missing or not an array, but the
        // null-forgiving index on the pool throws if the pool itself is missing.
        VehicleOrder = Strings(raw["vehicles"]!["order"]);
        HandlingOrder = Strings(raw["handling"]!["order"]);
        var kinds = new Dictionary<string, string>(StringComparer.Ordinal);
        var values = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
        var ranges = new Dictionary<string, (double, double, bool)>(StringComparer.Ordinal);
        // Keys from the three pools share one dictionary, so a later pool overwrites an earlier
        // entry only if their prefixed keys are equal.
        foreach (string pool in new[] { "vehicles", "handling", "variations" })
        {
            foreach (var (fieldName, node) in raw[pool]!["fields"]!.AsObject())
            {
                // For example, a handling field named fMass is stored as handling.fMass, while a
                // vehicles field named fMass stays fMass.
                string key = pool == "vehicles" ? fieldName : pool + "." + fieldName;
                kinds[key] = node!["kind"]!.GetValue<string>();
                if (node["values"] is JsonArray vals)
                {
                    // Each value entry is an array whose first element is the allowed value as a
                    // string.
                    values[key] = vals.Select(v => v![0]!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
                }
                if (node["number"] is JsonObject num)
                {
                    // All three of low, high and integer must exist, or the null-forgiving reads
                    // throw.
                    ranges[key] = (num["low"]!.GetValue<double>(), num["high"]!.GetValue<double>(), num["integer"]!.GetValue<bool>());
                }
            }
        }
        FieldKinds = kinds;
        FieldValues = values;
        FieldRanges = ranges;
        // Only names longer than the FLAG_ prefix are kept. ToDictionary throws on a repeated flag
        // name, so the catalogue must list each flag once.
        Flags = raw["flags"]!.AsArray().Where(f => IsFlag(f!["name"]!.GetValue<string>()))
            .ToDictionary(f => f!["name"]!.GetValue<string>(), f => f!["count"]!.GetValue<int>(), StringComparer.Ordinal);
        // Compared without regard to case, unlike the ordinal field tables.
        Layouts = Strings(raw["layouts"]!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Entries are [name, id] pairs grouped by id. Each id gets its first name that does not
        // start with hash_, or its first name of all if every one does; for example, [hash_a, 7]
        // then [sport, 7] gives 7 → sport.
        GameKitIds = raw["kits"]!.AsArray().GroupBy(k => k![1]!.GetValue<int>()).ToDictionary(
            g => g.Key,
            g => g.Select(k => k![0]!.GetValue<string>()).FirstOrDefault(n => !n.StartsWith("hash_"))
                ?? g.First()![0]!.GetValue<string>());
        GameLightIds = raw["lightIds"]!.AsArray().Select(v => v!.GetValue<int>()).ToHashSet();
        GameSirenIds = raw["sirenIds"]!.AsArray().Select(v => v!.GetValue<int>()).ToHashSet();
        TxdParents = raw["txdParents"]!.AsArray().Select(p => p![0]!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Models = raw["models"]!.AsArray().Select(m => m!["model"]!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        ColorCount = raw["colors"]!.AsArray().Count;
        // A wheel type without a rim object gets the fixed 0.398, so the array always matches the
        // catalogue's wheel type count.
        RimRadius = raw["wheelTypes"]!.AsArray().Select(w => w!["rim"] is JsonObject rim ? rim["median"]!.GetValue<double>() : 0.398).ToArray();
    }

    /// <summary>
    /// Ordinal and case-sensitive, so flag_x or FLAG_ alone are rejected.
    /// </summary>
    private static bool IsFlag(string name) => name.StartsWith("FLAG_", StringComparison.Ordinal) && name.Length > 5;

    /// <summary>
    /// Matches against the fixed Classes table, not the catalogue, and is case-sensitive.
    /// </summary>
    public bool IsClass(string value) => Classes.Any(c => c.Id == value);

    public bool IsFlagKnown(string flag) => Flags.ContainsKey(flag);

    public IEnumerable<string> FlagNames => Flags.Keys;

    /// <summary>
    /// Every element must be a string, or GetValue throws.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonNode? node) =>
        node is JsonArray a ? a.Select(v => v!.GetValue<string>()).ToList() : [];

    private static GameKnowledge Load()
    {
        // Resource names are the default namespace plus folder path plus file name, so moving or
        // renaming the files needs matching changes here.
        var asm = Assembly.GetExecutingAssembly();
        using Stream knowledge = asm.GetManifestResourceStream("Belvonia.Tools.Core.Meta.GameKnowledge.json")
            ?? throw new InvalidOperationException("Game knowledge is missing from the build.");
        using Stream statMods = asm.GetManifestResourceStream("Belvonia.Tools.Core.Meta.StatMods.xml")
            ?? throw new InvalidOperationException("Mod kit template is missing from the build.");
        // A MaxDepth of 64 allows nesting deeper than the 64 that the reader allows by default.
        var raw = JsonNode.Parse(knowledge, null, new JsonDocumentOptions { MaxDepth = 64 })!.AsObject();
        // The template is read as one string and passed out unchanged in ForClient.
        return new GameKnowledge(raw, new StreamReader(statMods).ReadToEnd());
    }

    /// <summary>Compact copy for the browser. The handling catalogue is inlined, the lookup rows for vehicles and textures are cut.</summary>
    public JsonObject ForClient()
    {
        // Every node added below is cloned or newly built, because a JsonNode can have only one
        // parent, and this also keeps the returned object apart from Raw.
        var fields = new JsonObject();
        foreach (var (name, raw) in Raw["vehicles"]!["fields"]!.AsObject())
        {
            var f = new JsonObject
            {
                ["kind"] = raw!["kind"]!.DeepClone(),
                ["count"] = raw["count"]!.DeepClone(),
                ["number"] = raw["number"]?.DeepClone()
            };
            // Value lists for these four lookup fields are left out entirely; every other list is
            // capped at its first 400 entries.
            if (raw["values"] is JsonArray vals && name != "modelName" && name != "txdName" && name != "handlingId" && name != "gameName")
            {
                f["values"] = new JsonArray(vals.Take(400).Select(v => v!.DeepClone()).ToArray());
            }
            fields[name] = f;
        }
        var flags = new JsonArray();
        foreach (var f in Raw["flags"]!.AsArray())
        {
            string name = f!["name"]!.GetValue<string>();
            // Uses the same rule as the constructor, so the client flag list holds the same names
            // as Flags.
            if (!IsFlag(name))
            {
                continue;
            }
            // Text is null for a flag with no FlagText entry; classes and examples must exist on
            // every kept flag.
            flags.Add(new JsonObject
            {
                ["name"] = name,
                ["count"] = f["count"]!.DeepClone(),
                ["text"] = FlagText.GetValueOrDefault(name),
                ["classes"] = f["classes"]!.DeepClone(),
                ["examples"] = f["examples"]!.DeepClone()
            });
        }
        // Entries built with Node are null in the output when their path is missing. txdParents
        // and bones are cut to their first 120 rows, plate names starting with hash_ are dropped,
        // and kit ids are sorted ascending.
        return new JsonObject
        {
            ["classes"] = new JsonArray(Classes.Select(c => (JsonNode)new JsonObject
            {
                // Count reads the usage number from the vehicleClass value list, so a class that
                // no vehicle uses gets 0.
                ["id"] = c.Id, ["text"] = c.Text, ["count"] = Count("vehicleClass", c.Id)
            }).ToArray()),
            ["wheelTypes"] = new JsonArray(WheelTypes.Select((w, i) => (JsonNode)new JsonObject
            {
                // Indexing RimRadius by position needs the catalogue to list at least as many
                // wheel types as WheelTypes, in the same order, or this throws.
                ["id"] = w,
                ["text"] = WheelTypeText[w],
                ["rim"] = RimRadius[i],
                ["count"] = Count("wheelType", w)
            }).ToArray()),
            ["flags"] = flags,
            ["vehicleOrder"] = Node("vehicles.order"),
            ["vehicleFields"] = fields,
            ["handlingOrder"] = Node("handling.order"),
            ["handlingFields"] = Node("handling.fields"),
            ["colors"] = Node("colors"),
            ["txdParents"] = new JsonArray(Raw["txdParents"]!.AsArray().Take(120).Select(p => p!.DeepClone()).ToArray()),
            ["models"] = Node("models"),
            ["kitIds"] = new JsonArray(GameKitIds.Keys.Order().Select(k => (JsonNode)k).ToArray()),
            ["lightIds"] = Node("lightIds"),
            ["sirenIds"] = Node("sirenIds"),
            ["layouts"] = Node("layouts"),
            ["plateNames"] = new JsonArray(Raw["plateNames"]!.AsArray().Where(p => !p![0]!.GetValue<string>().StartsWith("hash_")).Select(p => p!.DeepClone()).ToArray()),
            ["bones"] = new JsonArray(Raw["bones"]!.AsArray().Take(120).Select(p => p!.DeepClone()).ToArray()),
            ["subHandling"] = Node("handling.sub"),
            ["structure"] = Node("structure"),
            ["statMods"] = StatMods
        };
    }

    /// <summary>How many vehicles use the given value of a vehicle field, 0 when unknown.</summary>
    private int Count(string field, string value)
    {
        // Returns 0 when the field is missing, has no values, or its values node is not an array.
        if (Raw["vehicles"]!["fields"]![field]?["values"] is not JsonArray bucket)
        {
            return 0;
        }
        // Bucket rows are [value, count]; the first exact, case-sensitive match wins, and a
        // missing row or count also gives 0. For example, a row [VC_SPORT, 42] makes
        // Count("vehicleClass", "VC_SPORT") return 42.
        return bucket.FirstOrDefault(v => v![0]!.GetValue<string>() == value)?[1]?.GetValue<int>() ?? 0;
    }

    /// <summary>Walks a path such as handling.fields, leaving null when a step is missing.</summary>
    private JsonNode? Node(string path)
    {
        // Starts at the root so paths are absolute, such as handling.sub.
        JsonNode? n = Raw;
        foreach (string step in path.Split('.'))
        {
            // Once a step is missing, n stays null for the rest of the walk instead of throwing.
            n = n?[step];
        }
        // Cloned so the result can be attached to another parent.
        return n?.DeepClone();
    }

    /// <summary>
    /// Order here is the order of classes sent to the browser; Id must match the vehicleClass
    /// values in the catalogue for counts to appear.
    /// </summary>
    public static readonly (string Id, string Text)[] Classes =
    [
        ("VC_COMPACT", "Compacts"),
        ("VC_SEDAN", "Sedans"),
        ("VC_SUV", "SUVs"),
        ("VC_COUPE", "Coupes"),
        ("VC_MUSCLE", "Muscle"),
        ("VC_SPORT_CLASSIC", "Sports classics"),
        ("VC_SPORT", "Sports"),
        ("VC_SUPER", "Super"),
        ("VC_MOTORCYCLE", "Motorcycles"),
        ("VC_OFF_ROAD", "Off-road"),
        ("VC_INDUSTRIAL", "Industrial"),
        ("VC_UTILITY", "Utility"),
        ("VC_VAN", "Vans"),
        ("VC_CYCLE", "Cycles"),
        ("VC_BOAT", "Boats"),
        ("VC_HELICOPTER", "Helicopters"),
        ("VC_PLANE", "Planes"),
        ("VC_SERVICE", "Service"),
        ("VC_EMERGENCY", "Emergency: police, ambulance, fire. Sirens and police radio"),
        ("VC_MILITARY", "Military"),
        ("VC_COMMERCIAL", "Commercial"),
        ("VC_RAIL", "Trains"),
        ("VC_OPEN_WHEEL", "Open wheel race cars")
    ];

    /// <summary>
    /// The position of each entry is its index into RimRadius, so reordering this list changes
    /// which rim size each type gets.
    /// </summary>
    public static readonly string[] WheelTypes =
    [
        "VWT_SPORT", "VWT_MUSCLE", "VWT_LOWRIDER", "VWT_SUV", "VWT_OFFROAD", "VWT_TUNER", "VWT_BIKE",
        "VWT_HIEND", "VWT_SUPERMOD1", "VWT_SUPERMOD2", "VWT_SUPERMOD3", "VWT_SUPERMOD4", "VWT_SUPERMOD5"
    ];

    /// <summary>
    /// Every WheelTypes entry must have a key here, because ForClient indexes it directly and a
    /// missing key throws.
    /// </summary>
    public static readonly Dictionary<string, string> WheelTypeText = new()
    {
        ["VWT_SPORT"] = "Sport",
        ["VWT_MUSCLE"] = "Muscle",
        ["VWT_LOWRIDER"] = "Lowrider",
        ["VWT_SUV"] = "SUV",
        ["VWT_OFFROAD"] = "Off-road",
        ["VWT_TUNER"] = "Tuner",
        ["VWT_BIKE"] = "Bike",
        ["VWT_HIEND"] = "High end",
        ["VWT_SUPERMOD1"] = "Benny's original",
        ["VWT_SUPERMOD2"] = "Benny's bespoke",
        ["VWT_SUPERMOD3"] = "Open wheel",
        ["VWT_SUPERMOD4"] = "Street",
        ["VWT_SUPERMOD5"] = "Track"
    };

    /// <summary>Plain words for the flags. Flags without an entry get no text.</summary>
    public static readonly Dictionary<string, string> FlagText = new()
    {
        ["FLAG_LAW_ENFORCEMENT"] = "Police vehicle: police AI, wanted level and the police computer",
        ["FLAG_EMERGENCY_SERVICE"] = "Emergency service vehicle, used by ambulance and fire trucks",
        ["FLAG_HAS_LIVERY"] = "Car has liveries, so the livery list shows",
        ["FLAG_EXTRAS_STRONG"] = "Extras don't break off easily",
        ["FLAG_EXTRAS_ALL"] = "Spawns with every extra turned on",
        ["FLAG_EXTRAS_REQUIRE"] = "Always spawns with at least one extra",
        ["FLAG_EXTRAS_RARE"] = "Extras rarely spawn",
        ["FLAG_EXTRAS_CONVERTIBLE"] = "Extras act as a convertible roof",
        ["FLAG_EXTRAS_SCRIPT"] = "Extras only change from script",
        ["FLAG_EXTRAS_ONLY_BREAK_WHEN_DESTROYED"] = "Extras only fall off when the car is destroyed",
        ["FLAG_EXTRAS_TAXI"] = "Taxi extras",
        ["FLAG_EXTRAS_GANG"] = "Gang extras",
        ["FLAG_HAS_INTERIOR_EXTRAS"] = "Has interior extras",
        ["FLAG_AVERAGE_CAR"] = "Average car, spawns in normal areas",
        ["FLAG_POOR_CAR"] = "Cheap car, spawns in poor areas",
        ["FLAG_RICH_CAR"] = "Expensive car, spawns in rich areas",
        ["FLAG_SPORTS"] = "Sports car behaviour for AI and traffic",
        ["FLAG_BIG"] = "Large vehicle",
        ["FLAG_IS_BULKY"] = "Bulky, AI gives it more room",
        ["FLAG_IS_VAN"] = "Treated as a van: rear doors and van seats",
        ["FLAG_IS_BUS"] = "Treated as a bus",
        ["FLAG_IS_ELECTRIC"] = "Electric engine sound and no fuel behaviour",
        ["FLAG_IS_OFFROAD_VEHICLE"] = "Off-road vehicle for AI",
        ["FLAG_IS_TANK"] = "Tank behaviour",
        ["FLAG_IS_FORMULA_VEHICLE"] = "Formula car handling and camera",
        ["FLAG_NO_BOOT"] = "No boot (trunk)",
        ["FLAG_BOOT_IN_FRONT"] = "Boot is at the front",
        ["FLAG_FRONT_BOOT"] = "Front boot",
        ["FLAG_CAN_HAVE_NEONS"] = "Can fit neon kits at the mod shop",
        ["FLAG_NO_RESPRAY"] = "Can't be resprayed at the mod shop",
        ["FLAG_CANNOT_BE_MODDED"] = "Mod shop is closed for this car",
        ["FLAG_PARKING_SENSORS"] = "Parking sensor beeps when reversing",
        ["FLAG_HAS_BULLETPROOF_GLASS"] = "Bulletproof glass",
        ["FLAG_HAS_BULLET_RESISTANT_GLASS"] = "Bullet resistant glass",
        ["FLAG_HAS_NITROUS_MOD"] = "Nitrous mod available",
        ["FLAG_HAS_JUMP_MOD"] = "Jump mod available",
        ["FLAG_HAS_ROCKET_BOOST"] = "Rocket boost",
        ["FLAG_HAS_LOWRIDER_HYDRAULICS"] = "Lowrider hydraulics",
        ["FLAG_HAS_LOWRIDER_DONK_HYDRAULICS"] = "Donk hydraulics",
        ["FLAG_HAS_GULL_WING_DOORS"] = "Gull wing doors",
        ["FLAG_HAS_NO_ROOF"] = "No roof",
        ["FLAG_ALLOW_HATS_NO_ROOF"] = "Peds keep hats on with no roof",
        ["FLAG_DONT_SPAWN_AS_AMBIENT"] = "Never spawns in traffic",
        ["FLAG_DONT_SPAWN_IN_CARGEN"] = "Never spawns parked",
        ["FLAG_NO_BROKEN_DOWN_SCENARIO"] = "Never used in broken-down scenarios",
        ["FLAG_HEADLIGHTS_USE_ACTUAL_BONE_POS"] = "Headlight coronas use the real headlight bones",
        ["FLAG_RECESSED_HEADLIGHT_CORONAS"] = "Headlight coronas sit inside the lamp",
        ["FLAG_RECESSED_TAILLIGHT_CORONAS"] = "Tail light coronas sit inside the lamp",
        ["FLAG_HEADLIGHTS_ON_TAP_ONLY"] = "Headlights only switch on when tapped",
        ["FLAG_USE_FAT_INTERIOR_LIGHT"] = "Bigger interior light",
        ["FLAG_USE_INTERIOR_RED_LIGHT"] = "Red interior light",
        ["FLAG_DRIVER_NO_DRIVE_BY"] = "Driver can't shoot from the car",
        ["FLAG_DISABLE_THROUGH_WINDSCREEN"] = "Peds never fly through the windscreen",
        ["FLAG_DISABLE_DEFORMATION"] = "Body never deforms",
        ["FLAG_HAS_CAPPED_EXPLOSION_DAMAGE"] = "Takes less explosion damage",
        ["FLAG_INCREASE_CAMBER_WITH_SUSPENSION_MOD"] = "Lowering suspension adds camber",
        ["FLAG_DROP_SUSPENSION_WHEN_STOPPED"] = "Air suspension drops when parked",
        ["FLAG_SPOILER_MOD_DOESNT_INCREASE_GRIP"] = "Spoiler mods don't add grip",
        ["FLAG_HAS_SUPERCHARGER"] = "Supercharger sound",
        ["FLAG_HAS_TWO_BONNET_BONES"] = "Has two bonnet bones",
        ["FLAG_PEDS_CAN_STAND_ON_TOP"] = "Peds can stand on the roof",
        ["FLAG_GEN_NAVMESH"] = "Generates navmesh for peds",
        ["FLAG_HAS_REAR_SEAT_ACTIVITIES"] = "Rear seat activities",
        ["FLAG_DELIVERY"] = "Delivery vehicle",
        ["FLAG_SPAWN_ON_TRAILER"] = "Spawns on a trailer",
        ["FLAG_SPAWN_BOAT_ON_TRAILER"] = "Boat spawns on a trailer",
        ["FLAG_ATTACH_TRAILER_ON_HIGHWAY"] = "Tows a trailer on highways",
        ["FLAG_ATTACH_TRAILER_IN_CITY"] = "Tows a trailer in the city",
        ["FLAG_AVOID_TURNS"] = "AI avoids tight turns",
        ["FLAG_BLOCK_FROM_ATTRACTOR_SCENARIO"] = "Not used in attractor scenarios",
        ["FLAG_DONT_TIMESLICE_WHEELS"] = "Wheels always update, smoother at a small cost",
        ["FLAG_IGNORE_ON_SIDE_CHECK"] = "Ignores the on-its-side check",
        ["FLAG_INCREASE_PED_COMMENTS"] = "Peds comment on it more",
        ["FLAG_COUNT_AS_FACEBOOK_DRIVEN"] = "Counts for social stats",
        ["FLAG_USE_PILOT_HELMET"] = "Pilot helmet on enter",
        ["FLAG_USE_STANDARD_FLIGHT_HELMET"] = "Flight helmet on enter",
        ["FLAG_HAS_EJECTOR_SEATS"] = "Ejector seats",
        ["FLAG_HAS_PARACHUTE"] = "Parachute mod",
        ["FLAG_HELICOPTER_WITH_LANDING_GEAR"] = "Heli has landing gear",
        ["FLAG_ALLOWS_RAPPEL"] = "Crew can rappel from it",
        ["FLAG_HAS_TURRET_SEAT_ON_VEHICLE"] = "Has a turret seat",
        ["FLAG_HAS_RAMMING_SCOOP_MOD"] = "Ramming scoop mod",
        ["FLAG_HAS_RAMMING_BAR_MOD"] = "Ramming bar mod",
        ["FLAG_HAS_INCREASED_RAMMING_FORCE"] = "Hits harder when ramming",
        ["FLAG_HAS_SIDE_SHUNT"] = "Side shunt ability",
        ["FLAG_HAS_JATO_BOOST_MOD"] = "JATO boost mod",
        ["FLAG_CAN_BE_DRIVEN_ON"] = "Other vehicles can drive on it",
        ["FLAG_HAS_DIRECTIONAL_SHUFFLES"] = "Seat shuffle in both directions",
        ["FLAG_DRIVER_SHOULD_BE_MALE"] = "Ambient driver is male",
        ["FLAG_INTERIOR_BLOCKED_BY_BOOT"] = "Boot blocks the interior view",
        ["FLAG_CANNOT_BE_PICKUP_BY_CARGOBOB"] = "Cargobob can't lift it",
        ["FLAG_HAS_OUTRIGGER_LEGS"] = "Outrigger legs",
        ["FLAG_HAS_GLIDER"] = "Glider",
        ["FLAG_HAS_TOMBSTONE"] = "Tombstone mod",
        ["FLAG_HAS_SUPER_BRAKES_MOD"] = "Super brakes mod",
        ["FLAG_HAS_FRONT_SPIKE_MOD"] = "Front spikes mod",
        ["FLAG_HAS_WEAPON_SPIKE_MODS"] = "Spike weapon mods",
        ["FLAG_HAS_WEAPON_BLADE_MODS"] = "Blade weapon mods",
        ["FLAG_USE_HIGHER_DOOR_TORQUE"] = "Doors swing harder",
        ["FLAG_NO_HEAVY_BRAKE_ANIMATION"] = "No heavy brake animation",
        ["FLAG_NO_REVERSING_ANIMATION"] = "No reversing animation",
        ["FLAG_FAKE_EXTRALIGHTS"] = "Fake extra lights",
        ["FLAG_USE_LIGHTING_INTERIOR_OVERRIDE"] = "Interior lighting override",
        ["FLAG_CANNOT_BE_DRIVEN_BY_PLAYER"] = "Player can't drive it",
        ["FLAG_DISABLE_BUSTING"] = "Player can't be busted inside",
        ["FLAG_REPORT_CRIME_IF_STANDING_ON"] = "Standing on it reports a crime",
        ["FLAG_EXPOSED_EDGES"] = "Has exposed window edges"
    };
}
