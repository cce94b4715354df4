/*
 * Round-trips the scene through the OBJ exporter into a folder whose name has spaces, then reads
 * back the OBJ, its material file and its texture, and reports each expectation through the check
 * callback. The parsed faces are rebuilt into portrait and lettering meshes, which are rendered
 * with the reloaded texture to a PNG in the output folder. Face-parsing errors throw instead of
 * calling check.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
namespace TalmeLor;
public static class TextureExportTests
{
  public static void Run(SceneData scene,string output,Action<bool,string> check)
  {
    var dir=Path.Combine(output,"Photo export with spaces");
    Directory.CreateDirectory(dir);
    string obj=Path.Combine(dir,"Portrait detail.obj");
    MeshExport.Write(obj,scene);
    var lines=File.ReadAllLines(obj);
    // Single throws unless exactly one mtllib line exists; Substring(7) drops the "mtllib " prefix
    // and keeps the rest of the line whole, so a file name that contains spaces survives.
    string mtl=lines.Single(l=>l.StartsWith("mtllib ")).Substring(7);
    var materialLines=File.ReadAllLines(Path.Combine(dir,mtl));
    string map=materialLines.Single(l=>l.StartsWith("map_Kd ")).Substring(7);
    var imported=new BitmapImage();
    imported.BeginInit();imported.CacheOption=BitmapCacheOption.OnLoad;
    imported.UriSource=new Uri(Path.Combine(dir,map));imported.EndInit();imported.Freeze();
    // The reloaded texture must be exactly 16 pixels wider than the source image and the same
    // height.
    check(imported.PixelWidth==scene.Texture.Image.PixelWidth+16&&imported.PixelHeight==scene.Texture.Image.PixelHeight,"OBJ material resolves its full-resolution photo texture in a folder with spaces");
    var png=File.ReadAllBytes(Path.Combine(dir,map));
    // In a PNG, bytes 24 and 25 are the IHDR bit depth and color type, and 8 with 2 means 8-bit
    // truecolor.
    check(png[24]==8&&png[25]==2,"PNG uses standard 8-bit RGB instead of grayscale or indexed color");
    check(materialLines.Count(l=>l.StartsWith("newmtl "))==1,"One textured material covers portrait and lettering");
    var v=lines.Where(l=>l.StartsWith("v ")).Select(l=>Nums(l.Substring(2))).Select(n=>new Point3D(n[0],n[1],n[2])).ToArray();
    var vt=lines.Where(l=>l.StartsWith("vt ")).Select(l=>Nums(l.Substring(3))).Select(n=>new Point(n[0],n[1])).ToArray();
    var vn=lines.Where(l=>l.StartsWith("vn ")).Select(l=>Nums(l.Substring(3))).ToArray();
    check(vn.Length==v.Length&&vt.Length==v.Length&&vn.All(n=>Math.Abs(n.Sum(c=>c*c)-1)<1e-7),"Every exported vertex has a UV and finite unit normal");
    var portraitMesh=new MeshGeometry3D();var letteringMesh=new MeshGeometry3D();
    bool portrait=false;int faces=0;
    foreach(var line in lines)
    {
      // Only an exact "g Portrait" line sends the faces after it to the portrait mesh; faces
      // before any group line, or under any other group, go to the lettering mesh.
      if(line.StartsWith("g "))portrait=line=="g Portrait";
      if(!line.StartsWith("f "))continue;
      faces++;var target=portrait?portraitMesh:letteringMesh;
      foreach(var corner in line.Substring(2).Split(' '))
      {
        var p=corner.Split('/');int i=int.Parse(p[0])-1;
        // Each corner must be written as v/vt/vn with all three indices equal, which matches the
        // one-UV-and-one-normal-per-vertex layout checked above.
        if(p.Length!=3||int.Parse(p[1])!=i+1||int.Parse(p[2])!=i+1)throw new Exception("OBJ face requires consistent vertex/UV/normal references");
        if(i<0||i>=v.Length)throw new Exception("OBJ vertex reference is invalid");
        target.TriangleIndices.Add(target.Positions.Count);target.Positions.Add(v[i]);
        int ti=int.Parse(p[1])-1;if(ti<0||ti>=vt.Length)throw new Exception("OBJ texture reference is invalid");
        // OBJ V runs upward from the bottom of the image while WPF texture Y runs downward, so V
        // is flipped.
        target.TextureCoordinates.Add(new Point(vt[ti].X,1-vt[ti].Y));
      }
    }
    check(faces==(scene.Texture.FrontIndices.Length+scene.Text.Indices.Count)/3&&portraitMesh.Positions.Count==scene.Texture.FrontIndices.Length,"Reimported OBJ has valid face/UV references, photo surface and separate lettering");
    check(vt.All(p=>p.X>=0&&p.X<=1&&p.Y>=0&&p.Y<=1),"Photo UV coordinates stay within the source photograph");
    // Each portrait triangle's counterclockwise cross product must point toward +Z, which faces
    // the camera set up below, so any triangle that faces backward or is edge-on fails.
    check(Enumerable.Range(0,portraitMesh.Positions.Count/3).All(i=>
      Vector3D.CrossProduct(portraitMesh.Positions[i*3+1]-portraitMesh.Positions[i*3],portraitMesh.Positions[i*3+2]-portraitMesh.Positions[i*3]).Z>0),"Photo OBJ excludes the rear plane and side walls");
    var source=scene.Texture.Image;
    var originalGray=new byte[source.PixelWidth*source.PixelHeight];source.CopyPixels(originalGray,source.PixelWidth,0);
    var reimported=new FormatConvertedBitmap(imported,PixelFormats.Gray8,null,0);
    var reimportedGray=new byte[originalGray.Length];
    // Only the top-left region the size of the source is compared, so the extra columns of the
    // exported image are left out.
    reimported.CopyPixels(new Int32Rect(0,0,source.PixelWidth,source.PixelHeight),reimportedGray,source.PixelWidth,0);
    check(originalGray.SequenceEqual(reimportedGray),"PNG preserves every tuned photographic tone without compression loss");
    var modelGroup=new Model3DGroup();modelGroup.Children.Add(new AmbientLight(Colors.White));
    // Absolute units with a 0 to 1 viewport map UV 0 to 1 onto the whole image instead of onto the
    // mesh's UV bounding box.
    var brush=new ImageBrush(imported){ViewportUnits=BrushMappingMode.Absolute,Viewport=new Rect(0,0,1,1)};
    var material=new DiffuseMaterial(brush);
    modelGroup.Children.Add(new GeometryModel3D(portraitMesh,material){BackMaterial=material});
    modelGroup.Children.Add(new GeometryModel3D(letteringMesh,material));
    var viewport=new Viewport3D{Width=800,Height=800,Camera=new OrthographicCamera(new Point3D(0,0,100),new Vector3D(0,0,-1),new Vector3D(0,1,0),54)};
    viewport.Children.Add(new ModelVisual3D{Content=modelGroup});
    var host=new Grid{Width=800,Height=800,Background=Brushes.Black};host.Children.Add(viewport);
    // The grid is not in a window, so layout is forced here before RenderTargetBitmap draws it.
    host.Measure(new Size(800,800));host.Arrange(new Rect(0,0,800,800));host.UpdateLayout();
    var target3d=new RenderTargetBitmap(800,800,96,96,PixelFormats.Pbgra32);target3d.Render(host);
    var shot=new PngBitmapEncoder();shot.Frames.Add(BitmapFrame.Create(target3d));
    using(var file=File.Create(Path.Combine(output,"reimported-photo-obj.png")))shot.Save(file);
    // The rotated scene must reuse the same texture object; the second export is written but never
    // read back.
    var rotated=ExportProfiles.Orient(scene,1);check(ReferenceEquals(rotated.Texture,scene.Texture),"Export rotation retains UV mapping and material data");
    MeshExport.Write(Path.Combine(dir,"Z up portrait.obj"),rotated);
  }
  /// <summary>
  /// Splits on spaces, skips empty pieces, and parses with the invariant culture so a decimal point
  /// reads the same on any system locale.
  /// </summary>
  internal static double[] Nums(string text)=>text.Split(' ',StringSplitOptions.RemoveEmptyEntries).Select(x=>double.Parse(x,CultureInfo.InvariantCulture)).ToArray();
}
