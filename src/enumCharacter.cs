/*
 * Declares four character values: Aggressive, Defensive, Neutral and Suicidal.
 */
namespace EnglishSquares
{
    public enum enumCharacter { Aggressive, Defensive, Neutral, Suicidal };
}
