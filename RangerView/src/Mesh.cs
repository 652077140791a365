/*
 * Reads a model file into a flat float array of triangle corners, nine values per triangle, and
 * wraps it with per-triangle normals and a bounding box. Load picks a reader by file extension,
 * and From rejects an empty result, then computes the bounds and normals. OFF, OBJ and PLY readers
 * first gather a point list and pass each face's index list through Fan. glTF walks its node tree
 * multiplying column-major 4×4 matrices, and STEP/IGES files are converted externally to a
 * temporary GLB and read by the same glTF path. 3MF reads XML model entries from a zip into Part
 * objects, then expands build items and nested components with 4×3 row-vector transforms. OBJ and
 * glTF coordinates are turned from Y-up to Z-up; STL, OFF, PLY and 3MF values pass through
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

// Loads 3D models for preview from external formats (.stl, .obj, .ply, .off, .gltf/.glb, .step/.iges, .3mf)
// as a flat list of triangles.
internal class Mesh {
  /// <summary>
  /// Invariant culture, so numbers parse with '.' as the decimal separator whatever the user's
  /// locale.
  /// </summary>
  private static readonly CultureInfo C = CultureInfo.InvariantCulture;
  /// <summary>
  /// Token separators within one line; newline is absent because callers split lines first, and the
  /// ASCII PLY body uses its own array that adds '\n'.
  /// </summary>
  private static readonly char[] Spaces = new[] { ' ', '\t', '\r' };

  public float[] Vertices;     // three values per vertex, triangles in groups of three
  public float[] Normals;      // flat normal of each triangle, repeated for its vertices
  /// <summary>
  /// Per-axis bounding box filled by From; index 0 is x, 1 is y, 2 is z.
  /// </summary>
  public float[] Min = new float[3], Max = new float[3];
  /// <summary>
  /// Counts whole triangles only, since each holds nine floats.
  /// </summary>
  public int Triangles { get { return Vertices.Length / 9; } }

  public static Mesh From(float[] vertices) {
    // An empty array means the reader found no usable triangle, e.g. an OBJ with vertices but no
    // faces; every Load path ends here.
    if(vertices.Length == 0)
      throw new InvalidDataException(Localization.Localize(
        "There are no triangles in this file.",
        "Não há triângulos neste arquivo.",
        "В файле нет треугольников."));
    Mesh m = new Mesh { Vertices = vertices, Normals = new float[vertices.Length] };
    // Bounds start inverted so the first value on each axis replaces both.
    for(int j = 0; j < 3; j++) { m.Min[j] = float.MaxValue; m.Max[j] = float.MinValue; }
    for(int i = 0; i < vertices.Length; i++) {
      float v = vertices[i];
      // i % 3 picks the axis: values 0, 3, 6… are x, 1, 4, 7… are y, 2, 5, 8… are z.
      if(v < m.Min[i % 3]) m.Min[i % 3] = v;
      if(v > m.Max[i % 3]) m.Max[i % 3] = v;
    }
    // f + 8 < Length visits only complete nine-value triangles; for 18 values f takes 0 and 9.
    for(int f = 0; f + 8 < vertices.Length; f += 9) {
      float ux = vertices[f + 3] - vertices[f], uy = vertices[f + 4] - vertices[f + 1],
        uz = vertices[f + 5] - vertices[f + 2];
      float vx = vertices[f + 6] - vertices[f], vy = vertices[f + 7] - vertices[f + 1],
        vz = vertices[f + 8] - vertices[f + 2];
      // Cross product of edges u = v1 − v0 and v = v2 − v0. E.g. corners (0,0,0), (1,0,0), (0,1,0)
      // give u = (1,0,0), v = (0,1,0), n = (0,0,1), so counter-clockwise corners face the viewer.
      float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
      float q = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
      // A zero-area triangle keeps a zero normal instead of dividing by zero.
      if(q > 0) { nx /= q; ny /= q; nz /= q; }
      // The same normal is written for all three corners so Normals lines up with Vertices index
      // for index.
      for(int k = 0; k < 9; k += 3) {
        m.Normals[f + k] = nx; m.Normals[f + k + 1] = ny; m.Normals[f + k + 2] = nz;
      }
    }
    return m;
  }

  /// <summary>
  /// The extension is compared in lowercase; any extension not listed, including .3mf, is opened as
  /// a 3MF zip archive.
  /// </summary>
  public static Mesh Load(string path) {
    switch(Path.GetExtension(path).ToLowerInvariant()) {
      case ".stl": return From(Stl(File.ReadAllBytes(path)));
      case ".obj": return From(Obj(path));
      case ".ply": return From(Ply(File.ReadAllBytes(path)));
      case ".off": return From(Off(path));
      case ".glb": case ".gltf": return From(Gltf(path));
      case ".step": case ".stp": case ".iges": case ".igs": return From(Step(path));
      default: return From(ThreeMf(path));
    }
  }

  // Object File Format
  private static float[] Off(string path) {
    // Built once and thrown for every structural problem; malformed numbers instead surface as
    // FormatException from the parse calls.
    Exception bad = new InvalidDataException(Localization.Localize("Unsupported OFF file.", "Arquivo OFF não suportado.",
      "Такой OFF не поддерживается."));
    // white space is insignificant and comments continue to the end of line
    List<string[]> lines = new List<string[]>();
    foreach(string raw in File.ReadLines(path)) {
      // Text from '#' on is dropped, and blank or comment-only lines are left out so offsets count
      // only data lines.
      int h = raw.IndexOf('#');
      string[] tokens = (h < 0 ? raw : raw.Substring(0, h)).Split(Spaces, StringSplitOptions.RemoveEmptyEntries);
      if(tokens.Length > 0) lines.Add(tokens);
    }
    int offset = 0;
    // A first token ending in OFF is a header; variants such as COFF or NOFF are rejected, while a
    // file with no header starts directly with the counts.
    if(lines.Count > 0 && lines[0][0].EndsWith("OFF", StringComparison.Ordinal)) {
      if(lines[0][0] != "OFF") throw bad;
      // OFF and the counts may share the first line
      if(lines[0].Length > 1) lines[0] = new List<string>(lines[0]).GetRange(1, lines[0].Length - 1).ToArray();
      else offset = 1;
    }
    if(offset >= lines.Count || lines[offset].Length < 2) throw bad;
    // The counts line holds vertex and face counts; a third edge count is ignored.
    int vertices = int.Parse(lines[offset][0], C), faces = int.Parse(lines[offset][1], C);
    offset++;
    // Checks up front that enough data lines exist so the loops below cannot index past the list.
    if(lines.Count < offset + vertices + faces) throw bad;
    List<float> points = new List<float>(vertices * 3), result = new List<float>();
    for(int i = 0; i < vertices; i++) {
      // Only the first three numbers are used; trailing colour or other values are ignored.
      if(lines[offset].Length < 3) throw bad;
      points.Add(Number(lines[offset][0])); points.Add(Number(lines[offset][1])); points.Add(Number(lines[offset][2]));
      offset++;
    }
    List<int> face = new List<int>();
    for(int i = 0; i < faces; i++) {
      // Each face line starts with its corner count n, so a quad reads "4 a b c d" and needs at
      // least five tokens.
      int n = int.Parse(lines[offset][0], C);
      if(lines[offset].Length < n + 1) throw bad;
      face.Clear();
      // polygons are fan-triangulated about the first vertex
      for(int j = 1; j <= n; j++) face.Add(int.Parse(lines[offset][j], C));
      // OFF indices are already 0-based, so they go to Fan unchanged.
      Fan(result, points, face);
      offset++;
    }
    return result.ToArray();
  }

  // STEP/IGES: a bundled Python script converts the model into a temporary glb
  private static float[] Step(string path) {
    // The runtime and script are looked up next to the executable, which is also the working
    // directory.
    string app = Path.GetDirectoryName(Application.ExecutablePath);
    string runtime = Path.Combine(app, "runtime\\pythonw.exe");
    string script = Path.Combine(app, "step.py");
    string dir = Path.Combine(Path.GetTempPath(), "RangerConverter");
    Directory.CreateDirectory(dir);
    // A fresh GUID name per call keeps concurrent conversions from sharing an output file.
    string glb = Path.Combine(dir, "step_" + Guid.NewGuid().ToString("N") + ".glb");
    try {
      // Arguments are script, input and output, each quoted so paths with spaces stay one
      // argument.
      ProcessStartInfo info = new ProcessStartInfo(runtime,
        "\"" + script + "\" \"" + path + "\" \"" + glb + "\"");
      info.UseShellExecute = false;
      info.CreateNoWindow = true;
      info.WorkingDirectory = app;
      using(Process p = Process.Start(info)) {
        if(!p.WaitForExit(600000)) {
          // gives up after ten minutes
          try { p.Kill(); } catch(Exception) { }
        }
        // Fails if the process is still running after Kill, exited nonzero, or wrote no file.
        if(!p.HasExited || p.ExitCode != 0 || !File.Exists(glb))
          throw new InvalidDataException(Localization.Localize("Could not read this CAD file (STEP/IGES).",
            "Não foi possível ler este arquivo CAD (STEP/IGES).",
            "Не удалось прочитать этот CAD-файл (STEP/IGES)."));
      }
      // The output is read exactly like a .glb, so it gets the metre-to-millimetre and axis
      // conversion too.
      return Gltf(glb);
    } finally {
      // Runs on success and failure alike; delete errors are swallowed so they cannot replace the
      // result or the real exception.
      try { File.Delete(glb); } catch(Exception) { }
    }
  }

  // glTF 2.0: the nodes instantiate the meshes with a hierarchical transformation
  private static float[] Gltf(string path) {
    Exception bad = new InvalidDataException(Localization.Localize("Unsupported glTF file.", "Arquivo glTF não suportado.",
      "Такой glTF не поддерживается."));
    byte[] file = File.ReadAllBytes(path);
    string json;
    byte[] glb = null;
    // A GLB starts with a 12-byte header followed by the JSON chunk, whose length is at byte 12
    // and its data at byte 20.
    if(file.Length >= 20 && BitConverter.ToUInt32(file, 0) == 0x46546C67) { // "glTF"
      int length = BitConverter.ToInt32(file, 12);
      json = System.Text.Encoding.UTF8.GetString(file, 20, length);
      // Chunks are padded to 4 bytes: a 1234-byte JSON chunk rounds to 1236, so the next chunk
      // header starts at 1256 and its data at 1264.
      int at = 20 + ((length + 3) & ~3);
      // Only a BIN chunk directly after the JSON one is taken; otherwise glb stays null.
      if(at + 8 <= file.Length && BitConverter.ToUInt32(file, at + 4) == 0x004E4942) { // "BIN\0"
        glb = new byte[BitConverter.ToInt32(file, at)];
        Buffer.BlockCopy(file, at + 8, glb, 0, glb.Length);
      }
    } else {
      json = System.Text.Encoding.UTF8.GetString(file);
    }
    // Limits are raised so large or deeply nested documents deserialize; objects come back as
    // Dictionary<string, object> and arrays as object[].
    JavaScriptSerializer j = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
    Dictionary<string, object> doc = j.DeserializeObject(json) as Dictionary<string, object>;
    if(doc == null) throw bad;
    object[] buffers = List(doc, "buffers"), views = List(doc, "bufferViews"),
      accessors = List(doc, "accessors"), meshes = List(doc, "meshes"), nodes = List(doc, "nodes");
    // Compressed geometry cannot be decoded here, so such files are refused before any buffer is
    // read.
    foreach(object u in List(doc, "extensionsRequired"))
      if((string)u == "KHR_draco_mesh_compression" || (string)u == "EXT_meshopt_compression")
        throw new InvalidDataException(Localization.Localize("This glTF is compressed (Draco/meshopt), which is not supported.",
          "Este glTF está comprimido (Draco/meshopt), o que não é suportado.",
          "Этот glTF сжат (Draco/meshopt) — такое не поддерживается."));
    byte[][] data = new byte[buffers.Length][];
    for(int i = 0; i < buffers.Length; i++) {
      object uri;
      // A buffer without uri means the GLB binary chunk; in a plain .gltf that is null, and the
      // accessor turns its use into the bad-file error.
      if(!((Dictionary<string, object>)buffers[i]).TryGetValue("uri", out uri)) { data[i] = glb; continue; }
      string u = (string)uri;
      // Data URIs carry base64 after the first comma; other URIs are unescaped and must resolve to
      // a file inside the model's folder.
      if(u.StartsWith("data:", StringComparison.Ordinal))
        data[i] = Convert.FromBase64String(u.Substring(u.IndexOf(',') + 1));
      else
        data[i] = File.ReadAllBytes(Inside(Path.GetDirectoryName(Path.GetFullPath(path)), Uri.UnescapeDataString(u), bad));
    }
    // reads an accessor as it is (normalized values are not rescaled)
    Func<object, double[]> accessor = delegate(object index) {
      // Returns count × width doubles, component k of element i at i * width + k.
      Dictionary<string, object> a = (Dictionary<string, object>)accessors[Convert.ToInt32(index)];
      int count = Convert.ToInt32(a["count"]), type = Convert.ToInt32(a["componentType"]);
      string s = (string)a["type"];
      // Covers SCALAR and VEC2–VEC4; any other type string is read with four components.
      int width = s == "SCALAR" ? 1 : s == "VEC2" ? 2 : s == "VEC3" ? 3 : 4;
      double[] values = new double[count * width];
      object viewIndex;
      // Without a bufferView the accessor reads as all zeros.
      if(!a.TryGetValue("bufferView", out viewIndex)) return values;
      Dictionary<string, object> v = (Dictionary<string, object>)views[Convert.ToInt32(viewIndex)];
      byte[] d = data[Convert.ToInt32(v["buffer"])];
      if(d == null) throw bad;
      // Bytes per component: 5126 and 5125 take 4, 5123 and 5122 take 2, anything else 1, matching
      // the reads in the switch below.
      int size = type == 5126 || type == 5125 ? 4 : type == 5122 || type == 5123 ? 2 : 1;
      int offset = Int(v, "byteOffset") + Int(a, "byteOffset"), stride = Int(v, "byteStride");
      // Zero stride means tightly packed: a float VEC3 gets stride 12, so component k of element i
      // sits at offset + 12i + 4k.
      if(stride == 0) stride = size * width;
      for(int i = 0; i < count; i++) for(int k = 0; k < width; k++) {
        int o = offset + i * stride + k * size;
        switch(type) {
          case 5126: values[i * width + k] = BitConverter.ToSingle(d, o); break;
          case 5125: values[i * width + k] = BitConverter.ToUInt32(d, o); break;
          case 5123: values[i * width + k] = BitConverter.ToUInt16(d, o); break;
          case 5122: values[i * width + k] = BitConverter.ToInt16(d, o); break;
          case 5121: values[i * width + k] = d[o]; break;
          // Any other component type is read as a signed byte.
          default: values[i * width + k] = (sbyte)d[o]; break;
        }
      }
      return values;
    };
    List<float> result = new List<float>();
    // glTF is metres and Y-up: the result is millimetres and Z-up
    Action<int, double[]> visit = null;
    // Recursively emits the triangles of node n and its children; parent is the accumulated matrix
    // of its ancestors.
    visit = delegate(int n, double[] parent) {
      Dictionary<string, object> node = (Dictionary<string, object>)nodes[n];
      // The column-major product parent × local applies the node's own transform first, then its
      // ancestors'.
      double[] m = Multiply(parent, Local(node));
      object mesh;
      if(node.TryGetValue("mesh", out mesh))
        foreach(object p in List((Dictionary<string, object>)meshes[Convert.ToInt32(mesh)], "primitives")) {
          Dictionary<string, object> prim = (Dictionary<string, object>)p;
          // A primitive without mode defaults to triangles; strips, fans, lines and points are
          // skipped.
          if(prim.ContainsKey("mode") && Convert.ToInt32(prim["mode"]) != 4) continue; // only triangles
          Dictionary<string, object> attrs = (Dictionary<string, object>)prim["attributes"];
          if(!attrs.ContainsKey("POSITION")) continue;
          double[] positions = accessor(attrs["POSITION"]);
          int count = positions.Length / 3;
          double[] indices = prim.ContainsKey("indices") ? accessor(prim["indices"]) : null;
          int total = indices != null ? indices.Length : count;
          // Indices, or sequential positions when there are none, are cut to a multiple of three:
          // 8 indices give two triangles and the last two are dropped.
          for(int i = 0; i < total - total % 3; i++) {
            int v = indices != null ? (int)indices[i] : i;
            if(v >= count) throw bad;
            double x = positions[v * 3], y = positions[v * 3 + 1], z = positions[v * 3 + 2];
            // Column-major layout: m[12], m[13], m[14] hold the translation.
            double tx = m[0] * x + m[4] * y + m[8] * z + m[12], ty = m[1] * x + m[5] * y + m[9] * z + m[13],
              tz = m[2] * x + m[6] * y + m[10] * z + m[14];
            // A point (0, 1, 0) m becomes (0, 0, 1000) mm and (0, 0, 1) becomes (0, −1000, 0), a
            // rotation that keeps handedness.
            result.Add((float)(tx * 1000));
            result.Add((float)(-tz * 1000));
            result.Add((float)(ty * 1000));
          }
        }
      // Children receive m, so transforms accumulate down the tree.
      foreach(object child in List(node, "children")) visit(Convert.ToInt32(child), m);
    };
    double[] identity = new[] { 1, 0.0, 0.0, 0.0, 0.0, 1, 0.0, 0.0, 0.0, 0.0, 1, 0.0, 0.0, 0.0, 0.0, 1 };
    object[] scenes = List(doc, "scenes");
    // The default scene is 0 when "scene" is absent.
    int index = doc.ContainsKey("scene") ? Convert.ToInt32(doc["scene"]) : 0;
    // If the chosen index has no scene, drawing falls back to nodes that no other node lists as a
    // child.
    if(scenes.Length > index)
      foreach(object n in List((Dictionary<string, object>)scenes[index], "nodes"))
        visit(Convert.ToInt32(n), identity);
    else { // without scenes: from the nodes that are not inside another one
      HashSet<int> children = new HashSet<int>();
      foreach(object n in nodes)
        foreach(object c in List((Dictionary<string, object>)n, "children")) children.Add(Convert.ToInt32(c));
      for(int i = 0; i < nodes.Length; i++)
        if(!children.Contains(i)) visit(i, identity);
      // With no nodes at all each mesh is drawn once untransformed: nodes is swapped for a
      // one-node array, which visit sees because the delegate captured the variable.
      if(nodes.Length == 0) {
        for(int i = 0; i < meshes.Length; i++) {
          Dictionary<string, object> node = new Dictionary<string, object> { { "mesh", i } };
          nodes = new[] { (object)node };
          visit(0, identity);
        }
      }
    }
    return result.ToArray();
  }

  // resolves a file name relative to a folder, which it must not leave
  private static string Inside(string folder, string name, Exception bad) {
    // A trailing separator is appended so C:\models does not prefix-match C:\models2\x.
    string root = Path.GetFullPath(folder);
    if(!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) root += Path.DirectorySeparatorChar;
    // GetFullPath resolves ".." segments, so "../x.bin" lands outside root and is rejected; a
    // rooted name replaces root in Combine and is rejected the same way.
    string full = Path.GetFullPath(Path.Combine(root, name));
    if(!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw bad;
    return full;
  }

  /// <summary>
  /// A missing key or non-array value yields an empty array, so callers can loop without null
  /// checks.
  /// </summary>
  private static object[] List(Dictionary<string, object> d, string key) {
    object v;
    return d.TryGetValue(key, out v) && v is object[] ? (object[])v : new object[0];
  }

  /// <summary>
  /// Missing keys read as 0, which serves as the default for byte offsets and stride.
  /// </summary>
  private static int Int(Dictionary<string, object> d, string key) {
    object v;
    return d.TryGetValue(key, out v) ? Convert.ToInt32(v) : 0;
  }

  /// <summary>
  /// Empty or missing arrays give fallback; each element is converted from whatever numeric type
  /// the serializer produced.
  /// </summary>
  private static double[] Numbers(Dictionary<string, object> d, string key, double[] fallback) {
    object[] values = List(d, key);
    if(values.Length == 0) return fallback;
    double[] result = new double[values.Length];
    for(int i = 0; i < values.Length; i++) result[i] = Convert.ToDouble(values[i], C);
    return result;
  }

  /// <summary>
  /// An explicit 16-value matrix wins; otherwise builds T × R × S from translation, quaternion
  /// rotation (x, y, z, w) and scale.
  /// </summary>
  private static double[] Local(Dictionary<string, object> node) {
    double[] matrix = Numbers(node, "matrix", null);
    if(matrix != null && matrix.Length == 16) return matrix;
    double[] t = Numbers(node, "translation", new[] { 0.0, 0.0, 0.0 }),
      r = Numbers(node, "rotation", new[] { 0.0, 0.0, 0.0, 1.0 }),
      s = Numbers(node, "scale", new[] { 1.0, 1.0, 1.0 });
    double x = r[0], y = r[1], z = r[2], w = r[3];
    // Each rotation column is scaled by its axis scale; with quaternion (0,0,0,1) this reduces to
    // diag(s) with the translation in elements 12–14.
    return new[] {
      (1 - 2 * (y * y + z * z)) * s[0], 2 * (x * y + z * w) * s[0], 2 * (x * z - y * w) * s[0], 0.0,
      2 * (x * y - z * w) * s[1], (1 - 2 * (x * x + z * z)) * s[1], 2 * (y * z + x * w) * s[1], 0.0,
      2 * (x * z + y * w) * s[2], 2 * (y * z - x * w) * s[2], (1 - 2 * (x * x + y * y)) * s[2], 0.0,
      t[0], t[1], t[2], 1 };
  }

  /// <summary>
  /// Element (row, col) sits at col*4 + row, so the product a × b applies b first, then a.
  /// </summary>
  private static double[] Multiply(double[] a, double[] b) {
    double[] result = new double[16];
    for(int col = 0; col < 4; col++)
      for(int row = 0; row < 4; row++) {
        double sum = 0;
        for(int k = 0; k < 4; k++) sum += a[k * 4 + row] * b[col * 4 + k];
        result[col * 4 + row] = sum;
      }
    return result;
  }

  /// <summary>
  /// Float style accepts signs, decimals and exponents such as "-1.5e3"; an invalid token throws
  /// FormatException.
  /// </summary>
  private static float Number(string text) {
    return float.Parse(text, NumberStyles.Float, C);
  }

  // stereolithography: ASCII or binary
  private static float[] Stl(byte[] data) {
    // Bytes 80–83 of a binary STL hold the triangle count after an 80-byte header.
    int count = data.Length >= 84 ? BitConverter.ToInt32(data, 80) : -1;
    // Binary only when the size matches exactly: each triangle takes 50 bytes, so 2 triangles need
    // 184; long arithmetic keeps a huge count from overflowing. Everything else goes to the text
    // parser.
    if(count >= 0 && 84L + 50L * count == data.Length) {
      float[] vertices = new float[count * 9];
      for(int i = 0; i < count; i++)
        Buffer.BlockCopy(data, 84 + i * 50 + 12, vertices, i * 36, 36); // skips the normal
      return vertices;
    }
    List<float> result = new List<float>();
    // ASCII: vertices are not grouped by face, they are taken in sequence
    using(StreamReader sr = new StreamReader(new MemoryStream(data))) {
      string line;
      while((line = sr.ReadLine()) != null) {
        string[] t = line.Split(Spaces, StringSplitOptions.RemoveEmptyEntries);
        // Only "vertex" lines count; facet normals and loop lines are ignored.
        if(t.Length >= 4 && t[0] == "vertex") {
          result.Add(Number(t[1])); result.Add(Number(t[2])); result.Add(Number(t[3]));
        }
      }
    }
    // A trailing partial triangle is dropped: 20 floats lose 2 and keep 18, two triangles.
    result.RemoveRange(result.Count - result.Count % 9, result.Count % 9);
    return result.ToArray();
  }

  // polygons are fan-triangulated about the first vertex
  private static void Fan(List<float> result, List<float> points, IList<int> face) {
    // n corners give n − 2 triangles: face 4, 5, 6, 7 yields (4,5,6) and (4,6,7); faces with fewer
    // than three corners add nothing.
    for(int i = 1; i + 1 < face.Count; i++) {
      foreach(int v in new[] { face[0], face[i], face[i + 1] }) {
        // Negative or out-of-range indices abort with a damaged-file error.
        if(v < 0 || v * 3 + 2 >= points.Count)
          throw new InvalidDataException(Localization.Localize("Damaged file.", "Arquivo danificado.", "Файл повреждён."));
        result.Add(points[v * 3]); result.Add(points[v * 3 + 1]); result.Add(points[v * 3 + 2]);
      }
    }
  }

  // The Wavefront OBJ format: only the vertex index of "f 1/1/1 2/2/2 3/3/3" is used, negative indices are relative
  private static float[] Obj(string path) {
    List<float> points = new List<float>(), result = new List<float>();
    List<int> face = new List<int>();
    foreach(string raw in File.ReadLines(path)) {
      // Quick filter keeps only "v" and "f" lines followed by a space or tab, so vn, vt, o and g
      // lines are skipped without splitting.
      if(raw.Length < 2 || (raw[0] != 'v' && raw[0] != 'f') || (raw[1] != ' ' && raw[1] != '\t')) continue;
      string[] t = raw.Split(Spaces, StringSplitOptions.RemoveEmptyEntries);
      if(t[0] == "v" && t.Length >= 4) {
        // Y-up to Z-up
        points.Add(Number(t[1])); points.Add(-Number(t[3])); points.Add(Number(t[2]));
      } else if(t[0] == "f") {
        face.Clear();
        for(int i = 1; i < t.Length; i++) {
          // Only the text before the first slash is the vertex index, so "7/3/2" gives 7.
          int slash = t[i].IndexOf('/'), number = int.Parse(slash < 0 ? t[i] : t[i].Substring(0, slash), C);
          // 1-based indices become 0-based; negatives count back from vertices read so far, so
          // with 10 vertices −1 is index 9. Index 0 maps one past the end and Fan rejects it.
          face.Add(number > 0 ? number - 1 : points.Count / 3 + number);
        }
        // Points holds only vertices read up to this line.
        Fan(result, points, face);
      }
    }
    return result.ToArray();
  }

  /// <summary>
  /// Byte width of a PLY scalar type; int, uint, float and any unknown name take 4.
  /// </summary>
  private static int Size(string type) {
    switch(type) {
      case "char": case "uchar": case "int8": case "uint8": return 1;
      case "short": case "ushort": case "int16": case "uint16": return 2;
      case "double": case "float64": return 8;
      default: return 4;
    }
  }

  /// <summary>
  /// Advances at past the value before decoding, so successive calls walk the body; unknown types
  /// decode as a 4-byte float.
  /// </summary>
  private static double Read(byte[] d, ref int at, string type) {
    int p = at;
    at += Size(type);
    switch(type) {
      case "char": case "int8": return (sbyte)d[p];
      case "uchar": case "uint8": return d[p];
      case "short": case "int16": return BitConverter.ToInt16(d, p);
      case "ushort": case "uint16": return BitConverter.ToUInt16(d, p);
      case "int": case "int32": return BitConverter.ToInt32(d, p);
      case "uint": case "uint32": return BitConverter.ToUInt32(d, p);
      case "double": case "float64": return BitConverter.ToDouble(d, p);
      default: return BitConverter.ToSingle(d, p);
    }
  }

  // The Stanford Triangle Format
  // big-endian files are not supported
  private static float[] Ply(byte[] data) {
    Exception bad = new InvalidDataException(Localization.Localize("Unsupported PLY file.", "Arquivo PLY não suportado.",
      "Такой PLY не поддерживается."));
    List<Element> elements = new List<Element>();
    bool ascii = false;
    int at = 0;
    while(true) {
      // The header is ASCII text read one '\n'-terminated line at a time; running out of data
      // before end_header throws.
      int end = Array.IndexOf(data, (byte)'\n', at);
      if(end < 0) throw bad;
      string[] w = System.Text.Encoding.ASCII.GetString(data, at, end - at).Split(Spaces, StringSplitOptions.RemoveEmptyEntries);
      at = end + 1;
      if(w.Length == 0) continue;
      // Element lines open a new element; property lines attach to the latest one, a list stored
      // as {list, countType, itemType, name} and a scalar as {type, name}; properties before any
      // element are dropped.
      if(w[0] == "end_header") break;
      else if(w[0] == "format") {
        if(w[1] == "binary_big_endian") throw bad;
        // Any format other than ascii is read as binary little-endian.
        ascii = w[1] == "ascii";
      } else if(w[0] == "element")
        elements.Add(new Element { Name = w[1], Count = int.Parse(w[2], C) });
      else if(w[0] == "property" && elements.Count > 0)
        elements[elements.Count - 1].Properties.Add(w[1] == "list" ? new[] { "list", w[2], w[3], w[4] } : new[] { w[1], w[2] });
    }
    // ASCII: everything is a number, regardless of type
    string[] tokens = ascii
      ? System.Text.Encoding.ASCII.GetString(data, at, data.Length - at).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
      : null;
    // token indexes the ASCII body tokens; at already points to the binary body right after
    // end_header's newline.
    int token = 0;
    List<float> points = new List<float>(), result = new List<float>();
    List<int> face = new List<int>();
    // Elements are read in header order and every property consumes its data, so unused properties
    // still advance the position.
    foreach(Element element in elements)
      for(int i = 0; i < element.Count; i++) {
        float x = 0, y = 0, z = 0;
        foreach(string[] p in element.Properties) {
          if(p[0] == "list") {
            // A list starts with its item count, then that many items.
            int count = ascii ? int.Parse(tokens[token++], C) : (int)Read(data, ref at, p[1]);
            face.Clear();
            for(int k = 0; k < count; k++)
              face.Add(ascii
                // indices may be written as "0.0"
                ? (int)double.Parse(tokens[token++], C)
                : (int)Read(data, ref at, p[2]));
            // Only face lists whose name starts with "vertex" are triangulated; vertex data must
            // come first in the file or Fan rejects the indices.
            if(element.Name == "face" && p[3].StartsWith("vertex")) Fan(result, points, face);
          } else {
            double v = ascii ? double.Parse(tokens[token++], C) : Read(data, ref at, p[0]);
            if(p[1] == "x") x = (float)v;
            else if(p[1] == "y") y = (float)v;
            else if(p[1] == "z") z = (float)v;
          }
        }
        // Each vertex adds one point, with 0 for any missing x, y or z.
        if(element.Name == "vertex") { points.Add(x); points.Add(y); points.Add(z); }
      }
    return result.ToArray();
  }

  // The 3D Manufacturing Format: a zip with geometry in XML and objects that can be nested
  private static float[] ThreeMf(string path) {
    using(ZipArchive zip = ZipFile.OpenRead(path)) {
      Dictionary<string, Part> objects = new Dictionary<string, Part>();
      // Case-insensitive set of entry names already parsed, shared across nested reads.
      HashSet<string> read = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      List<string[]> items = new List<string[]>();
      // the conventional root model
      string root = "3D/3dmodel.model";
      // objects is keyed by "entry#id", so the same id in two model files stays separate.
      ReadModel(zip, root, objects, read, items);
      // no items: every object is loaded
      if(items.Count == 0)
        foreach(string id in objects.Keys) items.Add(new[] { id, null });
      List<float> result = new List<float>();
      // Each build item is expanded with its own transform, starting at depth 0.
      foreach(string[] item in items) Add(result, objects, item[0], Matrix(item[1]), 0);
      return result.ToArray();
    }
  }

  private static void ReadModel(ZipArchive zip, string name, Dictionary<string, Part> objects, HashSet<string> read, List<string[]> items) {
    // Leading '/' is stripped to match zip entry names, which are relative.
    name = name.TrimStart('/');
    // Stops a file referenced twice, or in a cycle, from being parsed again.
    if(!read.Add(name)) return; // models can be nested
    ZipArchiveEntry entry = zip.GetEntry(name);
    if(entry == null) throw new InvalidDataException(Localization.Localize("Damaged 3MF file.", "Arquivo 3MF danificado.", "3MF-файл повреждён."));
    // Referenced files are collected here and parsed after this reader closes; nested reads get a
    // throwaway items list, so only the root file's build items are used.
    List<string> pending = new List<string>();
    // A document containing a DTD makes the reader throw.
    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
    using(Stream s = entry.Open())
    using(XmlReader x = XmlReader.Create(s, settings)) {
      Part part = null;
      while(x.Read()) {
        if(x.NodeType != XmlNodeType.Element) continue;
        switch(x.LocalName) {
          case "object":
            // The new object becomes the current part for later vertices, triangles and
            // components; a repeated id replaces the earlier part.
            part = objects[name + "#" + x.GetAttribute("id")] = new Part();
            break;
          case "vertex":
            if(part == null) break;
            part.Points.Add(Number(x.GetAttribute("x")));
            part.Points.Add(Number(x.GetAttribute("y")));
            part.Points.Add(Number(x.GetAttribute("z")));
            break;
          case "triangle":
            if(part == null) break;
            // Triangle attributes are 0-based indices into the current part's vertex list.
            part.Triangles.Add(int.Parse(x.GetAttribute("v1"), C));
            part.Triangles.Add(int.Parse(x.GetAttribute("v2"), C));
            part.Triangles.Add(int.Parse(x.GetAttribute("v3"), C));
            break;
          case "component": case "item":
            // the production extension lets objects live in other model files
            string path = x.GetAttribute("path", "http://schemas.microsoft.com/3dmanufacturing/production/2015/06");
            // Without a path the reference stays in the current file.
            string target = path != null ? path.TrimStart('/') : name;
            if(target != name) pending.Add(target);
            string key = target + "#" + x.GetAttribute("objectid"), transform = x.GetAttribute("transform");
            // Build items go to the caller's list, components to the current object; a component
            // outside any object is dropped.
            if(x.LocalName == "item") items.Add(new[] { key, transform });
            else if(part != null) part.Components.Add(new[] { key, transform });
            break;
        }
      }
    }
    // the referenced model files are read after this one
    foreach(string target in pending) ReadModel(zip, target, objects, read, new List<string[]>());
  }

  // 4x3 row, row-vector format: p * M
  private static float[] Matrix(string text) {
    // identity: without transformation
    float[] m = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
    // A missing transform attribute leaves the identity.
    if(text == null) return m;
    string[] t = text.Split(Spaces, StringSplitOptions.RemoveEmptyEntries);
    // Row-major: m[0..8] is the linear part in three rows and m[9..11] the translation row; fewer
    // than 12 values leave the rest at identity.
    for(int i = 0; i < 12 && i < t.Length; i++) m[i] = Number(t[i]);
    return m;
  }

  private static void Add(List<float> result, Dictionary<string, Part> objects, string id, float[] m, int depth) {
    Part part;
    // Depth above 8 stops recursion, so at most nine levels (0 to 8) are expanded; unknown ids add
    // nothing.
    if(depth > 8 || !objects.TryGetValue(id, out part)) return;
    foreach(int i in part.Triangles) {
      float x = part.Points[i * 3], y = part.Points[i * 3 + 1], z = part.Points[i * 3 + 2];
      // Row vector p × M: x' = x*m0 + y*m3 + z*m6 + m9, so m9 = 10 moves every point by 10 in x.
      result.Add(x * m[0] + y * m[3] + z * m[6] + m[9]);
      result.Add(x * m[1] + y * m[4] + z * m[7] + m[10]);
      result.Add(x * m[2] + y * m[5] + z * m[8] + m[11]);
    }
    foreach(string[] c in part.Components) {
      float[] n = Matrix(c[1]), g = new float[12];
      // row-vector convention: the child first, then this transform
      for(int row = 0; row < 4; row++)
        for(int col = 0; col < 3; col++)
          g[row * 3 + col] = n[row * 3] * m[col] + n[row * 3 + 1] * m[3 + col] + n[row * 3 + 2] * m[6 + col]
            + (row == 3 ? m[9 + col] : 0);
      Add(result, objects, c[0], g, depth + 1);
    }
  }

  /// <summary>
  /// One 3MF object: flat xyz points, triangle corner indices in threes, and component references
  /// as {key, transform}.
  /// </summary>
  private class Part {
    public List<float> Points = new List<float>();
    public List<int> Triangles = new List<int>();
    public List<string[]> Components = new List<string[]>();
  }

  /// <summary>
  /// One PLY header element with its entry count and property descriptors in header order.
  /// </summary>
  private class Element {
    public string Name;
    public int Count;
    public List<string[]> Properties = new List<string[]>();
  }
}
