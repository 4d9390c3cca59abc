/*
 * Renders a receding ground of glowing dots into a premultiplied BGRA pixel buffer, and also
 * supplies drifting light positions and two small catalog records. Each frame runs in a fixed
 * order. Prepare rebuilds the per-row geometry and the per-column sine tables only when the size
 * or scale changes. Place turns every visible grid point into a Dot. Splat max-blends the dots
 * into a float buffer in parallel horizontal bands. Finish converts that buffer to pixels with a
 * vignette, the tint and the brightness gain.
 */
namespace Ralvotor.Core.Tour;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

/// <summary>
/// The photon-dot gradient evaluated without a shader. Rows of dots stand at a
/// fixed world spacing of <c>0.034</c> out to the far distance; each row's
/// on-screen pitch shrinks with its distance so the field recedes toward the
/// horizon. Brightness comes from the constructor and is applied once, in the
/// final pass, to a premultiplied BGRA buffer.
/// </summary>
public sealed class DotField {
    /// <summary>
    /// Default gain; Finish multiplies every pixel's alpha by it, and Place derives its visibility
    /// threshold from it.
    /// </summary>
    public const double Brightness = 0.32;
    public const double Horizon = 0.04;
    public const double StillAt = 14.0;
    private const double Grid = 0.034;
    /// <summary>
    /// World distance of the farthest row; Prepare makes (int)(9.1 / 0.034) = 267 rows, at z =
    /// 0.034 through 9.078.
    /// </summary>
    private const double CellZMax = 9.1;
    /// <summary>
    /// Lookup-table entries per unit of squared view distance; Table and Splat both index with d² ×
    /// 16, so the two must agree.
    /// </summary>
    private const float TableSteps = 16f;

    private readonly double brightness;
    private readonly double horizon;
    /// <summary>
    /// Size and scale that the rows, tables and accum buffer were built for; Prepare skips all
    /// rebuilding while this matches.
    /// </summary>
    private (int Width, int Height, double Scale) builtFor;
    private int dotCount;
    private Row[] rows = Array.Empty<Row>();
    /// <summary>
    /// One float per pixel holding the strongest dot contribution seen; Render clears it each frame
    /// because Splat only ever raises values.
    /// </summary>
    private float[] accum = Array.Empty<float>();
    /// <summary>
    /// Grows by doubling in Place and is never shrunk; only the first dotCount entries are valid
    /// for the current frame.
    /// </summary>
    private Dot[] dots = new Dot[4096];
    /// <summary>
    /// First Ground term per column; it depends on time, so Place refills it every frame.
    /// </summary>
    private double[] wave1 = Array.Empty<double>();
    /// <summary>
    /// Time-independent sines and cosines of column x for the third and fourth Ground terms, which
    /// Place combines with per-row angles through the angle-sum identities.
    /// </summary>
    private double[] sin19 = Array.Empty<double>();
    private double[] cos19 = Array.Empty<double>();
    private double[] sin28 = Array.Empty<double>();
    private double[] cos28 = Array.Empty<double>();

    public DotField(double brightness = Brightness, double horizon = Horizon)
    {
        this.brightness = brightness;
        this.horizon = horizon;
    }

    /// <summary>How many dots the last frame placed.</summary>
    public int LastDots => dotCount;

    /// <summary>Milliseconds spent placing, splatting and finishing the last frame.</summary>
    public (double, double, double) LastTimes { get; private set; }

    /// <summary>
    /// The buffer is zeroed before the size check, so a zero or negative size leaves a cleared
    /// picture. Prepare must run before Place, because Place reads the tables it builds. Only
    /// placing, splatting and finishing are timed; Prepare is not.
    /// </summary>
    public void Render(Span<byte> pixels, int width, int height, double scale, double seconds, (double, double, double) tint)
    {
        static double Ms(long from, long to) => (to - from) * 1000.0 / Stopwatch.Frequency;

        if (pixels.Length < width * height * 4)
        {
            throw new ArgumentException("the buffer is smaller than the picture", nameof(pixels));
        }
        pixels.Slice(0, width * height * 4).Clear();
        if (width <= 0 || height <= 0 || scale <= 0)
        {
            return;
        }
        Prepare(width, height, scale);
        long start = Stopwatch.GetTimestamp();
        Array.Clear(accum, 0, width * height);
        // Place works in view units (pixels divided by scale) and runs the ground animation at
        // half of real time.
        Place(width / scale, height / scale, seconds * 0.5);
        long placed = Stopwatch.GetTimestamp();
        Splat(width, height, (float)scale);
        long splatted = Stopwatch.GetTimestamp();
        Finish(pixels, width, height, (float)scale, tint);
        long finished = Stopwatch.GetTimestamp();
        LastTimes = (Ms(start, placed), Ms(placed, splatted), Ms(splatted, finished));
    }

    /// <summary>
    /// Height of the animated ground at world point (x, z). Place computes the same sum as its lift
    /// term, taking x as column index × Grid.
    /// </summary>
    public static double Ground(double x, double z, double t)
    {
        return (Math.Sin(x * 3.6 + t * 0.85) * 0.45
              + Math.Sin(z * 2.2 + t * 0.65) * 0.4
              + Math.Sin(x * 1.9 + z * 2.0 + t * 1.1) * 0.3
              + Math.Sin(x * 2.8 - z * 1.3 + t * 0.45) * 0.22) * 0.16 * Damp(z);
    }

    /// <summary>
    /// Equals 1 up to z = 3.5 and falls to 0.15 from z = 9 on, so far waves flatten.
    /// </summary>
    private static double Damp(double z) => 1.0 - SmoothStep(3.5, 9.0, z) * 0.85;

    /// <summary>
    /// Also used with edge0 &gt; edge1 to build a falling curve; Table does this to get a core that
    /// is 1 inside the radius and 0 outside it.
    /// </summary>
    public static double SmoothStep(double edge0, double edge1, double x)
    {
        double k = Math.Clamp((x - edge0) / (edge1 - edge0), 0.0, 1.0);
        return k * k * (3.0 - 2.0 * k);
    }

    private void Prepare(int width, int height, double scale)
    {
        // The default tuple (0, 0, 0) cannot match, because Render returns before this point for
        // zero sizes; the first frame therefore always builds.
        if (builtFor == (width, height, scale))
        {
            return;
        }
        builtFor = (width, height, scale);
        accum = new float[width * height];

        double viewHeight = height / scale;
        // Rows start at index 1, so rows[0] stays null and every loop over rows starts at 1.
        int count = (int)(CellZMax / Grid);
        rows = new Row[count + 1];
        for (int r = 1; r <= count; r++)
        {
            double z = r * Grid;
            // Dot radius shrinks with distance. At z = 9.078, raw is about 0.40, so SubPixelFade
            // becomes 0 and the farthest rows drop out in Place.
            double raw = 4.4 / (1.0 + z * 1.1);
            double radius = Math.Max(raw, 0.85);
            double cull = radius * 4.0 + 2.0;
            // Screen spacing is perspective: world step Grid divided by z, times view height. With
            // a view height of 600, row 1 has pitch 600 and row 100 has pitch 6.
            double pitch = Grid / z * viewHeight;
            rows[r] = new Row
            {
                DistanceZ = z,
                PixelRadius = radius,
                Cull = cull,
                Halo = Math.Max(Math.Max(radius * 1.7, 1.2), pitch * 0.5),
                Depth = 1.0 / (1.0 + z * 0.35),
                SubPixelFade = SmoothStep(0.4, 1.0, raw),
                Pitch = pitch,
            };
        }

        // Half the column count is the largest, over all rows, of the columns needed to span half
        // the view width plus the cull margin. Far rows have the smallest pitch and so need the
        // most columns.
        int half = 0;
        for (int r = 1; r < rows.Length; r++)
        {
            half = Math.Max(half, (int)Math.Ceiling((width / scale / 2.0 + rows[r].Cull) / rows[r].Pitch) + 1);
        }
        int columns = 2 * half + 1;
        wave1 = new double[columns];
        sin19 = new double[columns];
        cos19 = new double[columns];
        sin28 = new double[columns];
        cos28 = new double[columns];
        for (int i = 0; i < columns; i++)
        {
            double x = (i - half) * Grid;
            sin19[i] = Math.Sin(x * 1.9);
            cos19[i] = Math.Cos(x * 1.9);
            sin28[i] = Math.Sin(x * 2.8);
            cos28[i] = Math.Cos(x * 2.8);
        }
    }

    private static float[] Table(Row row)
    {
        // Sized so that d² × 16 stays in range up to d² = 2·Cull², the corner of a square of
        // half-width Cull.
        float[] table = new float[(int)(2.0 * row.Cull * row.Cull * 16.0) + 2];
        for (int i = 0; i < table.Length; i++)
        {
            double distance = Math.Sqrt(i / TableSteps);
            // Solid disc that fades out over a one-unit rim on each side of PixelRadius.
            double core = SmoothStep(row.PixelRadius + 1.0, row.PixelRadius - 1.0, distance);
            // Exponential halo; the 0.25 factor matches the glow-reach estimate in Place.
            double glow = Math.Exp(-distance / row.Halo) * 0.25;
            table[i] = (float)(core + glow);
        }
        return table;
    }

    private void Place(double w, double h, double t)
    {
        dotCount = 0;
        // Any strength below this ends up under half a byte of alpha after Finish scales it by
        // 1.25 × brightness. With brightness 0.32 the threshold is 0.5 / 255 / 0.4, about 0.0049.
        double threshold = 0.5 / 255.0 / (1.25 * brightness);
        // Screen y of the horizon line; dots lying wholly above it are skipped, and Finish starts
        // drawing here.
        double horizonY = (horizon + 0.002) * h + h / 2.0;
        int half = wave1.Length / 2;
        for (int i = 0; i < wave1.Length; i++)
        {
            wave1[i] = Math.Sin((i - half) * Grid * 3.6 + t * 0.85) * 0.45;
        }

        for (int r = 1; r < rows.Length; r++)
        {
            Row row = rows[r];
            double z = row.DistanceZ;
            double amplitude = Damp(z) * 0.16;
            // The four wave amplitudes sum to 1.37, and 1.37 × 0.16 ≈ 0.22, so 0.22 × Damp bounds
            // the lift. The row's highest possible y is then tested against the bottom edge, and a
            // row too dim even at full crest is skipped.
            if ((horizon + (1.0 - 0.22 * Damp(z)) / z) * h + h / 2.0 - row.Cull > h
                || row.Depth * 1.4 * row.SubPixelFade * 1.25 < threshold)
            {
                continue;
            }

            // Per-row angles let each dot's lift come from table lookups and products instead of
            // four sines per dot.
            double zWave = Math.Sin(z * 2.2 + t * 0.65) * 0.4;
            double p = z * 2.0 + t * 1.1;
            double sinP = Math.Sin(p);
            double cosP = Math.Cos(p);
            double q = -z * 1.3 + t * 0.45;
            double sinQ = Math.Sin(q);
            double cosQ = Math.Cos(q);

            // Only the columns whose dots, widened by Cull, can reach the view are visited,
            // clamped to the table range.
            int first = Math.Max(-half, (int)Math.Ceiling((-w / 2.0 - row.Cull) / row.Pitch));
            int last = Math.Min(half, (int)Math.Floor((w / 2.0 + row.Cull) / row.Pitch));
            for (int i = first; i <= last; i++)
            {
                int k = i + half;
                double lift = (wave1[k] + zWave
                             + (sin19[k] * cosP + cos19[k] * sinP) * 0.3
                             + (sin28[k] * cosQ + cos28[k] * sinQ) * 0.22) * amplitude;
                // A raised ground point moves up the screen; points with depth below 0.01 are
                // dropped.
                double depth = (1.0 - lift) / z;
                if (depth < 0.01)
                {
                    continue;
                }
                double y = (horizon + depth) * h + h / 2.0;
                if (y - row.Cull > h || y + row.Cull < horizonY)
                {
                    continue;
                }
                // Maps lift from −0.22…0.22 onto 0…1, so crests are drawn up to about 2.5 times
                // brighter than troughs.
                double crest = Math.Clamp(lift / 0.22 * 0.5 + 0.5, 0.0, 1.0);
                double strength = row.Depth * (0.55 + 0.85 * crest) * SmoothStep(0.0, 0.05, depth) * row.SubPixelFade;
                if (strength * 1.25 < threshold)
                {
                    continue;
                }
                // The core is invisible beyond PixelRadius + 1, so that distance is its reach.
                double core = strength >= threshold ? row.PixelRadius + 1.0 : 0.0;
                // Solves 0.25 × strength × e^(−d / Halo) = threshold for d, which gives the
                // distance where the glow stops showing.
                double glow = strength * 0.25 > threshold ? row.Halo * Math.Log(strength * 0.25 / threshold) : 0.0;
                double reach = Math.Max(core, glow);
                if (reach <= 0.0)
                {
                    continue;
                }
                // Tables are built lazily, only for rows that actually produce a dot, and are kept
                // until Prepare replaces the rows.
                row.Table ??= Table(row);
                if (dotCount == dots.Length)
                {
                    Array.Resize(ref dots, dots.Length * 2);
                }
                dots[dotCount++] = new Dot
                {
                    X = (float)(i * row.Pitch + w / 2.0),
                    Y = (float)y,
                    Strength = (float)strength,
                    Box = (float)Math.Min(row.Cull, reach),
                    Reach2 = (float)(reach * reach),
                    Row = r,
                };
            }
        }
    }

    /// <summary>
    /// Each band writes only its own pixel rows, so workers never share an accum cell. Every band
    /// walks the whole dot list. Because blending keeps the maximum, the result does not depend on
    /// dot order.
    /// </summary>
    private unsafe void Splat(int width, int height, float scale)
    {
        int workers = Math.Max(1, Environment.ProcessorCount - 1);
        // For example, 8 processors give 7 workers and 21 bands; at height 1080 each band is 52
        // rows tall, and the last band is cut short at row 1080.
        int bands = Math.Clamp(workers * 3, 1, 48);
        int bandHeight = (height + bands - 1) / bands;
        float inverse = 1f / scale;
        Parallel.For(0, bands, new ParallelOptions { MaxDegreeOfParallelism = workers }, band =>
        {
            int top = band * bandHeight;
            int bottom = Math.Min(height, top + bandHeight);
            if (top >= bottom)
            {
                return;
            }
            // Squared horizontal distances are reused for every row of a dot, so a dot covers at
            // most 512 columns.
            Span<float> dx2 = stackalloc float[512];
            fixed (float* target = accum)
            {
                for (int d = 0; d < dotCount; d++)
                {
                    ref Dot dot = ref dots[d];
                    // First and last pixel rows whose centers fall inside the dot's box; the
                    // half-pixel offset converts a pixel index to its center.
                    int firstRow = (int)MathF.Ceiling((dot.Y - dot.Box) * scale - 0.5f);
                    int lastRow = (int)MathF.Floor((dot.Y + dot.Box) * scale - 0.5f);
                    if (lastRow < top || firstRow >= bottom)
                    {
                        continue;
                    }
                    int firstCol = Math.Max(0, (int)MathF.Ceiling((dot.X - dot.Box) * scale - 0.5f));
                    int lastCol = Math.Min(width - 1, (int)MathF.Floor((dot.X + dot.Box) * scale - 0.5f));
                    lastCol = Math.Min(lastCol, firstCol + dx2.Length - 1);
                    if (firstCol > lastCol)
                    {
                        continue;
                    }
                    for (int col = firstCol; col <= lastCol; col++)
                    {
                        float dx = (col + 0.5f) * inverse - dot.X;
                        dx2[col - firstCol] = dx * dx;
                    }
                    float reach2 = dot.Reach2;
                    float strength = dot.Strength;
                    int count = lastCol - firstCol + 1;
                    fixed (float* table = rows[dot.Row].Table)
                    {
                        int end = Math.Min(lastRow, bottom - 1);
                        for (int y = Math.Max(firstRow, top); y <= end; y++)
                        {
                            float dy = (y + 0.5f) * inverse - dot.Y;
                            float dy2 = dy * dy;
                            // Skips rows beyond the circle before any per-column work is done.
                            if (dy2 > reach2)
                            {
                                continue;
                            }
                            float* line = target + y * width + firstCol;
                            for (int j = 0; j < count; j++)
                            {
                                float d2 = dx2[j] + dy2;
                                if (d2 > reach2)
                                {
                                    continue;
                                }
                                // A pixel inside the reach keeps the stronger of its current value
                                // and this dot's value.
                                float value = strength * table[(int)(d2 * TableSteps)];
                                if (value > line[j])
                                {
                                    line[j] = value;
                                }
                            }
                        }
                    }
                }
            }
        });
    }

    /// <summary>
    /// Draws only rows at or below the horizon; pixels with no contribution, or with an alpha that
    /// rounds to zero, stay cleared.
    /// </summary>
    private void Finish(Span<byte> pixels, int width, int height, float scale, (double, double, double) tint)
    {
        float inverse = 1f / scale;
        float viewWidth = width * inverse;
        float viewHeight = height * inverse;
        float horizonY = (float)((horizon + 0.002) * viewHeight + viewHeight / 2f);
        float gain = (float)brightness;
        float red = (float)tint.Item1 * 255f;
        float green = (float)tint.Item2 * 255f;
        float blue = (float)tint.Item3 * 255f;

        Span<uint> output = MemoryMarshal.Cast<byte, uint>(pixels.Slice(0, width * height * 4));
        // Up to 8192 floats (32 KB) go on the stack; wider images use a heap array.
        Span<float> dx2 = width <= 8192 ? stackalloc float[width] : new float[width];
        for (int x = 0; x < width; x++)
        {
            // u and v run from −0.5 to 0.5 across the view. In a corner u² + v² = 0.5, which gives
            // a vignette of 1 − 0.3 = 0.7.
            float u = (x + 0.5f) * inverse / viewWidth - 0.5f;
            dx2[x] = u * u;
        }
        for (int y = Math.Max(0, (int)MathF.Ceiling(horizonY * scale - 0.5f)); y < height; y++)
        {
            float v = (y + 0.5f) * inverse / viewHeight - 0.5f;
            float dy2 = v * v;
            Span<float> source = accum.AsSpan(y * width, width);
            Span<uint> target = output.Slice(y * width, width);
            for (int x = 0; x < width; x++)
            {
                float value = source[x];
                if (value <= 0f)
                {
                    continue;
                }
                float vignette = Math.Clamp(1f - (dx2[x] + dy2) * 0.6f, 0f, 1f);
                // Accumulated values are scaled by 1.25 and capped at 1 before the vignette and
                // brightness are applied.
                float alpha = MathF.Min(value * 1.25f, 1f) * vignette * gain;
                uint a = (uint)(alpha * 255f + 0.5f);
                if (a == 0u)
                {
                    continue;
                }
                uint r = (uint)(red * alpha + 0.5f);
                uint g = (uint)(green * alpha + 0.5f);
                uint b = (uint)(blue * alpha + 0.5f);
                // The color channels are multiplied by alpha, which makes them premultiplied. On a
                // little-endian machine the bytes land as B, G, R, A.
                target[x] = b | g << 8 | r << 16 | a << 24;
            }
        }
    }

    /// <summary>
    /// Geometry shared by every dot of one distance row; measurements are in view units.
    /// </summary>
    private sealed class Row {
        public double DistanceZ;
        public double PixelRadius;
        public double Cull;
        public double Halo;
        public double Depth;
        public double SubPixelFade;
        public double Pitch;
        public float[] Table;
    }

    private struct Dot {
        public float X;
        public float Y;
        public float Strength;
        /// <summary>
        /// Half-width of the square that Splat scans, capped at Cull; Reach2 then trims the square
        /// to a circle.
        /// </summary>
        public float Box;
        public float Reach2;
        public int Row;
    }
}

/// <summary>
/// The wallpaper's light: a slow-drifting set of soft colored rings over the
/// window, the dot-field's sibling. Pure position, so a tick can move it
/// without rebuilding anything.
/// </summary>
public static class TourLights {
    /// <summary>
    /// The theme resource of the signature light.
    /// </summary>
    public const string Accent = "accent";

    /// <summary>
    /// Where the lights are at <paramref name="t"/> seconds in a window of the
    /// given size. (0.5, 0.3) is the largest, brightest one (the signature); the
    /// periods are deliberately not multiples of each other.
    /// </summary>
    public static Light[] At(double t, double width, double height)
    {
        // Positions are fractions of the window size plus small sine and cosine drifts, and
        // diameters scale with the larger side. The result therefore depends only on t and the
        // size.
        double span = Math.Max(width, height);
        return
        [
            new Light(
                X: width * (0.5 + 0.04 * Math.Sin(t * 0.21)),
                Y: height * (0.30 + 0.03 * Math.Cos(t * 0.17)),
                Diameter: span * 0.75,
                Opacity: 0.20,
                Color: TourLights.Accent),
            new Light(
                X: width * (0.12 + 0.05 * Math.Sin(t * 0.13 + 1.0)),
                Y: height * (0.82 + 0.04 * Math.Cos(t * 0.19)),
                Diameter: span * 0.60,
                Opacity: 0.09,
                Color: "PurpleColor"),
            new Light(
                X: width * (0.90 + 0.04 * Math.Cos(t * 0.15 + 2.0)),
                Y: height * (0.70 + 0.05 * Math.Sin(t * 0.11)),
                Diameter: span * 0.55,
                Opacity: 0.07,
                Color: "CyanColor"),
        ];
    }

    /// <summary>Center in DIPs, full diameter in DIPs, a theme resource name.</summary>
    public readonly record struct Light(double X, double Y, double Diameter, double Opacity, string Color);
}

/// <summary>
/// A chat model as the picker spends it: the catalog's name, the line it
/// bills under, and the USD-per-million-output rate (null when not known).
/// </summary>
public sealed record ShowcaseModel(string Id, string Name, string Provider, string Vendor, double? OutputPrice);

/// <summary>
/// One billing line in the weather showcase: the model plus its credit.
/// Domain-agnostic — it carries catalog identity, not domain types.
/// </summary>
public sealed record ShowcaseLine(ShowcaseModel Model, int? Credit)
{
    /// <summary>
    /// Forwards the model's catalog id.
    /// </summary>
    public string Id => Model.Id;
}
