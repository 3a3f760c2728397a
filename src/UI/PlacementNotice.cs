/*
 * Posts centre-screen notices about station clusters. One notice appears when StationClusters
 * reports a changed cluster, and another when a station the player just placed turns out to be a
 * duplicate. Placed stamps the time a piece carrying a station is placed. If Started follows
 * within a second, it takes that station as just placed, and Tick checks it once after polling
 * StationClusters. Each notice starts fading after HoldSeconds of unscaled time.
 */
using System;
using BenchLink.Clusters;
using UnityEngine;
using UnityEngine.UI;

namespace BenchLink.UI
{
    /// <summary>
    /// Tells the player when a station they just placed is actually doing nothing, so
    /// they stop wondering why their next crafter will not accept it and tear down walls
    /// to improve it.
    ///
    /// It reads the graph: a clone is a node the graph marks as a duplicate. The notice
    /// rides the game's own centre message and fades out after a short hold.
    /// </summary>
    internal static class PlacementNotice
    {
        private const float PlacementWindow = 1f;
        private const float HoldSeconds = 3f;
        private const float FadeSeconds = 1.5f;

        /// <summary>
        /// NegativeInfinity, so nothing counts as recently placed before the first placement.
        /// </summary>
        private static float _placedAt = float.NegativeInfinity;
        private static CraftingStation _justPlaced;
        private static string _shownText;
        /// <summary>
        /// PositiveInfinity means no fade is pending.
        /// </summary>
        private static float _fadeAt = float.PositiveInfinity;

        public static void Tick()
        {
            // The fade is checked before any new notice is shown, so a notice posted later in this
            // call sets a fresh fade time that this call does not use up.
            FadeWhenDue();

            StationClusters.Poll();

            if (StationClusters.TryTakeChanged(out var changed))
            {
                Show(Localization.instance.Localize("$benchlink_cluster_changed", Localization.instance.Localize(changed)));
            }

            if (_justPlaced == null)
            {
                return;
            }

            // Cleared before the checks, so each placement is looked at only once, whatever the
            // outcome.
            var station = _justPlaced;
            _justPlaced = null;

            var where = StationClusters.IndexOf(station);
            var player = Player.m_localPlayer;
            if (where < 0 || player == null || !StationClusters.Graph.IsDuplicate(where))
            {
                return;
            }

            Show(Localization.instance.Localize("$benchlink_duplicate_placed", Localization.instance.Localize(station.m_name)));
        }

        internal static void Placed(Piece piece)
        {
            if (piece.GetComponentInChildren<CraftingStation>() != null)
            {
                _placedAt = Time.time;
            }
        }

        internal static void Started(CraftingStation station)
        {
            // Only a station that starts shortly after a placement counts as just placed.
            if (Time.time - _placedAt < PlacementWindow)
            {
                // Reset, so one placement marks at most one station as just placed.
                _placedAt = float.NegativeInfinity;
                _justPlaced = station;
            }
        }

        private static void Show(string text)
        {
            var hud = MessageHud.instance;
            if (hud == null)
            {
                return;
            }

            var before = hud._crossFadeTextBuffer.Count;
            hud.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            // Unless the call added exactly two buffer entries, the buffer is left untouched and
            // no fade is scheduled.
            if (hud._crossFadeTextBuffer.Count != before + 2)
            {
                return;
            }

            // Drop the second entry the message queued, and remember the text on screen
            // so the fade only touches our own line.
            hud._crossFadeTextBuffer.RemoveAt(before + 1);
            _shownText = hud.m_messageCenterText.text;
            // Unscaled time, so the hold lasts the same real time whatever the game's time scale.
            _fadeAt = Time.unscaledTime + HoldSeconds;
        }

        private static void FadeWhenDue()
        {
            if (Time.unscaledTime < _fadeAt)
            {
                return;
            }

            // Reset first, so the fade is tried only once, even when the text no longer matches.
            _fadeAt = float.PositiveInfinity;
            var hud = MessageHud.instance;

            // Only ours: something new may have taken the slot in the meantime, and a
            // later message must be left alone to play out on its own.
            if (hud != null && hud.m_messageCenterText.text == _shownText)
            {
                hud.m_messageCenterText.CrossFadeAlpha(0f, FadeSeconds, true);
            }
        }
    }
}
