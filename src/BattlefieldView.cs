/*
 * Draws a fixed-size board image inside a scrollable panel, either scaled to fit the client area
 * or at a manual zoom, and maps mouse points back to board pixels. Scale, centring and scroll
 * offset all come from BoardBounds, so painting, hit testing and zooming always agree. A combat
 * animation can be played over the board: a 25 ms timer repaints until it finishes, then the
 * completion callback runs once. ZoomChanged is raised whenever the effective scale may have
 * changed.
 */
namespace EnglishSquares;

internal sealed class BattlefieldView : Panel
{
    public event EventHandler ZoomChanged;
    private Size boardSize;
    private double manualScale = 1.0;
    private bool fit = true;
    private BattleAnimation combat;
    private Action combatComplete;
    private readonly Timer combatTimer = new() { Interval = 25 };

    public BattlefieldView()
    {
        BackColor = SystemColors.ControlDarkDark;
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.StandardDoubleClick, true);
        TabStop = true;
        combatTimer.Tick += (_, _) => AdvanceCombat();
    }

    public bool IsAnimatingCombat => combat != null;

    public string AnimationStatus => combat?.Status;

    /// <summary>
    /// In fit mode the smaller of the two ratios is used so the whole board is visible. For
    /// example, a client of 800×600 and a board of 1600×800 gives min(0.5, 0.75) = 0.5. The result
    /// is never below 0.01.
    /// </summary>
    public double ScaleFactor => fit && !boardSize.IsEmpty
        ? Math.Max(0.01, Math.Min((double)ClientSize.Width / boardSize.Width,
            (double)ClientSize.Height / boardSize.Height))
        : manualScale;

    public bool IsFit => fit;

    private Rectangle BoardBounds
    {
        get
        {
            Size scaled = ScaledSize;
            // The board is centred when it is smaller than the client. When it is larger, the
            // AutoScrollPosition getter, which is zero or negative, shifts it by the scroll
            // offset.
            int x = Math.Max(0, (ClientSize.Width - scaled.Width) / 2) + AutoScrollPosition.X;
            int y = Math.Max(0, (ClientSize.Height - scaled.Height) / 2) + AutoScrollPosition.Y;
            return new Rectangle(x, y, scaled.Width, scaled.Height);
        }
    }

    /// <summary>
    /// Sizes are truncated and kept at least 1 pixel, so the division in TryGetBoardPoint never
    /// divides by zero.
    /// </summary>
    private Size ScaledSize => boardSize.IsEmpty ? Size.Empty : new Size(
        Math.Max(1, (int)(boardSize.Width * ScaleFactor)),
        Math.Max(1, (int)(boardSize.Height * ScaleFactor)));

    public void SetBoard(Size size)
    {
        boardSize = size;
        FitBoard();
    }

    public void FitBoard()
    {
        fit = true;
        // The scroll position and minimum size are reset before AutoScroll is turned off, so no
        // stale offset stays in BoardBounds.
        AutoScrollPosition = Point.Empty;
        AutoScrollMinSize = Size.Empty;
        AutoScroll = false;
        Invalidate();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ZoomBy(double factor)
    {
        ZoomBy(factor, new Point(ClientSize.Width / 2, ClientSize.Height / 2));
    }

    private void ZoomBy(double factor, Point anchor)
    {
        if (boardSize.IsEmpty) return;
        Rectangle bounds = BoardBounds;
        // Records where the anchor falls on the board as a fraction from 0 to 1, so the same board
        // point can be kept under the anchor after rescaling.
        double focusX = Math.Clamp((double)(anchor.X - bounds.Left) / bounds.Width, 0, 1);
        double focusY = Math.Clamp((double)(anchor.Y - bounds.Top) / bounds.Height, 0, 1);
        // Starts from the effective scale, so the first zoom out of fit mode continues from the
        // fitted scale. The result is clamped to 0.05–5.
        manualScale = Math.Clamp(ScaleFactor * factor, 0.05, 5.0);
        fit = false;
        AutoScroll = true;
        Size scaled = ScaledSize;
        AutoScrollMinSize = scaled;
        // Scrolls so the focus point lands at the anchor. For example, focus 0.5 on a width of
        // 2000 with the anchor at 400 gives a scroll of 600; negative values become 0.
        AutoScrollPosition = new Point(
            Math.Max(0, (int)(focusX * scaled.Width) - anchor.X),
            Math.Max(0, (int)(focusY * scaled.Height) - anchor.Y));
        Invalidate();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool TryGetBoardPoint(Point clientPoint, out Point boardPoint)
    {
        Rectangle bounds = BoardBounds;
        if (!bounds.Contains(clientPoint))
        {
            boardPoint = Point.Empty;
            return false;
        }
        // Uses long so multiplying the offset by the board size cannot overflow int.
        boardPoint = new Point((int)((long)(clientPoint.X - bounds.Left) * boardSize.Width / bounds.Width),
                               (int)((long)(clientPoint.Y - bounds.Top) * boardSize.Height / bounds.Height));
        return true;
    }

    public void DrawBoard(Graphics graphics, Map map)
    {
        Rectangle bounds = BoardBounds;
        if (bounds.IsEmpty) return;
        // Nearest-neighbour sampling with a half-pixel offset keeps scaled board pixels sharp.
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        // Reads the animation and its time once, so the map and the overlay draw the same frame.
        // The predicate lets the animation hide the units it draws itself.
        BattleAnimation animation = combat;
        float seconds = animation?.ElapsedSeconds ?? 0f;
        map.drawMapWindow(graphics, bounds, new Rectangle(Point.Empty, boardSize),
            animation == null ? null : unit => animation.ReplacesUnit(unit, seconds));
        // Cell size is converted into screen pixels at the current scale for the overlay.
        animation?.DrawFrame(graphics, bounds, (float)map.CellSize.Width * bounds.Width / boardSize.Width,
            (float)map.CellSize.Height * bounds.Height / boardSize.Height, map.showUnits, seconds);
    }

    public void PlayCombat(BattleAnimation animation, Action complete)
    {
        // Starting a new animation replaces any running one and its callback without calling that
        // callback.
        combat = animation;
        combatComplete = complete;
        animation.Start();
        combatTimer.Start();
        Invalidate();
    }

    public void CancelCombat()
    {
        combatTimer.Stop();
        combat = null;
        combatComplete = null;
        Invalidate();
    }

    private void AdvanceCombat()
    {
        if (combat == null) return;
        if (!combat.Finished)
        {
            Invalidate();
            return;
        }
        // The callback is taken before CancelCombat clears it and runs after the state is reset,
        // so it can start another animation.
        Action complete = combatComplete;
        CancelCombat();
        complete?.Invoke();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stops the timer and drops the callback before the timer is disposed, so no tick runs
            // on a disposed view.
            CancelCombat();
            combatTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Takes focus on click so keyboard input reaches this selectable panel.
        Focus();
        base.OnMouseDown(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if ((ModifierKeys & Keys.Control) == 0) { base.OnMouseWheel(e); return; }
        // One wheel notch (delta 120) zooms by 1.25, and a notch in the other direction zooms by
        // 0.8. Marking the event handled stops it from also scrolling.
        ZoomBy(Math.Pow(1.25, e.Delta / 120.0), e.Location);
        if (e is HandledMouseEventArgs handled) handled.Handled = true;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // In fit mode the scale depends on the client size, so listeners are told it may have
        // changed.
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnScroll(ScrollEventArgs e)
    {
        base.OnScroll(e);
        // BoardBounds depends on the scroll position, so the board must be repainted.
        Invalidate();
    }
}
