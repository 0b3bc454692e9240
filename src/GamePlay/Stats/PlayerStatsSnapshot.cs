namespace Assets.Scripts.GamePlay.Stats
{
    /// <summary>
    /// Level/HP/Mana/Exp snapshot for local HUD rendering — max/current pairs
    /// plus XP values.
    /// </summary>
    [System.Serializable]
    public struct PlayerStatsSnapshot
    {
        /// <summary>
        /// Plain value struct, so every assignment copies it; changing a copy never alters the
        /// source.
        /// </summary>
        public int Level;
        public int Hp;
        public int MaxHp;
        public int Mana;
        public int MaxMana;
        public int Exp;
        /// <summary>
        /// No field ties current values to their maximums, so nothing here keeps Hp within MaxHp.
        /// </summary>
        public int ExpToNextLevel;
        public int TotalExp;
    }
}
