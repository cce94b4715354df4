using System.Text;

namespace TalmeLor;

/// <summary>One exported point, in millimeters.</summary>
public readonly record struct DxfPoint(double X, double Y, double Z);

// ASCII DXF for point-cloud software: millimeter units in the header and one 3D POINT entity per
// point, in the order given. Not a traced outline and not a laser job.
public static class DxfPointExport
{
    public static void Write<T>(string path, IEnumerable<T> points, Func<T, DxfPoint> position)
    {
        using var f = new StreamWriter(path, false, new UTF8Encoding(false));
        // Every line pair is a group code and its value. $INSUNITS 4 is millimeters and
        // $MEASUREMENT 1 is metric.
        f.Write("0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\nAC1009\n9\n$INSUNITS\n70\n4\n9\n$MEASUREMENT\n70\n1\n0\nENDSEC\n");
        f.Write("0\nSECTION\n2\nENTITIES\n");
        foreach (var item in points)
        {
            var p = position(item);
            // Layer 0; codes 10, 20 and 30 are X, Y and Z. Invariant formatting keeps a dot as the
            // decimal separator under any culture.
            f.Write(FormattableString.Invariant($"0\nPOINT\n8\n0\n10\n{p.X:F6}\n20\n{p.Y:F6}\n30\n{p.Z:F6}\n"));
        }
        f.Write("0\nENDSEC\n0\nEOF\n");
    }
}
