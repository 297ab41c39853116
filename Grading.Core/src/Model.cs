using System;
using System.Collections.Generic;
using System.Threading;

namespace Grading.Core {

public static class GradingEngine {
    /// <summary>Computes the finished ground; input errors throw GradingException.</summary>
    public static GradingResult Run(GradingInput input, CancellationToken ct) => new Engine(input, ct).Run();
}

/// <summary>Input error; the message is shown to the user.</summary>
public class GradingException : Exception {
    public GradingException(string message) : base(message) { }
}

/// <summary>Part of the boundary by arc positions from its first vertex.</summary>
public struct BoundaryRange {
    public double S0 { get; }
    public double S1 { get; }
    public BoundaryRange(double s0, double s1) { S0 = s0; S1 = s1; }
}

public sealed class GradingInput {
    public GradingParams Params { get; set; }
    public Line3 Boundary { get; set; }
    public List<Line3> Buildings { get; } = new List<Line3>();
    /// <summary>Boundary ranges with no slope or wall.</summary>
    public List<BoundaryRange> Forbidden { get; } = new List<BoundaryRange>();
}

public sealed class GradingParams {
    /// <summary>Slopes as fractions: 0.005 is 5 ‰.</summary>
    public double SlopeMin { get; set; } = 0.005;
    public double SlopeMax { get; set; } = 0.08;
    /// <summary>Width of the band around a building where the ground must fall away from it, m.</summary>
    public double DrainOffset { get; set; } = 3;
    /// <summary>Slope ratios, horizontal per unit of height.</summary>
    public double FillRatio { get; set; } = 1.5;
    public double CutRatio { get; set; } = 1.5;
    /// <summary>Highest slope before a wall takes the rest, m.</summary>
    public double FillMaxHeight { get; set; } = 2;
    public double CutMaxHeight { get; set; } = 2;
    public bool FillWallOnly { get; set; }
    public bool CutWallOnly { get; set; }
    /// <summary>Lower walls are merged into the slope, lower slopes and walls are not drawn, m.</summary>
    public double MinStructure { get; set; } = 0.3;
    public double WallThickness { get; set; } = 0.3;
    public double HatchStep { get; set; } = 1;
    public bool PlaceGratings { get; set; } = true;
    public double GratingSpacing { get; set; } = 10;
    /// <summary>Raster step, m; 0 picks it from the site area.</summary>
    public double Resolution { get; set; }

    /// <summary>Message for an impossible set, else null.</summary>
    public string Validate() {
        if (!(SlopeMin > 0)) return "Минимальный уклон должен быть больше нуля.";
        if (!(SlopeMax > SlopeMin)) return "Максимальный уклон должен быть больше минимального.";
        if (!(FillRatio > 0) || !(CutRatio > 0)) return "Заложение откосов должно быть больше нуля.";
        if (!(DrainOffset >= 0)) return "Отступ водоотвода от зданий не может быть отрицательным.";
        if (!(FillMaxHeight >= 0) || !(CutMaxHeight >= 0) || !(MinStructure >= 0)) return "Высота откоса или стенки не может быть отрицательной.";
        if (!(HatchStep > 0)) return "Шаг штриховки откосов должен быть больше нуля.";
        if (!(GratingSpacing > 0)) return "Шаг дождеприёмных решёток должен быть больше нуля.";
        return null;
    }
}

public sealed class GradingResult {
    /// <summary>Surface points, breaklines (outlines, structure edges, valleys) and valleys alone.</summary>
    public List<Vec3> Points { get; } = new List<Vec3>();
    public List<List<Vec3>> Breaklines { get; } = new List<List<Vec3>>();
    public List<List<Vec3>> Valleys { get; } = new List<List<Vec3>>();
    /// <summary>Surface outer boundary and building holes, without a closing vertex.</summary>
    public List<Vec2> Outer { get; set; } = new List<Vec2>();
    public List<List<Vec2>> Holes { get; } = new List<List<Vec2>>();
    public List<SlopeRun> Slopes { get; } = new List<SlopeRun>();
    public List<WallRun> Walls { get; } = new List<WallRun>();
    public List<Vec3> Gratings { get; } = new List<Vec3>();
    public List<Problem> Problems { get; } = new List<Problem>();
    public List<string> Warnings { get; } = new List<string>();
    /// <summary>Step name and milliseconds.</summary>
    public List<(string, double)> Timings { get; } = new List<(string, double)>();
    public GradingStats Stats { get; } = new GradingStats();
    public double Resolution { get; set; }
    public TimeSpan Elapsed { get; set; }
    /// <summary>Finished elevation at a point; null outside the site or inside a building.</summary>
    public Func<Vec2, double?> ElevationAt { get; set; }
}

public sealed class GradingStats {
    public double MinSlope { get; set; }
    public double MaxSlope { get; set; }
    public double MaxWall { get; set; }
    public double MaxFill { get; set; }
    public double MaxCut { get; set; }
    public double FillLength { get; set; }
    public double CutLength { get; set; }
    public double WallLength { get; set; }
    public double FillWallLength { get; set; }
    public double CutWallLength { get; set; }
    public double BoundaryLength { get; set; }
    public double Area { get; set; }
    public int Gratings { get; set; }
}

/// <summary>Retaining wall along the boundary.</summary>
public sealed class WallRun {
    public bool Fill { get; set; }
    public bool Closed { get; set; }
    /// <summary>Face on the boundary (closed runs repeat the first point) and the inner face.</summary>
    public List<Vec2> Outer { get; } = new List<Vec2>();
    public List<Vec2> Inner { get; } = new List<Vec2>();
    /// <summary>Top elevation and height per boundary sample (Outer without its closing repeat).</summary>
    public List<double> Top { get; } = new List<double>();
    public List<double> Heights { get; } = new List<double>();
    public double HMin { get; set; }
    public double HMax { get; set; }
    public double Length { get; set; }
}

/// <summary>Embankment or cut slope along the boundary.</summary>
public sealed class SlopeRun {
    public bool Fill { get; set; }
    public bool Closed { get; set; }
    public List<Vec2> Top { get; } = new List<Vec2>();
    public List<Vec2> Bottom { get; } = new List<Vec2>();
    /// <summary>Hatch strokes from the top edge downwards.</summary>
    public List<(Vec2, Vec2)> Strokes { get; } = new List<(Vec2, Vec2)>();
    public double HMax { get; set; }
    public double Length { get; set; }
}

public enum ProblemKind { TooSteep, TooFlat, BadDirection, Forbidden, NoRoom }

public sealed class Problem {
    public ProblemKind Kind { get; set; }
    public string Message { get; set; }
    public Vec2 At { get; set; }
    /// <summary>Raster cells as (lower-left, upper-right) rectangles.</summary>
    public List<(Vec2, Vec2)> Cells { get; } = new List<(Vec2, Vec2)>();
    /// <summary>Boundary stretch for problems along the boundary.</summary>
    public List<Vec2> Line { get; } = new List<Vec2>();
}
}
