/*
 * Animates fireworks over an optional town picture inside a WinForms control. Becoming visible
 * loads the picture once, clears all bursts, restarts the stopwatch and starts a timer of about 30
 * ticks a second. Each tick drops bursts older than 3.5 s, launches a new one once its random
 * delay has passed, and requests a repaint. Painting draws the picture scaled to cover the
 * control, darkens it, then draws every burst at its own age: first a rising rocket, then a flash
 * and sparks that spread under drag and fall under gravity. Hiding the control stops the timer and
 * the stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace EnglishSquares;

internal sealed class VictoryFireworks : Control
{
    /// <summary>
    /// Each burst takes one of these at random.
    /// </summary>
    private static readonly Color[] Colors =
    [
        Color.Gold,
        Color.DeepSkyBlue,
        Color.HotPink,
        Color.SpringGreen,
        Color.OrangeRed,
        Color.Violet
    ];

    /// <summary>
    /// Bursts are painted in list order, so later launches draw on top of earlier ones.
    /// </summary>
    private readonly List<Burst> bursts = [];
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 33 };
    private readonly System.Diagnostics.Stopwatch animation = new();
    /// <summary>
    /// Stays null if the file is missing, and then only the dark overlay is drawn.
    /// </summary>
    private Image? town;
    /// <summary>
    /// Stopwatch seconds at which the next burst is due; resetting it to 0 makes the first tick
    /// launch at once.
    /// </summary>
    private double nextLaunch;

    public VictoryFireworks()
    {
        // The control repaints every tick, and positions scale with its size, so it needs double
        // buffering and a full redraw on resize.
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.MidnightBlue;
        timer.Tick += (_, _) => AdvanceAnimation();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            string townPath = Path.Combine(AppContext.BaseDirectory, "images", "TownRemastered.png");
            if (town is null && File.Exists(townPath))
            {
                town = Image.FromFile(townPath);
            }
            bursts.Clear();
            nextLaunch = 0;
            animation.Restart();
            // Called directly so the first burst appears at once instead of one tick later.
            AdvanceAnimation();
            timer.Start();
        }
        else
        {
            timer.Stop();
            animation.Stop();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (ClientSize.Width < 1 || ClientSize.Height < 1)
        {
            return;
        }

        Graphics graphics = e.Graphics;
        if (town is not null)
        {
            // The larger ratio makes the picture cover the control, with the overflow cropped
            // evenly; for example, an 800×600 control and a 1000×500 picture give 1.2, so 1200×600
            // drawn at x = -200.
            double scale = Math.Max(
                Width / (double)town.Width,
                Height / (double)town.Height);
            float width = (float)(town.Width * scale);
            float height = (float)(town.Height * scale);
            graphics.DrawImage(town, (Width - width) / 2, (Height - height) / 2, width, height);
        }
        using SolidBrush dim = new(Color.FromArgb(112, 5, 10, 28));
        graphics.FillRectangle(dim, ClientRectangle);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        double now = animation.Elapsed.TotalSeconds;
        foreach (Burst burst in bursts)
        {
            DrawBurst(graphics, burst, (float)(now - burst.Start));
        }
    }

    private void AdvanceAnimation()
    {
        double now = animation.Elapsed.TotalSeconds;
        // 3.5 s exceeds the longest burst: a rise of at most 0.69 s plus a spark lifetime of at
        // most 2.55 s.
        bursts.RemoveAll(burst => now - burst.Start > 3.5d);
        if (now >= nextLaunch)
        {
            // The upper bound is exclusive, so 45 to 89 sparks.
            int count = Random.Shared.Next(45, 90);
            Spark[] particles = new Spark[count];
            float speed = RandomBetween(0.72f, 1.28f);
            for (int i = 0; i < count; i++)
            {
                // Each spark takes an even slot around the circle, jittered by up to half a slot,
                // so the spread stays full without looking regular.
                float angle = MathF.Tau * (i + RandomBetween(-0.5f, 0.5f)) / count;
                // One speed is shared by the whole burst, so burst sizes vary while the sparks
                // inside a burst stay comparable.
                float radius = speed * RandomBetween(0.13f, 0.58f);
                particles[i] = new Spark(
                    MathF.Cos(angle) * radius,
                    MathF.Sin(angle) * radius,
                    RandomBetween(1.0f, 2.55f),
                    RandomBetween(0.0f, MathF.Tau),
                    RandomBetween(1.0f, 2.5f));
            }

            // X and Y place the centre as fractions of width and height, and Drift offsets the
            // rocket's start sideways.
            bursts.Add(new Burst(
                now,
                RandomBetween(0.12f, 0.88f),
                RandomBetween(0.20f, 0.56f),
                RandomBetween(-0.15f, 0.15f),
                RandomBetween(0.30f, 0.69f),
                Colors[Random.Shared.Next(Colors.Length)],
                particles));
            nextLaunch = now + RandomBetween(0.19f, 0.68f);
        }
        Invalidate();
    }

    private void DrawBurst(Graphics graphics, Burst burst, float age)
    {
        // Spark spread uses the smaller of 85% of the width and the full height, so bursts stay
        // round on wide windows.
        float centerX = burst.X * Width;
        float centerY = burst.Y * Height;
        float scale = Math.Min(Width * 0.85f, Height);
        using Pen pen = new(burst.Color) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        if (age < burst.LaunchTime)
        {
            pen.Width = 2.5f;
            graphics.DrawLine(
                pen,
                Point(age - 0.09f, burst, centerX, centerY, scale),
                Point(age, burst, centerX, centerY, scale));
            return;
        }

        float bloom = age - burst.LaunchTime;
        // During the first 0.16 s a white flash fades from alpha 190 to 0 while its radius grows
        // from 3 to about 9 px.
        if (bloom < 0.16f)
        {
            using SolidBrush brush = new(Color.FromArgb((int)(190 * (1f - bloom / 0.16f)), Color.White));
            float radius = 3 + 39 * bloom;
            graphics.FillEllipse(brush, centerX - radius, centerY - radius, radius * 2, radius * 2);
        }
        foreach (Spark spark in burst.Particles)
        {
            // Expired sparks are only skipped; the whole burst is removed later in
            // AdvanceAnimation.
            if (bloom >= spark.Lifetime)
            {
                continue;
            }
            float fade = 1f - bloom / spark.Lifetime;
            // Flicker swings between 0.44 and 1.0, scaling the fading alpha.
            float flicker = 0.72f + 0.28f * MathF.Sin(25 * bloom + spark.Phase);
            int alpha = (int)(255 * fade * flicker);
            pen.Color = Color.FromArgb(alpha, burst.Color);
            pen.Width = Math.Max(1, spark.Width * fade);
            PointF head = Point(bloom, burst, spark, centerX, centerY, scale);
            // The tail trails 0.12 s behind the head and is clamped at 0, so early streaks start
            // at the centre.
            PointF tail = Point(Math.Max(0, bloom - 0.12f), burst, spark, centerX, centerY, scale);
            graphics.DrawLine(pen, tail, head);
            pen.Color = Color.FromArgb(alpha, Color.Ivory);
            pen.Width = 1;
            // An ivory stroke over the last 0.035 s gives each streak a bright tip.
            PointF glow = Point(Math.Max(0, bloom - 0.035f), burst, spark, centerX, centerY, scale);
            graphics.DrawLine(pen, glow, head);
        }
    }

    /// <summary>
    /// At time 0 the rocket sits on the bottom edge, offset by Drift × Width, and it reaches the
    /// centre at LaunchTime.
    /// </summary>
    private PointF Point(float time, Burst burst, float centerX, float centerY, float scale)
    {
        // remaining runs 1 to 0 over the rise; squaring it makes the rocket slow as it nears the top.
        float remaining = 1 - Math.Clamp(time / burst.LaunchTime, 0f, 1f);
        return new PointF(
            centerX + burst.Drift * Width * remaining,
            centerY + (Height - centerY) * remaining * remaining);
    }

    private PointF Point(
        float time,
        Burst burst,
        Spark spark,
        float centerX,
        float centerY,
        float scale)
    {
        const float drag = 1.65f;
        const float gravity = 0.2f;

        // Speed decays exponentially, so radial distance approaches 1/drag, about 0.61, and is
        // about 0.49 at one second, while the fall keeps growing quadratically and makes the
        // sparks droop.
        float radial = (1 - MathF.Exp(-drag * time)) / drag;
        float fall = gravity * time * time;
        return new PointF(
            centerX + scale * spark.X * radial,
            centerY + scale * (spark.Y * radial + fall));
    }

    private static float RandomBetween(float min, float max)
    {
        // NextSingle lies in [0, 1), so the result lies in [min, max).
        return min + Random.Shared.NextSingle() * (max - min);
    }

    /// <summary>
    /// Start holds stopwatch seconds, and every age is measured from it.
    /// </summary>
    private sealed record Burst(
        double Start,
        float X,
        float Y,
        float Drift,
        float LaunchTime,
        Color Color,
        Spark[] Particles);

    private readonly record struct Spark(
        float X,
        float Y,
        float Lifetime,
        float Phase,
        float Width);

    /// <summary>
    /// The stopwatch needs no disposal; the timer and the picture do.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            timer.Dispose();
            town?.Dispose();
        }
        base.Dispose(disposing);
    }
}
