/*
 * Reads a map cache, walks every structure BSP tag (optionally only those whose name contains a
 * filter substring) and writes all their mesh geometry into one OBJ file with vertices turned
 * Z-up. Each mesh segment's material is classified by name as see-through, shoot-through or
 * neither, and triangles of those classes are also written to the optional --glass and --fence
 * files. A running vertex offset keeps OBJ face indices valid across meshes, since OBJ indices are
 * 1-based and count every vertex written so far. With --list, triangle counts per material are
 * gathered and printed at the end.
 */
using Reclaimer.Blam.Common;
using Reclaimer.Geometry;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

// bsp2obj <file.map> <out.obj> [bsp tag name filter, substring, case-insensitive] [--glass <file>] [--fence <file>] [--list]

// Two classification axes, and a material can have either, both, or neither:
//   - see-through: glass/window/fog/breakable in the name
//   - shoot-through: chain-link and open grating/rail/fence materials. Checked second so a
//     material that's somehow both counts as see-through.

bool IsSeeThrough(Material? bs)
{
    // A segment with no material is never classified.
    if (bs == null) return false;
    string n = (bs.Name ?? "").ToLowerInvariant();
    return n.Contains("glass") || n.Contains("window") || n.Contains("fog") || n.Contains("breakable");
}

bool IsShootThrough(Material? bv)
{
    if (bv == null || IsSeeThrough(bv)) return false;
    string n0 = (bv.Name ?? "").ToLowerInvariant().Replace('/', '\\'); // "a/b\c" → "a\b\c"
    n0 = n0.Split(',')[0];                                             // keep only the part before the first comma
    n0 = n0[(n0.LastIndexOf('\\') + 1)..];                             // drop the folder, keep the file name
    // These two are plain substring tests, so they match even when glued to other words, unlike
    // the word list below.
    if (n0.Contains("chainlink") || n0.Contains("railing")) return true;
    string[] words = ["fence", "grate", "grating", "chain", "mesh", "rail", "bar", "grill", "grille", "lattice", "cage"];
    // Splits on runs of underscores, hyphens, dots, spaces and digits; "metal_bars_02" gives
    // "metal", "bars" and an empty piece, and "bars" then matches "bar".
    foreach (string w0 in Regex.Split(n0, @"[_\-. \d]+"))
    {
        string w = w0.Length > 3 && w0.EndsWith("s") ? w0[..^1] : w0; // plural allowance — "bars" counts as "bar"
        if (words.Contains(w)) return true;
    }
    return false;
}

// Writes one triangle per line as nine numbers, in the untransformed world space (not the Z-up
// swap used in the OBJ); invariant culture keeps '.' as the decimal separator.
void WriteTriangle(StreamWriter o, CultureInfo ci, Vector3 A, Vector3 C, Vector3 D)
{
    o.WriteLine(string.Format(ci, "{0:0.###} {1:0.###} {2:0.###} {3:0.###} {4:0.###} {5:0.###} {6:0.###} {7:0.###} {8:0.###}",
        A.X, A.Y, A.Z, C.X, C.Y, C.Z, D.X, D.Y, D.Z));
}

int gi = Array.IndexOf(args, "--glass");
string? glassPath = gi >= 0 && gi + 1 < args.Length ? args[gi + 1] : null;
int fi = Array.IndexOf(args, "--fence");
string? fencePath = fi >= 0 && fi + 1 < args.Length ? args[fi + 1] : null;
var list = args.Contains("--list");
// Positional arguments are those not starting with "--" and not the value right after --glass or
// --fence; "a.map out.obj --glass g.txt bsp1" gives a.map, out.obj, bsp1.
var files = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || (args[i - 1] != "--glass" && args[i - 1] != "--fence"))).ToList();
if (files.Count < 2)
{
    Console.WriteLine("usage: bsp2obj <file.map> <out.obj> [bsp name filter] [--glass <glass.txt>] [--fence <fence.txt>] [--list]");
    // Non-zero exit code signals bad usage.
    return 1;
}

var cache = CacheFactory.ReadCacheFile(files[0]);
string? bspName = files.Count > 2 ? files[2] : null;
using var o = new StreamWriter(files[1]);
using var g = glassPath != null ? new StreamWriter(glassPath) : null;
using var fo = fencePath != null ? new StreamWriter(fencePath) : null;
var ci = CultureInfo.InvariantCulture;
var mats = new Dictionary<string, (string alpha, bool seeThrough, int tris)>();
// Starts at 1 because OBJ indices are 1-based; the vertex total printed at the end is therefore
// baseOffset - 1.
int baseOffset = 1, totalTris = 0, totalBsps = 0, totalGlass = 0, totalFence = 0;
foreach (var item in cache.TagIndex)
{
    if (item.ClassCode != "sbsp") continue;
    if (bspName != null && !item.TagName.Contains(bspName, StringComparison.OrdinalIgnoreCase)) continue;
    if (!ContentFactory.TryGetGeometryContent(item, out var provider)) { Console.WriteLine($"skip {item.TagName}: no geometry"); continue; }
    Scene scene;
    try { scene = provider!.GetContent(); }
    catch (Exception ex) { Console.WriteLine($"skip {item.TagName}: {ex.Message}"); continue; }
    totalBsps++;
    // Snapshot so the per-BSP triangle count can be taken as a difference.
    int tris0 = totalTris;
    foreach (var group in scene.EnumerateGroupHierarchy())
        foreach (var obj in group.ChildObjects)
        {
            if (obj.Object is not Model model) continue;
            foreach (var region in model.Regions)
                foreach (var perm in region.Permutations)
                {
                    var xf = perm.GetFinalTransform() * obj.Transform; // model-local → scene-world
                    foreach (var mi in perm.MeshIndices)
                    {
                        // Mesh indices outside the mesh list are skipped.
                        if (mi < 0 || mi >= model.Meshes.Count) continue;
                        var mesh = model.Meshes[mi];
                        if (mesh?.VertexBuffer == null || mesh.IndexBuffer == null || !mesh.VertexBuffer.HasPositions) continue;
                        var pos = mesh.GetPositions().ToList();
                        var pb = mesh.PositionBounds;
                        // Maps each position from the unit range into the bounding box; p (0.5, 0,
                        // 1) with bounds (0,0,0)–(10,4,2) becomes (5, 0, 2).
                        if (!pb.IsEmpty) pos = pos.Select(p => pb.Min + p * (pb.Max - pb.Min)).ToList();
                        var world = pos.Select(p0 => Vector3.Transform(p0, xf)).ToList();
                        foreach (var p in world) o.WriteLine(string.Format(ci, "v {0:0.####} {1:0.####} {2:0.####}", p.X, p.Z, -p.Y)); // Y-up → Z-up
                        foreach (var seg in mesh.Segments)
                        {
                            bool glass = IsSeeThrough(seg.Material), fence = IsShootThrough(seg.Material);
                            var tri = mesh.GetTriangleIndicies(seg).ToList();
                            int n = 0;
                            for (int i = 0; i + 2 < tri.Count; i += 3)
                            {
                                int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                                // Drops degenerate triangles and those pointing past this mesh's
                                // vertices.
                                if (a == b || b == c || a == c || a >= pos.Count || b >= pos.Count || c >= pos.Count) continue;
                                // Offsets local indices by the vertices already written; after 100
                                // earlier vertices, local index 0 becomes 101.
                                o.WriteLine($"f {baseOffset + a} {baseOffset + b} {baseOffset + c}");
                                totalTris++; n++;
                                if (glass && g != null) { WriteTriangle(g, ci, world[a], world[b], world[c]); totalGlass++; }
                                if (fence && fo != null) { WriteTriangle(fo, ci, world[a], world[b], world[c]); totalFence++; }
                            }
                            // Counts add up across segments sharing a material name (a missing
                            // entry reads as zero), while alpha mode and the see-through flag come
                            // from the latest segment.
                            if (list) { string m = seg.Material?.Name ?? "(none)"; mats.TryGetValue(m, out var cur); mats[m] = (seg.Material?.AlphaMode ?? "", glass, cur.tris + n); }
                        }
                        // Advanced once per mesh, after all its segments, because every vertex of
                        // the mesh was already written.
                        baseOffset += pos.Count;
                    }
                }
        }
    Console.WriteLine($"{item.TagName}: {totalTris - tris0} triangles");
}
// Lists see-through materials first, then by triangle count, at most 60 entries.
if (list)
    foreach (var kv in mats.OrderByDescending(kv => kv.Value.seeThrough).ThenByDescending(kv => kv.Value.tris).Take(60))
        Console.WriteLine($"  {(kv.Value.seeThrough ? "SEE-THROUGH" : "solid      ")} {kv.Value.tris,7}  {kv.Value.alpha,-8} {kv.Key}");
Console.WriteLine($"{totalBsps} bsps, {totalTris} triangles ({totalGlass} see-through, {totalFence} shoot-through), {baseOffset - 1} vertices -> {files[1]}");
return 0;
