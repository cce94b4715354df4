/*
 * Checks the DXF point export and the OBJ and ASCII STL relief exports, each written under a
 * German culture so that any culture-formatted number would show a comma. The DXF file is read
 * back as group code and value pairs to check the header, units and point order. The relief test
 * writes both meshes at one millimetre size and rebuilds the expected vertices and triangle count
 * from the mask. It then checks that the STL holds the same triangles.
 */
using System.Globalization;
using TalmeLor;
using Xunit;

namespace TalmeLor.Tests;

public class ExportTests
{
    // German formats 1.5 as "1,5"; every export must still write a dot.
    static void UnderCommaCulture(Action action)
    {
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // The assert proves the culture switch took effect before the export runs, and the finally
        // restores the caller's culture even if the export fails.
        try { Assert.Equal("1,5", 1.5.ToString()); action(); }
        finally { CultureInfo.CurrentCulture = saved; }
    }

    /// <summary>
    /// Invariant parsing keeps the checks independent of whatever culture the test runner uses.
    /// </summary>
    static double Num(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    [Fact]
    public void DxfHasMillimeterHeaderAndOnePointEntityPerPointInOrder()
    {
        var path = Path.Combine(Path.GetTempPath(), $"dxf-{Guid.NewGuid():N}.dxf");
        var points = new[] { (1.25, -2.5, 0.125), (-10.0, 3.0, 7.75) };
        try
        {
            UnderCommaCulture(() => DxfPointExport.Write(path, points, p => new DxfPoint(p.Item1, p.Item2, p.Item3)));
            var lines = File.ReadAllLines(path);
            // DXF is a sequence of two-line records, a group code and then its value, so the line
            // count must be even.
            Assert.True(lines.Length % 2 == 0);
            // Group code and value pairs.
            var pairs = Enumerable.Range(0, lines.Length / 2).Select(i => (Code: int.Parse(lines[2 * i].Trim()), Value: lines[2 * i + 1].Trim())).ToList();
            Assert.Equal((0, "SECTION"), pairs[0]); Assert.Equal((2, "HEADER"), pairs[1]);
            Assert.Equal((0, "EOF"), pairs[^1]);
            int units = pairs.IndexOf((9, "$INSUNITS"));
            // In DXF, group 70 with value 4 under $INSUNITS means millimetres.
            Assert.True(units > 0); Assert.Equal((70, "4"), pairs[units + 1]);
            int entities = pairs.IndexOf((2, "ENTITIES"));
            Assert.True(entities > units);
            Assert.Equal(2, pairs.Count(p => p == (0, "POINT")));
            Assert.All(pairs.Where(p => p.Code is 10 or 20 or 30), p => Assert.DoesNotContain(",", p.Value));
            // Only values after the ENTITIES marker are taken, so header entries with codes 10, 20
            // or 30 are not counted; each point gives X, Y and Z as codes 10, 20 and 30.
            var coordinates = pairs.Skip(entities).Where(p => p.Code is 10 or 20 or 30).Select(p => Num(p.Value)).ToArray();
            Assert.Equal(new[] { 1.25, -2.5, 0.125, -10, 3, 7.75 }, coordinates);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ReliefObjAndAsciiStlDescribeTheSameMaskedSurfaceInMillimeters()
    {
        // A 24×20 photo with a bright disc as the subject, so the mask has a curved outline.
        const int w = 24, h = 20;
        var bgra = new byte[w * h * 4]; var mask = new byte[w * h];
        for (int i = 0; i < w * h; i++)
        {
            int x = i % w, y = i / w;
            mask[i] = (x - 12) * (x - 12) + (y - 10) * (y - 10) < 64 ? (byte)255 : (byte)0;
            bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = (byte)(100 + 5 * x); bgra[i * 4 + 3] = 255;
        }
        var model = DepthMeshGenerator.Generate(bgra, mask, w, h, "Standard", 6, 6);
        Assert.Equal(w, model.Width); Assert.Equal(h, model.Height);
        const double widthMm = 46, heightMm = 38, depthMm = 4;
        var obj = Path.Combine(Path.GetTempPath(), $"relief-{Guid.NewGuid():N}.obj");
        var stl = Path.ChangeExtension(obj, ".stl");
        try
        {
            UnderCommaCulture(() =>
            {
                DepthMeshGenerator.ExportObj(obj, model, widthMm, heightMm, depthMm);
                DepthMeshGenerator.ExportAsciiStl(stl, model, widthMm, heightMm, depthMm);
            });
            var objLines = File.ReadAllLines(obj);
            Assert.Contains("# Units: millimeters", objLines);
            var vertices = objLines.Where(l => l.StartsWith("v ")).Select(l => l[2..]).ToArray();
            // One vertex per masked pixel, row by row, placed in millimeters.
            var expected = Enumerable.Range(0, w * h).Where(i => model.Mask[i] != 0).ToArray();
            Assert.Equal(expected.Length, vertices.Length);
            for (int k = 0; k < expected.Length; k++)
            {
                var v = vertices[k].Split(' ').Select(Num).ToArray();
                int x = expected[k] % w, y = expected[k] / w;
                // Columns span 0..w−1, so x maps to x·46/23 mm; for example, x=12 gives 24 mm.
                Assert.Equal(x * widthMm / (w - 1), v[0], 1e-6);
                // Y is flipped: row 0 sits at the top at 38 mm and row 19 sits at 0 mm.
                Assert.Equal(heightMm - y * heightMm / (h - 1), v[1], 1e-6);
                // Z is depth times depthMm, so a depth of .5 becomes 2 mm.
                Assert.Equal(model.Depth[expected[k]] * depthMm, v[2], 1e-6);
            }
            // Two triangles per grid cell, each only when its three corners are masked.
            bool In(int x, int y) => model.Mask[y * w + x] != 0;
            int cells = 0;
            for (int y = 0; y < h - 1; y++)
                for (int x = 0; x < w - 1; x++)
                    cells += (In(x, y) && In(x + 1, y) && In(x, y + 1) ? 1 : 0) + (In(x + 1, y) && In(x, y + 1) && In(x + 1, y + 1) ? 1 : 0);
            // OBJ face indices are 1-based, so each index maps to vertices[n − 1]; the corner text
            // can then be compared with the STL vertices.
            var faces = objLines.Where(l => l.StartsWith("f ")).Select(l => l[2..].Split(' ').Select(n => vertices[int.Parse(n) - 1]).ToArray()).ToArray();
            Assert.Equal(cells, faces.Length);

            var stlLines = File.ReadAllLines(stl).Select(l => l.Trim()).ToArray();
            Assert.Equal("solid TalmeLor", stlLines[0]); Assert.Equal("endsolid TalmeLor", stlLines[^1]);
            var normals = stlLines.Where(l => l.StartsWith("facet normal ")).Select(l => l[13..].Split(' ').Select(Num).ToArray()).ToArray();
            var corners = stlLines.Where(l => l.StartsWith("vertex ")).Select(l => l[7..]).ToArray();
            Assert.Equal(faces.Length, normals.Length);
            // Same triangles, corners and winding, in the same order; every facet faces the front.
            Assert.Equal(faces.SelectMany(f => f), corners);
            // A positive Z component means the facet normal points out of the relief's front.
            Assert.All(normals, n => Assert.True(n[2] > 0));
        }
        finally { File.Delete(obj); File.Delete(stl); }
    }
}
