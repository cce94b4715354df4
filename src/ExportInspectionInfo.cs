/*
 * Gathers size and density figures for a scene's export: texture, depth-source and surface
 * dimensions, vertex and triangle counts, texture pixels per model unit, and the bounding box
 * after the export rotation. Create reads the scene, the settings and an optional depth result
 * once and returns an immutable snapshot; BoundsOf supplies both the raw portrait box and the
 * rotated export box.
 */
using System.Windows.Media.Media3D;

namespace TalmeLor;

sealed class ExportInspectionInfo
{
	internal int TextureWidth { get; private init; }

	internal int TextureHeight { get; private init; }

	internal int SourceWidth { get; private init; }

	internal int SourceHeight { get; private init; }

	internal int DepthWidth { get; private init; }

	internal int DepthHeight { get; private init; }

	internal int SurfaceWidth { get; private init; }

	internal int SurfaceHeight { get; private init; }

	internal int PortraitVertices { get; private init; }

	internal int PortraitTriangles { get; private init; }

	internal int TextVertices { get; private init; }

	internal int TextTriangles { get; private init; }

	internal double? PixelsPerMmX { get; private init; }

	internal double? PixelsPerMmY { get; private init; }

	internal Rect3D Bounds { get; private init; }

	internal static ExportInspectionInfo Create(SceneData scene, ProjectSettings settings, DepthMeshResult? depth)
	{
		var texture = scene.Texture ?? throw new InvalidOperationException("The scene does not contain a photo texture.");
		// Distinct makes vertices shared by several triangles count once, while the triangle count
		// below divides the raw index list by three.
		var front = texture.FrontIndices.Distinct().ToArray();
		var portraitBounds = BoundsOf(front.Select(i => scene.Portrait.Vertices[i]));
		double? pixelsX = null;
		double? pixelsY = null;
		// An empty front list or any index outside the UV array leaves both densities null.
		if (front.Length > 0 && front.All(i => i >= 0 && i < texture.UV.Length))
		{
			double uSpan = front.Max(i => texture.UV[i].X) - front.Min(i => texture.UV[i].X);
			double vSpan = front.Max(i => texture.UV[i].Y) - front.Min(i => texture.UV[i].Y);
			if (portraitBounds.SizeX > 1e-9 && uSpan > 0)
			{
				// Image width times the fraction of U covered, divided by the model width; for
				// example, 1000 px × 0.5 / 50 = 10 pixels per unit.
				pixelsX = texture.Image.PixelWidth * uSpan / portraitBounds.SizeX;
			}
			if (portraitBounds.SizeY > 1e-9 && vSpan > 0)
			{
				pixelsY = texture.Image.PixelHeight * vSpan / portraitBounds.SizeY;
			}
		}

		if (settings.ExportOrientation is < 0 or > 2)
		{
			throw new ArgumentOutOfRangeException(nameof(settings.ExportOrientation));
		}
		// A passed-in depth result takes precedence over the scene's own, but the surface size
		// always comes from the scene.
		var source = depth ?? scene.ProcessedDepth;
		// Orientation 1 maps (x, y, z) to (x, −z, y); orientation 2 maps it to (−x, z, y); 0 keeps
		// the point.
		Point3D Output(Point3D p) => settings.ExportOrientation switch
		{
			1 => new(p.X, -p.Z, p.Y),
			2 => new(-p.X, p.Z, p.Y),
			_ => p,
		};
		// Unlike the density box, this one is rotated and also includes the text vertices.
		var bounds = BoundsOf(front.Select(i => Output(scene.Portrait.Vertices[i])).Concat(scene.Text.Vertices.Select(Output)));
		return new()
		{
			TextureWidth = texture.Image.PixelWidth,
			TextureHeight = texture.Image.PixelHeight,
			SourceWidth = source?.PhotoLuma != null ? source.PhotoWidth : 0,
			SourceHeight = source?.PhotoLuma != null ? source.PhotoHeight : 0,
			DepthWidth = source?.Width ?? 0,
			DepthHeight = source?.Height ?? 0,
			SurfaceWidth = scene.ProcessedDepth?.Width ?? 0,
			SurfaceHeight = scene.ProcessedDepth?.Height ?? 0,
			PortraitVertices = front.Length,
			PortraitTriangles = texture.FrontIndices.Length / 3,
			TextVertices = scene.Text.Vertices.Count,
			TextTriangles = scene.Text.Indices.Count / 3,
			PixelsPerMmX = pixelsX,
			PixelsPerMmY = pixelsY,
			Bounds = bounds,
		};
	}

	static Rect3D BoundsOf(IEnumerable<Point3D> points)
	{
		// With no points the result stays Rect3D.Empty, whose negative sizes fail the density
		// checks.
		var bounds = Rect3D.Empty;
		foreach (var point in points)
		{
			bounds.Union(point);
		}
		return bounds;
	}
}
