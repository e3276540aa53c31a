namespace StemCellResearch.Models;

/// <summary>Peaks for every track, reduced against one time axis.</summary>
public sealed record StemOverview(float[] Peaks, double Duration);
