/*
 * Declares move types ending in Nothing, and five ranks for the computer opponent.
 */
namespace EnglishSquares
{
    public enum enumMoveType { Move, Attack, Fire, Stance, Nothing};

    public enum AiRank { Conscript, Corporal, Captain, Colonel, Marshal };
}
