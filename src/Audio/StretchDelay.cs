namespace StemCellResearch.Audio;

// How long the stretcher holds audio between taking it in and playing it back
// out, for the tempo and pitch asked of it, read from a grid of measured
// values. Settings outside the grid are clamped to its edges.

public static class StretchDelay {
    /// <summary>
    /// Both lists must be ascending. Their lengths match the table's 13 columns and 7 rows.
    /// </summary>
    private static readonly double[] Tempos = { .25, .35, .5, .62, .75, .87, 1, 1.12, 1.25, 1.5, 2, 3, 4 };
    private static readonly double[] Pitches = { -12, -6, -3, 0, 3, 6, 12 };

    // Milliseconds. Rows are pitch, columns are tempo.
    private static readonly double[,] Ms = {
        {-41.9, -22.9, .9, 7.1, 9, 9.9, 9.3, 9.9, 13.5, 17.1, 19.3, 13.7, 22.7},
        {-81.8, -46.1, -19.4, -5.9, 2.4, 6, 9, 10.4, 10.4, 10.5, 14.1, 13.1, 17.1},
        {-107.6, -60.5, -41.5, -19, -5.2, 1.6, 5.9, 7.7, 9.8, 10, 11.8, 11.4, 15.4},
        {-132.4, -84.4, -55, -37.1, -17.1, -6.8, 0, 4, 6.5, 10.2, 9.9, 13.9, 16.3},
        {-142.9, -91.7, -53.7, -50.3, -28.5, -16.2, -7.2, -2, 1.6, 5.9, 8.9, 9.8, 6.4},
        {-147.0, -95.7, -58.4, -60.8, -42, -27.2, -15.7, -7.2, -4.1, 1.2, 6.2, 8, 8.8},
        {-153.6, -103.8, -117.5, -84.4, -69.3, -45.9, -33.4, -25.4, -17.9, -8.5, .1, 4.8, 5.2},
    };

    public static double Seconds(double tempo, double semitones) {
        // Finds the two nearest recorded settings and the fraction of the way
        // between them, in the logarithm of tempo and linearly in pitch.
        static void Bracket(double value, double[] knots, bool logarithmic, out int index, out double at) {
            // On a log scale halving and doubling the tempo are equal steps.
            double Scale(double x) => logarithmic ? Math.Log(x) : x;
            var clamped = Scale(Math.Clamp(value, knots[0], knots[^1]));
            index = 0;
            while (index < knots.Length - 2 && Scale(knots[index + 1]) < clamped) index++;
            // Tempo 1.06 falls between 1 and 1.12 at ln 1.06 / ln 1.12, about .51.
            at = Math.Clamp((clamped - Scale(knots[index])) / (Scale(knots[index + 1]) - Scale(knots[index])), 0, 1);
        }
        Bracket(tempo, Tempos, true, out var t, out var atTempo);
        Bracket(semitones, Pitches, false, out var p, out var atPitch);

        // Interpolate across tempo on both bracketing pitch rows, then
        // across pitch between them.
        var low = Ms[p, t] + (Ms[p, t + 1] - Ms[p, t]) * atTempo;
        var high = Ms[p + 1, t] + (Ms[p + 1, t + 1] - Ms[p + 1, t]) * atTempo;
        // Milliseconds to seconds. Tempo 1 at pitch 0 gives 0.
        return (low + (high - low) * atPitch) / 1000;
    }
}
