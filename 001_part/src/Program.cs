/*
 * Loads a map cache file and, depending on the second argument, either runs one inspection or
 * export mode or exports one render model. The modes list model tags, map file offsets to tags,
 * translate addresses, dump metadata words, resolve string ids, write tag names or object-to-model
 * relations as JSON, or save bitmaps as PNG. In model export, regions, permutations and meshes are
 * walked in nested order, writing positions, normals, optional texture coordinates and faces to a
 * Wavefront OBJ file. A running vertex base keeps face indices global across meshes. Per-vertex
 * skin data, material texture mappings, regions and markers gathered from the same model are then
 * written to sidecar files next to the OBJ. Each mode returns from Main when it finishes, so only
 * the first matching flag runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using Reclaimer.Blam.Common;
using Reclaimer.Blam.HaloReach;
using Reclaimer.Blam.Utilities;
using Reclaimer.Geometry;

// Usage: model2obj <cache.map> <model-tag name filter> <out.obj> [--uv]
// Runs Reclaimer's render-model decode (buffers, region/permutation transforms) and writes the result as .obj.
class Program {
    /// <summary>
    /// Accepts the four bytes when they spell the class code either in order or reversed, so a code
    /// stored in either byte order matches. Offsets outside the buffer, including negative ones
    /// produced by t - 12 near the start, return false instead of throwing.
    /// </summary>
    static bool IsClass(byte[] b, int at, string code) {
        if (at < 0 || at + 4 > b.Length) return false;
        var s = Encoding.ASCII.GetString(b, at, 4);
        return s == code || new string(s.Reverse().ToArray()) == code;
    }

    /// <summary>
    /// Returns 0 on success and 1 on bad usage or when a model cannot be found or decoded. args[1]
    /// is either a mode flag or the model name filter, and args[2] is a filter, an address list or
    /// an output path depending on that mode.
    /// </summary>
    static int Main(string[] args) {
        if (args.Length < 3) { Console.WriteLine("usage: model2obj <file.map> <tag name filter> <out.obj> [--uv] [--skin] [--tex <dir>]"); return 1; }
        var cache = CacheFactory.ReadCacheFile(args[0]);
        // Prints every render model tag (class mode or mod2) whose name contains args[2], ignoring
        // case.
        if (args[1] == "--list") {
            foreach (var t in cache.TagIndex.Where(t => t.ClassCode == "mode" || t.ClassCode == "mod2")
                         .Where(t => t.TagName.Contains(args[2], StringComparison.OrdinalIgnoreCase)))
                Console.WriteLine(t.TagName);
            return 0;
        }
        if (args[1] == "--tag-at") {
            // Tags are sorted by metadata address, so LastOrDefault picks the nearest start at or
            // below each offset. For example, with tags at 0x1000 and 0x2000, offset 0x1804
            // reports the first tag at +804. An offset below every tag yields a default tuple with
            // a null tag, which is printed as "none".
            var tags = cache.TagIndex.Where(t => t.MetaPointer.Value != 0)
                .Select(t => (t, off: t.MetaPointer.Address)).OrderBy(x => x.off).ToList();
            foreach (var a in args[2].Split(',')) {
                long off = Convert.ToInt64(a, 16);
                var hit = tags.LastOrDefault(x => x.off <= off);
                Console.WriteLine(hit.t == null ? $"{a} none" : $"{a} {hit.t.ClassCode} {hit.t.TagName} at {hit.off:x} (+{off - hit.off:x})");
            }
            return 0;
        }
        if (args[1] == "--addr") {
            // Any existing metadata pointer serves as the template that Pointer uses to turn each
            // raw hex pointer value into a file address.
            var any = cache.TagIndex.First(t => t.MetaPointer.Value != 0).MetaPointer;
            foreach (var a in args[2].Split(',')) Console.WriteLine($"{a} {new Pointer(Convert.ToInt32(a, 16), any).Address:x}");
            return 0;
        }
        if (args[1] == "--ptr") {
            // This is the reverse of --addr: each hex file address is turned back into a pointer
            // through the cache's default translator.
            foreach (var a in args[2].Split(','))
                Console.WriteLine($"{a} {cache.DefaultAddressTranslator.GetPointer(Convert.ToInt64(a, 16)):x}");
            return 0;
        }
        if (args[1] == "--tagnames") {
            // The index is the low 16 bits of the tag id, the same masking used wherever
            // references are looked up below.
            var all = cache.TagIndex.Select(t => new Dictionary<string, object> { ["index"] = t.Id & 0xFFFF, ["class"] = t.ClassCode, ["name"] = t.TagName }).ToList();
            File.WriteAllText(args[2], JsonSerializer.Serialize(all));
            Console.WriteLine($"{all.Count} tags -> {args[2]}");
            return 0;
        }
        if (args[1] == "--object-models") {
            // every object tag's render model, with its unit, variant regions and children, as json
            var byId = cache.TagIndex.Where(t => t.MetaPointer.Value != 0).GroupBy(t => t.Id & 0xFFFF).ToDictionary(g => g.Key, g => g.First());
            // A single reader is shared by all the local functions below; each one seeks before it
            // reads, so the order of calls does not matter.
            using var rd = CacheFactory.CreateReader(cache, cache.DefaultAddressTranslator);
            var raw = new Dictionary<int, byte[]>();
            var anyPtr = cache.TagIndex.First(t => t.MetaPointer.Value != 0).MetaPointer;
            var eng = cache.Metadata.Engine.ToString();
            // Caches the first 2048 bytes of each tag's metadata by tag id. A failed read caches
            // an empty array, so that tag is never matched and is not read again.
            byte[] metaBytes(IIndexItem t) {
                if (raw.TryGetValue(t.Id, out var c)) return c;
                try { rd.Seek(t.MetaPointer.Address, SeekOrigin.Begin); c = rd.ReadBytes(2048); } catch { c = Array.Empty<byte>(); }
                return raw[t.Id] = c;
            }
            // children are recognised by their tag class
            var kidClasses = new[] { "weap", "vehi" };
            var units = new[] { "bipd", "vehi", "unit" };
            // Scans the first span bytes of obj's metadata in 4-byte words for one whose low 16
            // bits index a tag of one of the given classes other than obj itself. A hit counts
            // only when that tag's class code also appears 12 or 4 bytes earlier, which filters
            // out words that merely look like an index. For example, span 64 tests the words at
            // offsets 4 through 60.
            IIndexItem tref(IIndexItem obj, int span, params string[] classes) {
                var buf = metaBytes(obj);
                // Starting at 4 keeps t - 4 in range; t - 12 can go negative, and IsClass rejects
                // that.
                for (int t = 4; t + 4 <= Math.Min(buf.Length, span); t += 4) {
                    if (BitConverter.ToInt32(buf, t) == -1) continue;
                    if (!byId.TryGetValue(BitConverter.ToInt32(buf, t) & 0xFFFF, out var o) || o.Id == obj.Id) continue;
                    if (!classes.Contains(o.ClassCode)) continue;
                    if (IsClass(buf, t - 12, o.ClassCode) || IsClass(buf, t - 4, o.ClassCode)) return o;
                }
                return null;
            }
            IIndexItem firstRef(IIndexItem obj, params string[] classes) => tref(obj, 2048, classes);
            // A direct mod2 reference is used as is; otherwise the first hlmt found is followed to
            // its mode reference. Null means neither path led to a model.
            IIndexItem renderModel(IIndexItem obj) {
                var hit = firstRef(obj, "hlmt", "mod2");
                if (hit == null) return null;
                return hit.ClassCode == "mod2" ? hit : firstRef(hit, "mode");
            }
            // resolve the object's variant to the region\permutation it picks
            int varOff = eng.Contains("Reach") ? 132 : eng.Contains("ODST") ? 100 : eng.Contains("Halo3") ? 100 : (eng.Contains("Halo4") || eng.Contains("Halo2X")) ? 196 : -1;
            // Each entry holds the variants offset, the variant entry stride, the offset of the
            // region block inside a variant, and the region entry stride. For example, on Reach
            // the third variant starts 2 * 56 bytes into the variant block.
            int[] lay = eng.Contains("Reach") ? new[] { 132, 56, 20, 24 } : eng.Contains("ODST") ? new[] { 100, 72, 44, 20 } : eng.Contains("Halo3") ? new[] { 100, 48, 20, 20 } : (eng.Contains("Halo4") || eng.Contains("Halo2X")) ? new[] { 196, 108, 36, 24 } : new[] { -1, 0, 0, 0 };
            // Filled as a side effect of variantOf through kiddR; the object loop resets it before
            // each object.
            List<Dictionary<string, string>> kids = null;
            (int count, long at) rflx(long at) {
                rd.Seek(at, SeekOrigin.Begin); int n = rd.ReadInt32(); int ptr = rd.ReadInt32();
                return n > 0 && n <= 64 ? (n, new Pointer(ptr, anyPtr).Address) : (0, 0);
            }
            // Resolves a string id, giving null for 0, -1, unknown ids and empty strings.
            string strv(int id) => id == 0 || id == -1 || !cache.StringIndex.TryGetValue(id, out var s) || string.IsNullOrEmpty(s) ? null : s;
            // Reads one 32-bit word at an address; it is used here for string ids as well as
            // counts.
            int count32(long at) { rd.Seek(at, SeekOrigin.Begin); return rd.ReadInt32(); }
            (string variant, Dictionary<string, string> regions) variantOf(IIndexItem obj, IIndexItem hlmt) {
                if (varOff < 0 || hlmt == null || hlmt.ClassCode != "hlmt") return (null, null);
                try {
                    var hp = hlmt.MetaPointer;
                    var (vc, vo) = rflx(hp.Address + varOff);
                    if (vc == 0) return (null, null);
                    // the variant is picked by the object's permutation name, not by index
                    var buf = metaBytes(obj);
                    var idx = 0;
                    // Finds the object's reference to this hlmt; the word 16 bytes before it is
                    // read as the permutation name. The loop ends after the first matching
                    // reference, and if no variant carries that name, idx stays 0, the first
                    // variant.
                    for (int o = 4; o + 4 <= buf.Length; o += 4) {
                        if (BitConverter.ToInt32(buf, o) == -1) continue;
                        if (!byId.TryGetValue(BitConverter.ToInt32(buf, o) & 0xFFFF, out var t) || t.Id != hlmt.Id || o < 16) continue;
                        var pname = strv(BitConverter.ToInt32(buf, o - 16));
                        for (var i = 0; i < vc && pname != null; i++) if (strv(count32(vo + i * lay[1])) == pname) { idx = i; break; }
                        break;
                    }
                    var ev = vo + idx * lay[1];
                    // A variant entry starts with its name id, and its region block sits lay[2]
                    // bytes in.
                    var name = strv(count32(ev)); var (mc, moff) = rflx(ev + lay[2]);
                    if (name == null || mc == 0) return (null, null);
                    var regions = new Dictionary<string, string>();
                    for (int m = 0; m < mc; m++) {
                        // Each region entry starts with its name id, and its permutation block
                        // header sits 8 bytes in.
                        var rname = strv(count32(moff + m * lay[3])); var (pc, poff) = rflx(moff + m * lay[3] + 8);
                        if (rname == null) return (null, null);
                        if (pc == 0) continue; // null permutation: the region is hidden by this variant
                        // Only the first permutation listed for a region is kept.
                        var perm = strv(count32(poff)); // permutation: name(0 strid)
                        if (perm == null) return (null, null);
                        regions[rname] = perm;
                    }
                    // Children are read from the same chosen variant entry.
                    kids = kiddR(ev);
                    return (name, regions);
                } catch { return (null, null); }
            }
            // children listed on the model_variant (seats, turrets): a child only counts if its
            // tag class sits 12 bytes before the tag reference
            List<Dictionary<string, string>> kiddR(long variant) {
                // tableOff locates the child table inside a variant entry, and -1 means the engine
                // has none. strOff is the distance from the marker name id back from the child's
                // tag id, for example 28 when tableOff is 48.
                int tableOff = eng.Contains("ODST") ? 56 : eng.Contains("Reach") || eng.Contains("Halo3") ? 32 : eng.Contains("Halo4") || eng.Contains("Halo2X") ? 48 : -1;
                int strOff = tableOff == 48 ? 28 : 24;
                if (tableOff < 0) return null;
                var (c, at) = rflx(variant + tableOff); if (c == 0) return null;
                rd.Seek(at, SeekOrigin.Begin);
                // Reads c * 64 bytes as a window and scans it word by word instead of by a fixed
                // stride. It stops once it has c children or too few bytes remain.
                var b = rd.ReadBytes(c * 64); var list = new List<Dictionary<string, string>>();
                for (int o = strOff; o + 8 <= b.Length && list.Count < c; o += 4) {
                    var id = BitConverter.ToInt32(b, o); if (id == -1) continue;
                    if (!byId.TryGetValue(id & 0xFFFF, out var t) || !kidClasses.Contains(t.ClassCode)) continue;
                    if (!IsClass(b, o - 12, t.ClassCode)) continue;
                    var e = new Dictionary<string, string> { ["marker"] = strv(BitConverter.ToInt32(b, o - strOff)) ?? "", ["tag"] = t.TagName, ["class"] = t.ClassCode };
                    list.Add(e);
                }
                return list.Count > 0 ? list : null;
            }
            var objClasses = new[] { "weap", "vehi", "eqip", "scen", "bloc", "bipd", "mach", "ctrl", "proj", "garb", "char", "actv" };
            // Halo 2 children: a reflexive at 80 of the hlmt, whose block holds a reflexive at 28 of
            // 16-byte entries with the child's marker name and tag reference
            List<Dictionary<string, string>> kidsOf(IIndexItem hlmt) {
                // The nearest preceding comment gives the layout. Within each 16-byte entry, the
                // marker id is at 0 and masked to its low 24 bits, the class is at 8 and the tag
                // id is at 12.
                if (hlmt == null || hlmt.ClassCode != "hlmt") return null;
                int off = 80;
                int rOff = 28; int stride = 16;
                try {
                    var hp = hlmt.MetaPointer; var (c, at) = rflx(hp.Address + off); if (c == 0) return null;
                    var (rc, ra) = rflx(at + rOff); if (rc == 0) return null;
                    rd.Seek(ra, SeekOrigin.Begin); var b = rd.ReadBytes(rc * stride);
                    var list = new List<Dictionary<string, string>>();
                    for (int o = 0; o < rc; o++) {
                        int b0 = o * stride; var id = BitConverter.ToInt32(b, b0 + 12); if (id == -1) continue;
                        if (!byId.TryGetValue(id & 0xFFFF, out var t) || !kidClasses.Contains(t.ClassCode)) continue;
                        if (!IsClass(b, b0 + 8, t.ClassCode)) continue;
                        var e = new Dictionary<string, string> { ["marker"] = strv(BitConverter.ToInt32(b, b0) & 0xFFFFFF) ?? "", ["tag"] = t.TagName, ["class"] = t.ClassCode };
                        list.Add(e);
                    }
                    return list.Count > 0 ? list : null;
                } catch { return null; }
            }
            // a character points at its unit (bipd/vehi), possibly through a parent character
            IIndexItem unitOf(IIndexItem c, int depth) {
                if (depth > 4) return null;
                var unit = tref(c, 64, units);
                if (unit != null) return unit;
                var parent = tref(c, 64, "char");
                return parent != null ? unitOf(parent, depth + 1) : null;
            }
            // keyed by tag.class: the same tag name may carry several classes
            var report = new SortedDictionary<string, Dictionary<string, object>>();
            // Covers object-class tags that have metadata and a name. An exception on one tag
            // skips only that tag.
            foreach (var t in cache.TagIndex.Where(t => t.MetaPointer.Value != 0 && objClasses.Contains(t.ClassCode) && !string.IsNullOrEmpty(t.TagName))) {
                try {
                    IIndexItem hlmt = null;
                    IIndexItem m;
                    if (t.ClassCode == "char" || t.ClassCode == "actv") {
                        // For char and actv the variable named hlmt holds the unit tag, and the
                        // unit's model is what gets reported.
                        hlmt = t.ClassCode == "char" ? unitOf(t, 0) : tref(t, 64, units);
                        m = hlmt == null ? null : renderModel(hlmt);
                    }
                    else m = renderModel(t);
                    if (m == null) continue;
                    var e = new Dictionary<string, object> { ["class"] = t.ClassCode, ["model"] = m.TagName };
                    if (hlmt != null) e["unit"] = hlmt.TagName;
                    // kids is cleared before variantOf so children from the previous object cannot
                    // carry over.
                    var modelOf = hlmt ?? t; kids = null;
                    var vr0 = variantOf(modelOf, firstRef(modelOf, "hlmt")); var (vr, reg) = vr0;
                    if (vr != null) { e["variant"] = vr; e["regions"] = reg; }
                    // The Halo 2 child layout is tried only when no variant was resolved.
                    if (vr == null && eng == "Halo2") kids = kidsOf(firstRef(modelOf, "hlmt"));
                    if (kids != null) e["children"] = kids;
                    report[t.TagName + "." + t.ClassCode] = e;
                } catch { }
            }
            // Because the dictionary is sorted, the JSON lists objects in key order.
            File.WriteAllText(args[2], JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true })); Console.WriteLine($"{report.Count} objects -> {args[2]}"); return 0;
        }
        if (args[1] == "--dump") {
            using var rd = CacheFactory.CreateReader(cache, cache.DefaultAddressTranslator);
            // && binds tighter than ||, so this matches either an hlmt tag by plain name or any
            // tag by name.class. When neither matches, args[2] is parsed as a hex address, and
            // args[3] gives the byte count.
            var t = cache.TagIndex.FirstOrDefault(t => t.ClassCode == "hlmt" && t.TagName == args[2] || t.TagName + "." + t.ClassCode == args[2]);
            if (t != null) Console.WriteLine($"{t.TagName} at {t.MetaPointer.Address:x}");
            rd.Seek(t != null ? t.MetaPointer.Address : Convert.ToInt64(args[2], 16), SeekOrigin.Begin);
            var bytes = rd.ReadBytes(int.Parse(args[3]));
            for (int i = 0; i + 4 <= bytes.Length; i += 4) {
                int v = BitConverter.ToInt32(bytes, i);
                // Each word is printed with its offset, plus its string when it is a known
                // non-empty string id.
                Console.WriteLine($"{i:x4} {v:x8}" + (v != 0 && v != -1 && cache.StringIndex.TryGetValue(v, out var s) && !string.IsNullOrEmpty(s) ? " " + s : ""));
            }
            return 0;
        }
        if (args[1] == "--names") {
            // Hex string ids become strings, and unknown ids print "?".
            foreach (var a in args[2].Split(','))
                Console.WriteLine(a + " " + (cache.StringIndex.TryGetValue(Convert.ToInt32(a, 16), out var s) ? s : "?"));
            return 0;
        }
        if (args[1] == "--sids") {
            foreach (var n in args[2].Split(','))
                Console.WriteLine($"{n} {cache.StringIndex.GetStringId(n):x8}");
            return 0;
        }
        if (args[1] == "--bitmaps") {
            // each matching bitmap's submaps as png, optionally only the first and downscaled
            Directory.CreateDirectory(args[3]);
            // An argument beginning with @ names a file of exact tag names, one per line, trimmed
            // and matched ignoring case, with blank lines dropped. Otherwise args[2] is a
            // substring filter.
            var exact = args[2].StartsWith('@') ? new HashSet<string>(File.ReadAllLines(args[2][1..]).Select(l => l.Trim()).Where(l => l.Length > 0), StringComparer.OrdinalIgnoreCase) : null;
            var first = args.Contains("--first");
            // --max N caps the longer side in pixels, and 0 disables resizing.
            int maxPx = Array.IndexOf(args, "--max") is var mi && mi > 0 && mi + 1 < args.Length ? int.Parse(args[mi + 1], System.Globalization.CultureInfo.InvariantCulture) : 0;
            foreach (var t in cache.TagIndex.Where(t => t.ClassCode == "bitm" && (exact != null ? exact.Contains(t.TagName) : t.TagName.Contains(args[2], StringComparison.OrdinalIgnoreCase)))) {
                if (!ContentFactory.TryGetBitmapContent(t, out var bc)) continue;
                try {
                    var bmp = bc.GetContent();
                    // Backslashes in tag names are replaced so every output file lands flat in the
                    // one folder.
                    string safe = t.TagName.Replace('\\', '_'); int cnt = first ? Math.Min(1, bmp.SubmapCount) : bmp.SubmapCount;
                    for (int s = 0; s < cnt; s++) {
                        string path = Path.Combine(args[3], $"{safe}_{s}.png");
                        if (maxPx <= 0) { bmp.ToDds(s).WriteToDisk(path, System.Drawing.Imaging.ImageFormat.Png); continue; }
                        using var ms = new System.IO.MemoryStream();
                        bmp.ToDds(s).WriteToStream(ms, System.Drawing.Imaging.ImageFormat.Png); ms.Position = 0;
                        using var full = new System.Drawing.Bitmap(ms);
                        if (exact != null) Console.WriteLine($"size {full.Width}x{full.Height} {t.TagName}");
                        // For example, 1024x512 with --max 256 gives z = 0.25, which yields
                        // 256x128. z is capped at 1 so images are never enlarged.
                        double z = Math.Min(1.0, (double)maxPx / Math.Max(full.Width, full.Height));
                        // An image already within the limit keeps its encoded PNG bytes unchanged.
                        if (z >= 1) { File.WriteAllBytes(path, ms.ToArray()); continue; }
                        // Math.Max keeps each side at least one pixel; for example, 2048x4 at z =
                        // 0.125 gives 4 * 0.125 = 0.5, which truncates to 0 and becomes 1.
                        using var small = new System.Drawing.Bitmap(Math.Max(1, (int)(full.Width * z)), Math.Max(1, (int)(full.Height * z)), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        using (var g = System.Drawing.Graphics.FromImage(small)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(full, 0, 0, small.Width, small.Height); }
                        small.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    Console.WriteLine($"{t.TagName}: {bmp.SubmapCount}");
                } catch (Exception e) { Console.WriteLine($"{t.TagName}: {e.Message}"); }
            }
            return 0;
        }
        bool uv = args.Contains("--uv"), skin = args.Contains("--skin");
        int ti = Array.IndexOf(args, "--tex"); string texDir = ti > 0 && ti + 1 < args.Length ? args[ti + 1] : null;
        // A name ending with the filter is preferred over one that only contains it, so an exact
        // tail wins over an earlier partial match.
        var tag = cache.TagIndex.FirstOrDefault(t => (t.ClassCode == "mode" || t.ClassCode == "mod2") && t.TagName.EndsWith(args[1], StringComparison.OrdinalIgnoreCase))
            ?? cache.TagIndex.FirstOrDefault(t => (t.ClassCode == "mode" || t.ClassCode == "mod2") && t.TagName.Contains(args[1], StringComparison.OrdinalIgnoreCase));
        if (tag == null) { Console.WriteLine("no render model matching " + args[1]); return 1; }
        if (!ContentFactory.TryGetGeometryContent(tag, out var content)) { Console.WriteLine(tag.TagName + ": no geometry"); return 1; }
        var scene = content.GetContent();
        // Takes the first Model object found anywhere in the scene's group hierarchy.
        var model = scene.EnumerateGroupHierarchy().SelectMany(g => g.ChildObjects).Select(p => p.Object).OfType<Model>().FirstOrDefault();
        if (model == null) { Console.WriteLine(tag.TagName + ": no model in the scene"); return 1; }
        Console.WriteLine($"{tag.TagName}: {model.Regions.Count} regions, {model.Meshes.Count} meshes, {model.Bones.Count} bones");
        // The invariant culture keeps '.' as the decimal separator in every number written.
        var c = System.Globalization.CultureInfo.InvariantCulture;
        using var sw = new StreamWriter(args[2]);
        // OBJ indices are 1-based and global across the file, and vbase is the index of the
        // current mesh's first vertex.
        int vbase = 1, tris = 0;
        // per-vertex joints and weights; a rigid mesh or one without blend indices is fully
        // weighted to its own bone
        var skinJ = new List<byte[]>(); var skinW = new List<float[]>();
        var texDone = new Dictionary<int, string>();
        // Results are cached by texture id, including failures stored as null, so each texture is
        // decoded at most once.
        string texFile(Texture tex) { // first submap as t<id>.png in the texture folder
            if (tex?.ContentProvider == null) return null;
            if (texDone.TryGetValue(tex.Id, out var cached)) return cached;
            string name = null;
            try {
                var bmp = tex.ContentProvider.GetContent();
                if (bmp != null && bmp.SubmapCount > 0) { name = $"t{tex.Id}.png"; bmp.ToDds(0).WriteToDisk(Path.Combine(texDir, name), System.Drawing.Imaging.ImageFormat.Png); }
            } catch (Exception e) { Console.WriteLine($"texture {tex.Id}: {e.Message}"); name = null; }
            texDone[tex.Id] = name; return name;
        }
        var mats = new Dictionary<string, List<Dictionary<string, object>>>();
        if (texDir != null) Directory.CreateDirectory(texDir);
        RenderModelTag reachRm = null;
        // Reach only. reachRm is assigned just before rgn runs, so both must stay after the mesh
        // loop. The group number g selects bit g % 32 of mask word g / 32; for example, g = 37
        // tests bit 5 of InstanceMask2.
        List<string> groupSet(ModelPermutation p) {
            if (reachRm == null || !p.CustomProperties.TryGetValue("instance_group", out var v)) return null;
            int g = Convert.ToInt32(v);
            return reachRm.Regions.SelectMany(rr => rr.Permutations, (rr, pp) => (rr, pp))
                .Where(x => (new[] { x.pp.InstanceMask1, x.pp.InstanceMask2, x.pp.InstanceMask3, x.pp.InstanceMask4 }[g / 32] >>> (g % 32) & 1) != 0)
                .Select(x => x.rr.Name + "\\" + x.pp.Name).ToList();
        }
        Dictionary<string, object> rgn(ModelRegion r) {
            var d = new Dictionary<string, object> { ["name"] = r.Name, ["perms"] = r.Permutations.Select(p => p.Name).ToList() };
            // Owners are added only when some permutation has an instance group, and that
            // permutation gets an empty list when it has none.
            if (r.Permutations.Any(p => groupSet(p) != null)) d["owners"] = r.Permutations.Select(p => groupSet(p) ?? []).ToList();
            return d;
        }
        for (int ri = 0; ri < model.Regions.Count; ri++) {
            var region = model.Regions[ri];
            Console.WriteLine($"region {ri} {region.Name}: " + string.Join(", ", region.Permutations.Select((p, k) => $"{k} {p.Name}")));
            for (int pi = 0; pi < region.Permutations.Count; pi++) {
                var perm = region.Permutations[pi];
                // The final transform is applied to both positions and normals.
                var xf = perm.GetFinalTransform();
                foreach (var mi in perm.MeshIndices) {
                    // Skipped meshes write no vertices, so vbase stays in step with the vertices
                    // actually written.
                    if (mi < 0 || mi >= model.Meshes.Count) continue;
                    var mesh = model.Meshes[mi];
                    if (mesh?.VertexBuffer == null || mesh.IndexBuffer == null || !mesh.VertexBuffer.HasPositions) continue;
                    var pos = mesh.GetPositions().ToList();
                    var b = mesh.PositionBounds;
                    // Positions stored relative to the bounds are expanded; for example, min 0,
                    // max 10 and p 0.5 give 5.
                    if (!b.IsEmpty) pos = pos.Select(p => b.Min + p * (b.Max - b.Min)).ToList();
                    foreach (var p in pos) { var wp = Vector3.Transform(p, xf); sw.WriteLine(string.Format(c, "v {0:0.#####} {1:0.#####} {2:0.#####}", wp.X, wp.Y, wp.Z)); }
                    var nrm = mesh.GetNormals()?.ToList();
                    // Normals are used only when there is exactly one per position; otherwise
                    // faces leave out the normal index.
                    bool hasN = nrm != null && nrm.Count == pos.Count;
                    if (hasN) foreach (var n in nrm) { var wn = Vector3.Normalize(Vector3.TransformNormal(n, xf)); sw.WriteLine(string.Format(c, "vn {0:0.####} {1:0.####} {2:0.####}", wn.X, wn.Y, wn.Z)); }
                    bool hasT = false;
                    // With --uv, exactly one vt is written per vertex, zeros serving as filler, so
                    // the texture indices always line up with the vertex indices.
                    if (uv) {
                        var texs = mesh.GetTexCoords()?.ToList();
                        if (texs != null && texs.Count == pos.Count) {
                            // Texture coordinates are expanded from the texture bounds in the same
                            // way positions are expanded from theirs.
                            var tb = mesh.TextureBounds; hasT = true; foreach (var t in texs) { var u = tb.IsEmpty ? t : tb.Min + t * (tb.Max - tb.Min); sw.WriteLine(string.Format(c, "vt {0:0.#####} {1:0.#####}", u.X, u.Y)); }
                        }
                        else foreach (var p in pos) sw.WriteLine("vt 0 0");
                        hasT = true;
                    }
                    if (skin) {
                        var bi = mesh.GetBlendIndices()?.ToList(); var bw = mesh.GetBlendWeights()?.ToList();
                        for (int q = 0; q < pos.Count; q++) {
                            // A rigid mesh, or one without blend indices, puts full weight on its
                            // own bone, or on bone 0 when it has no bone.
                            if (mesh.BoneIndex.HasValue || bi == null) { skinJ.Add(new[] { (byte)(mesh.BoneIndex ?? 0), (byte)0, (byte)0, (byte)0 }); skinW.Add(new float[] { 1, 0, 0, 0 }); continue; }
                            var ji = bi[q]; var ww = (bw != null && q < bw.Count) ? bw[q] : new Vector4(1, 0, 0, 0); if (bw == null) ww = new Vector4(1, 0, 0, 0);
                            skinJ.Add(new[] { (byte)ji.X, (byte)ji.Y, (byte)ji.Z, (byte)ji.W }); skinW.Add(new[] { ww.X, ww.Y, ww.Z, ww.W });
                        }
                    }
                    // Faces refer to this mesh's vertices through vbase, so every segment of the
                    // mesh shares the same vertex range.
                    foreach (var seg in mesh.Segments) {
                        // one group per region, permutation and material
                        var eff = seg.Material?.Name ?? "none";
                        sw.WriteLine($"g {region.Name}|{pi}|{perm.Name}|{eff}");
                        // .mat.json: texture mappings per material
                        if (texDir != null && seg.Material != null && !mats.ContainsKey(eff))
                            mats[eff] = seg.Material.TextureMappings.Select(m => new Dictionary<string, object> { ["usage"] = m.Usage, ["file"] = texFile(m.Texture), ["tiling"] = new[] { m.Tiling.X, m.Tiling.Y }, ["channel"] = m.ChannelMask.ToString(), ["bitmap"] = m.Texture?.Name ?? "" }).ToList();
                        var idx = mesh.GetTriangleIndicies(seg).ToList();
                        for (int qi = 0; qi + 2 < idx.Count; qi += 3) {
                            var (i0, i1, i2) = (idx[qi], idx[qi + 1], idx[qi + 2]);
                            // Degenerate triangles and indices past the vertex count are skipped.
                            if (i0 == i1 || i1 == i2 || i0 == i2 || i0 >= pos.Count || i1 >= pos.Count || i2 >= pos.Count) continue;
                            // Builds the v, v/vt, v//vn or v/vt/vn form. Every attribute has one
                            // entry per vertex, so the same number serves for all of them.
                            string V(int q) => hasT ? hasN ? $"{vbase + q}/{vbase + q}/{vbase + q}" : $"{vbase + q}/{vbase + q}" : hasN ? $"{vbase + q}//{vbase + q}" : $"{vbase + q}";
                            sw.WriteLine($"f {V(i0)} {V(i1)} {V(i2)}"); tris++;
                        }
                    }
                    // vbase advances only after all segments of the mesh are written.
                    vbase += pos.Count;
                }
            }
        }
        if (skin) {
            // The layout is "SKN2", the bone count, then per bone a 64-byte zero-padded name, the
            // parent index and the world then local matrix as 16 floats each, which makes 196
            // bytes per bone. After that come the vertex count and, per vertex, 4 joint bytes and
            // 4 float weights, 20 bytes each.
            using var bw = new BinaryWriter(File.Create(args[2] + ".skin"));
            bw.Write(Encoding.ASCII.GetBytes("SKN2"));
            bw.Write(model.Bones.Count);
            foreach (var bone in model.Bones) {
                // Names are cut to 63 bytes so at least one zero byte always ends them.
                var nm = new byte[64]; var nb = Encoding.ASCII.GetBytes(bone.Name ?? ""); Array.Copy(nb, nm, Math.Min(63, nb.Length));
                bw.Write(nm); bw.Write(bone.ParentIndex);
                foreach (var mtx in new[] { bone.WorldTransform, bone.LocalTransform })
                    foreach (var v in new[] { mtx.M11, mtx.M12, mtx.M13, mtx.M14, mtx.M21, mtx.M22, mtx.M23, mtx.M24, mtx.M31, mtx.M32, mtx.M33, mtx.M34, mtx.M41, mtx.M42, mtx.M43, mtx.M44 }) bw.Write(v);
            }
            bw.Write(skinJ.Count);
            for (int i = 0; i < skinJ.Count; i++) { bw.Write(skinJ[i]); foreach (var v in skinW[i]) bw.Write(v); }
            Console.WriteLine($"skin: {model.Bones.Count} bones, {skinJ.Count} vertices -> {args[2]}.skin");
        }
        if (texDir != null) {
            File.WriteAllText(args[2] + ".mat.json", JsonSerializer.Serialize(mats, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"materials: {mats.Count}, textures: {texDone.Values.Count(v => v != null)} -> {texDir}");
        }
        // Reach instance masks are read here because groupSet needs them for the regions file
        // written next.
        reachRm = cache.Metadata.Engine == BlamEngine.HaloReach ? tag.ReadMetadata<RenderModelTag>() : null;
        File.WriteAllText(args[2] + ".regions.json", JsonSerializer.Serialize(model.Regions.Select(rgn).ToList()));
        if (model.Markers.Count > 0) {
            // marker placements, raw and composed with their bone's world transform
            float s = cache.Metadata.Generation == CacheGeneration.Gen1 ? -1 : 1;
            (float[] p, float[] r) mk(MarkerInstance i) {
                // A bone index out of range falls back to the identity, so the marker keeps its
                // raw placement.
                var b = i.BoneIndex >= 0 && i.BoneIndex < model.Bones.Count ? model.Bones[i.BoneIndex].WorldTransform : Matrix4x4.Identity;
                var w = Vector3.Transform(i.Position, b);
                // The marker's own rotation is applied first, then the bone's world rotation, and
                // the result is normalized.
                var q = Quaternion.Normalize(Quaternion.Concatenate(new Quaternion(s * i.Rotation.X, s * i.Rotation.Y, s * i.Rotation.Z, i.Rotation.W), Quaternion.CreateFromRotationMatrix(b)));
                return (new[] { w.X, w.Y, w.Z }, new[] { q.X, q.Y, q.Z, q.W });
            }
            // Each marker instance becomes one entry holding its raw position and rotation plus
            // the bone-composed placement.
            var ms = model.Markers.SelectMany(m => m.Instances.Select(i => { var (p, r) = mk(i); return (Dictionary<string, object>)new Dictionary<string, object> { ["name"] = m.Name, ["bone"] = i.BoneIndex, ["region"] = i.RegionIndex, ["perm"] = i.PermutationIndex, ["pos"] = new[] { i.Position.X, i.Position.Y, i.Position.Z }, ["rot"] = new[] { s * i.Rotation.X, s * i.Rotation.Y, s * i.Rotation.Z, i.Rotation.W }, ["mpos"] = p, ["mrot"] = r }; })).ToList();
            File.WriteAllText(args[2] + ".markers.json", JsonSerializer.Serialize(ms, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"markers: {ms.Count} -> {args[2]}.markers.json");
        }
        // vbase started at 1, so vbase - 1 is the total number of vertices written.
        Console.WriteLine($"{tris} triangles, {vbase - 1} vertices -> {args[2]}");
        return 0;
    }
}
