/*
 * Stores one battle record: a unit's ID, a start and end square, the result and a sequence number,
 * all set once by the constructor.
 */
namespace EnglishSquares
{
    /// <summary>Battle entry with sequence for chronological sorting.</summary>
    public class BattleHistory
    {
        private int unitID;
        private int fromX;
        private int fromY;
        private int toX;
        private int toY;
        private int sequence;
        private EnumResult resultBattle;
        /// <summary>Create a battle history record.</summary>
        public BattleHistory(int ID, int X1, int Y1, int X2, int Y2, EnumResult result, int sequence)
        {
            unitID = ID;
            fromX = X1;
            fromY = Y1;
            toX = X2;
            toY = Y2;
            resultBattle = result;
            // The this prefix is needed because the parameter shares the field's name.
            this.sequence = sequence;
        }
    }
}
