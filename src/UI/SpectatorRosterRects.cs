/*
 * Layout result for a spectator list: panel, header and scroll view areas, row and content
 * heights, font size and visibility.
 */
using MimesisPowerUps.Core;
using MimesisPowerUps.Integration;
using UnityEngine;

namespace MimesisPowerUps.UI
{
    public struct SpectatorRosterRects
    {
        public Rect Panel;
        public Rect Header;
        public Rect View;
        public float RowHeight;
        public float ContentHeight;
        public int FontSize;
        public bool Visible;
    }
}
