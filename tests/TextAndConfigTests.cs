/*
 * Checks the mod's text and configuration layers: localized names and server replies, the rule
 * that every $afh_ token in the source has English text, argument filling and number formatting,
 * the PetPantry probe, plug-in lookup, and how server-synced settings behave on a client. Several
 * tests change shared static state such as culture, language, Sync flags or registered plug-ins.
 * They restore it in finally blocks, because every test reuses the same loaded plug-in.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AwayFromHome.Compat;
using StandIn;
using UnityEngine;
using Xunit;

namespace AwayFromHome.Tests
{
    public class TextAndConfigTests
    {
        // --- text: hammer piece name, server replies ------------------------------------

        [Fact]
        public void TheHammersPieceIsNamedKeeperStone()
        {
            World.Start();
            // Finding the piece through the hammer's build table checks both that the hammer
            // offers it and that its name token localizes.
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
                .m_pieces.Single(p => p.name == "AFH_KeeperStone");
            Assert.Equal("Keeper Stone", Localization.instance.Localize(prefab.GetComponent<Piece>().m_name));
        }

        [Fact]
        public void AFailedAdminRemoveRepliesInText()
        {
            World.Start(admin: true);
            World.PlaceStone(2, 2);
            Frames.Advance(12, 0.5f);
            World.Run("afh_admin_remove 0");
            // The second remove of index 0 finds the stone already gone, and afh_status reports
            // that failure in text.
            World.Run("afh_admin_remove 0");
            Frames.Advance(1, 0.5f);
            Assert.Contains("Last server reply: FAILED - That Keeper Stone is already gone.", World.Run("afh_status"));
        }

        // --- text rules ---------------------------------------------------------------------------

        [Fact]
        public void EveryTokenInTheSourceHasEnglishText()
        {
            World.Start();
            // Climbs from the test binaries to the first ancestor folder that holds a src
            // directory.
            string src = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(src, "src"))) src = Path.GetDirectoryName(src);
            // The pattern must end on a letter or digit at a word boundary, so a prefix ending in
            // an underscore, built up in code, is not taken as a token.
            var tokens = Directory.GetFiles(Path.Combine(src, "src"), "*.cs")
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\$afh_[a-z0-9_]*[a-z0-9]\b").Select(m => m.Value))
                .Distinct().ToList();
            // The floor of 21 makes an empty scan fail, since the loop below would otherwise pass
            // with nothing checked.
            Assert.True(tokens.Count >= 21, "only " + tokens.Count + " tokens found");
            // A token with no text comes back with $afh_ still in it, which the assertion rejects.
            foreach (string token in tokens) Assert.DoesNotContain("$afh_", Localization.instance.Localize(token));
        }

        [Fact]
        public void TextFillsArgumentsMapsPhasesAndLeavesAnUnknownTokenAsWritten()
        {
            World.Start();
            // Arguments fill in order, so 3 and 3 give the cap message; an unknown token comes
            // back exactly as written.
            Assert.Equal("You have 3 of 3 Keeper Stones already.", AFHText.L("$afh_msg_limit", "3", "3"));
            Assert.Equal("$afh_no_such_word", AFHText.L("$afh_no_such_word"));
            // Phase names map to lower-case words, and null maps to idle.
            Assert.Equal(new[] { "idle", "loading", "claiming", "holding", "idle" },
                new[] { "Idle", "Loading", "Claiming", "Holding", null }.Select(AFHText.Phase));
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // The invariant culture fixes the decimal point, so the formatted strings compare
                // exactly.
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                Assert.Equal("12.5", AFHText.N(12.5f, "0.#"));
                // The two size arguments, 5 and 2.25, are described doubled, as a 10 by 4.5 m
                // rectangle.
                Assert.Equal("10 x 4.5 m", new PenArea(PenShape.Rectangle, Vector3.zero, 5f, 2.25f, 0f).DescribeLocal());
            }
            finally { CultureInfo.CurrentCulture = culture; }
            // A server reply that carries a token reads as the reader's text.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), "AwayFromHome_SiteReply", false, "$afh_msg_notyours");
            // The reply routed to this session is stored in LastReply already localized.
            Assert.Equal("This Keeper Stone is not yours.", SiteRegistry.LastReply);
        }

        [Fact]
        public void TokensSurviveALanguageSwitch()
        {
            World.Start();
            try
            {
                Localization.instance.SetupLanguage("German");
                // Even after a switch to German, the mod's tokens still resolve to their English
                // text.
                Assert.Equal("Keeper Stone", Localization.instance.Localize("$afh_stone_name"));
            }
            finally { Localization.instance.SetupLanguage("English"); }
        }

        // --- PetPantry probe and plug-in lookup ----------------------------------------------------

        private static string ProbeAtWorldStart()
        {
            // Clearing the private _probed flag makes the next World.Start probe again; Single
            // then demands exactly one PetPantry line among those logged since.
            typeof(PetPantryConflict).GetField("_probed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            int seen = StandIn.Log.Lines.Count;
            World.Start();
            return StandIn.Log.Lines.Skip(seen).Single(l => l.Contains("PetPantry"));
        }

        [Fact]
        public void PetPantryProbeLogsWhetherThePlugInIsLoaded()
        {
            try
            {
                Plugins.Register(PetPantryConflict.PetPantryGuid, "Pet Pantry");
                Assert.EndsWith("PetPantry is loaded - its seam is armed.", ProbeAtWorldStart());
                Assert.True(PetPantryConflict.IsArmed);
            }
            finally { Plugins.Unregister(PetPantryConflict.PetPantryGuid); }
            // Once the GUID is unregistered, a fresh probe must report the plug-in absent and
            // leave the seam disarmed.
            Assert.EndsWith("PetPantry is not loaded.", ProbeAtWorldStart());
            Assert.False(PetPantryConflict.IsArmed);
        }

        [Fact]
        public void PluginLookupMatchesExactlyThenIgnoringCase()
        {
            World.Start();
            try
            {
                Plugins.Register("Some.Other.Mod", "Other");
                Assert.True(PluginLookup.TryFind("Some.Other.Mod", out BepInEx.PluginInfo exact));
                // A case-insensitive match must return the very same PluginInfo as the exact
                // match.
                Assert.True(PluginLookup.TryFind("some.OTHER.mod", out BepInEx.PluginInfo cased));
                Assert.Same(exact, cased);
                Assert.True(PluginLookup.IsLoaded(Plugin.PluginGUID.ToUpperInvariant()));
                // A prefix of a GUID, an empty string and null all find nothing.
                Assert.False(PluginLookup.IsLoaded("Some.Other"));
                Assert.False(PluginLookup.IsLoaded(""));
                Assert.False(PluginLookup.IsLoaded(null));
            }
            finally { Plugins.Unregister("Some.Other.Mod"); }
        }

        // --- server-synced configuration -------------------------------------------------------------

        [Fact]
        public void AClientGetsTheServersValuesAndCannotChangeALockedOne()
        {
            World.Start(admin: false);
            try
            {
                Configuration.dwellSeconds.Value = 120f;
                // The value set while this side is the source of truth stays 120 after it becomes
                // a client.
                Sync.IsSourceOfTruth = false;
                Assert.Equal(120f, Configuration.dwellSeconds.Value);
                // A non-admin client's write to a locked entry is ignored.
                Configuration.dwellSeconds.Value = 200f;
                Assert.Equal(120f, Configuration.dwellSeconds.Value);
                Configuration.lockConfiguration.Value = false;
                // The client cannot clear the lock itself, and the sync object still reports
                // locked.
                Assert.True(Configuration.lockConfiguration.Value);
                Assert.True(Configuration.configSync.IsLocked);
                // menuKey accepts the client's change even while the configuration is locked.
                Configuration.menuKey.Value = KeyCode.F8;
                Assert.Equal(KeyCode.F8, Configuration.menuKey.Value);
            }
            finally
            {
                // Source of truth comes back first, so the reset values below are taken as this
                // side's own.
                Sync.IsSourceOfTruth = true;
                Configuration.dwellSeconds.Value = 270f;
                Configuration.menuKey.Value = KeyCode.F7;
            }
        }

        [Fact]
        public void AnAdminOrAnUnlockedServerLetsTheClientKeepItsOwnValue()
        {
            World.Start(admin: true);
            try
            {
                Sync.IsSourceOfTruth = false;
                // An admin client's write holds even while the configuration is locked.
                Configuration.dwellSeconds.Value = 200f;
                Assert.Equal(200f, Configuration.dwellSeconds.Value);
                Sync.IsSourceOfTruth = true;
                // The lock is turned off as the source of truth; after that, a plain client's
                // write holds too.
                Configuration.lockConfiguration.Value = false;
                Sync.IsAdmin = false;
                Sync.IsSourceOfTruth = false;
                Configuration.dwellSeconds.Value = 150f;
                Assert.Equal(150f, Configuration.dwellSeconds.Value);
            }
            finally
            {
                // Source of truth is restored first, so the lock and the dwell time can be put
                // back.
                Sync.IsSourceOfTruth = true;
                Configuration.lockConfiguration.Value = true;
                Configuration.dwellSeconds.Value = 270f;
            }
        }
    }
}
