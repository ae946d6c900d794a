/*
 * Lists seven outcome values, from StandOff to Nothing, with no behaviour attached.
 */
namespace EnglishSquares
{
    public enum EnumResult { StandOff, Advance, Retreat, Destroyed, Victory, Damaged, Nothing};
}
