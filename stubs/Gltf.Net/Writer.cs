// A small replacement for the Gltf.Net glTF writer library, written for this project:
// builds a glTF 2.0 document with a single binary buffer and writes it as .gltf JSON or .glb.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Gltf.Net.Schema;
using Gltf.Net.Schema.Image;
using Newtonsoft.Json;

namespace Gltf.Net
{
    public class Writer
    {
        private readonly GltfRoot root = new GltfRoot();
        private readonly MemoryStream data = new MemoryStream();

        public Writer(string generator)
        {
            this.root.Asset.Generator = generator;
        }

        public int AddScene(string name)
        {
            this.root.Scene = 0;
            return Add(this.root.Scenes, new GltfScene { Name = name });
        }

        public int AddNodeToScene(int scene, string name)
        {
            int index = Add(this.root.Nodes, new Node { Name = name });
            this.root.Scenes[scene].Nodes.Add(index);
            return index;
        }

        public int AddNodeChild(int parent, string name) => this.AddNodeChild(parent, new Node { Name = name });

        public int AddNodeChild(int parent, Node node)
        {
            int index = Add(this.root.Nodes, node);
            Node parentNode = this.root.Nodes[parent];
            (parentNode.Children ??= new List<int>()).Add(index);
            return index;
        }

        public int AddMeshNode(int parent, int mesh) => this.AddNodeChild(parent, new Node { Mesh = mesh });

        public int AddMesh(int[] indices, float[] vertices, int? material, string name = null, float[] normals = null, byte[] vertexColors = null, float[] textureUVs = null)
        {
            return this.AddPrimitiveMesh(GltfPrimitive.Triangles, indices, vertices, material, name, normals, vertexColors, textureUVs);
        }

        public int AddLinesMesh(float[] vertices, int[] indices, int? material, string name = null)
        {
            return this.AddPrimitiveMesh(GltfPrimitive.Lines, indices, vertices, material, name, null, null, null);
        }

        public int AddPointCloudMesh(float[] vertices, int? material, string name = null, byte[] vertexColors = null)
        {
            return this.AddPrimitiveMesh(GltfPrimitive.Points, null, vertices, material, name, null, vertexColors, null);
        }

        public int AddMaterial(Material m) => Add(this.root.Materials, m);

        public int AddImage(byte[] data, ImageMimeType mimeType, string name)
        {
            return Add(this.root.Images, new GltfImage
            {
                Name = name,
                BufferView = this.AddBufferView(data, null, null),
                MimeType = mimeType == ImageMimeType.PNG ? "image/png" : "image/jpeg",
            });
        }

        public int AddTexture(int image) => Add(this.root.Textures, new GltfTexture { Source = image });

        public void AddExtensionUsed(string name)
        {
            if (!this.root.ExtensionsUsed.Contains(name))
            {
                this.root.ExtensionsUsed.Add(name);
            }
        }

        public string ToJson(bool prettyPrint)
        {
            string uri = "data:application/octet-stream;base64," + Convert.ToBase64String(this.data.ToArray());
            return this.Serialize(uri, prettyPrint ? Formatting.Indented : Formatting.None);
        }

        public byte[] ToBinary()
        {
            byte[] json = Encoding.UTF8.GetBytes(this.Serialize(null, Formatting.None));
            byte[] bin = this.data.ToArray();
            int jsonLength = Align4(json.Length);
            int binLength = Align4(bin.Length);
            int totalLength = 12 + 8 + jsonLength + (bin.Length > 0 ? 8 + binLength : 0);

            using (var stream = new MemoryStream(totalLength))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(0x46546C67); // "glTF"
                writer.Write(2);
                writer.Write(totalLength);
                writer.Write(jsonLength);
                writer.Write(0x4E4F534A); // "JSON"
                writer.Write(json);
                writer.Write(Enumerable.Repeat((byte)' ', jsonLength - json.Length).ToArray());
                if (bin.Length > 0)
                {
                    writer.Write(binLength);
                    writer.Write(0x004E4942); // "BIN\0"
                    writer.Write(bin);
                    writer.Write(new byte[binLength - bin.Length]);
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        private string Serialize(string bufferUri, Formatting formatting)
        {
            this.root.Buffers = this.data.Length == 0
                ? null
                : new List<GltfBuffer> { new GltfBuffer { Uri = bufferUri, ByteLength = (int)this.data.Length } };
            return JsonConvert.SerializeObject(this.root, formatting, Json.Settings);
        }

        private int AddPrimitiveMesh(int mode, int[] indices, float[] vertices, int? material, string name, float[] normals, byte[] colors, float[] uvs)
        {
            var primitive = new GltfPrimitive { Mode = mode, Material = material };
            primitive.Attributes["POSITION"] = this.AddFloatAccessor(vertices, 3, "VEC3", true);
            if (normals != null)
            {
                primitive.Attributes["NORMAL"] = this.AddFloatAccessor(normals, 3, "VEC3", false);
            }

            if (uvs != null)
            {
                primitive.Attributes["TEXCOORD_0"] = this.AddFloatAccessor(uvs, 2, "VEC2", false);
            }

            if (colors != null)
            {
                primitive.Attributes["COLOR_0"] = Add(this.root.Accessors, new GltfAccessor
                {
                    BufferView = this.AddBufferView(colors, GltfBufferView.ArrayBuffer, 4),
                    ComponentType = GltfAccessor.UnsignedByte,
                    Normalized = true,
                    Count = colors.Length / 4,
                    Type = "VEC4",
                });
            }

            if (indices != null)
            {
                bool small = indices.Length == 0 || indices.Max() < ushort.MaxValue;
                Array values = small ? Array.ConvertAll(indices, i => (ushort)i) : (Array)indices;
                primitive.Indices = Add(this.root.Accessors, new GltfAccessor
                {
                    BufferView = this.AddBufferView(ToBytes(values), GltfBufferView.ElementArrayBuffer, null),
                    ComponentType = small ? GltfAccessor.UnsignedShort : GltfAccessor.UnsignedInt,
                    Count = indices.Length,
                    Type = "SCALAR",
                });
            }

            var mesh = new GltfMesh { Name = name };
            mesh.Primitives.Add(primitive);
            return Add(this.root.Meshes, mesh);
        }

        private int AddFloatAccessor(float[] values, int components, string type, bool bounds)
        {
            var accessor = new GltfAccessor
            {
                BufferView = this.AddBufferView(ToBytes(values), GltfBufferView.ArrayBuffer, components * 4),
                ComponentType = GltfAccessor.Float,
                Count = values.Length / components,
                Type = type,
            };

            if (bounds)
            {
                accessor.Min = Enumerable.Repeat(float.MaxValue, components).ToArray();
                accessor.Max = Enumerable.Repeat(float.MinValue, components).ToArray();
                for (int i = 0; i < accessor.Count * components; i++)
                {
                    accessor.Min[i % components] = Math.Min(accessor.Min[i % components], values[i]);
                    accessor.Max[i % components] = Math.Max(accessor.Max[i % components], values[i]);
                }
            }

            return Add(this.root.Accessors, accessor);
        }

        private int AddBufferView(byte[] bytes, int? target, int? byteStride)
        {
            while (this.data.Length % 4 != 0)
            {
                this.data.WriteByte(0);
            }

            var view = new GltfBufferView
            {
                ByteOffset = (int)this.data.Length,
                ByteLength = bytes.Length,
                ByteStride = byteStride,
                Target = target,
            };
            this.data.Write(bytes, 0, bytes.Length);
            return Add(this.root.BufferViews, view);
        }

        private static byte[] ToBytes(Array values)
        {
            var bytes = new byte[System.Buffer.ByteLength(values)];
            System.Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private static int Align4(int length) => (length + 3) & ~3;

        private static int Add<T>(List<T> list, T item)
        {
            list.Add(item);
            return list.Count - 1;
        }
    }
}
