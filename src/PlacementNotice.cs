/*
 * Shows centre-screen HUD messages and fades them on its own timer. Placed stamps the time a piece
 * holding a crafting station is placed. Started claims a station that starts within
 * PlacementWindow of that stamp. Tick, called each frame from the plugin, reports the claimed
 * station once and reports duplicate changes gathered by StationClusters.
 */
using UnityEngine;

namespace BenchLink.Legacy
{
    // Reports changes to the clusters you're in range of, and says about the station you just
    // placed whether it's a duplicate that won't extend its cluster.

    internal static class PlacementNotice
    {
        private const float PlacementWindow = 1f;
        private const float HoldSeconds = 3f;
        private const float FadeSeconds = 1.5f;

        /// <summary>
        /// NegativeInfinity means no placement is pending, so Started's window test fails until
        /// Placed sets a real time.
        /// </summary>
        private static float _placedAt = float.NegativeInfinity;
        /// <summary>
        /// PositiveInfinity means no fade is scheduled.
        /// </summary>
        private static float _fadeAt = float.PositiveInfinity;
        private static CraftingStation _justPlaced;
        private static string _shownText;

        public static void Tick()
        {
            FadeWhenDue();
            StationClusters.Poll();
            if (StationClusters.TryTakeChanged(out var changed))
                Show($"Cluster {Localization.instance.Localize(changed)} changed!");

            if (_justPlaced == null) return;
            // The field is cleared before the checks so each claimed station is looked at only
            // once.
            var station = _justPlaced;
            _justPlaced = null;

            var index = StationClusters.IndexOf(station);
            var player = Player.m_localPlayer;
            if (index < 0 || player == null || !StationClusters.Graph.IsDuplicate(index)) return;

            Show($"Duplicate {Localization.instance.Localize(station.m_name)}: it won't extend the cluster");
        }

        private static void Show(string text)
        {
            var hud = MessageHud.instance;
            if (hud == null) return;

            var before = hud._crossFadeTextBuffer.Count;
            hud.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            // Continues only when the call queued exactly two buffer entries. It then drops the
            // later entry and schedules FadeWhenDue for HoldSeconds later.
            if (hud._crossFadeTextBuffer.Count != before + 2) return;
            hud._crossFadeTextBuffer.RemoveAt(before + 1);

            _shownText = hud.m_messageCenterText.text;
            _fadeAt = Time.unscaledTime + HoldSeconds;
        }

        private static void FadeWhenDue()
        {
            if (Time.unscaledTime < _fadeAt) return;
            _fadeAt = float.PositiveInfinity;

            var hud = MessageHud.instance;
            // The fade runs only if the centre text is still what Show put there, so a newer
            // message is left alone.
            if (hud != null && hud.m_messageCenterText.text == _shownText)
                hud.m_messageCenterText.CrossFadeAlpha(0f, FadeSeconds, true);
        }

        internal static void Placed(Piece piece)
        {
            if (piece.GetComponentInChildren<CraftingStation>() != null) _placedAt = Time.time;
        }

        internal static void Started(CraftingStation station)
        {
            if (Time.time - _placedAt >= PlacementWindow) return;
            // Resetting the stamp keeps a second station that starts in the same window from being
            // claimed.
            _placedAt = float.NegativeInfinity;
            _justPlaced = station;
        }
    }
}
