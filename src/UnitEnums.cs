/*
 * Declares three stances and three unit types, each enum ending in Nothing.
 */
namespace EnglishSquares
{
    public enum stanceEnum { Square, Column, Line, Nothing};

    public enum unitEnum { Infantry, Cavalry, Artillery, Nothing}
}
