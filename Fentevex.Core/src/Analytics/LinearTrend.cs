namespace Fentevex.Core.Analytics;

/// A least-squares line over a series.
public sealed record LinearTrend(double Slope, double Intercept, double RSquared, int Count)
{
    /// The value the line gives at an x.
    public double At(double x) => Intercept + (Slope * x);

    /// The least-squares fit over the points; null with under two points or when every x is the same.
    public static LinearTrend? Fit(IReadOnlyList<(double X, double Y)> points)
    {
        if (points.Count < 2)
        {
            return null;
        }

        // The sums below are deviations from the means of x and y.
        var meanX = points.Average(p => p.X);
        var meanY = points.Average(p => p.Y);
        var sxx = 0d;
        var sxy = 0d;
        var syy = 0d;

        foreach (var (x, v) in points)
        {
            sxx += (x - meanX) * (x - meanX);
            sxy += (x - meanX) * (v - meanY);
            syy += (v - meanY) * (v - meanY);
        }

        // When every x is the same, sxx is zero and no slope exists.
        if (sxx <= double.Epsilon)
        {
            return null;
        }

        var slope = sxy / sxx;
        // Flat y values fit any line exactly, so R² is taken as 1 instead of dividing by zero.
        var rSquared = syy <= double.Epsilon ? 1 : (sxy * sxy) / (sxx * syy);

        // The line passes through the mean point, which fixes the intercept.
        return new LinearTrend(slope, meanY - (slope * meanX), rSquared, points.Count);
    }
}
