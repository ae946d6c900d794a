namespace EnglishSquares;

/// <summary>Test positions on the shipped battle's ground, with the units each test needs.</summary>
static class Battles
{
    public static Map Shipped() => Map.Load(Path.Combine(AppContext.BaseDirectory, "maps", "battle.xml"));

    public static Map Position(params MapUnit[] units)
    {
        Map map = Shipped();
        map.Units.Clear();
        map.Units.AddRange(units);
        return map;
    }

    public static MapUnit Unit(playerEnum side, unitEnum arm, stanceEnum stance, int x, int y, int strength = 100) =>
        new() { Player = side, Type = arm, Stance = stance, X = x, Y = y, Strength = strength, Morale = 80, Training = 50, Name = $"{side} {arm} {x},{y}" };
}
