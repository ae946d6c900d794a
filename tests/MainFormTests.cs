using System.Diagnostics;
using System.Reflection;

namespace EnglishSquares;

public class MainFormTests
{
    /// <summary>
    /// Walks the whole control tree depth first, each parent before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    static void Until(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Pumps the message loop while waiting so work posted to the form's thread can run. After
        // 30 seconds the assert below fails the test.
        while (!done() && clock.Elapsed.TotalSeconds < 30)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    /// <summary>A left click on the centre of a cell, as the view receives it.</summary>
    static void Click(BattlefieldView view, int x, int y)
    {
        double scale = view.ScaleFactor;
        // The 14 by 10 board of 48-pixel cells is centred and clamped at the edge. At scale 1 in
        // an 800 wide view, left is (800 - 672) / 2 = 64, so column 2 is clicked at 64 + 2.5 * 48
        // = 184.
        int left = Math.Max(0, (view.ClientSize.Width - (int)(14 * 48 * scale)) / 2), top = Math.Max(0, (view.ClientSize.Height - (int)(10 * 48 * scale)) / 2);
        // OnMouseClick is protected, so reflection raises it the way a real click reaches the
        // view.
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view,
            [new MouseEventArgs(MouseButtons.Left, 1, left + (int)((x + .5) * 48 * scale), top + (int)((y + .5) * 48 * scale), 0)]);
    }

    [Fact]
    public void ClickedOrdersArePlayedTheComputerAnswersAndAnOptionHoldsAfterARestart()
    {
        // The user's options are set aside and removed, so the first game starts from the shipped
        // defaults.
        string saved = File.Exists(GameFiles.UserOptionsPath) ? File.ReadAllText(GameFiles.UserOptionsPath) : null;
        File.Delete(GameFiles.UserOptionsPath);
        try
        {
            // With Blue run by the computer, its reply carries play into turn 2. Once Blue is
            // human, play waits on Blue in turn 1.
            foreach (string expected in new[] { "Turn 2 · Red (General Ashford): select a unit", "Turn 1 · Blue (Marshal Delaunay): select a unit" })
            {
                using MainForm form = new();
                form.Show();
                BattlefieldView view = All(form).OfType<BattlefieldView>().Single();
                Label heading = All(form).OfType<Label>().Single(label => label.AccessibleName == "Turn status");
                Assert.Equal("The Battle of Millbrook Ridge", form.Text);
                Click(view, 2, 2);
                Click(view, 3, 3);
                Until(() => heading.Text.StartsWith(expected));
                // The first game sets Blue to Human from the menu; the second starts with it.
                ToolStripMenuItem options = (ToolStripMenuItem)form.MainMenuStrip.Items[3], blue = (ToolStripMenuItem)options.DropDownItems[1];
                // The menu is found by position, so reordering the Options menu or the Blue
                // submenu breaks this lookup.
                blue.DropDownItems[0].PerformClick();
            }
        }
        finally
        {
            // Restores the user's file, or leaves none if there was none before.
            File.Delete(GameFiles.UserOptionsPath);
            if (saved != null) File.WriteAllText(GameFiles.UserOptionsPath, saved);
        }
    }
}
