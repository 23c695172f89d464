// A small replacement for the Gltf.Net glTF writer library, written for this project:
// the glTF extension objects the exporter puts into "extensions" dictionaries.
using Gltf.Net.Schema;
using Newtonsoft.Json;

namespace Gltf.Net.Extensions
{
    public class KHR_materials_unlit
    {
    }

    public class KHR_materials_pbrSpecularGlossiness
    {
        [JsonProperty("diffuseFactor")]
        public Vec4 DiffuseFactor { get; set; }

        [JsonProperty("specularFactor")]
        public Vec3 SpecularFactor { get; set; }

        [JsonProperty("glossinessFactor")]
        public float GlossinessFactor { get; set; }
    }

    public class KHR_texture_transform
    {
        [JsonProperty("offset")]
        public float[] Offset { get; set; }

        [JsonProperty("rotation", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public float Rotation { get; set; }

        [JsonProperty("scale")]
        public float[] Scale { get; set; }
    }
}
