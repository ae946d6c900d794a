/*
 * Plays one short map battle effect: a shot or a stream of streaks travels from origin to target
 * until the impact time, then fire and smoke burst at the target, while moving units slide between
 * squares and fallen units topple and fade. The constructor fixes all timings and random
 * particles. Start restarts the stopwatch, and the caller then passes elapsed seconds to DrawFrame
 * each frame. ReplacesUnit tells normal map drawing which units to skip, and Finished reports when
 * the clock passes the total duration.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace EnglishSquares;

/// <summary>Animated map battle that briefly replaces the normally drawn units.</summary>
internal sealed class BattleAnimation
{
    internal enum Effect { Cannon, Musket, Cavalry, Melee, Movement }
    public string Status => effect == Effect.Movement ? "Moving unit…" : "Resolving combat…";
    public float ElapsedSeconds => (float)clock.Elapsed.TotalSeconds;
    /// <summary>
    /// Matches by reference, and stays true before a move's Start as well, so a queued unit stays
    /// hidden; with Start .2 and Duration .5 it returns true for any time below .7.
    /// </summary>
    public bool ReplacesUnit(MapUnit unit, float seconds)
    {
        foreach (MovingUnit moving in this.moving)
            if (ReferenceEquals(unit, moving.Unit) && seconds < moving.Start + moving.Duration) return true;
        return false;
    }
    internal readonly record struct MovingUnit(
        MapUnit Unit, Point From, Point To, Image Sprite, float Start, float Duration);
    internal readonly record struct FallenUnit(Point Square, Image Sprite);
    private readonly Point origin;
    private readonly Point target;
    private readonly Effect effect;
    private readonly FallenUnit[] fallen;
    private readonly Particle[] particles;
    private readonly MovingUnit[] moving;
    private readonly Stopwatch clock = new Stopwatch();
    private readonly float impactTime;
    private readonly float duration;
    public bool Finished => clock.Elapsed.TotalSeconds >= duration;
    public BattleAnimation(Point origin, Point target, Effect effect, FallenUnit[] fallen,
        MovingUnit[]? moving = null)
    {
        this.origin = origin;
        this.target = target;
        this.effect = effect;
        this.fallen = fallen;
        this.moving = moving ?? [];
        impactTime = ImpactSeconds(effect);
        // Cannon with no losses gives .52 + .8 = 1.32 s; Musket with losses gives .3 + .88 = 1.18
        // s, leaving room for the .81 s fall that begins at impact.
        duration = impactTime + (fallen.Length > 0 ? .88f : effect == Effect.Cannon ? .8f : .46f);
        foreach (MovingUnit move in this.moving)
            duration = Math.Max(duration, move.Start + move.Duration);
        // Plain movement takes only the first move's Duration, overriding the loop above, and has
        // no particles, so DrawFrame never reaches the travel or impact drawing.
        if (effect == Effect.Movement)
        {
            duration = this.moving[0].Duration;
            particles = [];
            return;
        }
        particles = new Particle[effect switch { Effect.Cavalry => 22, Effect.Cannon => 58, _ => 17 }];
        // Angle covers a full circle, Speed is .23–1.10, Life .36–.96 s, Size .026–.111 of the
        // tile scale, Delay 0–.15 s, and Offset −1 to 1 sets sideways spread, direction and smoke
        // or fire choice.
        for (int particle = 0; particle < particles.Length; particle++)
            particles[particle] = new(
                Angle: MathF.Tau * Random.Shared.NextSingle(),
                Speed: .23f + Random.Shared.NextSingle() * .87f,
                Life: .36f + Random.Shared.NextSingle() * .6f,
                Size: .026f + Random.Shared.NextSingle() * .085f,
                Delay: Random.Shared.NextSingle() * .15f,
                Offset: 2f * Random.Shared.NextSingle() - 1f);
    }
    public void Start() => clock.Restart();
    internal static float ImpactSeconds(Effect effect) => effect switch
    {
        Effect.Cannon => .52f,
        Effect.Cavalry => .45f,
        _ => .3f
    };
    internal void DrawFrame(
        Graphics graphics, Rectangle board, float tileWidth, float tileHeight, bool showUnits,
        float seconds)
    {
        // Converts a board cell to the pixel center of its tile.
        PointF Center(Point cell) => new(board.X + (cell.X + .5f) * tileWidth,
            board.Y + (cell.Y + .5f) * tileHeight);
        // Saving and restoring keeps the clip, smoothing and interpolation settings from leaking
        // into the caller's later drawing.
        GraphicsState state = graphics.Save();
        graphics.SetClip(board, CombineMode.Intersect);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        PointF start = Center(origin), end = Center(target);
        // The smaller tile side keeps effects in proportion on tiles that are not square.
        float scale = Math.Min(tileWidth, tileHeight);
        if (showUnits)
        {
            foreach (MovingUnit move in moving)
            {
                float amount = Math.Clamp((seconds - move.Start) / move.Duration, 0f, 1f);
                if (amount >= 1f) continue;
                // Smoothstep easing starts and ends slowly; an amount of .25 gives .0625 × 2.5 =
                // .156.
                float motion = amount * amount * (3 - 2 * amount);
                PointF point = Interpolate(Center(move.From), Center(move.To), motion);
                // A slight hop makes the departure read as its own move, not map redraw.
                point.Y -= MathF.Abs(MathF.Sin(amount * 3 * MathF.Tau))
                    * tileHeight * .034f * MathF.Sin(amount * MathF.PI);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The 1.3-tile sprite is centered horizontally, and its bottom edge (−.8 + 1.3 =
                // .5) lines up with the bottom of the square.
                graphics.DrawImage(move.Sprite, point.X - tileWidth * .65f,
                    point.Y - tileHeight * .8f, tileWidth * 1.3f, tileHeight * 1.3f);
            }
            // Age counts from impact; before impact it is negative, clamps to zero, and the sprite
            // stays upright.
            foreach (FallenUnit loss in fallen)
                DrawFallen(graphics, loss.Sprite, Center(loss.Square), tileWidth, tileHeight,
                    seconds - impactTime);
        }
        if (effect == Effect.Movement)
        {
            graphics.Restore(state);
            return;
        }
        // Cavalry keeps drawing its streaks after impact alongside the burst, while other effects
        // switch wholly to the burst.
        if (seconds < impactTime)
            DrawTravel(graphics, start, end, scale, seconds);
        else
        {
            DrawImpact(graphics, end, scale, seconds - impactTime);
            if (effect == Effect.Cavalry)
                DrawTravel(graphics, start, end, scale, seconds);
        }
        graphics.Restore(state);
    }
    private void DrawTravel(Graphics graphics, PointF start, PointF end, float scale, float seconds)
    {
        float progress = seconds / impactTime;
        switch (effect)
        {
            case Effect.Cannon:
            {
                PointF point = Interpolate(start, end, progress);
                // The trail lags .2 of the path behind the ball and clamps at the start point.
                PointF trail = Interpolate(start, end, Math.Max(0f, progress - .2f));
                DrawLine(graphics, Color.FromArgb(185, 255, 169, 62), Math.Max(2, scale * .13f), trail, point);
                DrawLine(graphics, Color.FromArgb(232, 255, 233, 174), Math.Max(1, scale * .055f), trail, point);
                Dot(graphics, Color.FromArgb(255, 39, 36, 32), point, Math.Max(3, scale * .16f));
                Dot(graphics, Color.FromArgb(179, 255, 239, 153), point, Math.Max(1, scale * .06f));
                // The muzzle flash fades over the first 40% of flight; at progress .2 its alpha is
                // 74.
                if (progress < .4f)
                    Dot(graphics, Color.FromArgb((int)(148 * (1 - progress / .4f)), 255, 207, 112), start, scale * .42f);
                break;
            }
            default:
            {
                bool sword = effect is Effect.Cavalry or Effect.Melee;
                float dx = end.X - start.X, dy = end.Y - start.Y;
                // A floor of 1 avoids dividing by zero when origin and target are the same cell.
                float length = Math.Max(1, MathF.Sqrt(dx * dx + dy * dy));
                foreach (Particle particle in particles)
                {
                    // Each particle starts at its own Delay and reaches the target exactly at
                    // impact time.
                    float local = (seconds - particle.Delay) / (impactTime - particle.Delay);
                    // Cavalry keeps drifting through the whole assault, a rhythmic
                    // parade of individual horsemen instead of one pop at contact.
                    if (effect == Effect.Cavalry) local = (seconds * 2.5f + particle.Offset + particle.Delay) % 1f;
                    // While the cavalry sum is negative early on, the remainder is also negative,
                    // so those frames are skipped here.
                    if (local < 0 || local > 1) continue;
                    // Sword particles with negative Offset run from target back to origin, and the
                    // sign below flips their tail, so strokes cross in both directions.
                    if (sword && particle.Offset < 0f) local = 1 - local;
                    float spread = particle.Offset * scale * (sword ? .42f : .22f);
                    PointF cloud = Interpolate(start, end, local);
                    // (−dy, dx)/length is the unit normal to the path, so the spread shifts each
                    // streak sideways by up to .42 of scale for swords.
                    cloud = new(cloud.X - dy / length * spread,
                        cloud.Y + dx / length * spread);
                    float sign = sword && particle.Offset < 0f ? -1 : 1;
                    float drift = Math.Max(4, scale * (sword ? .26f : .11f));
                    PointF tail = new(cloud.X - sign * dx / length * drift,
                        cloud.Y - sign * dy / length * drift);
                    // Before impact this clamps to full alpha; afterwards sword streaks fade out
                    // over .4 s, while musket streaks keep a fixed alpha.
                    float contact = Math.Clamp(1 - (seconds - impactTime) / .4f, 0, 1);
                    Color color = sword
                        ? Color.FromArgb((int)(224 * contact), 255, 237, 172)
                        : Color.FromArgb(213, 255, 247, 201);
                    float width = Math.Max(1, scale * (sword ? .048f : .027f));
                    DrawLine(graphics, color, width, tail, cloud);
                }
                break;
            }
        }
    }
    private void DrawImpact(Graphics graphics, PointF center, float scale, float age)
    {
        bool cannon = effect == Effect.Cannon;
        // Cannon bursts reach a full tile scale, other effects .42 of it.
        float radius = cannon ? 1 : .42f;
        // The central flash lasts only .19 s, fading linearly.
        if (age < .19f)
            Dot(graphics, Color.FromArgb((int)(245 * (1 - age / .19f)), 255, 232, 152), center,
                scale * (cannon ? .69f : .24f));
        foreach (Particle particle in particles)
        {
            // Delays are compressed to 45% so the burst starts almost together.
            float local = age - particle.Delay * .45f;
            if (local < 0 || local >= particle.Life) continue;
            float life = 1 - local / particle.Life;
            // Reach eases out; at local .5 it is 1 − e^−1.8 ≈ .83 of full, while the rising term
            // lifts particles .24 scale per second.
            float reach = (1 - MathF.Exp(-3.6f * local)) * particle.Speed * scale * radius;
            PointF point = new(center.X + MathF.Cos(particle.Angle) * reach,
                center.Y + MathF.Sin(particle.Angle) * reach - scale * local * .24f);
            // With Offset uniform over −1 to 1, about 65% of cannon particles become smoke versus
            // 30% for others; fire with Offset above .4 turns yellower.
            bool smoke = particle.Offset < (cannon ? .3f : -.4f);
            Color color = smoke
                ? Color.FromArgb((int)((cannon ? 146 : 107) * life), 91, 88, 76)
                : Color.FromArgb((int)(242 * life), 255, particle.Offset > .4f ? 223 : 143, 61);
            // Smoke grows as it ages, while fire shrinks with remaining life but not below .3 of
            // its size.
            float size = scale * particle.Size * (smoke ? 1.5f + local * 4 : Math.Max(.3f, life));
            Dot(graphics, color, point, Math.Max(1, size));
        }
    }
    private static void DrawFallen(Graphics graphics, Image image, PointF center,
        float width, float height, float age)
    {
        const float duration = .81f;
        float amount = Math.Clamp(age / duration, 0f, 1f);
        if (amount >= 1) return;
        GraphicsState state = graphics.Save();
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.TranslateTransform(center.X, center.Y);
        // Ease-out rotation to 90°; at amount .5 the sprite has turned 67.5°.
        graphics.RotateTransform(90f * (1 - (1 - amount) * (1 - amount)));
        using ImageAttributes attributes = new();
        // Matrix33 scales alpha, so the sprite fades to invisible as the fall completes.
        attributes.SetColorMatrix(new ColorMatrix { Matrix33 = 1 - amount });
        // Coordinates are relative to the translated center, using the same footprint as moving
        // sprites, and at least 1 pixel each way.
        Rectangle sprite = new((int)(-width * .65f), (int)(-height * .8f),
            Math.Max(1, (int)(width * 1.3f)), Math.Max(1, (int)(height * 1.3f)));
        graphics.DrawImage(image, sprite, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
        graphics.Restore(state);
    }
    private static PointF Interpolate(PointF start, PointF end, float t) => new(
        start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t);
    private static void DrawLine(Graphics graphics, Color color, float width, PointF from, PointF to)
    {
        using Pen pen = new(color, width) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        graphics.DrawLine(pen, from, to);
    }
    private static void Dot(Graphics graphics, Color color, PointF center, float diameter)
    {
        using SolidBrush brush = new(color);
        graphics.FillEllipse(brush, center.X - diameter / 2, center.Y - diameter / 2, diameter, diameter);
    }
    private readonly record struct Particle(
        float Angle, float Speed, float Life, float Size, float Delay, float Offset);
}
