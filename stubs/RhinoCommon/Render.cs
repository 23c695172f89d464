// Stand-in for Rhino's API (RhinoCommon), written for this project:
// materials, textures, render materials and the sun.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class Material
    {
        private Texture bitmapTexture;

        public Material()
        {
            RenderMaterial = new Rhino.Render.RenderMaterial(this);
        }

        public string Name { get; set; } = "";
        public Color DiffuseColor { get; set; } = Color.White;
        public Color SpecularColor { get; set; } = Color.White;
        public Color ReflectionColor { get; set; } = Color.White;
        /// <summary>0 (matte) to 255 (glossy).</summary>
        public double Shine { get; set; }
        /// <summary>0 to 1.</summary>
        public double Reflectivity { get; set; }
        /// <summary>0 (opaque) to 1 (clear).</summary>
        public double Transparency { get; set; }

        /// <summary>This material's own render material (one for each material, with a stable Id).</summary>
        public Rhino.Render.RenderMaterial RenderMaterial { get; }

        public bool SetBitmapTexture(string filename)
        {
            bitmapTexture = new Texture { FileName = filename };
            return true;
        }

        /// <summary>The bitmap texture, or null when there is none.</summary>
        public Texture GetBitmapTexture() => bitmapTexture;

        internal Material Copy()
        {
            var copy = new Material
            {
                Name = Name,
                DiffuseColor = DiffuseColor,
                SpecularColor = SpecularColor,
                ReflectionColor = ReflectionColor,
                Shine = Shine,
                Reflectivity = Reflectivity,
                Transparency = Transparency,
            };
            if (bitmapTexture != null)
                copy.bitmapTexture = new Texture { FileName = bitmapTexture.FileName, Enabled = bitmapTexture.Enabled, MappingChannelId = bitmapTexture.MappingChannelId };
            return copy;
        }
    }

    public class Texture
    {
        public string FileName { get; set; }
        public bool Enabled { get; set; } = true;
        public int MappingChannelId { get; set; } = 1;
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's materials. It keeps the Material instances it is given.</summary>
    public class MaterialTable
    {
        private readonly List<Material> materials = new List<Material>();

        /// <summary>The material at index, or null (e.g. for -1, Rhino's default material).</summary>
        public Material this[int index] => index >= 0 && index < materials.Count ? materials[index] : null;

        public int Add(Material material)
        {
            materials.Add(material);
            return materials.Count - 1;
        }
    }
}

namespace Rhino.Display
{
    public class DisplayMaterial
    {
        public Color Diffuse { get; } = Color.White;
        public Color Specular { get; } = Color.White;
        /// <summary>0 to 1.</summary>
        public double Shine { get; }
        public double Transparency { get; }

        public Texture GetBitmapTexture(bool front) => null;
    }
}

namespace Rhino.Render
{
    public class RenderMaterial
    {
        public enum StandardChildSlots
        {
            Bitmap = 1,
        }

        private readonly Material material;
        private readonly RenderTexture bitmap;

        internal RenderMaterial(Material material)
        {
            this.material = material;
            bitmap = new RenderTexture(material);
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name => material.Name;

        /// <summary>A copy of the material as it is now.</summary>
        public Material SimulatedMaterial(RenderTexture.TextureGeneration tg) => material.Copy();

        /// <summary>True for the Bitmap slot when the material has an enabled bitmap texture.</summary>
        public bool GetTextureOnFromUsage(StandardChildSlots slot) =>
            slot == StandardChildSlots.Bitmap && material.GetBitmapTexture()?.Enabled == true;

        /// <summary>The Bitmap slot's texture (always the same RenderTexture), or null when the material has none.</summary>
        public RenderTexture GetTextureFromUsage(StandardChildSlots slot) =>
            slot == StandardChildSlots.Bitmap && material.GetBitmapTexture() != null ? bitmap : null;
    }

    public class RenderTexture
    {
        public enum TextureGeneration
        {
            Allow = 0,
        }

        private readonly Material material;
        private Vector3d repeat = new Vector3d(1, 1, 1);
        private Vector3d offset = Vector3d.Zero;
        private Vector3d rotation = Vector3d.Zero;

        internal RenderTexture(Material material)
        {
            this.material = material;
        }

        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>The material's bitmap file.</summary>
        public SimulatedTexture SimulatedTexture(TextureGeneration tg) =>
            new SimulatedTexture(material.GetBitmapTexture()?.FileName);

        /// <summary>UV repeat; (1,1,1) by default.</summary>
        public Vector3d GetRepeat() => repeat;
        public void SetRepeat(Vector3d value) => repeat = value;

        /// <summary>UV offset; always (0,0,0).</summary>
        public Vector3d GetOffset() => offset;

        /// <summary>Rotation in degrees; Z is the UV rotation. Always (0,0,0).</summary>
        public Vector3d GetRotation() => rotation;
    }

    public class SimulatedTexture
    {
        internal SimulatedTexture(string filename)
        {
            Filename = filename;
            OriginalFilename = filename;
        }

        public string Filename { get; }
        public string OriginalFilename { get; }
    }

    /// <summary>A texture mapping; the stand-in's objects have none.</summary>
    public class TextureMapping
    {
        internal TextureMapping()
        {
        }
    }

    public class Sun
    {
        public bool Enabled { get; set; }
        /// <summary>Degrees.</summary>
        public double Azimuth { get; set; }
        /// <summary>Degrees.</summary>
        public double Altitude { get; set; }
        /// <summary>Degrees; always 90.</summary>
        public double North { get; } = 90;
    }
}
