/*
 * Merges materials that look alike so each distinct appearance is exported once. Each input
 * material is wrapped in a MaterialHash that captures its enabled bitmap texture path and its
 * colour, shine, reflectivity and transparency values. These wrappers act as dictionary keys, so
 * materials that compare equal fall into one list. The first material added to a list stays as the
 * key's reference and becomes the group's representative: the out map sends every input material
 * to it, and the returned array holds one representative per group. The Material and
 * DisplayMaterial overloads follow the same path.
 */
using Rhino.DocObjects;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    struct JoinedMaterial
    {
        /// <summary>
        /// Two materials join one group when their MaterialHash values are equal; names are not
        /// compared. For example, two materials with the same diffuse colour and no enabled texture
        /// both map to whichever of them was met first. A material listed twice just joins its own
        /// group again, and an empty array yields an empty result and an empty map.
        /// </summary>
        internal static Material[] JoinMaterialsByAttribute(Material[] materials, out Dictionary<Material, Material> map)
        {
            var materialDictionary = new Dictionary<MaterialHash<Material>, List<Material>>();
            foreach (var mat in materials)
            {
                var hash = MaterialHash<Material>.Create(mat);
                // The dictionary keeps the key instance from the first insertion, so a later equal
                // hash only extends the list and never replaces the reference.
                if (materialDictionary.TryGetValue(hash, out var outValue))
                {
                    outValue.Add(mat);
                }
                else
                {
                    materialDictionary[hash] = new List<Material> { mat };
                }
            }
            map = new Dictionary<Material, Material>();
            foreach (var mkp in materialDictionary)
            {
                foreach (var item in mkp.Value)
                {
                    map[item] = mkp.Key.reference;
                }
            }
            return materialDictionary.Keys.Select(x => x.reference).ToArray();
        }

        /// <summary>
        /// Groups the same way as the Material overload. DisplayMaterial hashes leave Reflectivity
        /// and ReflectionColor at their defaults, so those two values never split groups here.
        /// </summary>
        internal static DisplayMaterial[] JoinMaterialsByAttribute(DisplayMaterial[] materials, out Dictionary<DisplayMaterial, DisplayMaterial> map)
        {
            var materialDictionary = new Dictionary<MaterialHash<DisplayMaterial>, List<DisplayMaterial>>();
            foreach (var mat in materials)
            {
                var hash = MaterialHash<DisplayMaterial>.Create(mat);
                if (materialDictionary.TryGetValue(hash, out var outValue))
                {
                    outValue.Add(mat);
                }
                else
                {
                    materialDictionary[hash] = new List<DisplayMaterial> { mat };
                }
            }
            map = new Dictionary<DisplayMaterial, DisplayMaterial>();
            foreach (var mkp in materialDictionary)
            {
                foreach (var item in mkp.Value)
                {
                    map[item] = mkp.Key.reference;
                }
            }
            return materialDictionary.Keys.Select(x => x.reference).ToArray();
        }

        /// <summary>
        /// Equality and hashing cover only the appearance fields. The reference is carried along
        /// but ignored, which is what lets distinct material objects compare equal.
        /// </summary>
        internal class MaterialHash<T> : IEquatable<MaterialHash<T>>
        {
            public static MaterialHash<Material> Create(Material material)
            {
                // A missing or disabled bitmap texture counts as no texture, so it compares equal
                // to a material that has none.
                var t = material.GetBitmapTexture();
                return new MaterialHash<Material>
                {
                    reference = material,
                    Texture = t?.Enabled == true ? t.FileName : null,
                    Diffuse = material.DiffuseColor,
                    Reflectivity = material.Reflectivity,
                    Shine = material.Shine,
                    ReflectionColor = material.ReflectionColor,
                    SpecularColor = material.SpecularColor,
                    Transparency = material.Transparency,
                };
            }

            public static MaterialHash<DisplayMaterial> Create(DisplayMaterial material)
            {
                var t = material.GetBitmapTexture(true);
                return new MaterialHash<DisplayMaterial>
                {
                    reference = material,
                    Texture = t?.Enabled == true ? t.FileName : null,
                    Diffuse = material.Diffuse,
                    Shine = material.Shine,
                    SpecularColor = material.Specular,
                    Transparency = material.Transparency
                };
            }

            public Color Diffuse;
            public double Reflectivity;
            public double Shine;
            public string Texture;
            public Color ReflectionColor;
            public Color SpecularColor;
            public double Transparency;
            public T reference;

            public override bool Equals(object obj)
            {
                return obj is MaterialHash<T> hash && Equals(hash);
            }

            public bool Equals(MaterialHash<T> other)
            {
                return Texture == other.Texture &&
                    Diffuse == other.Diffuse &&
                    Reflectivity == other.Reflectivity &&
                    Shine == other.Shine &&
                    ReflectionColor == other.ReflectionColor &&
                    SpecularColor == other.SpecularColor &&
                    Transparency == other.Transparency;
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    const int p1 = 5039;
                    const int p2 = 3049;

                    int t = p2 * p1;
                    // A null texture contributes 0. A non-null texture adds p1*p2 (15,363,911) to
                    // its string hash, so a texture whose string hash is 0 still hashes apart from
                    // no texture.
                    int texH = Texture?.GetHashCode() + t ?? 0;

                    const int p3 = 883;
                    const int p4 = 6257;
                    const int p5 = 9719;
                    const int p6 = 7457;
                    const int p7 = 257;
                    const int p8 = 227;
                    // Folds each field into the running value with its own multiplier. Unchecked
                    // arithmetic makes overflow wrap instead of throw. The fields are the same
                    // ones Equals compares, so equal keys always get equal hashes.
                    return (((((texH * p3 +
                        Diffuse.GetHashCode()) * p5 +
                        Reflectivity.GetHashCode()) * p4 +
                        Shine.GetHashCode()) * p6 +
                        ReflectionColor.GetHashCode()) * p7 +
                        SpecularColor.GetHashCode()) * p8 +
                        Transparency.GetHashCode();
                }
            }
        }
    }
}
