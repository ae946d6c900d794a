/*
 * Shows the end-of-battle screen. The constructor builds a one-column layout with an artwork
 * panel, a title, a summary and two buttons, and each button calls back into the caller through
 * the delegate it was given. SetResult can be called at any time after construction to fill in the
 * text and choose which animation is shown. The control owns the bold title font and releases it
 * when it is disposed.
 */
namespace EnglishSquares;

internal sealed class BattleResults : UserControl
{
    private readonly Label title;
    private readonly Label summary;
    private readonly Font titleFont;
    private readonly DefeatFire fire;
    private readonly VictoryFireworks fireworks;
    private readonly Panel artwork;

    public BattleResults(Action review, Action newBattle)
    {
        BackColor = SystemColors.Window;
        ForeColor = SystemColors.WindowText;
        titleFont = new Font(Font.FontFamily, 26, FontStyle.Bold);
        // UseMnemonic is off so an ampersand in the outcome text shows as written.
        title = new Label { Font = titleFont, AutoSize = true, Anchor = AnchorStyles.None, UseMnemonic = false, AccessibleName = "Battle outcome" };
        summary = new Label { AutoSize = true, Anchor = AnchorStyles.None, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(12, 16, 12, 20), UseMnemonic = false };
        artwork = new Panel { Dock = DockStyle.Fill, Visible = false };
        fire = new DefeatFire { Dock = DockStyle.Fill, Visible = false };
        fireworks = new VictoryFireworks { Dock = DockStyle.Fill, Visible = false };
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(16)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The first and last rows split the leftover height equally, so the three auto-sized rows
        // in between sit centred vertically; the artwork fills the top half.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle());
        layout.RowStyles.Add(new RowStyle());
        layout.RowStyles.Add(new RowStyle());
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        // Caps the summary width so long lines wrap inside the layout, and a height of 0 leaves
        // the height free. For example, a client width of 400 minus 32 of padding and 24 of margin
        // gives 344; Math.Max keeps the width at least 1 when the layout is very narrow.
        layout.ClientSizeChanged += (_, _) => summary.MaximumSize = new Size(Math.Max(1, layout.ClientSize.Width - layout.Padding.Horizontal - summary.Margin.Horizontal), 0);
        FlowLayoutPanel buttons = new() { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.None };
        Button reviewButton = new() { Text = "Review battlefield", AutoSize = true }, newButton = new() { Text = "New battle", AutoSize = true };
        reviewButton.Click += (_, _) => review();
        newButton.Click += (_, _) => newBattle();
        buttons.Controls.Add(reviewButton);
        buttons.Controls.Add(newButton);
        artwork.Controls.Add(fireworks);
        // Both animations fill the same panel, and SetResult decides which of them is visible.
        artwork.Controls.Add(fire);
        layout.Controls.Add(artwork, 0, 0);
        layout.Controls.Add(title, 0, 1);
        layout.Controls.Add(summary, 0, 2);
        layout.Controls.Add(buttons, 0, 3);
        Controls.Add(layout);
    }

    public void SetResult(string outcome, string winner, Map map, int turns, int minutes, bool celebrate, bool defeated)
    {
        title.Text = outcome;
        fireworks.Visible = celebrate;
        fire.Visible = defeated;
        // The artwork row stays hidden unless one of the two animations is showing.
        artwork.Visible = celebrate || defeated;
        // A null map title gives an empty first line.
        summary.Text = $"{map.mapTitle?.Trim()}\n{winner}\n\n" +
                       $"{map.player1Name} · {map.player1Units} units remaining\n" +
                       $"{map.player2Name} · {map.player2Units} units remaining\n\n" +
                       $"{turns} turns · {minutes} min";
    }

    /// <summary>
    /// The title label uses this font, and the font was created in this class, so it is disposed
    /// here after the controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
            titleFont.Dispose();
    }
}
