/*
 * Runs a battle between two sides, each played by a human or the computer, on the window's thread.
 * A half-turn starts in NextHalfTurn. On a human side it only refreshes the panels and waits for a
 * board click or a Unit menu choice. On a computer side it searches a copy of the map on a worker
 * task and hands the result back through BeginInvoke to ComputerMoved. Every order goes through
 * Perform, which changes the map first and then plays the animation, and the next half-turn begins
 * only when that animation ends.
 */
namespace EnglishSquares;

/// <summary>
/// The main window: joins the battlefield, the information panel and the results screen, gives
/// the human's orders and runs the computer's half-turns.
/// </summary>
sealed class MainForm : Form
{
    readonly BattlefieldView view = new() { Dock = DockStyle.Fill };
    readonly GameInformation info = new() { Dock = DockStyle.Fill };
    readonly BattleResults results;
    readonly ToolStripStatusLabel zoomStatus = new(), animationStatus = new();
    readonly ToolStripMenuItem showUnits = new("Show &units") { Checked = true, CheckOnClick = true };
    /// <summary>
    /// Replaced by each NewBattle; the menu handlers and the paint handler read whichever map is
    /// current.
    /// </summary>
    Map map;
    DateTime started;
    /// <summary>
    /// thinking is set while a search runs on the worker task; over is set by EndBattle so that the
    /// results are shown once per battle.
    /// </summary>
    bool thinking, over;
    /// <summary>
    /// Seconds taken by the last computer search, shown in the game panel; each new battle resets
    /// it.
    /// </summary>
    string thinkTime = "0.00";

    public MainForm()
    {
        ClientSize = new(1100, 700);
        StartPosition = FormStartPosition.CenterScreen;
        // The first callback hides the results screen and the second starts a new battle; the
        // lambda reads the results field only when it runs, and by then the field is set.
        results = new(() => results.Visible = false, NewBattle) { Dock = DockStyle.Fill, Visible = false };
        SplitContainer split = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2 };
        split.Panel1.Controls.Add(view);
        split.Panel2.Controls.Add(info);
        StatusStrip status = new();
        status.Items.AddRange([zoomStatus, animationStatus]);
        MenuStrip menu = new();
        ToolStripMenuItem game = new("&Game"), unit = new("&Unit"), zoom = new("&View"), options = new("&Options"), help = new("&Help");
        game.DropDownItems.Add("&New battle", null, (_, _) => NewBattle());
        game.DropDownItems.Add("E&xit", null, (_, _) => Close());
        // Each stance item keeps its stance in Tag, so the opening handler below can ask whether
        // the selected unit may take that stance now.
        foreach (stanceEnum stance in new[] { stanceEnum.Square, stanceEnum.Column, stanceEnum.Line })
            unit.DropDownItems.Add(stance.ToString(), null, (_, _) => { if (StanceOrder(stance) is { } order) Perform(order); }).Tag = stance;
        // Enabled is worked out each time the menu opens, because the selection, the side to move
        // and the busy state change between openings.
        unit.DropDownOpening += (_, _) =>
        {
            foreach (ToolStripItem item in unit.DropDownItems) item.Enabled = StanceOrder((stanceEnum)item.Tag) != null;
        };
        zoom.DropDownItems.Add("Zoom &in", null, (_, _) => view.ZoomBy(1.25));
        zoom.DropDownItems.Add("Zoom &out", null, (_, _) => view.ZoomBy(1 / 1.25));
        zoom.DropDownItems.Add("&Fit to window", null, (_, _) => view.FitBoard());
        zoom.DropDownItems.Add(showUnits);
        showUnits.CheckedChanged += (_, _) => { map.showUnits = showUnits.Checked; view.Invalidate(); };
        playerControlEnum[] controls = [playerControlEnum.Human, playerControlEnum.Computer];
        options.DropDownItems.AddRange([
            Choice("&Red player", controls, () => map.player1Control, value => map.player1Control = value),
            Choice("&Blue player", controls, () => map.player2Control, value => map.player2Control = value),
            Choice("Computer &rank", (AiRank[])Enum.GetValues(typeof(AiRank)), () => map.computerRank, value => map.computerRank = value),
            Choice("Computer &character", (enumCharacter[])Enum.GetValues(typeof(enumCharacter)), () => map.computerStance, value => map.computerStance = value),
            Choice("&Orders", (unitCommands[])Enum.GetValues(typeof(unitCommands)), () => map.commands, value => map.commands = value)]);
        help.DropDownItems.Add(new ToolStripMenuItem("&Help", null, (_, _) => GameFiles.OpenHelp(), Keys.F1));
        menu.Items.AddRange([game, unit, zoom, options, help]);
        Controls.Add(split);
        Controls.Add(results);
        Controls.Add(status);
        Controls.Add(menu);
        MainMenuStrip = menu;
        // Leaves about 320 pixels for the information panel, and FixedPanel.Panel2 keeps that
        // width when the window is resized.
        split.SplitterDistance = split.Width - 320;
        view.Paint += (_, e) => view.DrawBoard(e.Graphics, map);
        view.MouseClick += (_, e) => BoardClick(e.Location);
        // Shows Fit while the board fits the window, otherwise the scale as a whole percentage, so
        // a factor of 1.25 shows as 125 percent.
        view.ZoomChanged += (_, _) => zoomStatus.Text = view.IsFit ? "Fit" : $"{view.ScaleFactor:P0}";
        NewBattle();
    }

    /// <summary>
    /// While either one holds, clicks and stance orders are refused and NextHalfTurn starts no
    /// search.
    /// </summary>
    bool Busy => thinking || view.IsAnimatingCombat;

    bool IsComputer(playerEnum side) =>
        (side == playerEnum.Red ? map.player1Control : map.player2Control) == playerControlEnum.Computer;

    /// <summary>
    /// Whole minutes since the battle began, truncated, so 90 seconds counts as 1.
    /// </summary>
    int Minutes => (int)(DateTime.Now - started).TotalMinutes;

    /// <summary>An order of the selected own unit on a human side's half-turn, if one fits.</summary>
    BattleAction? HumanOrder(Func<BattleAction, bool> fits) =>
        Busy || over || IsComputer(map.currentPlayer) ? null
            : map.LegalActions().Where(order => order.Unit == map.highlightedUnit && fits(order))
                .OrderBy(order => order.Kind).Cast<BattleAction?>().FirstOrDefault();

    /// <summary>
    /// Null when the selected unit may not take that stance now. This disables the stance's menu
    /// item, and choosing it then does nothing.
    /// </summary>
    BattleAction? StanceOrder(stanceEnum stance) =>
        HumanOrder(order => order.Kind == enumMoveType.Stance && order.Stance == stance);

    /// <summary>
    /// Builds an option submenu with one item per enum value. Picking an item stores the value
    /// through set and saves the options. Each time the submenu opens, the tick moves to the value
    /// that get returns.
    /// </summary>
    ToolStripMenuItem Choice<T>(string text, T[] values, Func<T> get, Action<T> set) where T : struct, Enum
    {
        ToolStripMenuItem menu = new(text);
        foreach (T value in values)
            menu.DropDownItems.Add(value.ToString(), null, (_, _) => { set(value); OptionsChanged(); }).Tag = value;
        menu.DropDownOpening += (_, _) =>
        {
            foreach (ToolStripMenuItem item in menu.DropDownItems) item.Checked = item.Tag.Equals(get());
        };
        return menu;
    }

    void OptionsChanged()
    {
        // The options are written to the user's path, whose folder may not exist yet the first
        // time they are saved.
        Directory.CreateDirectory(Path.GetDirectoryName(GameFiles.UserOptionsPath));
        GameFiles.WriteXml(GameFiles.UserOptionsPath, map.WriteOptions);
        // If the side to move has just been switched to the computer, it starts thinking at once;
        // while a search is running, NextHalfTurn returns without starting another.
        NextHalfTurn();
    }

    void NewBattle()
    {
        view.CancelCombat();
        // Each battle reloads the map file from the maps folder beside the program, then applies
        // the saved options to it.
        map = Map.Load(Path.Combine(AppContext.BaseDirectory, "maps", "battle.xml"));
        map.ReadOptions(GameFiles.ReadOptionsPath);
        map.showUnits = showUnits.Checked;
        // A search still running for the old map finishes later, and ComputerMoved drops its
        // result because that map is no longer the current one.
        thinking = over = false;
        thinkTime = "0.00";
        started = DateTime.Now;
        animationStatus.Text = "";
        results.Visible = false;
        info.ClearUnitPortrait();
        view.SetBoard(map.BoardSize);
        NextHalfTurn();
    }

    void BoardClick(Point location)
    {
        // Clicks are ignored during a search or an animation, and outside the board.
        if (Busy || !view.TryGetBoardPoint(location, out Point point)) return;
        // Board pixels become a cell: with 48-pixel cells, the point (100, 50) falls in cell (2,
        // 1).
        int x = point.X / map.CellSize.Width, y = point.Y / map.CellSize.Height;
        // A cell where the selected unit can move, attack or fire carries out that order; stance
        // orders are left to the Unit menu. When several orders fit one cell, such as an attack
        // and a fire at the same adjacent enemy, the one with the lowest Kind value is taken.
        if (HumanOrder(order => order.Kind != enumMoveType.Stance && order.X == x && order.Y == y) is { } chosen)
        {
            Perform(chosen);
            return;
        }
        // Any other click selects the unit on that cell, of either side, or clears the selection
        // on an empty cell.
        map.Select(x, y);
        if (map.highlightedUnit >= 0) info.SelectTab(1); else info.ClearUnitPortrait();
        info.UpdateUnit(map);
        view.Invalidate();
    }

    /// <summary>Carries out an order, then plays it before the next half-turn begins.</summary>
    void Perform(BattleAction order)
    {
        // Positions and sprites are read before Execute, because Execute moves units, changes
        // stances and removes destroyed units from the list.
        MapUnit unit = map.Units[order.Unit], target = order.Target >= 0 ? map.Units[order.Target] : null;
        Point from = new(unit.X, unit.Y), to = new(order.X, order.Y);
        Image unitSprite = Map.Sprite(unit), targetSprite = target == null ? null : Map.Sprite(target);
        map.Execute(order);
        BattleAnimation animation;
        if (target == null)
            animation = new(from, to, BattleAnimation.Effect.Movement, [],
                [new(unit, from, new(unit.X, unit.Y), Map.Sprite(unit), 0, order.Kind == enumMoveType.Move ? .5f : .3f)]);
        else
        {
            // The effect depends on the order and the attacker's arm: fire is cannon for artillery
            // and musket otherwise, and an attack is a cavalry charge for cavalry and melee
            // otherwise.
            BattleAnimation.Effect effect = order.Kind == enumMoveType.Fire
                ? unit.Type == unitEnum.Artillery ? BattleAnimation.Effect.Cannon : BattleAnimation.Effect.Musket
                : unit.Type == unitEnum.Cavalry ? BattleAnimation.Effect.Cavalry : BattleAnimation.Effect.Melee;
            List<BattleAnimation.FallenUnit> fallen = [];
            List<BattleAnimation.MovingUnit> moving = [];
            // The advance and the fall-back start at impact, from the cells the units held.
            foreach ((MapUnit fighter, Point cell, Image sprite) in new[] { (unit, from, unitSprite), (target, to, targetSprite) })
                if (!map.Units.Contains(fighter)) fallen.Add(new(cell, sprite));
                else if (fighter.X != cell.X || fighter.Y != cell.Y)
                    moving.Add(new(fighter, cell, new(fighter.X, fighter.Y), Map.Sprite(fighter), BattleAnimation.ImpactSeconds(effect), .45f));
            animation = new(from, to, effect, [.. fallen], [.. moving]);
        }
        animationStatus.Text = animation.Status;
        // The callback runs when the animation ends, and only then does the next half-turn begin,
        // so a computer reply waits until the last order has finished playing.
        view.PlayCombat(animation, () =>
        {
            animationStatus.Text = "";
            NextHalfTurn();
        });
        // The panels already show the state after the order while the order is still being
        // animated.
        UpdatePanels();
    }

    void NextHalfTurn()
    {
        // This check comes first, so a finished battle shows its result instead of starting a
        // search; the over flag keeps EndBattle to a single call.
        if (map.GameOver && !over) EndBattle();
        if (over || thinking || view.IsAnimatingCombat || !IsComputer(map.currentPlayer))
        {
            UpdatePanels();
            return;
        }
        // The flag is set before the task starts, so a click or an options change in the meantime
        // cannot start a second search.
        thinking = true;
        map.AiMoveStatus = "Thinking…";
        UpdatePanels();
        // The search works on a copy, so the map on screen does not change while it is painted;
        // searched records which battle the result belongs to.
        Map searched = map, copy = map.Copy();
        // The search runs off the window's thread, so the window stays responsive and repaints.
        Task.Run(() =>
        {
            AiSearchResult result = Ai.Search(copy);
            BeginInvoke((Action)(() => ComputerMoved(searched, result)));
        });
    }

    void ComputerMoved(Map searched, AiSearchResult result)
    {
        // A new battle started while the computer thought drops its result.
        if (searched != map) return;
        thinking = false;
        // The Options menu may have handed this side to a human during the search; the result is
        // then dropped and the half-turn waits for the human.
        if (!IsComputer(map.currentPlayer))
        {
            map.AiMoveStatus = "";
            NextHalfTurn();
            return;
        }
        thinkTime = (result.Milliseconds / 1000).ToString("0.00");
        Ai.Record(map, result);
        // A search that finds no move passes the half-turn, and NextHalfTurn then serves the other
        // side.
        if (result.Move is { } order) Perform(order);
        else
        {
            map.Pass();
            NextHalfTurn();
        }
    }

    void UpdatePanels()
    {
        Text = map.mapTitle;
        string side = map.currentPlayer == playerEnum.Red ? $"Red ({map.player1Name})" : $"Blue ({map.player2Name})";
        string heading = over ? $"Battle over: {map.Winner} has won"
            : IsComputer(map.currentPlayer) ? $"Turn {map.Turn} · {side}: the computer gives its order"
            : $"Turn {map.Turn} · {side}: select a unit, then click where it moves, attacks or fires";
        info.UpdateGame(map, map.Turn, Minutes, thinkTime, heading);
        info.UpdateUnit(map);
        info.UpdateBattle(map);
        view.Invalidate();
    }

    void EndBattle()
    {
        over = true;
        playerEnum winner = map.Winner, loser = winner == playerEnum.Red ? playerEnum.Blue : playerEnum.Red;
        // These flags record whether a human is on the winning side and on the losing side. With
        // one human, the outcome is told from that side as Victory or Defeat. With two humans or
        // two computers, it is just the winning colour, for example "Red wins".
        bool celebrate = !IsComputer(winner), defeated = !IsComputer(loser);
        string commander = winner == playerEnum.Red ? map.player1Name : map.player2Name;
        string outcome = celebrate == defeated ? $"{winner} wins" : celebrate ? "Victory" : "Defeat";
        results.SetResult(outcome, $"{commander} ({winner}) holds the field", map, map.Turn, Minutes, celebrate, defeated);
        results.Visible = true;
        results.BringToFront();
    }
}
