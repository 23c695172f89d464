// A small replacement for the Gltf.Net glTF writer library, written for this project.
// This is a plain stand-in for KHR_draco_mesh_compression: no package serves a Draco encoder
// for .NET, so these methods write the primitive uncompressed, exactly as Writer.AddMesh and
// Writer.AddPointCloudMesh do, ignore the quantization settings and do not add the extension
// to extensionsUsed. AddDracoPointCloud drops point normals, as AddPointCloudMesh has none.
namespace Gltf.Net.Extensions
{
    public static class KHR_draco_mesh_compression_extension
    {
        public static int AddDracoMesh(this Writer writer, int[] indices, float[] vertices, int? material, string name = null,
            float[] normals = null, byte[] vertexColors = null, float[] textureUVs = null,
            int positionQuantization = 14, int normalQuantization = 10, int vertexColorQuantization = 8,
            int vertexColorAlphaQuantization = 8, int textureQuantization = 12, int colorOctEncodeBits = 8,
            int textureOctEncodeBits = 8)
        {
            return writer.AddMesh(indices, vertices, material, name, normals, vertexColors, textureUVs);
        }

        public static int AddDracoPointCloud(this Writer writer, float[] vertices, int? material, string name,
            float[] normals, byte[] vertexColors, int positionQuantization, int normalQuantization,
            int vertexColorQuantization, int vertexColorAlphaQuantization, int textureQuantization,
            int colorOctEncodeBits, int textureOctEncodeBits)
        {
            return writer.AddPointCloudMesh(vertices, material, name, vertexColors);
        }
    }
}
