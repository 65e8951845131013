using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// Server-authoritative configuration: the dedicated server's values flow to every client,
    /// and clients cannot change the ones the admin locks. The menu key and accent colour are
    /// local and not synced.
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// Every entry stays null until Init runs. Commands read enabled.Value and the other
        /// commands read this class, so Init has to run before any of them do.
        /// </summary>
        public static ConfigEntry<bool> lockConfiguration;
        public static ConfigEntry<bool> enabled;
        public static ConfigEntry<bool> repairSunkenTraders;
        public static ConfigEntry<bool> blastFurnaceAcceptsAllOres;
        public static ConfigEntry<int> ring;
        public static ConfigEntry<float> scanIntervalSeconds;
        public static ConfigEntry<float> dwellSeconds;
        public static ConfigEntry<float> minimumCycleSeconds;
        public static ConfigEntry<float> settleTimeoutSeconds;
        public static ConfigEntry<float> settleRadius;
        public static ConfigEntry<int> maxObjectsPerSite;
        public static ConfigEntry<float> claimIntervalSeconds;
        public static ConfigEntry<int> maxSitesPerPlayer;
        public static ConfigEntry<bool> adminBypass;
        public static ConfigEntry<float> livestockLeashMeters;
        public static ConfigEntry<float> maxLeashMeters;
        public static ConfigEntry<bool> autoFeed;
        public static ConfigEntry<bool> restockProduction;
        public static ConfigEntry<float> productionReachMeters;
        public static ConfigEntry<bool> creditOfflineProduction;
        public static ConfigEntry<bool> allowRemoteSites;
        public static ConfigEntry<bool> verboseLogging;
        public static ConfigEntry<KeyCode> menuKey;
        public static ConfigEntry<Color> uiGoldColour;

        /// <summary>
        /// Server and clients must share this identifier for their values to sync. ServerSync
        /// refuses a client whose version is below MinimumRequiredVersion, so raise it only when an
        /// older client can no longer be served correctly.
        /// </summary>
        public static ConfigSync configSync = new ConfigSync("weldevex.AwayFromHome")
            { DisplayName = "Away From Home", CurrentVersion = "1.0.13", MinimumRequiredVersion = "1.0.2" };

        public static void Init(ConfigFile config)
        {
            lockConfiguration = config.Bind("0 - Server Sync", "LockConfiguration", true,
                "If true (default), every setting below is locked to the server's value for anyone who is not an admin - the whole point of making this mod server-authoritative. Turn off only for local testing.");
            // This entry is the lock itself. While it is true, ServerSync keeps every entry passed
            // to AddConfigEntry at the server's value for non-admins.
            configSync.AddLockingConfigEntry(lockConfiguration);

            enabled = config.Bind("1 - General", "Enabled", true,
                "Master switch. If false, no sites are kept alive - the mod is completely inert.");
            // Each AddConfigEntry call puts one setting under server sync. A setting that is bound
            // but never added stays local to each machine, as menuKey and uiGoldColour do below.
            configSync.AddConfigEntry(enabled);

            repairSunkenTraders = config.Bind("1 - General", "RepairSunkenTraders", true,
                "Watches Haldor, Hildir and the Bog Witch for 30s after they load and puts them back on " +
                "the ground if they end up buried under their own hut - a vanilla race between " +
                "SnapToGround and streaming terrain that remote zone loading (this mod's whole " +
                "mechanism) makes far more likely to hit. Fixes traders already sunk on an existing " +
                "world too, not just new ones. Only ever corrects DOWN-to-UP, so a trader legitimately " +
                "standing on a platform or player-built floor is never touched.");
            configSync.AddConfigEntry(repairSunkenTraders);

            blastFurnaceAcceptsAllOres = config.Bind("1 - General", "BlastFurnaceAcceptsAllOres", true,
                "Lets the blast furnace smelt every ore the ordinary smelter takes - copper, tin, iron, " +
                "silver - on top of its own black metal and flametal, so a keeper site does not have to " +
                "hold both pieces just to cover the early ores. Copied from the live smelter prefab, so " +
                "ores added by a game update or by another mod come across too. Read as a switch that " +
                "takes effect on WORLD LOAD: the ore list is copied onto the prefab once, and pieces " +
                "already standing in a loaded zone keep the list they were built with. CAUTION when " +
                "turning this back off or removing the mod - a blast furnace left with, say, copper " +
                "still queued will quietly discard it, because vanilla has no conversion for it and " +
                "drops nothing it cannot name.");
            configSync.AddConfigEntry(blastFurnaceAcceptsAllOres);

            // Zones per axis are 2 × ring + 1, at 64m each. Ring 1 gives 3 × 64 = 192m across and
            // ring 2 gives 5 × 64 = 320m. The range stops values outside 1..2 from being accepted.
            ring = config.Bind("1 - General", "Ring", 1,
                new ConfigDescription("How many zones out from a site's centre get loaded and claimed, per axis. "
                    + "1 = 3x3 zones (192m across), which covers any sane pen or workshop. 2 = 5x5 (320m). "
                    + "Clamped - a wider ring is a guaranteed hitch on any hardware.",
                    new AcceptableValueRange<int>(1, 2)));
            configSync.AddConfigEntry(ring);

            // Accepted range is 10 to 600 seconds, with a default of 300. The lower bound keeps
            // the whole-index walk from running more than once every ten seconds.
            scanIntervalSeconds = config.Bind("1 - General", "StoneScanIntervalSeconds", 300f,
                new ConfigDescription("How often the server re-scans the world for standing Keeper Stones. " +
                    "Placing or destroying one triggers an immediate re-scan anyway, so this only " +
                    "catches changes nothing told the server about - a stone destroyed by a raid, or a world edited offline. The scan walks the whole ZDO index, so on a very large world do not set it aggressively low.",
                    new AcceptableValueRange<float>(10f, 600f)));
            configSync.AddConfigEntry(scanIntervalSeconds);

            // Accepted range is 5 to 300 seconds. The default of 270 leaves 30 seconds of headroom
            // under the cap.
            dwellSeconds = config.Bind("2 - Rotation", "DwellSeconds", 270f,
                new ConfigDescription("How long the keeper holds each site alive per visit, after it settles. "
                    + "Long enough for a smelter/kiln/spinning wheel to drain its full backlog (their production "
                    + "accumulator resets and starts draining the instant the site is owned and loaded - one natural tick is enough) and for a few real taming/love-point ticks to land for animals "
                    + "(those genuinely need loaded+owned wall-clock time, not just a visit). Very small "
                    + "pens/workshops need less; ranches you actually want breeding faster benefit from more.",
                    new AcceptableValueRange<float>(5f, 300f)));
            configSync.AddConfigEntry(dwellSeconds);

            // At 0 the keeper never waits between laps. Worked example with defaults: three sites
            // at 270s dwell take 810s plus settling time, which is under 900s, so the keeper waits
            // out the rest of the 900s before the next lap. The upper bound of 3000s is 50
            // minutes.
            minimumCycleSeconds = config.Bind("2 - Rotation", "MinimumCycleSeconds", 900f,
                new ConfigDescription("How long a full rotation must take, at minimum. If a lap of every "
                    + "site finishes sooner, the keeper waits out the difference before starting the "
                    + "next one. This is a SAFETY dial, not a performance one. Each visit loads a site "
                    + "and then unloads it again, and every one of those cycles re-instantiates the "
                    + "buildings and re-seats the animals from their saved positions - which is a chance "
                    + "for a creature standing against a fence to be resolved onto the wrong side of it. "
                    + "Left unpaced, three sites are each loaded and unloaded roughly once a minute, about a thousand times a day, and "
                    + "those chances add up: penned animals drift out over time. Fewer, longer visits "
                    + "give the same loaded wall-clock time with a fraction of the churn. The cap on "
                    + "how high this can go is the smelter forfeiture window - keep the whole cycle "
                    + "under ~55 minutes.",
                    new AcceptableValueRange<float>(0f, 3000f)));
            configSync.AddConfigEntry(minimumCycleSeconds);

            // Bound without a range, so the config file accepts any float here.
            settleTimeoutSeconds = config.Bind("2 - Rotation", "SettleTimeoutSeconds", 40f,
                "How long the keeper waits for a site's terrain/objects to finish streaming in before "
                + "giving up on that visit and moving to the next site. A site that times out is retried "
                + "next rotation - nothing is lost, the visit is just skipped once.");
            configSync.AddConfigEntry(settleTimeoutSeconds);

            // Bound without a range, so the config file accepts any float here.
            settleRadius = config.Bind("2 - Rotation", "SettleCheckRadiusMeters", 100f,
                "Radius, in metres, checked for queued terrain-mesh rebuilds when deciding a site has "
                + "finished loading. Matches the anchor's own settle test.");
            configSync.AddConfigEntry(settleRadius);

            // The guard counts ZDOs before anything is loaded. Values outside 500..50000 are not
            // accepted.
            maxObjectsPerSite = config.Bind("2 - Rotation", "MaxObjectsPerSite", 10000,
                new ConfigDescription("THE HARD GUARD. Before loading a site the keeper counts the objects in its zones (every ZDO in the ring, read from the server's own table - nothing "
                    + "is instantiated to find out). Above this many, the visit is REFUSED and a warning "
                    + "is logged at most every 10 minutes: a visit instantiates every one of "
                    + "those objects and destroys them again when it ends, several times an hour, and Unity "
                    + "does not hand all of that memory back (a 39,000-object field cost the Wonderland server about 1 GB per visit "
                    + "and an out-of-memory kill a night, with nobody online). The stone stays in the rotation and is re-counted every lap, so it resumes the moment the site is trimmed or "
                    + "this cap is raised. A normal site is one to two thousand objects; a big "
                    + "base is a few thousand. [Range: 500 - 50000]",
                    new AcceptableValueRange<int>(500, 50000)));
            configSync.AddConfigEntry(maxObjectsPerSite);

            claimIntervalSeconds = config.Bind("2 - Rotation", "ReclaimIntervalSeconds", 10f,
                "While a site is held, how often (seconds) the keeper re-scans for newly-unowned ZDOs in "
                + "range and claims them. Claims are polite: a ZDO already owned by a real player, or "
                + "by another keeper, is never touched.");
            configSync.AddConfigEntry(claimIntervalSeconds);

            // 0 is read as unlimited, not as "no stones allowed". The ceiling is 50 per character.
            maxSitesPerPlayer = config.Bind("1 - General", "MaxSitesPerPlayer", 3,
                new ConfigDescription("How many Keeper Stones one character may have standing at once. " +
                    "0 = unlimited. This is the mod's real economy: every extra site lengthens "
                    + "the rotation for EVERYONE on the server, and a cycle slower than ~55 minutes starts costing smelters production between visits, so an unlimited server is one player away from making the feature useless for the rest. " +
                    "Enforced twice - the hammer refuses to place past the limit, and the " +
                    "server independently tends only this many per character, so a client running " +
                    "an edited config gains nothing.",
                    new AcceptableValueRange<int>(0, 50)));
            configSync.AddConfigEntry(maxSitesPerPlayer);

            // A plain bool with no range. It is synced like the rest, so the server's value
            // decides which side wins.
            adminBypass = config.Bind("1 - General", "AdminBypass", true,
                "Whether server admins are exempt from MaxSitesPerPlayer. On by default, matching the rest " +
                "of this stable - an admin is the person who SETS the economy and routinely needs stones " +
                "the limit would refuse (test sites, a server hub, a build they are fixing for someone " +
                "else). This is enforced in both places the cap is: the hammer stops refusing placements, " +
                "and the server tends every one of an admin's stones instead of the first few. Turn it off " +
                "for a server where admins are expected to live under the same rule as everyone else. Note the honest limit of the mechanism: " +
                "which stones are exempt is remembered ON THE STONE, so it survives the admin logging off - " +
                "which also means a determined client running a patched assembly could stamp its own. " +
                "MaxSitesPerPlayer is a courtesy dial for keeping the rotation short, not a security boundary, and never was.");
            configSync.AddConfigEntry(adminBypass);

            // This is only the starting radius, 0..200m, where 0 means unleashed. The binding
            // limit is MaxLeashMeters below.
            livestockLeashMeters = config.Bind("2 - Rotation", "LivestockLeashMeters", 12f,
                new ConfigDescription("The leash a Keeper Stone starts with, in metres, before anyone sets one on it. " +
                    "A new stone starts as a CIRCLE of this radius; its owner can change it to a square or a " +
                    "rectangle at the stone, which is what pens that are not round need. Either way it is centred " +
                    "on the stone, which is why the stone belongs in the MIDDLE of the pen: an animal is judged by " +
                    "its distance from the stone, so an off-centre stone means the far corner of the pen is outside " +
                    "the leash and its occupants get walked back from it forever. " +
                    "0 means new stones start unleashed. This is only the starting value - each stone carries its own radius, set by its owner at " +
                    "the stone, and MaxLeashMeters is the ceiling. The leash exists because a held site has " +
                    "NO PLAYER in it: creature AI still runs, but with nobody to orient on, animals wander " +
                    "continuously and lean on fence colliders for minutes at a time until they penetrate " +
                    "them - drifts of 80-100m in a single visit have been measured.",
                    new AcceptableValueRange<float>(0f, 200f)));
            configSync.AddConfigEntry(livestockLeashMeters);

            // The limit applies per half-extent. Worked example: 40 allows a square 80m across,
            // whose corner sits at 40 × √2 ≈ 56.6m from the stone.
            maxLeashMeters = config.Bind("2 - Rotation", "MaxLeashMeters", 40f,
                new ConfigDescription("The largest leash any player may set on their own Keeper Stone, measured as " +
                    "distance FROM THE STONE. This is the dial that actually binds, and it is deliberately SEPARATE " +
                    "from LivestockLeashMeters: folding the two together looked tidy and was wrong, because it made " +
                    "the starting value the ceiling as well, so anybody whose pen was larger than the default could " +
                    "not set a leash big enough to fit it and their animals were hauled back from their own fence " +
                    "line forever. Lower it to rein in every site at once - existing stones are clamped to it on " +
                    "read, so it takes effect immediately without editing a single stone. " +
                    "Note what this means for the square and rectangular pens: it bounds each half-extent, so a 40 " +
                    "here allows a pen 80m across, whose CORNER sits about 57m from the stone. That is deliberate " +
                    "rather than an oversight - clamping the corner instead would mean the size a player set and " +
                    "the pen they got were different numbers, which is a far worse thing for them to discover. Keep " +
                    "it comfortably larger than the biggest pen on the server and comfortably smaller than the " +
                    "distance an escaped animal reaches, since everything inside the outline is territory the " +
                    "keeper will not correct.",
                    new AcceptableValueRange<float>(0f, 200f)));
            configSync.AddConfigEntry(maxLeashMeters);

            autoFeed = config.Bind("1 - General", "AutoFeed", true,
                "Whether a stocked Keeper Stone puts food out for the animals around it. Valheim only advances " +
                "taming and breeding while an animal is FED, so on an unattended site this is not a " +
                "convenience on top of the keeper - it is the thing that lets taming actually finish rather " +
                "than sitting at the same percentage forever. The stone places ONE real serving on the " +
                "ground in front of itself and replaces it once it has been eaten, because the game's " +
                "animals can only ever find food as a physical item in the world; there is no way to make " +
                "them eat out of a chest, and pretending otherwise would mean inventing meals that never " +
                "happened. Nothing is spent unless a kept animal within the leash is genuinely hungry, and nothing is put out while a site is still loading. Turn this off to leave feeding entirely to the player, or to another mod.");
            configSync.AddConfigEntry(autoFeed);

            // No range is needed for a bool. A ConfigDescription is used here only to carry the
            // long text.
            restockProduction = config.Bind("1 - General", "RestockProduction", true,
                new ConfigDescription("Whether a stocked Keeper Stone reloads the smelters, kilns, blast furnaces, " +
                    "windmills, spinning wheels and eitr refineries around it from its own eight slots. This is the other half of CreditOfflineProduction and " +
                    "the two are only worth much together: that one hands a furnace back the time a frozen server " +
                    "clock owed it, so it genuinely burns through its load while nobody is there - and then stops, " +
                    "because nobody is there to reload it. A full hopper is about seventeen minutes of a rotation that " +
                    "can run for days. The stone walks exactly the path a player's hand walks (the same allowed-item " +
                    "check, then vanilla's own add-ore/add-fuel), so nothing is created, nothing skips a validation, " +
                    "and a furnace that would refuse an item from you refuses it from the stone. " +
                    "While AutoFeed is on, food that animals near the stone eat is never spent this way, so a lox " +
                    "pen beside a windmill does not get its barley ground into flour - turning AutoFeed off makes " +
                    "that stone a pure supply depot and lifts the reservation, which is the right reading of " +
                    "'this stone does not feed animals'. Turn this off to leave restocking entirely to the player, or to another mod."));
            configSync.AddConfigEntry(restockProduction);

            // Range is 0 to 48m. Any value inside it stays under one 64m zone, matching a producer
            // scan limited to the stone's zone and its eight neighbours. 0 disables restocking by
            // radius alone.
            productionReachMeters = config.Bind("1 - General", "ProductionReachMeters", 24f,
                new ConfigDescription("How far from a Keeper Stone its eight slots will reload production pieces, " +
                    "in metres. 0 switches restocking off by radius alone. Deliberately much smaller than a site " +
                    "(which is 192m across) and deliberately NOT tied to the leash: the leash is a pen for animals " +
                    "and this is an arm's reach for a workshop, and a player who wants a big pen has no reason to " +
                    "also want their stone feeding a neighbour's furnaces on the far side of the site. Capped below " +
                    "one zone (64m) because the scan for producers only ever looks at the stone's own zone and its " +
                    "eight neighbours, so a larger number here would silently find nothing beyond that.",
                    new AcceptableValueRange<float>(0f, 48f)));
            configSync.AddConfigEntry(productionReachMeters);

            // When players are online, the owed time computes to zero. The setting matters only
            // while the server clock is stopped.
            creditOfflineProduction = config.Bind("2 - Rotation", "CreditOfflineProduction", true,
                "Whether smelters, kilns, blast furnaces, spinning wheels and windmills at a kept site are given the time a DEDICATED SERVER'S FROZEN " +
                "CLOCK owed them. Valheim's server stops advancing world time entirely while no players are " +
                "connected (ZNet.UpdateNetTime returns early on zero players), and every one of those machines measures its progress " +
                "against that clock - so on an empty server they do not advance by a single second no matter who owns them or how " +
                "long the keeper holds the site. With this on, each machine is given the real elapsed time since the keeper last tended " +
                "it, and vanilla's own production code does the rest under its own rules, including its one-hour-per-gap ceiling. " +
                "Nothing global is touched: the world clock, day/night and everything else stay exactly as Valheim intends. Turn this " +
                "off for strictly vanilla timing, and accept that production stops whenever the server is empty. Has no effect on a " +
                "server with players on it, where the clock runs normally and the correction computes to zero by itself.");
            configSync.AddConfigEntry(creditOfflineProduction);

            // Synced like the others, so only the server's value takes effect while the lock is
            // on.
            allowRemoteSites = config.Bind("3 - Dedicated Server", "AllowRemoteSites", true,
                "Server-side authority. If this client is a pure client of a DEDICATED server (not the "
                + "host), sites more than one active-area away need the server to stream their sectors on "
                + "request. Set false on the server to refuse that streaming entirely - every connected "
                + "client's Away From Home then only reaches sites inside their own normal view range, "
                + "same as vanilla.");
            configSync.AddConfigEntry(allowRemoteSites);

            // Synced as well, so with the lock on a client cannot raise its own log level past the
            // server's.
            verboseLogging = config.Bind("9 - Debug", "VerboseLogging", false,
                "Logs every settle/claim/hold step at Info level instead of just rotation summaries. Useful for diagnosing a site that never seems to settle.");
            configSync.AddConfigEntry(verboseLogging);

            // Never passed to configSync, so each player keeps their own key regardless of the
            // lock.
            menuKey = config.Bind("8 - Menu", "MenuKey", KeyCode.F7,
                "Opens/closes the ADMIN panel - every Keeper Stone on the server, with the power to remove any of them. " +
                "Does nothing if you are not an admin: players mark a site by building a Keeper Stone and read it by " +
                "looking at it, so there is no player menu to open. Purely local - never locked, never synced.");
            // Also never passed to configSync. The colour is local cosmetics only.
            uiGoldColour = config.Bind("8 - Menu", "MenuAccentColour", new Color(0.80f, 0.62f, 0.26f, 1f),
                "The menu's metal accent colour. Purely local cosmetics.");
        }

        /// <summary>
        /// Both admin commands gate on this single property, so admin status always comes from
        /// ConfigSync.
        /// </summary>
        public static bool IsAdmin => configSync.IsAdmin;
    }
}
