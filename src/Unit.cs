namespace EnglishSquares
{
    public enum playerControlEnum { Human, OnlineHuman, Computer}

    /// <summary>
    /// Nothing stands for no side, as with an empty square.
    /// </summary>
    public enum playerEnum { Red, Blue, Nothing };

    public enum unitCommands { MoveOnly, FireOnly, MoveAndFire};

    /// <summary>
    /// One unit on the battlefield. Orders change it in place, so the animation can find it by
    /// reference; the computer opponent works on clones.
    /// </summary>
    public sealed class MapUnit
    {
        public playerEnum Player;
        public unitEnum Type;
        public stanceEnum Stance;
        public int X, Y;
        public string Name = "";
        public int Strength, Morale, Training, Support, BattlesWon;

        public MapUnit Clone() => (MapUnit)MemberwiseClone();
    }
}
