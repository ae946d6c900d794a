using System.Windows.Forms;

namespace EnglishSquares
{
    public enum playerControlEnum { Human, OnlineHuman, Computer}

    /// <summary>
    /// Nothing stands for no side, as with an empty square.
    /// </summary>
    public enum playerEnum { Red, Blue, Nothing };

    public enum unitCommands { MoveOnly, FireOnly, MoveAndFire};
}
