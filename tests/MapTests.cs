using static EnglishSquares.Battles;

namespace EnglishSquares;

public class MapTests
{
    [Fact]
    public void ShippedBattleLoadsAndAClickSelectsAUnitOfEitherSide()
    {
        Map map = Shipped();
        foreach (playerEnum side in new[] { playerEnum.Red, playerEnum.Blue })
        {
            // Each side fields six to eight units drawn from exactly three arms.
            Assert.InRange(map.Units.Count(unit => unit.Player == side), 6, 8);
            Assert.Equal(3, map.Units.Where(unit => unit.Player == side).Select(unit => unit.Type).Distinct().Count());
        }
        // player1Strength is Red's total, so player 1 is Red.
        Assert.Equal(map.Units.Where(unit => unit.Player == playerEnum.Red).Sum(unit => unit.Strength), map.player1Strength);

        // Support above zero keeps the support check below from passing on a default zero.
        MapUnit blue = map.Units.First(unit => unit.Player == playerEnum.Blue && unit.Support > 0);
        map.Select(blue.X, blue.Y);
        Assert.Equal(blue.Name, map.unitDescription);
        Assert.Equal(map.player2Name, map.currentPlayerName);
        // Same, not Equal: the view must get the cached sprite instance.
        Assert.Same(Map.Sprite(blue), map.unitImage);
        Assert.Equal((blue.X, blue.Y, blue.Support), (map.unitX, map.unitY, map.unitSupport));

        MapUnit inTown = map.Units.First(unit => unit.Name == "Light Company");
        map.Select(inTown.X, inTown.Y);
        Assert.Equal(" · town", map.SelectedCover);
        map.Select(0, 0);
        Assert.Equal(-1, map.highlightedUnit);
    }

    [Fact]
    public void BoardDrawsEachUnitOnItsCellExceptThoseTheAnimationDraws()
    {
        Map map = Position(Unit(playerEnum.Red, unitEnum.Infantry, stanceEnum.Line, 0, 0), Unit(playerEnum.Blue, unitEnum.Cavalry, stanceEnum.Column, 5, 5));
        // Renders the whole board and samples a pixel 10 across and 24 down inside cell 5,5, where
        // the Blue cavalry stands.
        Color Centre(Func<MapUnit, bool> skip)
        {
            using Bitmap board = new(map.BoardSize.Width, map.BoardSize.Height);
            using (Graphics graphics = Graphics.FromImage(board))
                map.drawMapWindow(graphics, new(Point.Empty, map.BoardSize), new(Point.Empty, map.BoardSize), skip);
            return board.GetPixel(5 * map.CellSize.Width + 10, 5 * map.CellSize.Height + 24);
        }
        Assert.Equal(Color.RoyalBlue.ToArgb(), Centre(null).ToArgb());
        // Skipping Blue units, as the animation does for units it draws itself, leaves that cell
        // without the cavalry's colour.
        Assert.NotEqual(Color.RoyalBlue.ToArgb(), Centre(unit => unit.Player == playerEnum.Blue).ToArgb());
    }
}
