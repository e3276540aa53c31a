namespace StemCellResearch.Models;

/// <summary>Times as the clocks and captions show them.</summary>
public static class TimeFormat
{
    /// <summary>Minutes, seconds and tenths: "1:05.3".</summary>
    public static string Precise(double seconds)
    {
        var tenths = (long)Math.Floor(Whole(seconds) * 10);
        return $"{tenths / 600}:{tenths / 10 % 60:00}.{tenths % 10}";
    }

    /// <summary>Minutes and seconds: "1:05".</summary>
    public static string Short(double seconds)
    {
        var whole = (long)Math.Floor(Whole(seconds));
        return $"{whole / 60}:{whole % 60:00}";
    }

    private static double Whole(double seconds) => double.IsFinite(seconds) ? Math.Max(0, seconds) : 0;
}
