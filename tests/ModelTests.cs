/*
 * Builds the same one-triangle mesh as text and binary STL, OBJ, PLY, OFF, glTF, GLB and 3MF, and
 * checks that Mesh.Load gives one triangle with the same Z-up millimetre bounds from each. It then
 * checks that broken files are refused, that the viewer shows the size line and saves numbered
 * frames, and that a load error appears in the window. A STEP file is opened by the built program.
 * Each instance works in its own temporary folder, which Dispose deletes, and the Write helpers
 * put text or bytes there and return the path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class ModelTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "models-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The triangle's corners (0,0,0), (4,0,0) and (0,2,1) as x, y, z floats, shared by the binary
    /// formats.
    /// </summary>
    private static readonly float[] Corners = { 0, 0, 0, 4, 0, 0, 0, 2, 1 };

    public ModelTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    private string Write(string name, string text)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    private string Write(string name, byte[] data)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    private static byte[] Floats(float[] values)
    {
        // Four bytes per float; BlockCopy copies the floats' raw bytes in the machine's byte
        // order.
        var data = new byte[values.Length * 4];
        Buffer.BlockCopy(values, 0, data, 0, data.Length);
        return data;
    }

    private static string GltfJson(string buffer)
    {
        // A glTF document with one node, mesh and primitive whose POSITION accessor reads three
        // VEC3 values from a 36-byte buffer (3 × 3 × 4 bytes). The argument is spliced into the
        // buffer object: empty for GLB, whose binary chunk carries the data, or a uri entry with
        // its trailing comma.
        return "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}]," +
            "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0}}]}]," +
            "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"}]," +
            "\"bufferViews\":[{\"buffer\":0,\"byteLength\":36}],\"buffers\":[{" + buffer + "\"byteLength\":36}]}";
    }

    [Fact]
    public void EveryFormatGivesTheSameTriangleZUpInMillimetres()
    {
        string ascii = "solid t\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 4 0 0\nvertex 0 2 1\nendloop\nendfacet\nendsolid t\n";
        var binary = new MemoryStream();
        using (var writer = new BinaryWriter(binary))
        {
            // Binary STL: an 80-byte header, a triangle count of 1, the normal and the nine corner
            // floats, then a 2-byte attribute word.
            writer.Write(new byte[80]);
            writer.Write(1);
            writer.Write(Floats(new float[] { 0, 0, 1 }.Concat(Corners).ToArray()));
            writer.Write((short)0);
        }
        string json = GltfJson("");
        // GLB chunks are 4-byte aligned, so the JSON is padded with spaces to the next multiple of
        // four; 401 characters, for example, become 404.
        byte[] chunk = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) & ~3));
        var glb = new MemoryStream();
        using (var writer = new BinaryWriter(glb))
        {
            // GLB header: magic, version 2 and total length, which is the 12 header bytes plus
            // each chunk's 8-byte header and its data.
            writer.Write(0x46546C67); writer.Write(2); writer.Write(12 + 8 + chunk.Length + 8 + 36);
            // The JSON chunk comes first and the binary chunk with the 36 corner bytes second,
            // each written as length, type and data.
            writer.Write(chunk.Length); writer.Write(0x4E4F534A); writer.Write(chunk);
            writer.Write(36); writer.Write(0x004E4942); writer.Write(Floats(Corners));
        }
        string threeMf = Path.Combine(folder, "t.3mf");
        // The 3MF is a zip holding 3D/3dmodel.model, and the triangle numbers its vertices from 0.
        using (var zip = ZipFile.Open(threeMf, ZipArchiveMode.Create))
        using (var model = new StreamWriter(zip.CreateEntry("3D/3dmodel.model").Open()))
            model.Write("<model xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\"><resources><object id=\"1\"><mesh><vertices>" +
                "<vertex x=\"0\" y=\"0\" z=\"0\"/><vertex x=\"4\" y=\"0\" z=\"0\"/><vertex x=\"0\" y=\"2\" z=\"1\"/></vertices>" +
                "<triangles><triangle v1=\"0\" v2=\"1\" v3=\"2\"/></triangles></mesh></object></resources><build><item objectid=\"1\"/></build></model>");

        foreach (string path in new[] {
            Write("a.stl", ascii), Write("b.stl", binary.ToArray()),
            Write("t.obj", "v 0 0 0\nv 4 0 0\nv 0 2 1\nf 1 2 3\n"),
            Write("t.ply", "ply\nformat ascii 1.0\nelement vertex 3\nproperty float x\nproperty float y\nproperty float z\nelement face 1\nproperty list uchar int vertex_indices\nend_header\n0 0 0\n4 0 0\n0 2 1\n3 0 1 2\n"),
            Write("t.off", "OFF\n3 1 0\n0 0 0\n4 0 0\n0 2 1\n3 0 1 2\n"),
            Write("t.gltf", GltfJson("\"uri\":\"data:application/octet-stream;base64," + Convert.ToBase64String(Floats(Corners)) + "\",")),
            Write("t.glb", glb.ToArray()), threeMf })
        {
            Mesh mesh = Mesh.Load(path);
            Assert.True(mesh.Triangles == 1, path);
            // OBJ and glTF are Y-up, and glTF is in metres.
            float scale = path.Contains(".gl") ? 1000 : 1;
            // Y-up to Z-up takes (x, y, z) to (x, -z, y), so corner (0,2,1) becomes (0,-1,2) and
            // the bounds run from (0,-1,0) to (4,0,2). glTF is then scaled by 1000, so 4 becomes
            // 4000.
            float[] bounds = path.EndsWith(".obj") || path.Contains(".gl") ? new float[] { 0, -1, 0, 4, 0, 2 } : new float[] { 0, 0, 0, 4, 2, 1 };
            Assert.Equal(bounds.Select(b => b * scale).ToArray(), mesh.Min.Concat(mesh.Max).ToArray());
        }
    }

    [Fact]
    public void BrokenModelsAreRefusedWithAMessage()
    {
        Assert.Throws<InvalidDataException>(() => Mesh.Load(Write("none.obj", "v 0 0 0\nv 1 0 0\n")));
        Assert.Throws<InvalidDataException>(() => Mesh.Load(Write("bad.gltf", "[1]")));
        // Only the two text cases are held to InvalidDataException; for the 3MF that is not a zip,
        // any exception passes.
        Assert.ThrowsAny<Exception>(() => Mesh.Load(Write("bad.3mf", "not a zip")));
    }

    [Fact]
    public void TheViewerShowsTheModelAndSavesItsFrames()
    {
        string path = Write("part.obj", "v 0 0 0\nv 4 0 0\nv 0 2 1\nf 1 2 3\n");
        using (var viewer = ViewerTests.Open(path))
        {
            Assert.True(Ui.Until(() => ViewerTests.Info(viewer).Contains("triangle")), ViewerTests.Info(viewer));
            // The OBJ triangle measures 4 by 1 by 2 in x, y, z after turning Z-up.
            Assert.Contains("4 × 1 × 2", ViewerTests.Info(viewer));
            // The first save writes part_view.png; the second finds that name taken and writes
            // part_view_2.png.
            ViewerTests.Key(viewer, Keys.Control | Keys.S);
            ViewerTests.Key(viewer, Keys.Control | Keys.S);
            Assert.True(File.Exists(Path.Combine(folder, "part_view_2.png")));
            using (var frame = new Bitmap(Path.Combine(folder, "part_view.png")))
            {
                Color corner = frame.GetPixel(0, 0), middle = frame.GetPixel(frame.Width / 2, frame.Height / 2);
                Assert.NotEqual(corner, middle);	// the triangle covers the middle, not the corner
            }
        }
    }

    [Fact]
    public void ABrokenModelShowsItsErrorInTheWindow()
    {
        using (var viewer = ViewerTests.Open(Write("broken.stl", "solid nothing\nendsolid\n")))
        {
            var view = Ui.Get<View>(viewer, "view");
            // message can be null while loading, so ?? keeps StartsWith from throwing during the
            // wait.
            Assert.True(Ui.Until(() => (Ui.Get<string>(view, "message") ?? "").StartsWith("Could not open this model.")));
            Assert.True(viewer.Visible);
        }
    }

    // STEP goes through runtime\pythonw.exe step.py beside the program, so the program runs as itself.
    [Fact]
    public void AStepModelIsConvertedWhenTheProgramOpensIt()
    {
        string step = Write("face.step", "ISO-10303-21;HEADER;FILE_DESCRIPTION((''),'2;1');FILE_NAME('','',(''),(''),'','','');FILE_SCHEMA(('AUTOMOTIVE_DESIGN'));ENDSEC;DATA;\n" +
            "#1=APPLICATION_CONTEXT('');#2=PRODUCT_CONTEXT('',#1,'');#3=PRODUCT('f','f','',(#2));#4=PRODUCT_DEFINITION_FORMATION('','',#3);\n" +
            "#5=PRODUCT_DEFINITION_CONTEXT('',#1,'');#6=PRODUCT_DEFINITION('','',#4,#5);#7=PRODUCT_DEFINITION_SHAPE('','',#6);#8=SHAPE_DEFINITION_REPRESENTATION(#7,#9);\n" +
            "#9=MANIFOLD_SURFACE_SHAPE_REPRESENTATION('',(#30),#10);#10=(GEOMETRIC_REPRESENTATION_CONTEXT(3) GLOBAL_UNIT_ASSIGNED_CONTEXT((#11)) REPRESENTATION_CONTEXT('',''));\n" +
            "#11=(LENGTH_UNIT() NAMED_UNIT(*) SI_UNIT(.MILLI.,.METRE.));#14=CARTESIAN_POINT('',(0.,0.,0.));#15=CARTESIAN_POINT('',(4.,0.,0.));#16=CARTESIAN_POINT('',(0.,2.,0.));\n" +
            "#17=VERTEX_POINT('',#14);#18=VERTEX_POINT('',#15);#19=VERTEX_POINT('',#16);#20=POLYLINE('',(#14,#15));#21=POLYLINE('',(#15,#16));#22=POLYLINE('',(#16,#14));\n" +
            "#23=EDGE_CURVE('',#17,#18,#20,.T.);#24=EDGE_CURVE('',#18,#19,#21,.T.);#25=EDGE_CURVE('',#19,#17,#22,.T.);#26=EDGE_LOOP('',(#40,#41,#42));\n" +
            "#40=ORIENTED_EDGE('',*,*,#23,.T.);#41=ORIENTED_EDGE('',*,*,#24,.T.);#42=ORIENTED_EDGE('',*,*,#25,.T.);#27=FACE_OUTER_BOUND('',#26,.T.);\n" +
            "#28=PLANE('',#29);#29=AXIS2_PLACEMENT_3D('',#14,$,$);#31=ADVANCED_FACE('',(#27),#28,.T.);#32=OPEN_SHELL('',(#31));#30=SHELL_BASED_SURFACE_MODEL('',(#32));\n" +
            "ENDSEC;END-ISO-10303-21;\n");
        string frame = Path.Combine(folder, "face_view.png");
        // Starts the built RangerView.exe under Mono as its own process with the STEP path, so the
        // conversion runs as it does in use.
        using (var viewer = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../bin/RangerView.exe") + "\" \"" + step + "\"") { UseShellExecute = false }))
        {
            // Each outer attempt moves the pointer onto the window and sends Control+S, then waits
            // up to a second for the frame; the outer loop retries for up to 40 s. The finally
            // kills the viewer, so it never outlives the test.
            try
            {
                // The window covers the screen and takes the keys once the model is shown.
                Assert.True(Ui.Until(() => { X.Move(new Point(300, 300)); X.Keys("Control_L", "s"); return Ui.Until(() => File.Exists(frame), 1000); }, 40000));
                // STEP is Z-up like the viewer: the face in the XY plane is 4 mm wide, 2 mm deep and flat.
                // once the notice of the saved frame has gone
                Assert.True(Ui.Until(() => X.WindowNames().Contains("face.step   ·   4 × 2 × 0   ·   1 triangles")));
            }
            finally { viewer.Kill(); }
        }
        // The saved frame shows the face: its middle pixel differs from the corner background.
        using (var image = new Bitmap(frame)) Assert.NotEqual(image.GetPixel(0, 0), image.GetPixel(image.Width / 2, image.Height / 2));
    }
}
