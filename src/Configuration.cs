/*
 * Declares the mod's settings as BepInEx config entries and registers almost all of them with a
 * ServerSync ConfigSync, so a connected client's values are replaced by the server's. Init binds
 * each entry to a section and key in the config file, then hands it to AddConfigEntry, or for the
 * lock switch to AddLockingConfigEntry, which decides whether non-admins may keep their own
 * values. The cost and store-size entries also hook SettingChanged so their effect is reapplied
 * mid-session rather than only at start-up. The menu entries at the end are bound but never
 * registered, which leaves them per-player. Other code reads the static fields directly, and
 * IsAdmin forwards ConfigSync's admin status.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace AwayFromHome
{
	/// <summary>
	/// Server-authoritative configuration: the dedicated server's values flow to every client,
	/// and clients cannot change the ones the admin locks. The menu key and accent colour are
	/// local and not synced.
	/// All state is static, so there is one set of entries per process. Init fills it, and callers
	/// read it anywhere as Configuration.someEntry.Value.
	/// </summary>
	public static class Configuration
	{
		/// <summary>
		/// What a stone costs by default, and what must be charged when none of the configured items could
		/// be had at all.
		/// </summary>
		public const string DefaultKeeperStoneCost = "Mushroom:10,Stone:10,SurtlingCore:5";
		/// <summary>
		/// LOCKED. The whole point of this mod is that the server is the source of truth for when and where
		/// the world lives, so this is the one setting that must not be something each client can decide for
		/// themselves.
		/// </summary>
		public static ConfigEntry<bool> lockConfiguration = null!;

		/// <summary>
		/// Every ConfigEntry field here is null until Init assigns it. The null! only silences the
		/// nullable warning, so reading any of them before Init has run throws a
		/// NullReferenceException.
		/// Every entry stays null until Init runs. Commands read enabled.Value and the other
		/// commands read this class, so Init has to run before any of them do.
		/// </summary>
		public static ConfigEntry<bool> enabled = null!;
		/// <summary>
		/// Whether the keeper repairs Haldor, Hildir and the Bog Witch after they load.
		/// </summary>
		public static ConfigEntry<bool> repairSunkenTraders = null!;

		/// <summary>
		/// Whether the blast furnace takes every ore, not just black metal.
		/// </summary>
		public static ConfigEntry<bool> blastFurnaceAcceptsAllOres = null!;

		// -- Site ------------------------------------------------------------
		public static ConfigEntry<int> ring = null!;
		/// <summary>
		/// Bound under the file key StoneScanIntervalSeconds, not the field's name. The section and
		/// key strings are what BepInEx writes to the config file, so renaming a field is harmless,
		/// but changing a key string leaves existing saved values behind and the entry starts again
		/// from its default.
		/// </summary>
		public static ConfigEntry<float> scanIntervalSeconds = null!;

		// -- Rotation --------------------------------------------------------
		public static ConfigEntry<float> dwellSeconds = null!;
		/// <summary>
		/// With the defaults, three sites at 270 s of dwell make 810 s of holding plus whatever
		/// settling takes. If that lap ends before 900 s, the keeper waits the remainder; if it
		/// runs past 900 s, no wait is added. At 0, the bottom of the range, a lap can never finish
		/// early, so no pacing happens.
		/// </summary>
		public static ConfigEntry<float> minimumCycleSeconds = null!;
		/// <summary>
		/// Bound with a plain description string and no AcceptableValueRange, so BepInEx clamps
		/// nothing here. The same holds for SettleCheckRadiusMeters and ReclaimIntervalSeconds,
		/// unlike the ranged entries around them.
		/// </summary>
		public static ConfigEntry<float> settleTimeoutSeconds = null!;
		public static ConfigEntry<float> settleRadius = null!;
		/// <summary>
		/// The count grows with Ring. Ring 1 covers (2·1+1)² = 9 zones and Ring 2 covers (2·2+1)² =
		/// 25, so raising Ring can push a site that counted under this cap over it without anything
		/// new being built.
		/// </summary>
		public static ConfigEntry<int> maxObjectsPerSite = null!;
		/// <summary>
		/// Used only while a site is being held. Together with SettleTimeoutSeconds and
		/// DwellSeconds, it shapes one visit: settle, then hold, re-claiming on this interval.
		/// </summary>
		public static ConfigEntry<float> claimIntervalSeconds = null!;
		/// <summary>
		/// Bound in section "1 - General" although it is declared under the Rotation divider. The
		/// section string, not the grouping of these fields, decides where it appears in the file.
		/// In its 0–50 range, 0 is read as no limit, not as zero stones.
		/// </summary>
		public static ConfigEntry<int> maxSitesPerPlayer = null!;
		/// <summary>
		/// Pairs with MaxSitesPerPlayer and IsAdmin below. With this off, an admin's stones count
		/// against the cap like anyone else's.
		/// </summary>
		public static ConfigEntry<bool> adminBypass = null!;
		/// <summary>
		/// Holds comma-separated Name:amount pairs. DefaultKeeperStoneCost is both the value bound
		/// as the default and the fallback cost, so that constant must stay in the same format.
		/// </summary>
		public static ConfigEntry<string> keeperStoneCost = null!;
		/// <summary>
		/// Only the radius a stone starts with. Both leash entries are bound independently with the
		/// same 0–200 range, so this can be configured above MaxLeashMeters; the ceiling then
		/// governs when a stone is read.
		/// </summary>
		public static ConfigEntry<float> livestockLeashMeters = null!;
		/// <summary>
		/// With the defaults, a new 12 m stone may be raised by its owner up to 40 m. Lowering this
		/// to 10 makes that same stone read as 10 m without the stone itself being rewritten.
		/// </summary>
		public static ConfigEntry<float> maxLeashMeters = null!;
		/// <summary>
		/// The defaults of 4 columns by 2 rows give 8 slots. The 1–8 ranges on both dimensions
		/// allow at most 8 × 8 = 64.
		/// </summary>
		public static ConfigEntry<int> storeWidth = null!;
		public static ConfigEntry<int> storeHeight = null!;
		/// <summary>
		/// Also affects restocking: while this is on, food that animals near the stone eat is held
		/// back from RestockProduction, and turning it off releases that food to the machines.
		/// </summary>
		public static ConfigEntry<bool> autoFeed = null!;
		/// <summary>
		/// Gated as well by ProductionReachMeters, where a reach of 0 stops restocking even with
		/// this switch on.
		/// </summary>
		public static ConfigEntry<bool> restockProduction = null!;
		/// <summary>
		/// The 0–48 range keeps the reach under one 64 m zone, so the stone's own zone and its
		/// eight neighbours always contain every point within reach.
		/// </summary>
		public static ConfigEntry<float> productionReachMeters = null!;
		/// <summary>
		/// Only matters when the server clock has been frozen; with players connected, the owed
		/// time works out to zero and this changes nothing.
		/// </summary>
		public static ConfigEntry<bool> creditOfflineProduction = null!;
		/// <summary>
		/// Lives in its own section, "3 - Dedicated Server", and is synced like the rest, so the
		/// server's value is the one clients act on.
		/// </summary>
		public static ConfigEntry<bool> allowRemoteSites = null!;
		/// <summary>
		/// Synced, so while the configuration is locked, the server decides the logging level on
		/// every client.
		/// </summary>
		public static ConfigEntry<bool> verboseLogging = null!;
		/// <summary>
		/// This and the entries after it are never passed to configSync, so each player's values
		/// are neither locked nor overwritten by the server.
		/// </summary>
		public static ConfigEntry<KeyCode> menuKey = null!;
		/// <summary>
		/// Stored through BepInEx's own converter for Unity Color; the four components are on
		/// Unity's 0–1 scale.
		/// </summary>
		public static ConfigEntry<Color> menuAccentColour = null!;
		/// <summary>
		/// The window position entries use -1 as a "not placed yet" marker; any other value is a
		/// pixel coordinate written back when the window is dragged.
		/// </summary>
		public static ConfigEntry<float> adminWindowX = null!;
		public static ConfigEntry<float> adminWindowY = null!;
		public static ConfigEntry<float> leashWindowX = null!;
		public static ConfigEntry<float> leashWindowY = null!;

		/// <summary>
		/// Must run before any field here is read. Each synced entry is registered right after it
		/// is bound; an entry never passed to AddConfigEntry stays local.
		/// </summary>
		public static void Init(ConfigFile config)
		{
			// Registered first and through AddLockingConfigEntry rather than AddConfigEntry: its
			// value tells ServerSync whether non-admins may keep local values for the other
			// registered entries. With the default true, the server's values win for everyone who
			// is not an admin.
			lockConfiguration = config.Bind("0 - Server Sync", "LockConfiguration", true,
				"If true (default), every setting below is locked to the server's value for anyone who is not an admin - " +
				"the whole point of making this mod server-authoritative. Turn off only for local testing.");
			// This entry is the lock itself. While it is true, ServerSync keeps every entry passed
			// to AddConfigEntry at the server's value for non-admins.
			// The explicit <bool> matches the entry's type; the lock switch is itself synced, so a
			// client cannot unlock its own copy.
			configSync.AddLockingConfigEntry<bool>(lockConfiguration);

			enabled = config.Bind("1 - General", "Enabled", true,
				"Master switch. If false, no sites are kept alive - the mod is completely inert.");
			// Each AddConfigEntry call puts one setting under server sync. A setting that is bound
			// but never added stays local to each machine, as menuKey and menuAccentColour do below.
			// Synced like the others, so while the lock holds, a client cannot switch the mod off
			// for itself.
			configSync.AddConfigEntry(enabled);

			repairSunkenTraders = config.Bind("1 - General", "RepairSunkenTraders", true,
				"Watches Haldor, Hildir and the Bog Witch for 30s after they load and puts them back on the " +
				"ground if they end up buried under their own hut - a vanilla race between SnapToGround and " +
				"streaming terrain that remote zone loading (this mod's whole mechanism) makes far more likely " +
				"to hit. Fixes traders already sunk on an existing world too, not just new ones. Only ever " +
				"corrects DOWN-to-UP, so a trader legitimately standing on a platform or player-built floor is " +
				"never touched.");
			configSync.AddConfigEntry(repairSunkenTraders);

			// The file value is plain data to this class; the copy onto the prefab at world load
			// happens elsewhere, so a change made mid-session does not reach furnaces already
			// built.
			blastFurnaceAcceptsAllOres = config.Bind("1 - General", "BlastFurnaceAcceptsAllOres", true,
				"Lets the blast furnace smelt every ore the ordinary smelter takes - copper, tin, iron, silver - " +
				"on top of its own black metal and flametal, so a keeper site does not have to hold both pieces " +
				"just to cover the early ores. Copied from the live smelter prefab, so ores added by a game update " +
				"or by another mod come across too. Read as a switch that takes effect on WORLD LOAD: the ore list " +
				"is copied onto the prefab once, and pieces already standing in a loaded zone keep the list they " +
				"were built with. CAUTION when turning this back off or removing the mod - a blast furnace left " +
				"with, say, copper still queued will quietly discard it, because vanilla has no conversion for " +
				"it and drops nothing it cannot name.");
			configSync.AddConfigEntry(blastFurnaceAcceptsAllOres);

			// AcceptableValueRange makes BepInEx clamp an out-of-range value, so a Ring of 3
			// written into the file is read as 2, and 0 is read as 1.
			// Zones per axis are 2 × ring + 1, at 64m each. Ring 1 gives 3 × 64 = 192m across and
			// ring 2 gives 5 × 64 = 320m. The range stops values outside 1..2 from being accepted.
			ring = config.Bind("1 - General", "Ring", 1,
				new ConfigDescription("How many zones out from a site's centre get loaded and claimed, per axis. " +
					"1 = 3x3 zones (192m across), which covers any sane pen or workshop. 2 = 5x5 (320m). " +
					"Clamped - a wider ring is a guaranteed hitch on any hardware.",
					new AcceptableValueRange<int>(1, 2)));
			configSync.AddConfigEntry(ring);

			// Clamped to 10–600 s: a value of 5 in the file reads as 10, and 900 reads as 600.
			// Accepted range is 10 to 600 seconds, with a default of 300. The lower bound keeps
			// the whole-index walk from running more than once every ten seconds.
			scanIntervalSeconds = config.Bind("1 - General", "StoneScanIntervalSeconds", 300f,
				new ConfigDescription(
					"How often the server re-scans the world for standing Keeper Stones. Placing or destroying one " +
					"triggers an immediate re-scan anyway, so this only catches changes nothing told the server about " +
					"- a stone destroyed by a raid, or a world edited offline. The scan walks the whole ZDO index, so " +
					"on a very large world do not set it aggressively low.",
					new AcceptableValueRange<float>(10f, 600f)));
			configSync.AddConfigEntry(scanIntervalSeconds);

			// Clamped to 5–300 s, with the default of 270 close to the top. Each site's hold time
			// adds directly to the lap length that MinimumCycleSeconds paces.
			// Accepted range is 5 to 300 seconds. The default of 270 leaves 30 seconds of headroom
			// under the cap.
			dwellSeconds = config.Bind("2 - Rotation", "DwellSeconds", 270f,
				new ConfigDescription(
					"How long the keeper holds each site alive per visit, after it settles. Long enough for a " +
					"smelter/kiln/spinning wheel to drain its full backlog (their production accumulator resets and " +
					"starts draining the instant the site is owned and loaded - one natural tick is enough) and for " +
					"a few real taming/love-point ticks to land for animals (those genuinely need loaded+owned " +
					"wall-clock time, not just a visit). Very small pens/workshops need less; ranches you actually " +
					"want breeding faster benefit from more.",
					new AcceptableValueRange<float>(5f, 300f)));
			configSync.AddConfigEntry(dwellSeconds);

			// Clamped to 0–3000 s. The range allows values past the ~55 minute limit the
			// description warns about, so staying under it is left to whoever sets it.
			// At 0 the keeper never waits between laps. Worked example with defaults: three sites
			// at 270s dwell take 810s plus settling time, which is under 900s, so the keeper waits
			// out the rest of the 900s before the next lap. The upper bound of 3000s is 50
			// minutes.
			minimumCycleSeconds = config.Bind("2 - Rotation", "MinimumCycleSeconds", 900f,
				new ConfigDescription(
					"How long a full rotation must take, at minimum. If a lap of every site finishes sooner, the " +
					"keeper waits out the difference before starting the next one. " +
					"This is a SAFETY dial, not a performance one. Each visit loads a site and then unloads it " +
					"again, and every one of those cycles re-instantiates the buildings and re-seats the animals " +
					"from their saved positions - which is a chance for a creature standing against a fence to be " +
					"resolved onto the wrong side of it. Left unpaced, three sites are each loaded and unloaded " +
					"roughly once a minute, about a thousand times a day, and those chances add up: penned animals " +
					"drift out over time. Fewer, longer visits give the same loaded wall-clock time with a " +
					"fraction of the churn. " +
					"The cap on how high this can go is the smelter forfeiture window - keep the whole cycle under " +
					"~55 minutes.",
					new AcceptableValueRange<float>(0f, 3000f)));
			configSync.AddConfigEntry(minimumCycleSeconds);

			// Bound without a range, so the config file accepts any float here.
			settleTimeoutSeconds = config.Bind("2 - Rotation", "SettleTimeoutSeconds", 40f,
				"How long the keeper waits for a site's terrain/objects to finish streaming in before giving up " +
				"on that visit and moving to the next site. A site that times out is retried next rotation - " +
				"nothing is lost, the visit is just skipped once.");
			configSync.AddConfigEntry(settleTimeoutSeconds);

			// Bound without a range, so the config file accepts any float here.
			settleRadius = config.Bind("2 - Rotation", "SettleCheckRadiusMeters", 100f,
				"Radius, in metres, checked for queued terrain-mesh rebuilds when deciding a site has finished " +
				"loading. Matches the anchor's own settle test.");
			configSync.AddConfigEntry(settleRadius);

			// Clamped to 500–50000, matching the range the description states in brackets.
			// The guard counts ZDOs before anything is loaded. Values outside 500..50000 are not
			// accepted.
			maxObjectsPerSite = config.Bind("2 - Rotation", "MaxObjectsPerSite", 10000,
				new ConfigDescription(
					"THE HARD GUARD. Before loading a site the keeper counts the objects in its zones (every ZDO in " +
					"the ring, read from the server's own table - nothing is instantiated to find out). Above this " +
					"many, the visit is REFUSED and a warning is logged at most every 10 minutes: a visit " +
					"instantiates every one of those objects and destroys them again when it ends, several times an " +
					"hour, and Unity does not hand all of that memory back (a 39,000-object field cost the Wonderland " +
					"server about 1 GB per visit and an out-of-memory kill a night, with nobody online). The stone " +
					"stays in the rotation and is re-counted every lap, so it resumes the moment the site is trimmed " +
					"or this cap is raised. A normal site is one to two thousand objects; a big base is a few " +
					"thousand. [Range: 500 - 50000]",
					new AcceptableValueRange<int>(500, 50000)));
			configSync.AddConfigEntry(maxObjectsPerSite);

			claimIntervalSeconds = config.Bind("2 - Rotation", "ReclaimIntervalSeconds", 10f,
				"While a site is held, how often (seconds) the keeper re-scans for newly-unowned ZDOs in range " +
				"and claims them. Claims are polite: a ZDO already owned by a real player, or by another " +
				"keeper, is never touched.");
			configSync.AddConfigEntry(claimIntervalSeconds);

			// Default 3; the economy text here is also shown to players in config managers, so it
			// is the place to describe the cap to them.
			// 0 is read as unlimited, not as "no stones allowed". The ceiling is 50 per character.
			maxSitesPerPlayer = config.Bind("1 - General", "MaxSitesPerPlayer", 3,
				new ConfigDescription("How many Keeper Stones one character may have standing at once. 0 = unlimited. This " +
					"is the mod's real economy: every extra site lengthens the rotation for EVERYONE on the server, and a " +
					"cycle slower than ~55 minutes starts costing smelters production between visits, so an unlimited " +
					"server is one player away from making the feature useless for the rest. Enforced twice - the hammer " +
					"refuses to place past the limit, and the server independently tends only this many per character, " +
					"so a client running an edited config gains nothing.",
					new AcceptableValueRange<int>(0, 50)));
			configSync.AddConfigEntry(maxSitesPerPlayer);

			// A plain bool with no range. It is synced like the rest, so the server's value
			// decides which side wins.
			adminBypass = config.Bind("1 - General", "AdminBypass", true,
				"Whether server admins are exempt from MaxSitesPerPlayer. On by default, matching the rest of this " +
				"stable - an admin is the person who SETS the economy and routinely needs stones the limit would " +
				"refuse (test sites, a server hub, a build they are fixing for someone else). This is enforced in both " +
				"places the cap is: the hammer stops refusing placements, and the server tends every one of an admin's " +
				"stones instead of the first few. Turn it off for a server where admins are expected to live under the " +
				"same rule as everyone else. Note the honest limit of the mechanism: which stones are exempt is " +
				"remembered ON THE STONE, so it survives the admin logging off - which also means a determined client " +
				"running a patched assembly could stamp its own. MaxSitesPerPlayer is a courtesy dial for keeping the " +
				"rotation short, not a security boundary, and never was.");
			configSync.AddConfigEntry(adminBypass);

			// MaxCostEntries in the description is joined in as text only; Bind enforces no item count or
			// format here, and validating the string is left to the code that parses it.
			keeperStoneCost = config.Bind("1 - General", "KeeperStoneCost", DefaultKeeperStoneCost,
				"What a Keeper Stone costs to build: item prefab names and amounts, written Name:amount and " +
				"separated by commas, up to " + KeeperStone.MaxCostEntries + " items (the build panel has no room " +
				"for more). Example: Mushroom:10,Stone:10,SurtlingCore:5. Use the PREFAB name, not the name shown " +
				"in game (MushroomYellow, SurtlingCore, FineWood); a name the game does not know, an amount below " +
				"1 and a repeated item are skipped with a warning in the log, and if nothing usable is left the " +
				"default cost is charged instead, so a typo can never make the stone free. Amounts stop at 999. " +
				"Takes effect at once, with no restart, for everyone on the server. Two things to know before " +
				"changing it on a world that already has stones: a stone always gives back the cost that is set " +
				"when it is TAKEN DOWN, not what its builder paid, so raising the cost hands the owners of existing " +
				"stones the difference; and the hammer only shows a piece to a player who has picked up each of " +
				"its materials at least once, so an exotic material hides the stone from new players until they " +
				"find one.");
			configSync.AddConfigEntry(keeperStoneCost);
			// Apply a mid-session change immediately, not only at startup.
			keeperStoneCost.SettingChanged += (_, __) => KeeperStone.ApplyCost();

			// This is only the starting radius, 0..200m, where 0 means unleashed. The binding
			// limit is MaxLeashMeters below.
			livestockLeashMeters = config.Bind("2 - Rotation", "LivestockLeashMeters", 12f,
				new ConfigDescription(
					"The leash a Keeper Stone starts with, in metres, before anyone sets one on it. A new stone " +
					"starts as a CIRCLE of this radius; its owner can change it to a square or a rectangle at the " +
					"stone, which is what pens that are not round need. Either way it is centred on the stone, which " +
					"is why the stone belongs in the MIDDLE of the pen: an animal is judged by its distance from the " +
					"stone, so an off-centre stone means the far corner of the pen is outside the leash and its " +
					"occupants get walked back from it forever. 0 means new stones start unleashed. This is only the " +
					"starting value - each stone carries its own radius, set by its owner at the stone, and " +
					"MaxLeashMeters is the ceiling. The leash exists because a held site has NO PLAYER in it: " +
					"creature AI still runs, but with nobody to orient on, animals wander continuously and lean on " +
					"fence colliders for minutes at a time until they penetrate them - drifts of 80-100m in a single " +
					"visit have been measured.",
					new AcceptableValueRange<float>(0f, 200f)));
			configSync.AddConfigEntry(livestockLeashMeters);

			// The limit applies per half-extent. Worked example: 40 allows a square 80m across,
			// whose corner sits at 40 × √2 ≈ 56.6m from the stone.
			maxLeashMeters = config.Bind("2 - Rotation", "MaxLeashMeters", 40f,
				new ConfigDescription(
					"The largest leash any player may set on their own Keeper Stone, measured as distance FROM THE " +
					"STONE. This is the dial that actually binds, and it is deliberately SEPARATE from " +
					"LivestockLeashMeters: folding the two together looked tidy and was wrong, because it made the " +
					"starting value the ceiling as well, so anybody whose pen was larger than the default could not " +
					"set a leash big enough to fit it and their animals were hauled back from their own fence line " +
					"forever. Lower it to rein in every site at once - existing stones are clamped to it on read, so " +
					"it takes effect immediately without editing a single stone. Note what this means for the square " +
					"and rectangular pens: it bounds each half-extent, so a 40 here allows a pen 80m across, whose " +
					"CORNER sits about 57m from the stone. That is deliberate rather than an oversight - clamping " +
					"the corner instead would mean the size a player set and the pen they got were different " +
					"numbers, which is a far worse thing for them to discover. Keep it comfortably larger than the " +
					"biggest pen on the server and comfortably smaller than the distance an escaped animal reaches, " +
					"since everything inside the outline is territory the keeper will not correct.",
					new AcceptableValueRange<float>(0f, 200f)));
			configSync.AddConfigEntry(maxLeashMeters);

			storeWidth = config.Bind("1 - General", "StoreWidth", KeeperStore.DefaultWidth,
				new ConfigDescription(
					"How many columns a Keeper Stone's store has (default " + KeeperStore.DefaultWidth + ", " + KeeperStore.MinSize + " to " + KeeperStore.MaxSize + "). " +
					"Raising it widens every stone's store, the ones already built included, the next time each one " +
					"loads. Lowering it never cuts a column off a stone that has something in it: that stone stays " +
					"as wide as its furthest stack until it is emptied, and only new or empty stones get the " +
					"narrower store, so nothing is ever deleted by this setting. RESTART THE SERVER after changing " +
					"it: a vacuum mod (Wonderland) reads each chest's size once at startup, and until a restart it " +
					"would keep using the old one.",
					new AcceptableValueRange<int>(KeeperStore.MinSize, KeeperStore.MaxSize)));
			configSync.AddConfigEntry(storeWidth);
			// Runs KeeperStore.RefreshTemplate whenever the entry's Value changes, which includes
			// a change arriving from the server. Width and height each have their own handler, so
			// changing both refreshes twice.
			storeWidth.SettingChanged += (_, __) => KeeperStore.RefreshTemplate();

			storeHeight = config.Bind("1 - General", "StoreHeight", KeeperStore.DefaultHeight,
				new ConfigDescription(
					"How many rows a Keeper Stone's store has (default " + KeeperStore.DefaultHeight + ", " + KeeperStore.MinSize + " to " + KeeperStore.MaxSize + "). " +
					"Lowering it is safe: a stone that holds items in a lower row shows that row until it is " +
					"empty, exactly as a vanilla chest does. RESTART THE SERVER after changing it, for the same " +
					"reason as StoreWidth.",
					new AcceptableValueRange<int>(KeeperStore.MinSize, KeeperStore.MaxSize)));
			configSync.AddConfigEntry(storeHeight);
			// Same handler as StoreWidth, so either dimension changing rebuilds the template from
			// the current values.
			storeHeight.SettingChanged += (_, __) => KeeperStore.RefreshTemplate();

			autoFeed = config.Bind("1 - General", "AutoFeed", true,
				new ConfigDescription(
					"Whether a stocked Keeper Stone puts food out for the animals around it. Valheim only advances " +
					"taming and breeding while an animal is FED, so on an unattended site this is not a convenience " +
					"on top of the keeper - it is the thing that lets taming actually finish rather than sitting at " +
					"the same percentage forever. The stone places ONE real serving on the ground in front of itself " +
					"and replaces it once it has been eaten, because the game's animals can only ever find food as a " +
					"physical item in the world; there is no way to make them eat out of a chest, and pretending " +
					"otherwise would mean inventing meals that never happened. Nothing is spent unless a kept animal " +
					"within the leash is genuinely hungry, and nothing is put out while a site is still loading. " +
					"Turn this off to leave feeding entirely to the player, or to another mod."));
			configSync.AddConfigEntry(autoFeed);

			// Bound with a ConfigDescription carrying no range, so this behaves like a plain
			// string-described bool.
			// No range is needed for a bool. A ConfigDescription is used here only to carry the
			// long text.
			restockProduction = config.Bind("1 - General", "RestockProduction", true,
				new ConfigDescription(
					"Whether a stocked Keeper Stone reloads the smelters, kilns, blast furnaces, windmills, spinning " +
					"wheels and eitr refineries around it from its own store. This is the other half of " +
					"CreditOfflineProduction and the two are only worth much together: that one hands a furnace back " +
					"the time a frozen server clock owed it, so it genuinely burns through its load while nobody is " +
					"there - and then stops, because nobody is there to reload it. A full hopper is about seventeen " +
					"minutes of a rotation that can run for days. The stone walks exactly the path a player's hand " +
					"walks (the same allowed-item check, then vanilla's own add-ore/add-fuel), so nothing is created, " +
					"nothing skips a validation, and a furnace that would refuse an item from you refuses it from " +
					"the stone. While AutoFeed is on, food that animals near the stone eat is never spent this way, " +
					"so a lox pen beside a windmill does not get its barley ground into flour - turning AutoFeed off " +
					"makes that stone a pure supply depot and lifts the reservation, which is the right reading of " +
					"'this stone does not feed animals'. Turn this off to leave restocking entirely to the player, " +
					"or to another mod."));
			configSync.AddConfigEntry(restockProduction);

			// Range is 0 to 48m. Any value inside it stays under one 64m zone, matching a producer
			// scan limited to the stone's zone and its eight neighbours. 0 disables restocking by
			// radius alone.
			productionReachMeters = config.Bind("1 - General", "ProductionReachMeters", 24f,
				new ConfigDescription(
					"How far from a Keeper Stone its store will reload production pieces, in metres. 0 switches " +
					"restocking off by radius alone. Deliberately much smaller than a site (which is 192m across) " +
					"and deliberately NOT tied to the leash: the leash is a pen for animals and this is an arm's " +
					"reach for a workshop, and a player who wants a big pen has no reason to also want their stone " +
					"feeding a neighbour's furnaces on the far side of the site. Capped below one zone (64m) " +
					"because the scan for producers only ever looks at the stone's own zone and its eight " +
					"neighbours, so a larger number here would silently find nothing beyond that.",
					new AcceptableValueRange<float>(0f, 48f)));
			configSync.AddConfigEntry(productionReachMeters);

			// Declared in the Rotation section although it concerns production; like the other
			// switches, it is synced and takes the server's value.
			// When players are online, the owed time computes to zero. The setting matters only
			// while the server clock is stopped.
			creditOfflineProduction = config.Bind("2 - Rotation", "CreditOfflineProduction", true,
				"Whether smelters, kilns, blast furnaces, spinning wheels and windmills at a kept site are given " +
				"the time a DEDICATED SERVER'S FROZEN CLOCK owed them. Valheim's server stops advancing world " +
				"time entirely while no players are connected (ZNet.UpdateNetTime returns early on zero " +
				"players), and every one of those machines measures its progress against that clock - so on an " +
				"empty server they do not advance by a single second no matter who owns them or how long the " +
				"keeper holds the site. With this on, each machine is given the real elapsed time since the " +
				"keeper last tended it, and vanilla's own production code does the rest under its own rules, " +
				"including its one-hour-per-gap ceiling. Nothing global is touched: the world clock, day/night " +
				"and everything else stay exactly as Valheim intends. Turn this off for strictly vanilla timing, " +
				"and accept that production stops whenever the server is empty. Has no effect on a server with " +
				"players on it, where the clock runs normally and the correction computes to zero by itself.");
			configSync.AddConfigEntry(creditOfflineProduction);

			// Synced like the others, so only the server's value takes effect while the lock is
			// on.
			allowRemoteSites = config.Bind("3 - Dedicated Server", "AllowRemoteSites", true,
				"Server-side authority. If this client is a pure client of a DEDICATED server (not the host), " +
				"sites more than one active-area away need the server to stream their sectors on request. Set " +
				"false on the server to refuse that streaming entirely - every connected client's Away From " +
				"Home then only reaches sites inside their own normal view range, same as vanilla.");
			configSync.AddConfigEntry(allowRemoteSites);

			// Synced as well, so with the lock on a client cannot raise its own log level past the
			// server's.
			verboseLogging = config.Bind("9 - Debug", "VerboseLogging", false,
				"Logs every settle/claim/hold step at Info level instead of just rotation summaries. Useful for " +
				"diagnosing a site that never seems to settle.");
			configSync.AddConfigEntry(verboseLogging);

			// Client-only, and deliberately NOT locked: each player may remap this, recolour it, etc.
			// without ever being overwritten.
			// Never passed to configSync, so each player keeps their own key regardless of the
			// lock.
			menuKey = config.Bind("8 - Menu", "MenuKey", KeyCode.F7,
				"Opens/closes the ADMIN panel - every Keeper Stone on the server, with the power to remove any of " +
				"them. Does nothing if you are not an admin: players mark a site by building a Keeper Stone and read " +
				"it by looking at it, so there is no player menu to open. Purely local - never locked, never synced.");
			// Also never passed to configSync. The colour is local cosmetics only.
			// The default is fully opaque (alpha 1) on Unity's 0–1 component scale.
			menuAccentColour = config.Bind("8 - Menu", "MenuAccentColour", new Color(0.80f, 0.62f, 0.26f, 1f),
				"The menu's metal accent colour. Purely local cosmetics.");
			// -1 centres the window horizontally; values are pixel positions from the left edge
			// once the window has been dragged.
			adminWindowX = config.Bind("8 - Menu", "AdminWindowX", -1f,
				"Where the admin window opens (left edge, pixels). -1 centres it. Set by dragging the window. " +
				"Purely local.");
			adminWindowY = config.Bind("8 - Menu", "AdminWindowY", -1f,
				"Where the admin window opens (top edge, pixels). -1 centres it. Set by dragging the window. " +
				"Purely local.");
			leashWindowX = config.Bind("8 - Menu", "LeashWindowX", -1f,
				"Where the leash window opens (left edge, pixels). -1 centres it. Set by dragging the window. " +
				"Purely local.");
			// Unlike the other three position entries, -1 here places the window below the middle
			// of the screen rather than centring it.
			leashWindowY = config.Bind("8 - Menu", "LeashWindowY", -1f,
				"Where the leash window opens (top edge, pixels). -1 puts it below the middle of the screen. Set by " +
				"dragging the window. Purely local.");
		}

		/// <summary>
		/// Read straight from ConfigSync, so it reflects whatever admin status ServerSync has
		/// established for this connection, not a local setting.
		/// Both admin commands gate on this single property, so admin status always comes from
		/// ConfigSync.
		/// </summary>
		public static bool IsAdmin => configSync.IsAdmin;

		/// <summary>
		/// The identifier string names this mod's sync channel and must match between server and
		/// client. CurrentVersion and MinimumRequiredVersion are equal, so ServerSync expects the
		/// other side to run at least this same version.
		/// Server and clients must share this identifier for their values to sync. ServerSync
		/// refuses a client whose version is below MinimumRequiredVersion, so raise it only when an
		/// older client can no longer be served correctly.
		/// </summary>
		public static ConfigSync configSync = new(Plugin.PluginGUID)
		{
			DisplayName = "Away From Home",
			CurrentVersion = Plugin.PluginVersion,
			MinimumRequiredVersion = "1.0.19"
		};
	}
}
