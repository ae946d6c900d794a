/*
 * A tabbed WinForms panel showing game state: a turn-status heading, a Game tab with both players'
 * statistics and the last AI search, a Unit tab with the highlighted unit's portrait and figures,
 * and a Battle tab listing history newest first above the selected entry's details. Callers push
 * state through UpdateGame, UpdateUnit and UpdateBattle, each reading fields from a Map.
 * UpdateBattle remembers the map and newest entry it last drew so repeated calls without new
 * history cost nothing.
 */
using System.Windows.Forms;

namespace EnglishSquares;

sealed record BattleHistoryEntry(string Title, string Details);

sealed class GameInformation : UserControl
{
    readonly TabControl tabs;
    readonly Label heading, game, unit;
    readonly ListBox battleList;
    readonly TextBox battleDetails;
    /// <summary>
    /// Together with historyMap, records by reference what the battle list was last built from.
    /// </summary>
    BattleHistoryEntry? latestBattle;
    Map? historyMap;
    readonly PictureBox unitPortrait;

    public GameInformation()
    {
        tabs = new() { Dock = DockStyle.Fill };
        heading = new() { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleLeft, Padding = new(8, 0, 0, 0), AutoEllipsis = true, AccessibleName = "Turn status" };
        battleList = new() { Dock = DockStyle.Fill, HorizontalScrollbar = true, DisplayMember = nameof(BattleHistoryEntry.Title), AccessibleName = "Recent battles and bot turns" };
        battleDetails = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window, AccessibleName = "Battle and bot search details" };
        unitPortrait = new() { SizeMode = PictureBoxSizeMode.Zoom, Size = new(144, 144) };
        // Tabs are added in order Game, Unit, then Battle, so SelectTab indexes 0, 1 and 2 in that
        // order.
        game = AddTab("Game"); unit = AddTab("Unit", unitPortrait);
        TableLayoutPanel battlePage = new() { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        battlePage.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
        battlePage.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
        battlePage.Controls.Add(battleList, 0, 0); battlePage.Controls.Add(battleDetails, 0, 1);
        TabPage history = new("Battle") { BackColor = SystemColors.Window };
        history.Controls.Add(battlePage);
        tabs.TabPages.Add(history);
        battleList.SelectedIndexChanged += (_, _) => ShowBattleDetails();
        // The heading is added after the tab control, so WinForms docks it to the top first and
        // the filled tab control takes the space below it.
        Controls.Add(tabs); Controls.Add(heading);
    }

    public void SelectTab(int index) => tabs.SelectedIndex = index;

    public void UpdateGame(Map map, int turns, int minutes, string thinkTime, string turnStatus)
    {
        heading.Text = turnStatus;
        game.Text = $"{map.mapTitle?.Trim()}\n\n{map.player1Name}\nStrength {map.player1Strength}   ·   Units {map.player1Units}\n" +
            $"Victories {map.player1Battles}   ·   Lost {map.player1DeadUnits}\n\n{map.player2Name}\nStrength {map.player2Strength}   ·   Units {map.player2Units}\n" +
            $"Victories {map.player2Battles}   ·   Lost {map.player2DeadUnits}\n\n" +
            $"Turns {turns}   ·   {minutes} min\nAI {map.computerRank} · {map.computerStance}\n" +
            $"Last search {thinkTime} s · {map.movesConsidered:N0} nodes\n" +
            $"Lookahead {map.AiCompletedDepth}/{map.lookaheadMoves} half-turns\n" +
            (map.AiMoveStatus.Length > 0 ? map.AiMoveStatus + "\n" : "") +
            $"Last evaluation {map.lastWeightBefore1} / {map.lastWeightBefore2}";
    }

    public void ClearUnitPortrait() => unitPortrait.Image = null;

    public void UpdateUnit(Map map)
    {
        unitPortrait.Image = map.highlightedUnit < 0 ? null : map.unitImage;
        unitPortrait.Visible = unitPortrait.Image != null;
        // The text label moves below the portrait when one is shown, and back to the top when it
        // is hidden.
        unit.Top = unitPortrait.Image != null ? unitPortrait.Bottom : 0;
        unit.Text = map.highlightedUnit < 0 ? "Select a unit on the battlefield." :
            $"{map.unitDescription}\n{map.currentPlayerName}\n{map.unitType} · {map.unitStance}\n\n" +
            $"Strength {map.unitStrength}\nMorale {map.unitMorale}\nSupport {map.unitSupport}\n" +
            $"Training {map.unitTraining}\nBattles won {map.unitBattlesWon}\nPosition {map.unitX}, {map.unitY}{map.SelectedCover}";
    }

    public void UpdateBattle(Map map)
    {
        var results = map.BattleHistory;
        BattleHistoryEntry? newest = results.Count == 0 ? null : results[^1];
        // No new entry on the same map means the list already matches, so it is not rebuilt.
        if (ReferenceEquals(map, historyMap) && ReferenceEquals(newest, latestBattle)) return;
        // BeginUpdate keeps the list from drawing while it is rebuilt. A selected older
        // entry stays selected; otherwise the newest row is selected.
        BattleHistoryEntry? selected = ReferenceEquals(map, historyMap) && battleList.SelectedIndex > 0
            ? battleList.SelectedItem as BattleHistoryEntry : null;
        historyMap = map; latestBattle = newest;
        battleList.BeginUpdate(); battleList.Items.Clear();
        int selectedRow = 0;
        // Walking backwards puts the newest entry in row 0; history A, B, C becomes rows C, B, A.
        for (int i = results.Count - 1; i >= 0; i--)
        {
            int row = battleList.Items.Add(results[i]);
            if (ReferenceEquals(selected, results[i])) selectedRow = row;
        }
        // Setting SelectedIndex raises SelectedIndexChanged. The explicit ShowBattleDetails call
        // after EndUpdate still covers an empty history, where no row is selected and the
        // placeholder text is shown.
        if (results.Count > 0) battleList.SelectedIndex = selectedRow;
        battleList.EndUpdate(); ShowBattleDetails();
    }

    void ShowBattleDetails()
    {
        string text = (battleList.SelectedItem as BattleHistoryEntry)?.Details ??
            "Combat results and bot turns will appear here as the game progresses.";
        battleDetails.Text = text.ReplaceLineEndings(Environment.NewLine);
        // Moves the caret to the start and scrolls there, so each entry's details are shown from
        // the top.
        battleDetails.Select(0, 0); battleDetails.ScrollToCaret();
    }

    Label AddTab(string title, PictureBox? portrait = null)
    {
        TabPage page = new(title) { BackColor = SystemColors.Window, AutoScroll = true };
        Label label = new() { AutoSize = true, Margin = Padding.Empty, Padding = new(9), UseMnemonic = false };
        page.Controls.Add(label);
        if (portrait != null) { portrait.Location = new(8, 8); portrait.Visible = false; page.Controls.Add(portrait); }
        // Limiting the label's width to the page width, less a vertical scrollbar, makes long text
        // wrap instead of widening the page. Math.Max keeps the width at least 1 on a very narrow
        // page, and a height of 0 leaves the height unlimited.
        page.ClientSizeChanged += (_, _) => label.MaximumSize = new(Math.Max(1, page.ClientSize.Width - SystemInformation.VerticalScrollBarWidth), 0);
        tabs.TabPages.Add(page);
        return label;
    }
}
