// Stand-in for the Reclaimer library's geometry and Halo Reach render model types: they hold what the
// stand-in cache file (JSON, see the README) gives a tag's "model", read by ContentFactory and ReadMetadata.
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Serialization;
using Reclaimer.Blam.Common;

namespace Reclaimer.Geometry {
    public record Scene(Model Model) {
        /// <summary>
        /// This stub always yields exactly one group, which holds only the scene's model, placed at
        /// the identity transform, unlike Reclaimer, which walks the scene's tree of nested child
        /// groups.
        /// </summary>
        public IEnumerable<SceneGroup> EnumerateGroupHierarchy() { yield return new([new(Model, Matrix4x4.Identity)]); }
    }
    public record SceneGroup(List<ObjectPlacement> ChildObjects);
    public record ObjectPlacement(object Object, Matrix4x4 Transform);

    public class Model {
        public List<ModelRegion> Regions = [];
        public List<Mesh> Meshes = [];
        public List<Bone> Bones = [];
        public List<Marker> Markers = [];
    }

    public class ModelRegion {
        public string Name;
        public List<ModelPermutation> Permutations = [];
    }

    public class ModelPermutation {
        public string Name;
        public int[] MeshIndices = [];
        public Dictionary<string, object> CustomProperties = [];
        [JsonInclude] internal Matrix4x4 Transform = Matrix4x4.Identity;
        public Matrix4x4 GetFinalTransform() => Transform;
    }

    public class Mesh {
        public VertexBuffer VertexBuffer;
        public int[] IndexBuffer;
        public int? BoneIndex;
        public Bounds<Vector3> PositionBounds;
        public Bounds<Vector2> TextureBounds;
        public List<MeshSegment> Segments = [];
        public IEnumerable<Vector3> GetPositions() => VertexBuffer.Positions;
        public IEnumerable<Vector3> GetNormals() => VertexBuffer.Normals;
        public IEnumerable<Vector2> GetTexCoords() => VertexBuffer.TexCoords;
        public IEnumerable<Vector4> GetBlendIndices() => VertexBuffer.BlendIndices;
        public IEnumerable<Vector4> GetBlendWeights() => VertexBuffer.BlendWeights;
        // The segment's run of the index buffer, a triangle list.
        public IEnumerable<int> GetTriangleIndicies(MeshSegment segment) => IndexBuffer.Skip(segment.IndexStart).Take(segment.IndexLength);
    }

    public class VertexBuffer {
        public List<Vector3> Positions, Normals;
        public List<Vector2> TexCoords;
        public List<Vector4> BlendIndices, BlendWeights;
        public bool HasPositions => Positions?.Count > 0;
    }

    public struct Bounds<T> where T : struct {
        public T Min, Max;
        public readonly bool IsEmpty => Min.Equals(Max);
    }

    public class MeshSegment {
        public int IndexStart, IndexLength;
        public Material Material;
    }

    public class Material {
        public string Name, AlphaMode;
        public List<TextureMapping> TextureMappings = [];
    }

    public enum ChannelMask { Default }

    public class TextureMapping {
        public string Usage;
        public Texture Texture;
        public Vector2 Tiling;
        public ChannelMask ChannelMask;
    }

    // A bitm tag of the same cache, with its bitmap.
    public class Texture {
        public int Id;
        public string Name;
        public ContentProvider<IBitmap> ContentProvider;
    }

    public class Bone {
        public string Name;
        public int ParentIndex;
        public Matrix4x4 WorldTransform, LocalTransform;
    }

    public class Marker {
        public string Name;
        public List<MarkerInstance> Instances = [];
    }

    public class MarkerInstance {
        public int BoneIndex, RegionIndex, PermutationIndex;
        public Vector3 Position;
        public Quaternion Rotation;
    }
}

namespace Reclaimer.Blam.HaloReach {
    public class RenderModelTag {
        public List<RenderModelRegion> Regions = [];
    }

    public class RenderModelRegion {
        public string Name;
        public List<RenderModelPermutation> Permutations = [];
    }

    public class RenderModelPermutation {
        public string Name;
        public int InstanceMask1, InstanceMask2, InstanceMask3, InstanceMask4;
    }
}
