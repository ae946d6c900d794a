using static EnglishSquares.Battles;

namespace EnglishSquares;

public class AiTests
{
    [Fact]
    public void SearchTakesTheWinningAttackAndGivesTheSameOrderEveryTime()
    {
        Map map = Position(Unit(playerEnum.Red, unitEnum.Cavalry, stanceEnum.Column, 5, 9), Unit(playerEnum.Blue, unitEnum.Artillery, stanceEnum.Line, 6, 9));
        AiSearchResult result = Ai.Search(map);
        Assert.Equal(new BattleAction(enumMoveType.Attack, 0, 1, 6, 9), result.Move);
        Assert.Equal((3, map.LegalActions().Count), (result.CompletedDepth, result.RootLegal));
        Assert.True(result.Candidates[0].Score > Map.Won);
        Assert.Equal(result.Candidates.OrderByDescending(candidate => candidate.Score), result.Candidates);
        AiSearchResult again = Ai.Search(map);
        Assert.Equal((result.Move, result.Nodes), (again.Move, again.Nodes));
    }

    [Fact]
    public void TheNodeBudgetNotTheClockEndsTheDeepening()
    {
        Map map = Shipped();
        map.computerRank = AiRank.Colonel;
        AiSearchResult result = Ai.Search(map), again = Ai.Search(map);
        Assert.InRange(result.CompletedDepth, 1, map.lookaheadMoves - 1);
        Assert.All(result.Candidates, candidate => Assert.Equal(result.CompletedDepth, candidate.Depth));
        Assert.Equal((result.Move, result.Nodes), (again.Move, again.Nodes));
    }

    [Fact]
    public void CharactersWeighLossesCoverAndVictoryTheirOwnWay()
    {
        Map map = Position(Unit(playerEnum.Red, unitEnum.Infantry, stanceEnum.Line, 9, 3), Unit(playerEnum.Blue, unitEnum.Infantry, stanceEnum.Line, 0, 9));
        // Scores counted as Aggressive, Defensive, Neutral, Suicidal.
        int[] Change(Action change)
        {
            int[] before = [.. Enum.GetValues(typeof(enumCharacter)).Cast<enumCharacter>().Select(character => map.Score(playerEnum.Red, character))];
            change();
            return [.. Enum.GetValues(typeof(enumCharacter)).Cast<enumCharacter>().Select((character, i) => map.Score(playerEnum.Red, character) - before[i])];
        }
        Assert.Equal([40, 20, 20, 20], Change(() => map.Units[1].Strength -= 20));
        Assert.Equal([-20, -40, -20, 0], Change(() => map.Units[0].Strength -= 20));
        Assert.Equal([0, 60, 0, 0], Change(() => map.Units[0].Y = 2));
        Assert.Equal([-12, 0, -6, -6], Change(() => map.Units[0].X = 10));
        map.Units.RemoveAt(1);
        Assert.All(Enum.GetValues(typeof(enumCharacter)).Cast<enumCharacter>(), character =>
            Assert.Equal((Map.Won, -Map.Won), (map.Score(playerEnum.Red, character), map.Score(playerEnum.Blue, character))));
    }

    [Fact]
    public void TwoComputerSidesPlayTheBattleToItsEnd()
    {
        Map map = Shipped();
        map.computerRank = AiRank.Conscript;
        for (int half = 0; half < 400 && !map.GameOver; half++) map.Execute(Ai.Search(map).Move.Value);
        Assert.True(map.GameOver);
    }
}
