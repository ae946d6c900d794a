/*
 * A WinForms control that paints a town image under a translucent dark veil and overlays a small
 * fire-and-smoke simulation scaled up to fill the control. While the control is visible, a timer
 * ticks roughly every 33 ms and calls Advance, which steps heat, smoke and embers into a pixel
 * array and copies it into the overlay bitmap; Invalidate then makes OnPaint draw that bitmap.
 * Becoming visible resets the simulation and runs it ahead before the timer starts, and hiding
 * stops the timer.
 */
namespace EnglishSquares;

internal sealed class DefeatFire : Control {
    private const int Columns = 176;
    private const int Rows = 88;
    /// <summary>
    /// Maps integer heat 0..255 to an ARGB value, so heat is always clamped to that range before it
    /// is used as an index.
    /// </summary>
    private static readonly int[] FlamePalette = CreatePalette();

    /// <summary>
    /// Ember is a struct, so a changed copy must be written back into the list.
    /// </summary>
    private struct Ember(float x, float y, float drift, float rise, int life) {
        public float X = x, Y = y;
        public readonly float Drift = drift;
        public float Rise = rise;
        public int Life = life;
    }

    private Image? town;
    private int frame;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 33 };
    private readonly Bitmap overlay = new(Columns, Rows, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    private readonly int[] pixels = new int[Columns * Rows];
    private readonly List<Ember> embers = [];
    /// <summary>
    /// Each step reads the current arrays and writes the next ones, then swaps them, so every cell
    /// sees only the previous frame.
    /// </summary>
    private float[] heat = new float[Columns * Rows], nextHeat = new float[Columns * Rows];
    private float[] smoke = new float[Columns * Rows], nextSmoke = new float[Columns * Rows];

    public DefeatFire() {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(44, 36, 34);
        timer.Tick += (_, _) => { Advance(); Invalidate(); };
    }

    protected override void OnVisibleChanged(EventArgs e) {
        base.OnVisibleChanged(e);
        if (Disposing || IsDisposed) return;
        if (!Visible) { timer.Stop(); return; }
        var imagePath = Path.Combine(AppContext.BaseDirectory, "images\\TownRemastered.png");
        if (town is null && File.Exists(imagePath)) town = Image.FromFile(imagePath);
        Array.Clear(heat);
        Array.Clear(smoke);
        embers.Clear();
        // A random starting frame shifts the phase of every sine pattern each time the control is
        // shown.
        frame = Random.Shared.Next(1000);
        // Forty steps let the flames rise before the first paint.
        for (var i = 0; i < 40; i++) Advance();
        timer.Start();
    }

    private void Advance() {
        ++frame;
        var random = Random.Shared;

        const int lastRow = (Rows - 1) * Columns;
        var gust = MathF.Sin(frame * 0.045f);
        for (var x = 0; x < Columns; x++) {
            var pattern = MathF.Sin(x * 0.12f + frame * 0.051f) * MathF.Cos(x * 0.054f - frame * 0.019f);
            // With noise the sum lies between 95 and 299 before clamping; for example, pattern -1
            // with noise 0 gives 95.
            nextHeat[lastRow + x] = Math.Clamp(163 + 68 * pattern + 68 * random.NextSingle(), 0f, 255f);
            nextSmoke[lastRow + x] = 0;
            pixels[lastRow + x] = FlamePalette[(int)nextHeat[lastRow + x]];
        }

        // The loop runs bottom to top and reads only the old arrays, one and two rows below; for
        // row Rows-2 the second row is clamped to the last row.
        for (var row = Rows - 2; row >= 0; row--) {
            var here = row * Columns;
            var below = here + Columns;
            var further = Math.Min(row + 2, Rows - 1) * Columns;
            for (var x = 0; x < Columns; x++) {
                var at = here + x;
                // The source column shifts by 0 or 1 against the gust's sign, so a positive gust
                // pulls heat from x-1 and the flames lean right.
                var source = Math.Clamp(x - Math.Sign(gust) * random.Next(2), 0, Columns - 1);
                var left = Math.Max(0, source - 1);
                var right = Math.Min(Columns - 1, source + 1);
                // These are five weights, so when all are 200 the blend stays 200, and cooling
                // then subtracts between 0.5 and 11.5.
                var blended = (heat[below + left] + 2 * heat[below + source] + heat[below + right] + heat[further + source]) / 5;
                var rise = 3 + 6 * random.NextSingle() + 2.5f * MathF.Sin(x * 0.14f + frame * 0.047f);
                var temperature = Math.Clamp(blended - rise, 0f, 255f);
                nextHeat[at] = temperature;
                // The weights sum to 5 × 0.198 = 0.99, so smoke spreads and loses about 1% a step.
                var softenedSmoke = (smoke[below + left] + 2 * smoke[below + source] + smoke[below + right] + smoke[at]) * 0.198f;
                // Fresh puffs appear only over cooling flame tips.
                if (temperature is > 10f and < 66f && random.NextSingle() < 0.22f) softenedSmoke += 27 * random.NextSingle();
                nextSmoke[at] = Math.Min(125f, softenedSmoke);
                // Smoke fades out over the top 11 rows, with row 0 fully transparent.
                var alpha = (int)(nextSmoke[at] * Math.Min(1f, row / 11f));
                pixels[at] = temperature > 12 ? FlamePalette[(int)temperature] : alpha << 24 | 0x39_36_3A;
            }
        }

        (heat, nextHeat) = (nextHeat, heat);
        (smoke, nextSmoke) = (nextSmoke, smoke);

        for (var i = 0; i < random.Next(1, 5); i++)
            embers.Add(new(random.Next(Columns), Rows - random.Next(8, 22), random.NextSingle() - .5f, -.55f - 1.3f * random.NextSingle(), random.Next(18, 56)));
        for (var e = embers.Count - 1; e >= 0; e--) {
            var ember = embers[e];
            ember.X += ember.Drift + gust * .38f;
            ember.Y += ember.Rise;
            ember.Rise += .017f;
            // Removing an ember once it leaves the grid keeps the pixel index on the next lines in
            // range.
            if (--ember.Life <= 0 || ember.X is < 0 or >= Columns || ember.Y is < 0 or >= Rows) embers.RemoveAt(e);
            else {
                embers[e] = ember;
                // Alpha is Life×14, capped at 255, so an ember fades over its last 18 steps.
                pixels[(int)ember.Y * Columns + (int)ember.X] = Math.Min(255, ember.Life * 14) << 24 | 0xFF_E2_8C;
            }
        }

        // A width of 176 at four bytes per pixel leaves no row padding, so one flat copy fills the
        // bitmap.
        var data = overlay.LockBits(new Rectangle(0, 0, Columns, Rows), System.Drawing.Imaging.ImageLockMode.WriteOnly, overlay.PixelFormat);
        try { System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length); }
        finally { overlay.UnlockBits(data); }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (town is not null) {
            // Taking the larger ratio covers the whole control, and the centred offsets crop any
            // overflow equally.
            var scale = Math.Max((float)Width / town.Width, (float)Height / town.Height);
            var width = town.Width * scale;
            var height = town.Height * scale;
            e.Graphics.DrawImage(town, (Width - width) / 2f, (Height - height) / 2f, width, height);
        }
        using var veil = new SolidBrush(Color.FromArgb(100, 0x23, 0x13, 0x12));
        e.Graphics.FillRectangle(veil, ClientRectangle);
        // Nearest-neighbour scaling keeps each simulation cell a sharp block, and the half-pixel
        // offset lines the blocks up with the control's edges.
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        e.Graphics.DrawImage(overlay, ClientRectangle);
    }

    private static int[] CreatePalette() {
        Color[] stops = [Color.FromArgb(0, 75, 15, 12), Color.FromArgb(126, 150, 32, 10), Color.FromArgb(216, 232, 60, 14),
            Color.FromArgb(250, 255, 141, 24), Color.FromArgb(255, 255, 228, 112), Color.FromArgb(255, 255, 252, 222)];
        var colors = new int[256];
        for (var i = 0; i < colors.Length; i++) {
            // For i=128 the position is 2.5, halfway between stops 2 and 3; the position peaks at
            // 255×5/256≈4.98, so index+1 never passes the last stop.
            var position = i * (stops.Length - 1) / (float)colors.Length;
            var index = (int)position;
            var fraction = position - index;
            int Blend(int first, int second) => (int)(first + (second - first) * fraction);
            var first = stops[index];
            var second = stops[index + 1];
            colors[i] = Color.FromArgb(Blend(first.A, second.A), Blend(first.R, second.R), Blend(first.G, second.G), Blend(first.B, second.B)).ToArgb();
        }
        return colors;
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            timer.Dispose();
            overlay.Dispose();
            town?.Dispose();
        }
        base.Dispose(disposing);
    }
}
