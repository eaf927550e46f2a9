namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// settings.json under the mod's data folder. A missing file is written with these defaults.
    /// </summary>
    public sealed class ModSettings
    {
        public float XpOffsetX;
        public float XpOffsetY = UI.UiLayout.DefaultXpOffsetY;
        /// <summary>Clamped to 0.65–1.5 when the UI is built.</summary>
        public float UiScale = 1f;
        /// <summary>KeyCode names, read case-insensitively; an unknown name keeps the default key.</summary>
        public string TabKey = "Tab";
        public string ShopKey = "F6";
        public bool AvoidIneffectiveStats = true;
        /// <summary>0 in files written before the HUD moved; SessionBridge migrates them once.</summary>
        public int HudLayoutVersion;
    }
}
