/*
 * Each test runs model2obj or bsp2obj as a separate process through Run.Program. It runs against
 * the sample cache, or a copy changed through Run.Patched, and checks what the program printed and
 * the files it wrote. Export puts hog.obj in a fresh temporary folder, and the other outputs are
 * found by appending a suffix to that path. Bsp sends bsp2obj's OBJ, see-through and shoot-through
 * files into one fresh folder.
 */
using System.Text.Json.Nodes;
using Xunit;

// model2obj's render model and bitmap export, and bsp2obj, on stubs/sample.map.
public class ExportTests {
    /// <summary>
    /// Tag name of the hull's bitmap, compared with printed output and turned by Png into expected
    /// file names.
    /// </summary>
    const string Hull = @"objects\vehicles\hog\bitmaps\hull";

    /// <summary>
    /// The arguments are the cache, the model name hog and the OBJ path, then the options; the
    /// returned OBJ path is the base to which tests append .regions.json, .markers.json, .skin or
    /// .mat.json.
    /// </summary>
    static string Export(params string[] options) {
        var obj = Path.Combine(Run.Temp(), "hog.obj");
        Run.Program("model2obj", [Run.Sample, "hog", obj, .. options]);
        return obj;
    }

    [Fact]
    public void ModelExportWritesObjRegionsAndMarkers() {
        var path = Export("--uv");
        var obj = File.ReadAllLines(path);
        // positions scaled to their bounds, texture coordinates to theirs, one group per region, permutation and material
        Assert.Equal(["v -2 -1 0", "v 2 -1 0", "v 2 1 0", "v -2 1 1", "vn 0 0 1"], obj[..5]);
        // OBJ indices are one-based, so face 1/1/1 names the first position, texture coordinate
        // and normal; obj[5..8] is left unchecked, and the last line here starts the next mesh's
        // positions.
        Assert.Equal(["vt 0 0", "vt 2 0", "vt 2 2", "vt 0 2", "g hull|0|base|shaders\\hull", "f 1/1/1 2/2/2 3/3/3", "f 1/1/1 3/3/3 4/4/4", "v -2 -1 2"], obj[8..16]);
        // the degenerate triangle is dropped, its vertices still counted; the turret has no normals or texture coordinates
        Assert.Equal(["vt 0 0", "g turret|0|base|shaders\\turret", "f 9/9 10/10 11/11"], obj[^3..]);
        // Face indices run on across groups, which is why the turret's face starts at vertex 9. In
        // the regions check below, 35 - 32 = 3 is why group 35 lands in the second 32-bit mask.
        Assert.Equal(5, obj.Count(l => l.StartsWith("f ")));
        // instance group 35 is bit 3 of the second mask
        Assert.Equal("[{\"name\":\"hull\",\"perms\":[\"base\",\"armored\"]},{\"name\":\"turret\",\"perms\":[\"base\"],\"owners\":[[\"hull\\\\armored\"]]}]",
            File.ReadAllText(path + ".regions.json"));
        var marker = JsonNode.Parse(File.ReadAllText(path + ".markers.json"))![0]!;
        Assert.Equal("driver", (string)marker["name"]!);
        Assert.Equal("[1,0,2]", marker["mpos"]!.ToJsonString());
    }

    [Fact]
    public void SkinWritesBonesAndEachVertexsJointsAndWeights() {
        // Read in order: the SKN2 tag, a bone count of 2, then 196-byte bones, so these 260 bytes
        // hold all of bone 0 and the second bone's 64-byte name at offset 196, followed by its
        // parent index 0, 128 unchecked bytes, and the vertex count 11.
        using var r = new BinaryReader(File.OpenRead(Export("--skin") + ".skin"));
        Assert.Equal("SKN2", new string(r.ReadChars(4)));
        Assert.Equal(2, r.ReadInt32());
        Assert.Equal("gun", System.Text.Encoding.ASCII.GetString(r.ReadBytes(260).AsSpan(196)).TrimEnd('\0'));
        Assert.Equal(0, r.ReadInt32());
        r.ReadBytes(128);
        Assert.Equal(11, r.ReadInt32());
        // the rigid mesh's vertices belong to its bone; the skinned mesh's to their blend indices and weights
        Assert.Equal(new byte[] { 1, 0, 0, 0 }, r.ReadBytes(4));
        Assert.Equal([1f, 0, 0, 0], Enumerable.Range(0, 4).Select(_ => r.ReadSingle()));
        // Each vertex record is 20 bytes, four joint bytes and four float weights, so skipping
        // seven records after vertex 0 lands on vertex 8, the skinned mesh's.
        r.ReadBytes(20 * 7);
        Assert.Equal(new byte[] { 0, 1, 0, 0 }, r.ReadBytes(4));
        Assert.Equal([0.5f, 0.5f, 0, 0], Enumerable.Range(0, 4).Select(_ => r.ReadSingle()));
    }

    [Fact]
    public void TexWritesTexturesAndMaterials() {
        var dir = Run.Temp();
        // --tex takes the folder for texture PNGs; the material file maps each material name to
        // its mappings, and a mapping's file is relative to that folder.
        var obj = Export("--tex", dir);
        var mats = JsonNode.Parse(File.ReadAllText(obj + ".mat.json"))!;
        var mapping = mats["shaders\\hull"]![0]!;
        Assert.Equal("diffuse", (string)mapping["usage"]!);
        Assert.Equal(Hull, (string)mapping["bitmap"]!);
        Assert.Equal("[2,2]", mapping["tiling"]!.ToJsonString());
        Assert.Equal((20, 10), Run.PngSize(Path.Combine(dir, (string)mapping["file"]!)));
        // A material without texture mappings still gets an entry, an empty array.
        Assert.Equal("[]", mats["shaders\\turret"]!.ToJsonString());
    }

    /// <summary>
    /// Expected PNG path: the tag name with backslashes turned into underscores, then the submap
    /// index.
    /// </summary>
    static string Png(string dir, int submap) => Path.Combine(dir, $"objects_vehicles_hog_bitmaps_hull_{submap}.png");

    [Fact]
    public void BitmapsWritesEachSubmapAsPng() {
        var dir = Path.Combine(Run.Temp(), "png");
        // The filter HULL matches the lowercase tag name, and the png subfolder, which Temp does
        // not create, is made by the program, which prints the tag with its submap count.
        Assert.Equal(Hull + ": 2\n", Run.Program("model2obj", Run.Sample, "--bitmaps", "HULL", dir));
        Assert.Equal((20, 10), Run.PngSize(Png(dir, 0)));
        Assert.Equal((4, 2), Run.PngSize(Png(dir, 1)));
    }

    [Fact]
    public void MaxScalesDownButNeverUp() {
        var names = Path.Combine(Run.Temp(), "names.txt");
        // A leading @ makes the program read tag names from this file, one per line, including the
        // trailing blank line.
        File.WriteAllText(names, Hull + "\n\n");
        var dir = Run.Temp();
        // Each submap prints its source size first. With --max 16, the 20x10 submap scales by
        // 16/20 to 16x8, keeping its aspect, while 4x2 already fits and stays.
        Assert.Equal($"size 20x10 {Hull}\nsize 4x2 {Hull}\n{Hull}: 2\n", Run.Program("model2obj", Run.Sample, "--bitmaps", "@" + names, dir, "--max", "16"));
        Assert.Equal((16, 8), Run.PngSize(Png(dir, 0)));
        Assert.Equal((4, 2), Run.PngSize(Png(dir, 1)));
    }

    [Fact]
    public void FirstWritesOnlyTheFirstSubmap() {
        var dir = Run.Temp();
        Run.Program("model2obj", Run.Sample, "--bitmaps", "hull", dir, "--first");
        // The folder ends up holding nothing but submap 0's PNG.
        Assert.Equal([Png(dir, 0)], Directory.GetFiles(dir));
    }

    /// <summary>
    /// bsp2obj takes the cache, the OBJ path and the name box, plus files for see-through and
    /// shoot-through triangles, while --list prints one line per material; the tuple returns the
    /// printed text and the folder.
    /// </summary>
    static (string output, string dir) Bsp(string map) {
        var dir = Run.Temp();
        return (Run.Program("bsp2obj", map, Path.Combine(dir, "box.obj"), "box", "--glass", Path.Combine(dir, "glass.txt"), "--fence", Path.Combine(dir, "fence.txt"), "--list"), dir);
    }

    [Fact]
    public void Bsp2objWritesObjSeeAndShootThroughTrianglesAndMaterials() {
        var (output, dir) = Bsp(Run.Sample);
        // OBJ positions are (x, z, -y) of the triangle files' coordinates: (4, 4, 0) becomes v 4 0
        // -4, and a zero y negated prints as -0. The triangle files hold one untransformed
        // triangle per line, nine numbers.
        Assert.Equal(["v 0 0 -0", "v 4 0 -0", "v 4 0 -4", "v 0 0 -4", "v 0 4 -0", "f 1 2 3", "f 1 3 4", "f 1 4 5"], File.ReadAllLines(Path.Combine(dir, "box.obj")));
        Assert.Equal("0 0 0 4 0 0 4 4 0\n", File.ReadAllText(Path.Combine(dir, "glass.txt")));
        Assert.Equal("0 0 0 4 4 0 0 4 0\n", File.ReadAllText(Path.Combine(dir, "fence.txt")));
        // Each listing line gives the class, triangle count, alpha mode and material name;
        // metal_bars_02 is listed as solid, yet its triangle goes to the shoot-through file.
        Assert.Contains("  SEE-THROUGH       1  blend    levels\\shaders\\glass_pane\n  solid             1  opaque   levels\\shaders\\metal_bars_02\n", output);
        Assert.EndsWith($"1 bsps, 3 triangles (1 see-through, 1 shoot-through), 5 vertices -> {Path.Combine(dir, "box.obj")}\n", output);
    }

    [Fact]
    public void SeeThroughWinsAndShootThroughNeedsAWholeWordOrASubstringName() {
        var map = Run.Patched(j => {
            // Only the material names change, so segment 0 keeps the blend mode it had as
            // glass_pane.
            var segments = j["tags"]![9]!["model"]!["meshes"]![0]!["segments"]!;
            segments[0]!["material"]!["name"] = @"levels\shaders\glass_bars";
            segments[1]!["material"]!["name"] = @"levels\shaders\rusty_railings";
            segments[2]!["material"]!["name"] = @"levels/bars/barrels_03";
        });
        var (_, dir) = Bsp(map);
        // glass_bars blends and so ends up only in the see-through file; rusty_railings by its
        // name alone is shoot-through; barrels_03 under a bars folder lands in neither file.
        Assert.Equal("0 0 0 4 0 0 4 4 0\n", File.ReadAllText(Path.Combine(dir, "glass.txt")));
        Assert.Equal("0 0 0 4 4 0 0 4 0\n", File.ReadAllText(Path.Combine(dir, "fence.txt")));
    }
}
