/*
 * Value records for one battle move (its kind, unit, target, coordinates and stance), a scored AI
 * candidate move, and an AI search summary.
 */
namespace EnglishSquares;

internal readonly record struct BattleAction(enumMoveType Kind, int Unit, int Target = -1,
    int X = 0, int Y = 0, stanceEnum Stance = stanceEnum.Nothing);

internal readonly record struct AiCandidate(BattleAction Move, int Score, bool UpperBound, int Depth);

internal readonly record struct AiSearchResult(BattleAction? Move, int Nodes, int CompletedDepth,
    int RootLegal = 0, AiCandidate[] Candidates = null, double Milliseconds = 0);
