using static EnglishSquares.Battles;

namespace EnglishSquares;

public class RulesTests
{
    /// <summary>
    /// Enum.GetValues sorts by value, so the array follows the order of enumMoveType's values.
    /// </summary>
    static int[] Count(Map map, int unit) =>
        [.. Enum.GetValues(typeof(enumMoveType)).Cast<enumMoveType>().Select(kind => map.LegalActions().Count(order => order.Unit == unit && order.Kind == kind))];

    [Fact]
    public void EachArmAndFormationHasItsOrdersAndTheOptionLimitsThem()
    {
        // Orders counted as Move, Attack, Fire, Stance, Nothing.
        Map map = Position(Unit(playerEnum.Red, unitEnum.Infantry, stanceEnum.Square, 5, 5), Unit(playerEnum.Red, unitEnum.Artillery, stanceEnum.Column, 0, 9),
            Unit(playerEnum.Red, unitEnum.Cavalry, stanceEnum.Line, 13, 0), Unit(playerEnum.Blue, unitEnum.Infantry, stanceEnum.Line, 6, 5),
            Unit(playerEnum.Blue, unitEnum.Infantry, stanceEnum.Line, 12, 1), Unit(playerEnum.Blue, unitEnum.Artillery, stanceEnum.Line, 1, 8));
        // A square neither moves nor attacks, but still fires at the adjacent Blue infantry.
        Assert.Equal([0, 0, 1, 2, 0], Count(map, 0));
        // Artillery in column moves but does not fire, even with Blue artillery diagonally next to
        // it.
        Assert.Equal([2, 0, 0, 1, 0], Count(map, 1));
        // Cavalry gets no fire order, and its one attack is on the Blue infantry at 12,1.
        Assert.Equal([7, 1, 0, 1, 0], Count(map, 2));
        // Only the side to move, Red here, gets orders.
        Assert.DoesNotContain(map.LegalActions(), order => order.Unit > 2);
        map.Units[0].Stance = stanceEnum.Line;
        Assert.Equal([7, 1, 1, 2, 0], Count(map, 0));
        // The option filters orders. MoveOnly drops fire, FireOnly drops moves and attacks, and
        // stance changes survive both.
        map.commands = unitCommands.MoveOnly;
        Assert.Equal([7, 1, 0, 2, 0], Count(map, 0));
        map.commands = unitCommands.FireOnly;
        Assert.Equal([0, 0, 1, 2, 0], Count(map, 0));
    }

    [Fact]
    public void FireDamagesLessUnderCoverAndDestroysAtNoStrength()
    {
        // The shooter always stands two cells left of the target, so range stays 2 and only the
        // target cell, arm and formation vary. Strength starts at 100.
        int Damage(int x, int y, unitEnum arm = unitEnum.Infantry, stanceEnum stance = stanceEnum.Line)
        {
            Map map = Position(Unit(playerEnum.Red, arm, stanceEnum.Line, x - 2, y), Unit(playerEnum.Blue, unitEnum.Infantry, stance, x, y));
            Assert.Equal(EnumResult.Damaged, map.Execute(new(enumMoveType.Fire, 0, 1)));
            return 100 - map.Units[1].Strength;
        }
        Assert.Equal(18, Damage(2, 0));
        // Cells 3,1 and 9,2 give cover, cutting the open-ground 18 to 14 and 11.
        Assert.Equal(14, Damage(3, 1));
        Assert.Equal(11, Damage(9, 2));
        Assert.Equal(28, Damage(2, 0, unitEnum.Artillery));
        // A square takes 42 from artillery, 1.5 times the 28 a line takes.
        Assert.Equal(42, Damage(2, 0, unitEnum.Artillery, stanceEnum.Square));

        // Strength 10 is below every damage seen above, so one volley leaves none.
        Map last = Position(Unit(playerEnum.Red, unitEnum.Infantry, stanceEnum.Line, 0, 0), Unit(playerEnum.Blue, unitEnum.Cavalry, stanceEnum.Line, 1, 1, strength: 10));
        Assert.Equal(EnumResult.Destroyed, last.Execute(new(enumMoveType.Fire, 0, 1)));
        // Killing Blue's last unit credits a battle to Red and to the firing unit, and ends the
        // game.
        Assert.Equal((1, 1, 1, 0), (last.player1Battles, last.player2DeadUnits, last.Units[0].BattlesWon, last.player2Units));
        Assert.True(last.GameOver);
        Assert.Equal(playerEnum.Red, last.Winner);
    }

    [Fact]
    public void HandToHandComparesAttackWithDefence()
    {
        (Map, EnumResult) Fight(unitEnum arm, stanceEnum attacker, stanceEnum defender, unitEnum defenderArm = unitEnum.Infantry, MapUnit behind = null)
        {
            // Both stand on the bottom row with the attacker on the left, so an advance enters 6,9
            // and a pushed defender goes to 7,9.
            Map map = Position(Unit(playerEnum.Red, arm, attacker, 5, 9), Unit(playerEnum.Blue, defenderArm, defender, 6, 9));
            if (behind != null) map.Units.Add(behind);
            return (map, map.Execute(new(enumMoveType.Attack, 0, 1)));
        }
        var (victory, result) = Fight(unitEnum.Cavalry, stanceEnum.Column, stanceEnum.Line, unitEnum.Artillery);
        Assert.Equal(EnumResult.Victory, result);
        // The defender is destroyed and the attacker takes its cell.
        Assert.Equal((6, 9, 1, 1), (victory.Units[0].X, victory.Units[0].Y, victory.player1Battles, victory.player2DeadUnits));

        var (advance, pushed) = Fight(unitEnum.Infantry, stanceEnum.Column, stanceEnum.Line);
        Assert.Equal(EnumResult.Advance, pushed);
        // Pushed back one cell, the defender also loses 19 strength.
        Assert.Equal((6, 9, 7, 9, 81), (advance.Units[0].X, advance.Units[0].Y, advance.Units[1].X, advance.Units[1].Y, advance.Units[1].Strength));
        // With 7,9 taken, the pushed defender cannot give way and is destroyed, leaving only the
        // unit behind.
        var (blocked, _) = Fight(unitEnum.Infantry, stanceEnum.Column, stanceEnum.Line, behind: Unit(playerEnum.Blue, unitEnum.Artillery, stanceEnum.Line, 7, 9));
        Assert.Equal((1, 1), (blocked.player2Units, blocked.player2DeadUnits));

        var (standOff, even) = Fight(unitEnum.Infantry, stanceEnum.Line, stanceEnum.Line);
        Assert.Equal(EnumResult.StandOff, even);
        // An even fight costs both units strength, 18 and 16, and credits no battle.
        Assert.Equal((82, 84, 0, 0), (standOff.Units[0].Strength, standOff.Units[1].Strength, standOff.player1Battles, standOff.player2Battles));

        // Cavalry breaks on a square but catches a line.
        var (retreat, thrown) = Fight(unitEnum.Cavalry, stanceEnum.Line, stanceEnum.Square);
        Assert.Equal(EnumResult.Retreat, thrown);
        // Thrown back, the cavalry steps one cell away to 4,9, drops to 50 strength, and the
        // battle goes to Blue.
        Assert.Equal((4, 9, 50, 1), (retreat.Units[0].X, retreat.Units[0].Y, retreat.Units[0].Strength, retreat.player2Battles));
        Assert.Equal(EnumResult.Advance, Fight(unitEnum.Cavalry, stanceEnum.Line, stanceEnum.Line).Item2);
    }

    [Fact]
    public void SidesAlternateAndEachCombatIsRecorded()
    {
        Map map = Position(Unit(playerEnum.Red, unitEnum.Infantry, stanceEnum.Line, 5, 5), Unit(playerEnum.Red, unitEnum.Infantry, stanceEnum.Line, 4, 4),
            Unit(playerEnum.Blue, unitEnum.Infantry, stanceEnum.Line, 7, 5));
        // A stance change is no combat, so history stays empty. Turn stays 1 until Blue has moved
        // too. The Red unit at 4,4 gives unit 0 support 1.
        map.Execute(new(enumMoveType.Stance, 1, Stance: stanceEnum.Column));
        Assert.Equal((playerEnum.Blue, 1, 1), (map.currentPlayer, map.Turn, map.Units[0].Support));
        Assert.Empty(map.BattleHistory);
        map.Execute(new(enumMoveType.Fire, 2, 0));
        // Blue's answer completes turn 1.
        Assert.Equal((playerEnum.Red, 2), (map.currentPlayer, map.Turn));
        BattleHistoryEntry entry = Assert.Single(map.BattleHistory);
        Assert.Equal("Turn 1 · Blue: Blue Infantry 7,5 fires at Red Infantry 5,5 · Damaged", entry.Title);
        Assert.Contains("Before: Blue Infantry 7,5 strength 100, morale 80; Red Infantry 5,5 strength 100, morale 80", entry.Details);
        // The same 18 damage as open ground in the fire test, and morale falls from 80 to 71.
        Assert.Contains("After: Blue Infantry 7,5 strength 100, morale 80; Red Infantry 5,5 strength 82, morale 71", entry.Details);
        Assert.Contains("Infantry in Line, support 1, open ground", entry.Details);
    }
}
