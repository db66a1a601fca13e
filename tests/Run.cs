using System.Diagnostics;
using System.Text.Json.Nodes;

static class Run {
    public static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample.map");

    public static string Temp() => Directory.CreateTempSubdirectory("program-test").FullName;

    // Runs model2obj or bsp2obj as a user does, in a fresh folder, and returns what it printed.
    public static string Program(string name, params string[] args) {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Temp() };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Replace("\r\n", "\n");
    }

    // A copy of the sample cache that the test changes.
    public static string Patched(Action<JsonObject> change) {
        var j = JsonNode.Parse(File.ReadAllText(Sample))!.AsObject();
        change(j);
        var path = Path.Combine(Temp(), "patched.map");
        File.WriteAllText(path, j.ToJsonString());
        return path;
    }

    public static string PatchedData(Action<byte[]> change) => Patched(j => {
        var data = Convert.FromBase64String((string)j["data"]!);
        change(data);
        j["data"] = Convert.ToBase64String(data);
    });

    public static void Word(byte[] data, int at, int value) => BitConverter.TryWriteBytes(data.AsSpan(at), value);

    // Width and height from a PNG's header.
    public static (int, int) PngSize(string path) {
        var b = File.ReadAllBytes(path);
        return (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)));
    }
}
