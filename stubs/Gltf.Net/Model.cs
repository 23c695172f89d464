// A small replacement for the Gltf.Net glTF writer library, written for this project:
// the writer's internal glTF document (root, scenes, meshes, textures, images, accessors,
// buffer views, buffers) and the JSON settings used to serialise it.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Gltf.Net.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Gltf.Net
{
    internal static class Json
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new OmitEmptyResolver(),
        };

        /// <summary>Leaves out empty arrays and dictionaries.</summary>
        private class OmitEmptyResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                if (typeof(ICollection).IsAssignableFrom(property.PropertyType))
                {
                    property.ShouldSerialize = o => property.ValueProvider.GetValue(o) is ICollection c && c.Count > 0;
                }

                return property;
            }
        }
    }

    internal class GltfRoot
    {
        [JsonProperty("asset")] public GltfAsset Asset = new GltfAsset();
        [JsonProperty("extensionsUsed")] public List<string> ExtensionsUsed = new List<string>();
        [JsonProperty("scene")] public int? Scene;
        [JsonProperty("scenes")] public List<GltfScene> Scenes = new List<GltfScene>();
        [JsonProperty("nodes")] public List<Node> Nodes = new List<Node>();
        [JsonProperty("meshes")] public List<GltfMesh> Meshes = new List<GltfMesh>();
        [JsonProperty("materials")] public List<Material> Materials = new List<Material>();
        [JsonProperty("textures")] public List<GltfTexture> Textures = new List<GltfTexture>();
        [JsonProperty("images")] public List<GltfImage> Images = new List<GltfImage>();
        [JsonProperty("accessors")] public List<GltfAccessor> Accessors = new List<GltfAccessor>();
        [JsonProperty("bufferViews")] public List<GltfBufferView> BufferViews = new List<GltfBufferView>();
        [JsonProperty("buffers")] public List<GltfBuffer> Buffers;
    }

    internal class GltfAsset
    {
        [JsonProperty("generator")] public string Generator;
        [JsonProperty("version")] public string Version = "2.0";
    }

    internal class GltfScene
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("nodes")] public List<int> Nodes = new List<int>();
    }

    internal class GltfMesh
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("primitives")] public List<GltfPrimitive> Primitives = new List<GltfPrimitive>();
    }

    internal class GltfPrimitive
    {
        public const int Points = 0, Lines = 1, Triangles = 4;

        [JsonProperty("attributes")] public Dictionary<string, int> Attributes = new Dictionary<string, int>();
        [JsonProperty("indices")] public int? Indices;
        [JsonProperty("material")] public int? Material;
        [JsonProperty("mode")] public int Mode;
    }

    internal class GltfTexture
    {
        [JsonProperty("source")] public int Source;
    }

    internal class GltfImage
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("bufferView")] public int BufferView;
        [JsonProperty("mimeType")] public string MimeType;
    }

    internal class GltfAccessor
    {
        public const int UnsignedByte = 5121, UnsignedShort = 5123, UnsignedInt = 5125, Float = 5126;

        [JsonProperty("bufferView")] public int BufferView;
        [JsonProperty("componentType")] public int ComponentType;
        [JsonProperty("normalized", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Normalized;
        [JsonProperty("count")] public int Count;
        [JsonProperty("type")] public string Type;
        [JsonProperty("min")] public float[] Min;
        [JsonProperty("max")] public float[] Max;
    }

    internal class GltfBufferView
    {
        public const int ArrayBuffer = 34962, ElementArrayBuffer = 34963;

        [JsonProperty("buffer")] public int Buffer = 0; // the single buffer
        [JsonProperty("byteOffset", DefaultValueHandling = DefaultValueHandling.Ignore)] public int ByteOffset;
        [JsonProperty("byteLength")] public int ByteLength;
        [JsonProperty("byteStride")] public int? ByteStride;
        [JsonProperty("target")] public int? Target;
    }

    internal class GltfBuffer
    {
        [JsonProperty("uri")] public string Uri;
        [JsonProperty("byteLength")] public int ByteLength;
    }
}
