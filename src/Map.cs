/*
 * Holds a battle on a grid of cells, with its units, options and a history of fights. Load reads
 * the cover letters and the units from XML and counts support. LegalActions lists the orders of
 * the side to move, and Execute carries one out, settles any combat with Power and Shield,
 * recounts support and passes the move to the other side. Score values a position for one side.
 * Copy gives the computer's search its own units, so the search can call LegalActions, Execute and
 * Score without touching the map on screen. Sprite and drawMapWindow draw the ground, the reach of
 * the selected unit and the tokens.
 */
using System.Drawing.Drawing2D;
using System.Xml;

namespace EnglishSquares;

/// <summary>
/// The battle: its ground and units, the side to move, the rules of the orders and the drawing
/// of the board. The rules use no dice, so the computer opponent searches the game as it is played.
/// </summary>
sealed class Map
{
    /// <summary>A won battle scores above any other position.</summary>
    public const int Won = 1_000_000;
    public string mapTitle = "", player1Name = "", player2Name = "";
    public int Width, Height;
    /// <summary>One letter a cell, indexed [x, y]: '.' open ground, 'W' woods, 'T' town.</summary>
    char[,] ground;
    public List<MapUnit> Units = [];
    public playerEnum currentPlayer = playerEnum.Red;
    public int Turn = 1;
    /// <summary>
    /// Fights won and units lost for each side, counted by Win and Hurt.
    /// </summary>
    public int player1Battles, player2Battles, player1DeadUnits, player2DeadUnits;
    /// <summary>Null on the computer's copies, which keep no history.</summary>
    public List<BattleHistoryEntry> BattleHistory = [];

    public playerControlEnum player1Control = playerControlEnum.Human, player2Control = playerControlEnum.Computer;
    public AiRank computerRank = AiRank.Captain;
    public enumCharacter computerStance = enumCharacter.Neutral;
    public unitCommands commands = unitCommands.MoveAndFire;

    public int movesConsidered, AiCompletedDepth, lastWeightBefore1, lastWeightBefore2;
    public string AiMoveStatus = "";
    /// <summary>
    /// The rank's numeric value plus one, so a rank whose value is 0 looks one move ahead.
    /// </summary>
    public int lookaheadMoves => (int)computerRank + 1;

    /// <summary>
    /// An index into Units, or -1 when nothing is selected; Execute finds the unit again after
    /// units are removed.
    /// </summary>
    public int highlightedUnit = -1;
    public bool showUnits = true;
    /// <summary>
    /// Board pixels per cell; BoardSize and all drawing work in these pixels.
    /// </summary>
    public Size CellSize = new(48, 48);
    public Size BoardSize => new(Width * CellSize.Width, Height * CellSize.Height);

    IEnumerable<MapUnit> Side(playerEnum side) => Units.Where(u => u.Player == side);
    public int player1Units => Side(playerEnum.Red).Count();
    public int player2Units => Side(playerEnum.Blue).Count();
    public int player1Strength => Side(playerEnum.Red).Sum(u => u.Strength);
    public int player2Strength => Side(playerEnum.Blue).Sum(u => u.Strength);
    /// <summary>
    /// A side with no units left has lost; Winner is Nothing while both sides still have units.
    /// </summary>
    public bool GameOver => player1Units == 0 || player2Units == 0;
    public playerEnum Winner => player2Units == 0 ? playerEnum.Red : player1Units == 0 ? playerEnum.Blue : playerEnum.Nothing;

    /// <summary>
    /// Guards against -1 and against an index past the end, so the unit properties below fall back
    /// to defaults when no valid unit is selected.
    /// </summary>
    MapUnit Selected => highlightedUnit >= 0 && highlightedUnit < Units.Count ? Units[highlightedUnit] : null;
    public Image unitImage => Selected is { } unit ? Sprite(unit) : null;
    public string unitDescription => Selected?.Name;
    public string currentPlayerName => Selected?.Player == playerEnum.Red ? player1Name : player2Name;
    public unitEnum unitType => Selected?.Type ?? unitEnum.Nothing;
    public stanceEnum unitStance => Selected?.Stance ?? stanceEnum.Nothing;
    public int unitStrength => Selected?.Strength ?? 0;
    public int unitMorale => Selected?.Morale ?? 0;
    public int unitSupport => Selected?.Support ?? 0;
    public int unitTraining => Selected?.Training ?? 0;
    public int unitBattlesWon => Selected?.BattlesWon ?? 0;
    public int unitX => Selected?.X ?? 0;
    public int unitY => Selected?.Y ?? 0;
    /// <summary>
    /// Empty on open ground; otherwise the cover name with a separator, ready to append to a unit
    /// line.
    /// </summary>
    public string SelectedCover => Selected is { } unit && ground[unit.X, unit.Y] != '.' ? $" · {CoverName(unit)}" : "";

    string CoverName(MapUnit unit) => ground[unit.X, unit.Y] switch { 'W' => "woods", 'T' => "town", _ => "open ground" };

    /// <summary>
    /// Enum.Parse matches names exactly as written and throws on a name the enum lacks, so a
    /// misspelt side, arm, stance or option stops the load.
    /// </summary>
    static T Parse<T>(string text) => (T)Enum.Parse(typeof(T), text);

    public static Map Load(string path)
    {
        XmlDocument document = new();
        document.Load(path);
        XmlElement root = document.DocumentElement;
        Map map = new()
        {
            mapTitle = root.GetAttribute("title"), player1Name = root.GetAttribute("red"), player2Name = root.GetAttribute("blue"),
            Width = int.Parse(root.GetAttribute("width")), Height = int.Parse(root.GetAttribute("height"))
        };
        // Each row element's trimmed text gives one row of cover letters from left to right; there
        // must be at least Height rows, each with at least Width letters.
        map.ground = new char[map.Width, map.Height];
        XmlNodeList rows = root.SelectNodes("row");
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
                map.ground[x, y] = rows[y].InnerText.Trim()[x];
        foreach (XmlElement unit in root.SelectNodes("unit"))
            map.Units.Add(new MapUnit
            {
                Player = Parse<playerEnum>(unit.GetAttribute("side")), Type = Parse<unitEnum>(unit.GetAttribute("arm")),
                Stance = Parse<stanceEnum>(unit.GetAttribute("stance")), Name = unit.GetAttribute("name"),
                X = int.Parse(unit.GetAttribute("x")), Y = int.Parse(unit.GetAttribute("y")),
                Strength = int.Parse(unit.GetAttribute("strength")), Morale = int.Parse(unit.GetAttribute("morale")),
                Training = int.Parse(unit.GetAttribute("training"))
            });
        // Support is not read from the file; it is counted from the units' positions.
        map.UpdateSupport();
        return map;
    }

    public void ReadOptions(string path)
    {
        XmlDocument document = new();
        document.Load(path);
        XmlElement options = document.DocumentElement;
        // Reads the same element names that WriteOptions writes, so saved options load back; the
        // unit orders are stored under unitCommands.
        player1Control = Parse<playerControlEnum>(options["player1Control"].InnerText);
        player2Control = Parse<playerControlEnum>(options["player2Control"].InnerText);
        computerRank = Parse<AiRank>(options["computerRank"].InnerText);
        computerStance = Parse<enumCharacter>(options["computerStance"].InnerText);
        commands = Parse<unitCommands>(options["unitCommands"].InnerText);
    }

    public void WriteOptions(XmlWriter writer)
    {
        writer.WriteStartElement("options");
        writer.WriteElementString("player1Control", player1Control.ToString());
        writer.WriteElementString("player2Control", player2Control.ToString());
        writer.WriteElementString("computerRank", computerRank.ToString());
        writer.WriteElementString("computerStance", computerStance.ToString());
        writer.WriteElementString("unitCommands", commands.ToString());
        writer.WriteEndElement();
    }

    /// <summary>A copy for the computer's search: its own units, the same ground, no history.</summary>
    public Map Copy()
    {
        // MemberwiseClone copies every field, so the copy shares the ground array and starts with
        // the same side to move, turn, options and selection.
        Map copy = (Map)MemberwiseClone();
        // The units are cloned, so orders carried out during the search move and hurt only the
        // copy's units.
        copy.Units = Units.ConvertAll(unit => unit.Clone());
        // With no history, Execute also skips building its before-and-after text.
        copy.BattleHistory = null;
        return copy;
    }

    /// <summary>
    /// Null for an empty cell.
    /// </summary>
    public MapUnit UnitAt(int x, int y) => Units.Find(unit => unit.X == x && unit.Y == y);

    /// <summary>Selects the unit on the cell, of either side, or clears the selection.</summary>
    public void Select(int x, int y) => highlightedUnit = Units.FindIndex(unit => unit.X == x && unit.Y == y);

    /// <summary>
    /// A unit's support is the number of friendly units in the eight cells around it; a unit with
    /// one friend beside it and one diagonally has support 2.
    /// </summary>
    void UpdateSupport()
    {
        foreach (MapUnit unit in Units)
            unit.Support = Units.Count(other => other != unit && other.Player == unit.Player && Distance(unit, other.X, other.Y) == 1);
    }

    /// <summary>Cells in any of the 8 directions, so a diagonal step counts as one.</summary>
    static int Distance(MapUnit unit, int x, int y) => Math.Max(Math.Abs(unit.X - x), Math.Abs(unit.Y - y));

    public static int MoveRange(MapUnit unit) => (unit.Type, unit.Stance) switch
    {
        (unitEnum.Infantry, stanceEnum.Column) => 2, (unitEnum.Infantry, stanceEnum.Line) => 1,
        (unitEnum.Cavalry, stanceEnum.Column) => 3, (unitEnum.Cavalry, stanceEnum.Line) => 2,
        (unitEnum.Artillery, stanceEnum.Column) => 1, _ => 0
    };

    /// <summary>
    /// Fire reach: infantry reaches 2 in line and 1 in any other formation, and artillery reaches 4
    /// but only in line. Cavalry and artillery in column get 0, so they can fire at no enemy in
    /// another cell.
    /// </summary>
    public static int FireRange(MapUnit unit) => (unit.Type, unit.Stance) switch
    {
        (unitEnum.Infantry, stanceEnum.Line) => 2, (unitEnum.Infantry, _) => 1,
        (unitEnum.Artillery, stanceEnum.Line) => 4, _ => 0
    };

    /// <summary>
    /// Only cavalry, and infantry not in square, may attack; artillery never attacks.
    /// </summary>
    static bool CanAttack(MapUnit unit) =>
        unit.Type == unitEnum.Cavalry || unit.Type == unitEnum.Infantry && unit.Stance != stanceEnum.Square;

    /// <summary>
    /// The legal orders of the side to move, combat first, so the computer's search meets its
    /// strongest orders early.
    /// </summary>
    public List<BattleAction> LegalActions()
    {
        // Two lists, so every attack and fire order comes before any move or stance order, in unit
        // order within each group.
        List<BattleAction> combat = [], other = [];
        for (int i = 0; i < Units.Count; i++)
            if (Units[i].Player == currentPlayer) Orders(i, combat, other);
        combat.AddRange(other);
        return combat;
    }

    /// <summary>The orders of one unit, whichever side is to move.</summary>
    void Orders(int index, List<BattleAction> combat, List<BattleAction> other)
    {
        MapUnit unit = Units[index];
        // The Orders option can remove moves and attacks (FireOnly) or fire (MoveOnly); stance
        // changes are offered either way.
        bool move = commands != unitCommands.FireOnly, fire = commands != unitCommands.MoveOnly;
        for (int target = 0; target < Units.Count; target++)
        {
            MapUnit enemy = Units[target];
            if (enemy.Player == unit.Player) continue;
            int distance = Distance(unit, enemy.X, enemy.Y);
            // An attack needs an enemy in an adjacent cell, diagonals included.
            if (move && distance == 1 && CanAttack(unit)) combat.Add(new(enumMoveType.Attack, index, target, enemy.X, enemy.Y));
            if (fire && distance <= FireRange(unit)) combat.Add(new(enumMoveType.Fire, index, target, enemy.X, enemy.Y));
        }
        // With moves barred the range is 0, so the only cell in the box is the unit's own; it is
        // occupied, so no move is listed.
        int range = move ? MoveRange(unit) : 0;
        // The cells within range, clipped to the board; since a diagonal step counts as one, a
        // range of 2 covers a 5 by 5 box, minus any occupied cells.
        for (int x = Math.Max(0, unit.X - range); x <= Math.Min(Width - 1, unit.X + range); x++)
            for (int y = Math.Max(0, unit.Y - range); y <= Math.Min(Height - 1, unit.Y + range); y++)
                if (UnitAt(x, y) == null) other.Add(new(enumMoveType.Move, index, -1, x, y));
        stanceEnum[] stances = unit.Type == unitEnum.Infantry
            ? [stanceEnum.Square, stanceEnum.Column, stanceEnum.Line] : [stanceEnum.Column, stanceEnum.Line];
        foreach (stanceEnum stance in stances)
            if (stance != unit.Stance) other.Add(new(enumMoveType.Stance, index, Stance: stance));
    }

    public string Describe(BattleAction order)
    {
        MapUnit unit = Units[order.Unit];
        return order.Kind switch
        {
            enumMoveType.Move => $"{unit.Name} moves to {order.X}, {order.Y}",
            enumMoveType.Attack => $"{unit.Name} attacks {Units[order.Target].Name}",
            enumMoveType.Fire => $"{unit.Name} fires at {Units[order.Target].Name}",
            _ => $"{unit.Name} forms {order.Stance}"
        };
    }

    /// <summary>Carries out a legal order of the side to move, then hands the turn on.</summary>
    public EnumResult Execute(BattleAction order)
    {
        // The selected unit is held as an object, because removing a destroyed unit shifts the
        // indices of the units after it.
        MapUnit unit = Units[order.Unit], target = order.Target >= 0 ? Units[order.Target] : null, selected = Selected;
        EnumResult result = EnumResult.Nothing;
        if (order.Kind == enumMoveType.Move) { unit.X = order.X; unit.Y = order.Y; }
        else if (order.Kind == enumMoveType.Stance) unit.Stance = order.Stance;
        else
        {
            // The before-text is built only when history is kept, and it has to be built before
            // the fight changes the figures.
            string before = BattleHistory == null ? null : $"Before: {Figures(unit)}; {Figures(target)}\n{Counted(unit)}\n{Counted(target)}\n";
            string title = BattleHistory == null ? null : $"Turn {Turn} · {unit.Player}: {Describe(order)}";
            // Fire and Attack change the two units in place; Attack may also move one or both of
            // them.
            result = order.Kind == enumMoveType.Fire ? Fire(unit, target) : Attack(unit, target);
            BattleHistory?.Add(new($"{title} · {result}", $"{before}After: {Figures(unit)}; {Figures(target)}"));
        }
        // Moves, advances and losses change which units stand next to which, so support is
        // recounted after every order.
        UpdateSupport();
        // The selection follows the same unit to its new index, or becomes -1 if that unit was
        // destroyed.
        highlightedUnit = Units.IndexOf(selected);
        Pass();
        return result;
    }

    public void Pass()
    {
        // A turn is Red's half-turn followed by Blue's, so the turn count rises when Blue hands
        // the move back to Red.
        if (currentPlayer == playerEnum.Blue) Turn++;
        currentPlayer = currentPlayer == playerEnum.Red ? playerEnum.Blue : playerEnum.Red;
    }

    string Figures(MapUnit unit) =>
        $"{unit.Name} strength {unit.Strength}, morale {unit.Morale}{(Units.Contains(unit) ? "" : ", destroyed")}";

    string Counted(MapUnit unit) => $"{unit.Name}: {unit.Type} in {unit.Stance}, support {unit.Support}, {CoverName(unit)}";

    /// <summary>Training and support each multiply what a unit's strength can do.</summary>
    static int Power(MapUnit unit) => unit.Strength * (100 + unit.Training) * (10 + unit.Support) / 1000;

    /// <summary>Cover in percent: damage and attacks are divided by it.</summary>
    int Shield(MapUnit unit) => ground[unit.X, unit.Y] switch { 'T' => 160, 'W' => 130, _ => 100 };

    EnumResult Fire(MapUnit unit, MapUnit target)
    {
        // A line brings every musket to bear; artillery fire tears into the packed ranks of a square.
        int factor = unit.Type == unitEnum.Artillery ? (target.Stance == stanceEnum.Square ? 225 : 150)
            : unit.Stance == stanceEnum.Line ? 100 : 50;
        // Damage is at least 1, and the morale loss is half the damage. For example, line infantry
        // with power 720 (factor 100) firing at a target in town (shield 160) does 720 × 100 / 160
        // / 8 = 56 strength and 28 morale.
        int damage = Math.Max(1, Power(unit) * factor / Shield(target) / 8);
        // A target with both strength and morale left only counts as damaged; otherwise the firing
        // unit is credited with a win.
        if (!Hurt(target, damage, damage / 2)) return EnumResult.Damaged;
        Win(unit);
        return EnumResult.Destroyed;
    }

    EnumResult Attack(MapUnit unit, MapUnit target)
    {
        // Column gives 130 percent and any other formation 90 percent, and cavalry gets a further
        // 6/5. A unit with strength 500, training 20 and support 2 has power 500 × 120 × 12 / 1000
        // = 720, which becomes 936 in column.
        int attack = Power(unit) * (unit.Stance == stanceEnum.Column ? 130 : 90) / 100 * (unit.Type == unitEnum.Cavalry ? 6 : 5) / 5;
        // Defence is the target's power scaled by its cover, and artillery defends at 70 percent.
        int defence = Power(target) * Shield(target) / 100 * (target.Type == unitEnum.Artillery ? 7 : 10) / 10;
        // Cavalry breaks on a square but catches infantry in line.
        if (unit.Type == unitEnum.Cavalry && target.Type == unitEnum.Infantry)
            defence = target.Stance == stanceEnum.Square ? defence * 2 : target.Stance == stanceEnum.Line ? defence * 3 / 5 : defence;
        // The outcome depends on the attack as a percentage of the defence, and Math.Max avoids
        // dividing by a zero defence. Against power 600 in woods (a defence of 780), the 936 above
        // gives 120, a stand-off.
        int ratio = attack * 100 / Math.Max(1, defence), x = target.X, y = target.Y;
        // One step on each axis from attacker to target, each -1, 0 or 1, used as the direction
        // for pushing back or retreating.
        int awayX = Math.Sign(x - unit.X), awayY = Math.Sign(y - unit.Y);
        if (ratio < 77)
        {
            // Thrown back one cell where the way behind is open.
            Win(target);
            // The attacker loses a sixth of the defence and 15 morale, and steps back only if it
            // survives and the cell behind it is on the board and empty.
            if (!Hurt(unit, defence / 6, 15) && Free(unit.X - awayX, unit.Y - awayY)) { unit.X -= awayX; unit.Y -= awayY; }
            return EnumResult.Retreat;
        }
        if (ratio < 130)
        {
            // Each side loses an eighth of the other's force, but Lose keeps at least 1 strength,
            // so a stand-off destroys nothing; in the example above the attacker loses 97 and the
            // target 117.
            Lose(unit, defence / 8);
            Lose(target, attack / 8);
            return EnumResult.StandOff;
        }
        // From 130 percent upward, the attacker wins and loses a fifteenth of the defence.
        Win(unit);
        Lose(unit, defence / 15);
        // Below 200 percent, the target loses a tenth of the attack and 10 morale and falls back
        // one cell. It is destroyed outright if the ratio reaches 200, or if it survives but has
        // no open cell behind it.
        if (ratio < 200 && !Hurt(target, attack / 10, 10) && Free(x + awayX, y + awayY)) { target.X += awayX; target.Y += awayY; }
        else if (Units.Contains(target)) Hurt(target, target.Strength, 0);
        // The attacker takes the target's former cell, which is empty by now.
        unit.X = x; unit.Y = y;
        return ratio < 200 ? EnumResult.Advance : EnumResult.Victory;
    }

    bool Free(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height && UnitAt(x, y) == null;

    /// <summary>A loss that leaves the unit standing.</summary>
    static void Lose(MapUnit unit, int strength) => unit.Strength = Math.Max(1, unit.Strength - strength);

    /// <summary>Takes strength and morale; at 0 of either the unit leaves the board, lost to its side.</summary>
    bool Hurt(MapUnit unit, int strength, int morale)
    {
        // Both values stop at 0, so a loss larger than what is left does not go negative.
        unit.Strength = Math.Max(0, unit.Strength - strength);
        unit.Morale = Math.Max(0, unit.Morale - morale);
        // The unit stays on the board only while both its strength and its morale are above 0.
        if (unit.Strength > 0 && unit.Morale > 0) return false;
        Units.Remove(unit);
        if (unit.Player == playerEnum.Red) player1DeadUnits++; else player2DeadUnits++;
        return true;
    }

    void Win(MapUnit unit)
    {
        unit.BattlesWon++;
        if (unit.Player == playerEnum.Red) player1Battles++; else player2Battles++;
    }

    /// <summary>The position's worth for a side, as a computer of the given character sees it.</summary>
    public int Score(playerEnum side, enumCharacter character)
    {
        int own = 0, enemy = 0, closing = 0, shelter = 0;
        foreach (MapUnit unit in Units)
        {
            // A unit counts far above its strength, so that no gain in closing outweighs a kill.
            int worth = 1000 + unit.Strength + unit.Morale / 2 + unit.Support * 2;
            // Each unit's distance from its nearest enemy, of both sides: a destroyed enemy
            // leaves the sum with its own distance.
            closing -= Units.Where(other => other.Player != unit.Player).Select(other => Distance(unit, other.X, other.Y)).DefaultIfEmpty().Min();
            if (unit.Player != side) enemy += worth;
            else
            {
                own += worth;
                // Shelter adds the cover above open ground (30 in woods, 60 in town) plus 5 for
                // each neighbouring friend.
                shelter += Shield(unit) - 100 + unit.Support * 5;
            }
        }
        // No enemy left is a win and no own unit left is a loss, whatever the character.
        if (enemy == 0) return Won;
        if (own == 0) return -Won;
        // The pull towards the enemy grows with the turns, so that waiting at the edge of the
        // enemy's range does not go on for ever.
        closing *= Math.Min(3 + Turn / 4, 15);
        // Aggressive counts enemy strength and closing twice; Defensive counts its own strength
        // twice and adds shelter; Suicidal ignores its own units; any other character weighs own
        // strength, enemy strength and closing evenly.
        return character switch
        {
            enumCharacter.Aggressive => own - 2 * enemy + 2 * closing,
            enumCharacter.Defensive => 2 * own - enemy + shelter,
            enumCharacter.Suicidal => -enemy + closing,
            _ => own - enemy + closing
        };
    }

    /// <summary>
    /// A cache shared by all maps and keyed by what the token shows, so each look is drawn only
    /// once.
    /// </summary>
    static readonly Dictionary<(playerEnum, unitEnum, stanceEnum), Bitmap> sprites = [];

    /// <summary>
    /// One token for each side, arm and formation, made once. It is drawn in a box 1.3 cells wide,
    /// raised by .3 of a cell, as BattleAnimation draws it, so the token itself covers its cell.
    /// </summary>
    public static Image Sprite(MapUnit unit)
    {
        var key = (unit.Player, unit.Type, unit.Stance);
        if (sprites.TryGetValue(key, out Bitmap sprite)) return sprite;
        // The bitmap is 65 by 65 pixels with the token 39 pixels across, starting at (13, 20).
        // Drawn 1.3 cells wide and shifted .15 of a cell to the left, the token spans about .11 to
        // .89 of the cell across and .1 to .88 down.
        sprites[key] = sprite = new Bitmap(65, 65);
        using Graphics graphics = Graphics.FromImage(sprite);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle token = new(13, 20, 39, 39);
        using SolidBrush colour = new(unit.Player == playerEnum.Red ? Color.Firebrick : Color.RoyalBlue);
        using Pen white = new(Color.White, 3);
        using Font font = new(FontFamily.GenericSansSerif, 17, FontStyle.Bold, GraphicsUnit.Pixel);
        graphics.FillEllipse(colour, token);
        graphics.DrawEllipse(Pens.Black, token);
        using StringFormat centre = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The token's label is the first letter of the arm's name.
        graphics.DrawString(unit.Type.ToString().Substring(0, 1), font, Brushes.White, new RectangleF(13, 21, 39, 26), centre);
        // A mark below the letter shows the formation: a bar for line, an upright stroke for
        // column and a small square for square.
        if (unit.Stance == stanceEnum.Line) graphics.DrawLine(white, 21, 50, 44, 50);
        else if (unit.Stance == stanceEnum.Column) graphics.DrawLine(white, 32, 45, 32, 55);
        else if (unit.Stance == stanceEnum.Square) graphics.DrawRectangle(white, 28, 45, 8, 8);
        return sprite;
    }

    /// <summary>
    /// Draws the part of the board that source gives in board pixels into target; units for which
    /// skip returns true are left out.
    /// </summary>
    public void drawMapWindow(Graphics graphics, Rectangle target, Rectangle source, Func<MapUnit, bool> skip)
    {
        // The clip and the transforms are undone by the Restore at the end.
        GraphicsState state = graphics.Save();
        graphics.SetClip(target);
        graphics.TranslateTransform(target.X, target.Y);
        // From here on, drawing is in board pixels: a 480-pixel source drawn into a 240-pixel
        // target halves everything.
        graphics.ScaleTransform((float)target.Width / source.Width, (float)target.Height / source.Height);
        graphics.TranslateTransform(-source.X, -source.Y);
        int w = CellSize.Width, h = CellSize.Height;
        using SolidBrush open = new(Color.FromArgb(150, 178, 102)), woods = new(Color.FromArgb(64, 110, 52)),
            trees = new(Color.FromArgb(34, 74, 32)), town = new(Color.FromArgb(196, 178, 140)), roofs = new(Color.FromArgb(150, 60, 44));
        for (int x = 0; x < Width; x++)
            for (int y = 0; y < Height; y++)
            {
                char cover = ground[x, y];
                graphics.FillRectangle(cover == 'W' ? woods : cover == 'T' ? town : open, x * w, y * h, w, h);
                // Tree and house positions are set for a 48-pixel cell and scaled by w / 48 for
                // other cell sizes.
                if (cover == 'W')
                    foreach (Point tree in new Point[] { new(10, 12), new(28, 8), new(18, 28), new(34, 30) })
                        graphics.FillEllipse(trees, x * w + tree.X * w / 48, y * h + tree.Y * h / 48, w / 4, h / 4);
                if (cover == 'T')
                    foreach (Point house in new Point[] { new(8, 10), new(26, 24) })
                        graphics.FillRectangle(roofs, x * w + house.X * w / 48, y * h + house.Y * h / 48, w / 3, h / 4);
            }
        using Pen grid = new(Color.FromArgb(70, 0, 0, 0));
        // Width + 1 lines, so the outer edges of the board are drawn too.
        for (int x = 0; x <= Width; x++) graphics.DrawLine(grid, x * w, 0, x * w, Height * h);
        for (int y = 0; y <= Height; y++) graphics.DrawLine(grid, 0, y * h, Width * w, y * h);
        if (Selected is { } selected)
        {
            List<BattleAction> orders = [];
            // One list takes both kinds of order, because only Kind matters for drawing; this
            // works for a selected unit of either side.
            Orders(highlightedUnit, orders, orders);
            using SolidBrush reach = new(Color.FromArgb(90, 255, 255, 255));
            using Pen attack = new(Color.Red, 3), fire = new(Color.Orange, 3);
            foreach (BattleAction order in orders)
                if (order.Kind == enumMoveType.Move) graphics.FillRectangle(reach, order.X * w, order.Y * h, w, h);
                else if (order.Kind != enumMoveType.Stance)
                    graphics.DrawRectangle(order.Kind == enumMoveType.Attack ? attack : fire, order.X * w + 3, order.Y * h + 3, w - 6, h - 6);
            using Pen mark = new(Color.Yellow, 3);
            graphics.DrawRectangle(mark, selected.X * w + 1, selected.Y * h + 1, w - 2, h - 2);
        }
        // With units hidden, the ground and the reach of a selected unit are still drawn.
        if (showUnits)
            foreach (MapUnit unit in Units)
                if (skip == null || !skip(unit))
                    graphics.DrawImage(Sprite(unit), unit.X * w - w * .15f, unit.Y * h - h * .3f, w * 1.3f, h * 1.3f);
        graphics.Restore(state);
    }
}
