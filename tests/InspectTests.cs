/*
 * Each test runs model2obj with one inspection option and compares the printed text or the JSON it
 * wrote. It runs through M on the sample cache, or through ObjectModels on a copy whose data bytes
 * Run.PatchedData changed. Addresses, ids and offsets in the output are hexadecimal, as the dump
 * of the marine at 3c0 shows. The patching tests write 32-bit words into the data with Run.Word,
 * to show which bytes a reference or a count is read from.
 */
using System.Text.Json.Nodes;
using Xunit;

// model2obj's inspection commands on stubs/sample.map.
public class InspectTests {
    const string Hog = @"objects\vehicles\hog\hog", Marine = @"objects\characters\marine\marine";

    /// <summary>
    /// Puts the sample cache path in front of the options.
    /// </summary>
    static string M(params string[] args) => Run.Program("model2obj", [Run.Sample, .. args]);

    [Fact]
    public void ListNamesOnlyRenderModelsMatchingTheFilter() {
        // Matching ignores case, and the marine's model does not match HOG.
        Assert.Equal(Hog + "\n", M("--list", "HOG"));
    }

    [Fact]
    public void TagAtFindsTheTagHoldingEachAddress() {
        // Address 10 falls in no tag; 104 falls inside the hog hlmt that starts at 100, 104 - 100
        // = 4 bytes in.
        Assert.Equal($"10 none\n104 hlmt {Hog} at 100 (+4)\n", M("--tag-at", "10,104"));
    }

    [Fact]
    public void AddrTurnsPointersIntoAddresses() {
        // A pointer is address plus magic, so the sample's magic is 100200 - 200 = 100000; --ptr
        // below is the inverse.
        Assert.Equal("100200 200\n", M("--addr", "100200"));
    }

    [Fact]
    public void PtrTurnsAddressesIntoPointers() {
        Assert.Equal("200 100200\n", M("--ptr", "200"));
    }

    [Fact]
    public void TagnamesWritesEveryTagsIndexClassAndName() {
        var path = Path.Combine(Run.Temp(), "tags.json");
        // The count covers all ten tags, and each entry's index is its place in the array.
        Assert.Equal($"10 tags -> {path}\n", M("--tagnames", path));
        var tags = JsonNode.Parse(File.ReadAllText(path))!.AsArray();
        Assert.Equal("{\"index\":6,\"class\":\"hlmt\",\"name\":\"objects\\\\characters\\\\marine\\\\marine\"}", tags[6]!.ToJsonString());
    }

    /// <summary>
    /// Writes the --object-models report for the given cache and returns it parsed; keys are the
    /// tag name, a dot, then the class code.
    /// </summary>
    static JsonObject ObjectModels(string map) {
        var path = Path.Combine(Run.Temp(), "objects.json");
        Run.Program("model2obj", map, "--object-models", path);
        return JsonNode.Parse(File.ReadAllText(path))!.AsObject();
    }

    [Fact]
    public void ObjectModelsReportsModelVariantRegionsChildrenAndUnit() {
        var report = ObjectModels(Run.Sample);
        Assert.Equal(["objects\\characters\\marine\\marine.bipd", "objects\\characters\\marine\\marine.char", "objects\\vehicles\\hog\\hog.vehi"], report.Select(kv => kv.Key));
        // the variant named by the vehicle's permutation, the second one; its turret region is hidden
        Assert.Equal("{\"class\":\"vehi\",\"model\":\"" + Hog.Replace(@"\", @"\\") + "\",\"variant\":\"armored\",\"regions\":{\"hull\":\"armored\"}," +
            "\"children\":[{\"marker\":\"gunner\",\"tag\":\"objects\\\\weapons\\\\turret\\\\turret\",\"class\":\"weap\"}]}", report[Hog + ".vehi"]!.ToJsonString());
        // The character names the marine as its unit and shares its model.
        Assert.Equal(Marine, (string)report[Marine + ".char"]!["unit"]!);
        Assert.Equal(Marine, (string)report[Marine + ".char"]!["model"]!);
    }

    [Fact]
    public void AReferenceNeedsItsClassCodeTwelveOrFourBytesBeforeIt() {
        // The vehicle's hlmt id is at 0x70, its class code at 0x64.
        var moved = ObjectModels(Run.PatchedData(d => { Run.Word(d, 0x64, 0); d[0x6c] = (byte)'h'; d[0x6d] = (byte)'l'; d[0x6e] = (byte)'m'; d[0x6f] = (byte)'t'; }));
        // 0x70 - 0x64 = 12 and 0x70 - 0x6c = 4: with the class code moved from twelve to four
        // bytes before the id, the hlmt is still found.
        Assert.Equal(Hog, (string)moved[Hog + ".vehi"]!["model"]!);
        // Without them, neither the word at 0x54, whose low 16 bits are the marine hlmt's index, nor
        // any later id counts.
        var none = ObjectModels(Run.PatchedData(d => { Run.Word(d, 0x64, 0); Run.Word(d, 0x3c4, 0); }));
        // Clearing the class code at 0x64 and the word at 0x3c4 leaves the vehicle with no entry
        // at all.
        Assert.False(none.ContainsKey(Hog + ".vehi"));
    }

    [Fact]
    public void AnUnknownPermutationNamePicksTheFirstVariant() {
        // Writing 0x1ff at 0x60 makes the vehicle's permutation name unknown, so the first
        // variant, default, is used, with every region at base and no children.
        var report = ObjectModels(Run.PatchedData(d => Run.Word(d, 0x60, 0x1ff)));
        Assert.Equal("default", (string)report[Hog + ".vehi"]!["variant"]!);
        Assert.Equal("{\"hull\":\"base\",\"turret\":\"base\"}", report[Hog + ".vehi"]!["regions"]!.ToJsonString());
        Assert.Null(report[Hog + ".vehi"]!["children"]);
    }

    [Fact]
    public void AReflexiveCountAbove64IsEmpty() {
        // The hog hlmt starts at 0x100, so the count sits 132 bytes in; 65 is over 64, so the
        // variants read as empty while the model is still found.
        var report = ObjectModels(Run.PatchedData(d => Run.Word(d, 0x100 + 132, 65)));
        Assert.Equal(Hog, (string)report[Hog + ".vehi"]!["model"]!);
        Assert.Null(report[Hog + ".vehi"]!["variant"]);
    }

    [Fact]
    public void DumpFindsAnHlmtByNameAnyTagByNameDotClassOrAnAddress() {
        // Each dump line is an offset and a 4-byte word; a bare name looks up an hlmt, name.class
        // any tag, and a hex number an address.
        Assert.StartsWith($"{Hog} at 100\n0000 00000000\n", M("--dump", Hog, "8"));
        Assert.Equal($"{Marine} at 3c0\n0000 00000000\n0004 686c6d74\n", M("--dump", Marine + ".bipd", "8"));
        // At an address, words that are string ids get their string after them: 103 is base and
        // 102 is armored.
        Assert.Equal("0000 00000103 base\n0004 00000102 armored\n", M("--dump", "2f0", "8"));
    }

    [Fact]
    public void NamesTurnsStringIdsIntoStrings() {
        // Ids are hexadecimal; ffff has no string and prints as ?.
        Assert.Equal("106 gunner\nffff ?\n", M("--names", "106,ffff"));
    }

    [Fact]
    public void SidsTurnsStringsIntoStringIds() {
        // A missing string gives ffffffff, the -1 that StringIndex.GetStringId returns when no
        // entry matches.
        Assert.Equal("gunner 00000106\nnothing ffffffff\n", M("--sids", "gunner,nothing"));
    }
}
