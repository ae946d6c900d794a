using System.Diagnostics;

namespace EnglishSquares;

/// <summary>
/// The computer opponent: iterative-deepening alpha-beta (negamax) over copies of the Map, one
/// half-turn a ply. A node budget for each rank, never the clock, ends the deepening, so the same
/// position and options give the same order on any machine.
/// </summary>
static class Ai
{
    const int Infinity = int.MaxValue - 1;
    static readonly int[] Budgets = [2_000, 15_000, 60_000, 200_000, 500_000];

    public static AiSearchResult Search(Map root)
    {
        Stopwatch clock = Stopwatch.StartNew();
        playerEnum side = root.currentPlayer;
        List<BattleAction> legal = root.LegalActions();
        int budget = Budgets[(int)root.computerRank], nodes = 0, completed = 0;
        AiCandidate[] best = [];
        for (int depth = 1; depth <= root.lookaheadMoves && legal.Count > 0 && nodes < budget; depth++)
        {
            // The last depth's best orders are searched first, so cut-offs come early.
            List<AiCandidate> scored = [];
            int alpha = -Infinity;
            foreach (BattleAction move in best.Length == 0 ? legal : best.Select(candidate => candidate.Move))
            {
                Map next = root.Copy();
                next.Execute(move);
                int score = -Negamax(next, depth - 1, -Infinity, -alpha, side, ref nodes, budget);
                if (nodes > budget) break;
                scored.Add(new(move, score, score <= alpha, depth));
                alpha = Math.Max(alpha, score);
            }
            // A depth cut short by the budget is dropped: its orders were not all weighed.
            if (nodes > budget) break;
            best = [.. scored.OrderByDescending(candidate => candidate.Score)];
            completed = depth;
        }
        return new(best.Length > 0 ? best[0].Move : null, nodes, completed, legal.Count, best, clock.Elapsed.TotalMilliseconds);
    }

    static int Negamax(Map map, int depth, int alpha, int beta, playerEnum side, ref int nodes, int budget)
    {
        nodes++;
        if (depth == 0 || map.GameOver || nodes > budget)
        {
            int score = map.Score(side, map.computerStance);
            // A win sooner scores higher, a loss later less low.
            if (Math.Abs(score) == Map.Won) score += Math.Sign(score) * depth;
            return map.currentPlayer == side ? score : -score;
        }
        int best = -Infinity;
        foreach (BattleAction move in map.LegalActions())
        {
            Map next = map.Copy();
            next.Execute(move);
            best = Math.Max(best, -Negamax(next, depth - 1, -beta, -alpha, side, ref nodes, budget));
            alpha = Math.Max(alpha, best);
            if (alpha >= beta || nodes > budget) break;
        }
        return best;
    }

    /// <summary>Shows the search on the map that the window draws, and adds it to the history.</summary>
    public static void Record(Map map, AiSearchResult result)
    {
        map.movesConsidered = result.Nodes;
        map.AiCompletedDepth = result.CompletedDepth;
        map.lastWeightBefore1 = map.Score(playerEnum.Red, map.computerStance);
        map.lastWeightBefore2 = map.Score(playerEnum.Blue, map.computerStance);
        string order = result.Move is { } move ? map.Describe(move) : "no legal order: passes";
        map.AiMoveStatus = $"{map.currentPlayer}: {order}";
        map.BattleHistory.Add(new($"Turn {map.Turn} · {map.currentPlayer} (computer): {order}",
            $"Nodes {result.Nodes:N0}\nDepth {result.CompletedDepth} of {map.lookaheadMoves} half-turns\n" +
            $"Legal orders {result.RootLegal}\nTime {result.Milliseconds / 1000:0.00} s\n\nCandidates, best first:\n" +
            string.Join("\n", result.Candidates.Select(candidate =>
                $"{map.Describe(candidate.Move)}: {(candidate.UpperBound ? "at most " : "")}{candidate.Score}"))));
    }
}
