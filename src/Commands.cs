/*
 * Registers five console commands and sends each one to a handler that reads state from
 * SiteRegistry, KeeperManager and Configuration and prints it through Say. Creating each
 * Terminal.ConsoleCommand is the registration itself, so the commands exist only after OnZNetStart
 * has run. The two player commands list the caller's own stones and show the site and phase the
 * keeper currently holds. The admin pair shares the positions returned by
 * SiteRegistry.GetAllKnownSites: afh_admin_remove looks up its number in a fresh copy of that
 * list. afh_diag checks the prefab, the hammer's PieceTable and the local player in turn, to
 * explain whether the stone can appear in the build menu.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// Console commands. Players can list their own Keeper Stones and see what the keeper
    /// is doing. Admins can list every stone on the server and remove any of them.
    /// afh_diag reports why the stone does or does not show in the hammer's build menu.
    /// </summary>
    [HarmonyPatch]
    public static class Commands
    {
        /// <summary>
        /// Registers the afh_* console commands.
        /// </summary>
        public static void OnZNetStart()
        {
            // All five registrations sit in one try, so an exception from any constructor skips
            // the commands after it, and the failure only shows up in the log.
            try
            {
                // The instances are not stored anywhere; constructing each one is what adds it to
                // the console.
                new Terminal.ConsoleCommand("afh_list", "lists the Keeper Stones you have placed.",
                    delegate(Terminal.ConsoleEventArgs args) { RunList(args); });

                new Terminal.ConsoleCommand("afh_status", "shows what the keeper is doing right now.",
                    delegate(Terminal.ConsoleEventArgs args) { RunStatus(args); });

                new Terminal.ConsoleCommand("afh_admin_list",
                    "admin only - lists every Keeper Stone placed by every player on this server.",
                    delegate(Terminal.ConsoleEventArgs args) { RunAdminList(args); });

                new Terminal.ConsoleCommand("afh_admin_remove",
                    "<index> - admin only. Removes ANY player's Keeper Stone by its number in afh_admin_list, " +
                    "including one you cannot reach.",
                    delegate(Terminal.ConsoleEventArgs args) { RunAdminRemove(args); });

                new Terminal.ConsoleCommand("afh_diag",
                    "dumps why the Keeper Stone is or is not showing in the hammer's build menu.",
                    delegate(Terminal.ConsoleEventArgs args) { RunDiag(args); });

                Plugin.Log.LogInfo("AwayFromHome: console commands afh_list / afh_status / afh_diag / afh_admin_list / afh_admin_remove registered.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: could not register console commands. Reason: " + e);
            }
        }

        /// <summary>
        /// Console output is best effort: a null args or Context, or an exception from AddString,
        /// is ignored. The message still goes to the log in every case, so command output can be
        /// read from the BepInEx log even without an open console.
        /// </summary>
        static void Say(Terminal.ConsoleEventArgs args, string msg)
        {
            try { if (args != null && args.Context != null) args.Context.AddString(msg); }
            catch { }
            Plugin.Log.LogInfo("AwayFromHome: " + msg);
        }

        // -- player commands --------------------------------------------------------------

        static void RunList(Terminal.ConsoleEventArgs args)
        {
            // An empty list gets a hint on how to build a stone instead of a header with a count
            // of 0.
            var mine = SiteRegistry.GetMySites();
            if (mine.Count == 0)
            {
                Say(args, "You have no Keeper Stones standing. Build one with the hammer at the ranch or workshop you want kept running.");
                return;
            }
            Say(args, mine.Count + " Keeper Stone(s):");
            foreach (var s in mine)
            {
                // Only a stone whose Id matches KeeperManager.ActiveSiteId gets the "currently
                // <phase>" suffix; every other stone is printed with its label alone.
                bool current = KeeperManager.ActiveSiteId == s.Id;
                string now = current ? " <- currently " + KeeperManager.ActivePhase : "";
                Say(args, "  " + s.Label + now);
            }
        }

        static void RunStatus(Terminal.ConsoleEventArgs args)
        {
            // When the mod is disabled, this returns before the held site or the last server reply
            // is printed.
            if (!Configuration.enabled.Value) { Say(args, "Away From Home is disabled (server setting)."); return; }
            // ZDOID.None means no site is held, and in that case the active label and owner are
            // never read.
            string holding = KeeperManager.ActiveSiteId == ZDOID.None
                ? "Idle - no site currently held (nothing standing, or between rotation passes)."
                : "Holding " + KeeperManager.ActiveSiteLabel + " (owner: " + KeeperManager.ActiveSiteOwner + "): "
                  + KeeperManager.ActivePhase + ".";
            Say(args, holding);
            // The reply line is printed only when a reply string exists, and LastReplyOk decides
            // whether it is labelled OK or FAILED.
            if (!string.IsNullOrEmpty(SiteRegistry.LastReply))
                Say(args, "Last server reply: " + (SiteRegistry.LastReplyOk ? "OK" : "FAILED") + " - " + SiteRegistry.LastReply);
        }

        /// <summary>
        /// Walks the checks that decide whether the Keeper Stone appears in the build menu:
        /// prefab registration, the Piece component, its requirements, mesh and collider,
        /// the hammer's PieceTable and the local player's recipe and material knowledge.
        /// </summary>
        static void RunDiag(Terminal.ConsoleEventArgs args)
        {
            // The checks run in build-menu order. The method returns early when the prefab or its
            // Piece is missing, because every later check needs them.
            try
            {
                Say(args, "--- AwayFromHome diagnostics ---");
                var scene = ZNetScene.instance;
                GameObject prefab = scene != null ? scene.GetPrefab(KeeperStone.PrefabName) : null;
                Say(args, "ZNetScene knows 'AFH_KeeperStone': " + (prefab != null ? "YES" : "NO") + $" (hash {KeeperStone.PrefabHash})");
                if (prefab == null)
                {
                    Say(args, "-> registration never happened. Check the BepInEx log for an AwayFromHome error at startup.");
                    return;
                }

                var piece = prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    Say(args, "-> the prefab has NO Piece component. That alone would hide it.");
                    return;
                }
                // The category is printed as both its name and its number, so it can be matched
                // against the numbered buckets listed further down.
                Say(args, $"Piece: name='{piece.m_name}' enabled={piece.m_enabled} category={piece.m_category} ({(int)piece.m_category}) icon={(piece.m_icon != null ? "set" : "NULL")} station=" + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none"));
                Say(args, $"Requirements: {(piece.m_resources != null ? piece.m_resources.Length : 0)}");
                if (piece.m_resources != null)
                    foreach (var r in piece.m_resources)
                        Say(args, $"   {(r != null && r.m_resItem != null ? r.m_resItem.name : "NULL")} x{r?.m_amount}");

                // Passing true also searches inactive children, so a renderer or collider on a
                // disabled child is still reported.
                var mf = prefab.GetComponentInChildren<MeshFilter>(true);
                if (mf != null)
                {
                    Say(args, $"Renderer xform: pos={mf.transform.localPosition} rot={mf.transform.localEulerAngles} scale={mf.transform.localScale}");
                    Say(args, $"Root scale: {prefab.transform.localScale}");
                    if (mf.sharedMesh != null)
                        Say(args, $"Mesh '{mf.sharedMesh.name}': {mf.sharedMesh.vertexCount} verts, bounds size={mf.sharedMesh.bounds.size}");
                    else
                        Say(args, "Mesh: NULL - the bundle mesh never got assigned.");
                }

                var col = prefab.GetComponentInChildren<BoxCollider>(true);
                if (col != null)
                    Say(args, $"Collider: center={col.center} size={col.size} xformScale={col.transform.localScale}");
                var db = ObjectDB.instance;
                var hammer = db != null ? db.GetItemPrefab("Hammer") : null;
                // Each step of the chain is null-conditional, so a missing hammer, ItemDrop, item
                // data or shared data all end up as "NOT FOUND".
                var table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                Say(args, "Hammer PieceTable: " + (table != null ? "found" : "NOT FOUND"));
                if (table != null)
                {
                    // m_pieces holds prefab GameObjects while m_availablePieces holds Piece
                    // components, which is why one is searched for prefab and the other for piece.
                    Say(args, $"   m_pieces count={table.m_pieces.Count}, contains our prefab: " + (table.m_pieces.Contains(prefab) ? "YES" : "NO"));
                    Say(args, "   m_categories: " + string.Join(", ", table.m_categories.Select(c => c.ToString()).ToArray()));
                    Say(args, $"   m_availablePieces count={table.m_availablePieces.Count}, contains our piece: " + (table.m_availablePieces.Contains(piece) ? "YES" : "NO"));
                    var buckets = table.m_availablePiecesByCategory;
                    Say(args, $"   m_availablePiecesByCategory buckets={buckets?.Count ?? 0}");
                    // The loop condition rechecks buckets for null on every pass. Each bucket is
                    // labelled by casting its index to Piece.PieceCategory, so the piece should be
                    // marked in the bucket whose index equals the number printed for its category
                    // above.
                    for (int ci = 0; buckets != null && ci < buckets.Count; ci++)
                    {
                        bool here = buckets[ci] != null && buckets[ci].Any(x => x == piece);
                        Say(args, $"      [{ci}] {(Piece.PieceCategory)ci}: {(buckets[ci] != null ? buckets[ci].Count : 0)} piece(s){(here ? "   <-- OURS IS HERE" : "")}");
                    }
                }

                // The recipe and material checks need a local player, so run from a menu or a
                // server console they are replaced by a single notice.
                if (Player.m_localPlayer != null)
                {
                    var known = Player.m_localPlayer.m_knownRecipes;
                    // Known recipes are matched against the piece's m_name exactly as printed
                    // above, not against the prefab name.
                    Say(args, "Player knows recipe '" + piece.m_name + "': " + (known != null && known.Contains(piece.m_name) ? "YES" : "NO"));
                    // IsKnown and CanBuild are printed side by side, so a piece that is known but
                    // lacks materials can be told apart from one that is unknown.
                    Say(args, $"HaveRequirements(IsKnown): {Player.m_localPlayer.HaveRequirements(piece, Player.RequirementMode.IsKnown)}");
                    Say(args, $"HaveRequirements(CanBuild): {Player.m_localPlayer.HaveRequirements(piece, Player.RequirementMode.CanBuild)}");
                    var knownMat = Player.m_localPlayer.m_knownMaterial;
                    if (piece.m_resources != null)
                        foreach (var r in piece.m_resources)
                        {
                            // Null requirements or requirements without an item are skipped. The
                            // material lookup uses the item's shared m_name, which can differ from
                            // the prefab name listed under Requirements.
                            if (r?.m_resItem == null) continue;
                            string matName = r.m_resItem.m_itemData.m_shared.m_name;
                            Say(args, $"   material known '{matName}': " + (knownMat != null && knownMat.Contains(matName) ? "YES" : "NO"));
                        }
                }
                else
                    Say(args, "No local player - run this from inside a game for the recipe checks.");
            }
            catch (Exception e)
            {
                // The console gets only the exception message, while the log gets the whole
                // exception with its stack trace.
                Say(args, "diagnostics threw: " + e.Message);
                Plugin.Log.LogError("AwayFromHome: afh_diag failed. Reason: " + e);
            }
        }

        // -- admin commands ---------------------------------------------------------------

        static void RunAdminList(Terminal.ConsoleEventArgs args)
        {
            // The Configuration.IsAdmin check comes before the list is fetched, so non-admins get
            // nothing but the refusal.
            if (!Configuration.IsAdmin) { Say(args, "Admins only."); return; }
            var all = SiteRegistry.GetAllKnownSites();
            if (all.Count == 0) { Say(args, "No Keeper Stones standing anywhere on this server."); return; }
            Say(args, all.Count + " Keeper Stone(s) server-wide:");
            // Each printed number is the stone's position in this call's list, and that position
            // is what afh_admin_remove expects.
            for (int i = 0; i < all.Count; i++)
            {
                var s = all[i];
                // A null or empty owner name is shown as "unknown" instead of being left blank.
                string owner = string.IsNullOrEmpty(s.OwnerName) ? "unknown" : s.OwnerName;
                Say(args, "  [" + i + "] " + owner + ": " + s.Label);
            }
            Say(args, "Remove one with afh_admin_remove <index>.");
        }

        static void RunAdminRemove(Terminal.ConsoleEventArgs args)
        {
            if (!Configuration.IsAdmin) { Say(args, "Admins only."); return; }
            // args[0] is the command name itself, so "afh_admin_remove 3" has Length 2 and its
            // index is read from args[1].
            if (args.Length < 2) { Say(args, "Usage: afh_admin_remove <index>. See afh_admin_list."); return; }
            int index;
            // Text that is not an integer is rejected here. Negative numbers parse fine and are
            // caught by the range check below.
            if (!int.TryParse(args[1], out index)) { Say(args, "'" + args[1] + "' is not a number. See afh_admin_list."); return; }
            // The list is fetched again rather than reused from afh_admin_list. If stones were
            // added or removed in between, the same number can point to a different stone. With 3
            // stones, index 3 is out of range and rejected.
            var all = SiteRegistry.GetAllKnownSites();
            if (index < 0 || index >= all.Count) { Say(args, "No stone at index " + index + " - there are " + all.Count + ". Re-run afh_admin_list."); return; }
            var target = all[index];
            SiteRegistry.RequestAdminRemove(target.Id);
            // This message confirms only that a request was sent for that stone, not that the
            // stone was removed.
            Say(args, "Requested removal of the stone at " + target.Label + ".");
        }
    }
}
