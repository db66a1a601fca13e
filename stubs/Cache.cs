// Stand-in for the Reclaimer library's cache part: it reads the stand-in cache file (JSON, see the
// README), not a real .map, and computes every answer from that file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Reclaimer.Blam.Utilities;
using Reclaimer.Geometry;

namespace Reclaimer.Blam.Common {
    public enum BlamEngine { Halo1, Halo2, Halo3, Halo3ODST, HaloReach, Halo4, Halo2X }
    public enum CacheGeneration { Gen1, Gen2, Gen3, Gen4 }
    public record CacheMetadata(BlamEngine Engine, CacheGeneration Generation);

    public class CacheFile {
        public CacheMetadata Metadata { get; init; }
        public StringIndex StringIndex { get; init; }
        public List<IIndexItem> TagIndex { get; } = [];
        public AddressTranslator DefaultAddressTranslator => new(Magic);
        internal int Magic; internal byte[] Data; internal JsonSerializerOptions Json;
    }

    public static class CacheFactory {
        public static CacheFile ReadCacheFile(string fileName) {
            var j = JsonDocument.Parse(File.ReadAllBytes(fileName)).RootElement;
            var c = new CacheFile {
                Metadata = new(Enum.Parse<BlamEngine>(j.GetProperty("engine").GetString()), Enum.Parse<CacheGeneration>(j.GetProperty("generation").GetString())),
                StringIndex = j.GetProperty("strings").Deserialize<StringIndex>(),
                Magic = j.GetProperty("magic").GetInt32(), Data = j.GetProperty("data").GetBytesFromBase64()
            };
            Texture texture(int id) {
                var t = c.TagIndex.First(t => t.Id == id);
                ContentFactory.TryGetBitmapContent(t, out var p);
                return new Texture { Id = id, Name = t.TagName, ContentProvider = p };
            }
            c.Json = new(JsonSerializerDefaults.Web) { IncludeFields = true, Converters = {
                new JsonStringEnumConverter(), new Conv<Texture>(e => texture(e.GetInt32())),
                new Conv<object>(e => e.ValueKind == JsonValueKind.Number ? e.GetDouble() : e.GetString()),
                new Conv<Vector2>(Floats<Vector2>), new Conv<Vector3>(Floats<Vector3>), new Conv<Vector4>(Floats<Vector4>),
                new Conv<Quaternion>(Floats<Quaternion>), new Conv<Matrix4x4>(Floats<Matrix4x4>) } };
            c.TagIndex.AddRange(j.GetProperty("tags").EnumerateArray().Select(t => new IndexItem(c, t)));
            return c;
        }
        /// <summary>
        /// This stub ignores the translator argument and reads the embedded data bytes from offset
        /// zero, unlike Reclaimer, whose reader takes the translator to resolve pointers into file
        /// offsets.
        /// </summary>
        public static CacheReader CreateReader(CacheFile cache, AddressTranslator translator) => new(new MemoryStream(cache.Data, false));
        // A vector, quaternion or row-major matrix is an array of floats laid out as the struct's fields.
        static T Floats<T>(JsonElement e) where T : struct => MemoryMarshal.Read<T>(MemoryMarshal.AsBytes(e.EnumerateArray().Select(x => x.GetSingle()).ToArray().AsSpan()));
        class Conv<T>(Func<JsonElement, T> read) : JsonConverter<T> {
            public override T Read(ref Utf8JsonReader r, Type type, JsonSerializerOptions o) => read(JsonElement.ParseValue(ref r));
            public override void Write(Utf8JsonWriter w, T value, JsonSerializerOptions o) => throw new NotSupportedException();
        }
    }

    public interface IIndexItem {
        int Id { get; }
        string ClassCode { get; }
        string TagName { get; }
        Pointer MetaPointer { get; }
        T ReadMetadata<T>();
    }

    class IndexItem(CacheFile cache, JsonElement json) : IIndexItem {
        public int Id { get; } = json.GetProperty("id").GetInt32();
        public string ClassCode { get; } = json.GetProperty("class").GetString();
        public string TagName { get; } = json.GetProperty("name").GetString();
        public Pointer MetaPointer { get; } = new(json.TryGetProperty("address", out var a) ? a.GetInt32() + cache.Magic : 0, cache);
        public T ReadMetadata<T>() => Read<T>("model");
        internal T Read<T>(string part) => json.GetProperty(part).Deserialize<T>(cache.Json);
        internal bool Has(string part) => json.TryGetProperty(part, out _);
    }

    public class Pointer {
        readonly CacheFile cache;
        public Pointer(int value, Pointer context) : this(value, context.cache) { }
        internal Pointer(int value, CacheFile cache) { Value = value; this.cache = cache; }
        public int Value { get; }
        public long Address => (long)Value - cache.Magic;
    }

    public class StringIndex : Dictionary<int, string> {
        public int GetStringId(string value) => this.FirstOrDefault(p => p.Value == value, new(-1, null)).Key;
    }

    public class ContentProvider<T>(Func<T> read) {
        public T GetContent() => read();
    }

    public static class ContentFactory {
        public static bool TryGetGeometryContent(IIndexItem tag, out ContentProvider<Scene> provider) {
            var t = (IndexItem)tag;
            provider = t.Has("model") ? new(() => new Scene(t.ReadMetadata<Model>())) : null;
            return provider != null;
        }
        public static bool TryGetBitmapContent(IIndexItem tag, out ContentProvider<IBitmap> provider) {
            var t = (IndexItem)tag;
            provider = t.Has("bitmap") ? new(() => t.Read<BitmapContent>("bitmap")) : null;
            return provider != null;
        }
    }

    public interface IBitmap {
        int SubmapCount { get; }
        DdsImage ToDds(int index);
    }

    class BitmapContent : IBitmap {
        public List<DdsImage> Submaps = [];
        public int SubmapCount => Submaps.Count;
        public DdsImage ToDds(int index) => Submaps[index];
    }

    // One submap: width*height pixels of B, G, R, A bytes, rows from the top.
    public class DdsImage {
        public int Width, Height; public byte[] Pixels;
        public void WriteToDisk(string fileName, ImageFormat format) { using var fs = File.Create(fileName); WriteToStream(fs, format); }
        public void WriteToStream(Stream stream, ImageFormat format) {
            using var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            var bits = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
            for (int y = 0; y < Height; y++) Marshal.Copy(Pixels, y * Width * 4, bits.Scan0 + y * bits.Stride, Width * 4);
            bmp.UnlockBits(bits);
            bmp.Save(stream, format);
        }
    }
}

namespace Reclaimer.Blam.Utilities {
    public record AddressTranslator(int Magic) {
        public long GetPointer(long address) => address + Magic;
    }

    // Reads the cache's bytes little-endian, as a BinaryReader over a stream does.
    public class CacheReader(Stream stream) : BinaryReader(stream) {
        public long Seek(long offset, SeekOrigin origin) => BaseStream.Seek(offset, origin);
    }
}
