/*
 * Converts Rhino data into glTF schema values: colors, points and transforms become float vectors
 * and matrices, and meshes, polylines and point clouds become flat index, position, normal, UV and
 * color arrays. Materials become PBR metallic-roughness factors plus a specular-glossiness
 * companion. It also meshes Breps, surfaces and extrusions, turns curves into polylines, and
 * re-encodes texture images as JPEG or PNG, resized to a maximum size or to powers of two.
 * CoordinateTransform scales to meters and applies FlipYZ, turning Rhino's Z-up model into a Y-up
 * scene. GetIndices and ExtractMesh can modify the mesh or object passed to them.
 */
using Gltf.Net.Extensions;
using Gltf.Net.Schema;
using Gltf.Net.Schema.Image;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Material = Gltf.Net.Schema.Material;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    static class Conversion
    {
        /// <summary>
        /// Per-entry tolerance used by IsTRS when comparing a transform with its TRS rebuild.
        /// </summary>
        public const double kEpsilon = 0.0001;

        /// <summary>
        /// Maps 0–255 channels to 0–1 floats; e.g. R = 128 gives 128/255 ≈ 0.502.
        /// </summary>
        public static Vec4 ToVec4(this Color color) => new Vec4((float)(color.R / 255.0), (float)(color.G / 255.0), (float)(color.B / 255.0), (float)(color.A / 255.0));

        public static Vec3 ToVec3(this Color color) => new Vec3((float) (color.R / 255.0), (float) (color.G / 255.0), (float) (color.B / 255.0));

        /// <summary>
        /// Point3d is a struct, so the transform applies to a local copy and the caller's point is
        /// unchanged.
        /// </summary>
        public static Vec3 ToVec3(this Point3d p, Transform xfm)
        {
            p.Transform(xfm);
            return new Vec3((float)p.X, (float)p.Y, (float)p.Z);
        }

        public static Vec3 ToVec3(this Point3d p) => new Vec3((float) p.X, (float) p.Y, (float) p.Z);

        /// <summary>
        /// Averages two colors channel by channel in the 0–1 range and drops alpha; e.g. R 255 and
        /// R 0 give 0.5.
        /// </summary>
        public static Vec3 Average(Color c1, Color c2)
        {
            var r = ((float)(c1.R / 255.0) + (float)(c2.R / 255.0))/2f;
            var g = ((float)(c1.G / 255.0) + (float)(c2.G / 255.0))/2f;
            var b = ((float)(c1.B / 255.0) + (float)(c2.B / 255.0))/2f;
            return new Vec3(r, g, b);
        }

        public static Vec3 Scale(this Vec3 v, float scale) => new Vec3(v.x*scale, v.y*scale, v.z*scale);

        /// <summary>
        /// Same as ToVec4 but with an explicit alpha, which GetPBRMaterial uses to carry material
        /// transparency.
        /// </summary>
        public static Vec4 ToVec4(this Color color, float alpha) => new Vec4((float)(color.R / 255.0), (float)(color.G / 255.0), (float)(color.B / 255.0), alpha);

        /// <summary>
        /// Normalizes a local copy, then emits (x, y, z, w) as (B, D, -C, A): the Y and Z parts are
        /// swapped and one is negated, the same axis change FlipYZ makes to points.
        /// </summary>
        public static Vec4 ToVec4(this Quaternion quat)
        {
            quat.Unitize();
            return new Vec4((float)quat.B, (float)quat.D, (float)-quat.C, (float)quat.A);
        }

        /// <summary>
        /// Returns a translate, rotate and scale only version of this transform.
        /// </summary>
        /// <param name="xfm"></param>
        /// <returns></returns>
        public static Transform ToTRS(this Transform xfm)
        {
            // Copy the plane location
            var planeAfter = Plane.WorldXY;
            // Transforming WorldXY captures where the transform moves and turns the frame, and
            // PlaneToPlane rebuilds that as a rotation plus translation with unit scale.
            planeAfter.Transform(xfm);
            var t = Transform.PlaneToPlane(Plane.WorldXY, planeAfter);

            // Copy the scale
            var s = xfm.GetScale(false);
            // Column lengths in Z-up order (yUp false) give the per-axis scale; t * sMat applies
            // the scale first, giving T·R·S.
            var sMat = Transform.Scale(Plane.WorldXY, s.X, s.Y, s.Z);

            return t * sMat;
        }

        /// <summary>
        /// Determines if the transform is a translate/rotate/scale transform
        /// </summary>
        /// <param name="xfm"></param>
        /// <returns></returns>
        public static bool IsTRS(this Transform xfm)
        {
            // Rebuilds the transform from position, rotation and scale and compares all 16
            // entries; a transform that is not translation times rotation times scale, such as one
            // with a projective bottom row, differs somewhere by more than kEpsilon and gives
            // false.
            var xfm2 = xfm.ToTRS();
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    if (Math.Abs(xfm[i, j] - xfm2[i, j]) > kEpsilon) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Invalid meshes are repaired in place first, so the caller's mesh changes: degenerate
        /// faces are culled, unused vertices removed and quads split. Valid meshes use
        /// Faces.ToIntArray(true), which also emits triangles only.
        /// </summary>
        public static int[] GetIndices(this Mesh mesh)
        {
            if (!mesh.IsValid)
            {
                mesh.Faces.CullDegenerateFaces();
                mesh.Vertices.CullUnused();
                mesh.Faces.ConvertQuadsToTriangles();

                // After ConvertQuadsToTriangles every face is a triangle, so TriangleCount × 3
                // entries hold A, B and C of each face in order.
                var arr = new int[mesh.Faces.TriangleCount * 3];
                for (var i = 0; i < mesh.Faces.TriangleCount; i++)
                {
                    var face = mesh.Faces[i];
                    arr[i * 3] = face.A;
                    arr[i * 3 + 1] = face.B;
                    arr[i * 3 + 2] = face.C;
                }

                return arr;
            }

            return mesh.Faces.ToIntArray(true);
        }

        /// <summary>
        /// Three floats per vertex, in vertex order.
        /// </summary>
        public static float[] GetVertices(this Mesh mesh) => mesh.Vertices.ToFloatArray();

        /// <summary>
        /// Flattens polyline points into x, y, z floats; e.g. 2 points give 6 values.
        /// </summary>
        public static float[] GetVertices(this Polyline p)
        {
            var arr = new float[p.Count * 3];
            for (var i = 0; i < p.Count; i++)
            {
                var v = p[i];
                arr[i * 3] = (float)v.X;
                arr[i * 3 + 1] = (float)v.Y;
                arr[i * 3 + 2] = (float)v.Z;
            }

            return arr;
        }

        /// <summary>
        /// Returns null unless there is exactly one normal per vertex, so a normal array always
        /// lines up with the positions; each normal becomes three floats.
        /// </summary>
        public static float[] GetNormals(this Mesh mesh)
        {
            if (mesh.Normals == null || mesh.Normals.Count != mesh.Vertices.Count) return null;
            var arr = new float[mesh.Normals.Count * 3];
            for (var i = 0; i < mesh.Normals.Count; i++)
            {
                var v = mesh.Normals[i];
                arr[i * 3] = v.X;
                arr[i * 3 + 1] = v.Y;
                arr[i * 3 + 2] = v.Z;
            }

            return arr;
        }

        /// <summary>
        /// Same one-per-vertex rule as normals, with two floats per vertex. V is then replaced by 1
        /// − V because glTF puts the UV origin at the top left and Rhino at the bottom left; e.g.
        /// (0.25, 0.1) becomes (0.25, 0.9).
        /// </summary>
        public static float[] GetTextureCoordinates(this Mesh mesh)
        {
            if (mesh.TextureCoordinates == null || mesh.TextureCoordinates.Count != mesh.Vertices.Count) return null;
            var arr = new float[mesh.TextureCoordinates.Count * 2];
            for (var i = 0; i < mesh.TextureCoordinates.Count; i++)
            {
                var v = mesh.TextureCoordinates[i];
                arr[i * 2] = v.X;
                arr[i * 2 + 1] = v.Y;
            }

            // UV coordinates are weird in glTF and need to be flipped.
            for (var i = 1; i < arr.Length; i += 2) arr[i] = 1.0f - arr[i];

            return arr;
        }

        /// <summary>
        /// One RGBA byte quadruple per vertex, or null when the color count differs from the vertex
        /// count.
        /// </summary>
        public static byte[] GetVertexColors(this Mesh mesh)
        {
            if (mesh.VertexColors == null || mesh.VertexColors.Count != mesh.Vertices.Count) return null;
            var arr = new byte[mesh.VertexColors.Count * 4];
            for (var i = 0; i < mesh.VertexColors.Count; i++)
            {
                var v = mesh.VertexColors[i];
                arr[i * 4] = v.R;
                arr[i * 4 + 1] = v.G;
                arr[i * 4 + 2] = v.B;
                arr[i * 4 + 3] = v.A;
            }

            return arr;
        }

        /// <summary>
        /// Null when the cloud has no colors or their count differs from the point count; otherwise
        /// RGBA bytes in point order, matching GetVertices(PointCloud).
        /// </summary>
        public static byte[] GetVertexColors(this PointCloud pc)
        {
            if (!pc.ContainsColors) return null;
            var colors = pc.GetColors();
            if (colors.Length != pc.Count) return null;
            var arr = new byte[colors.Length * 4];
            for (var i = 0; i < colors.Length; i++)
            {
                var v = colors[i];
                arr[i * 4] = v.R;
                arr[i * 4 + 1] = v.G;
                arr[i * 4 + 2] = v.B;
                arr[i * 4 + 3] = v.A;
            }

            return arr;
        }

        /// <summary>
        /// Three floats per point, in the same order GetVertexColors(PointCloud) uses for colors.
        /// </summary>
        public static float[] GetVertices(this PointCloud pc)
        {
            var points = pc.GetPoints();
            var arr = new float[points.Length * 3];
            for (var i = 0; i < points.Length; i++)
            {
                var v = points[i];
                arr[i * 3] = (float)v.X;
                arr[i * 3 + 1] = (float)v.Y;
                arr[i * 3 + 2] = (float)v.Z;
            }

            return arr;
        }

        /// <summary>
        /// Passes the 16 entries row by row in Rhino's M(row)(column) order, narrowed to float.
        /// </summary>
        public static Matrix4 ToMatrix(this Transform xfm)
        {
            return new Matrix4(
                (float)xfm.M00, (float)xfm.M01, (float)xfm.M02, (float)xfm.M03,
                (float)xfm.M10, (float)xfm.M11, (float)xfm.M12, (float)xfm.M13,
                (float)xfm.M20, (float)xfm.M21, (float)xfm.M22, (float)xfm.M23,
                (float)xfm.M30, (float)xfm.M31, (float)xfm.M32, (float)xfm.M33
            );
        }

        /// <summary>
        /// The rotation is the one turning WorldXY onto the transformed WorldXY; when the plane
        /// cannot be transformed, it returns false with Quaternion.Zero.
        /// </summary>
        public static bool GetRotation(this Transform xfm, out Quaternion rotation)
        {
            var planeBefore = Plane.WorldXY;
            var planeAfter = Plane.WorldXY;
            if (!planeAfter.Transform(xfm))
            {
                rotation = Quaternion.Zero;
                return false;
            }

            rotation = Quaternion.Rotation(planeBefore, planeAfter);
            return true;
        }

        /// <summary>
        /// The image of the origin, which for an affine transform is its translation part.
        /// </summary>
        public static Point3d GetPosition(this Transform xfm)
        {
            var pt = Point3d.Origin;
            pt.Transform(xfm);
            return pt;
        }

        /// <summary>
        /// Column lengths measure per-axis scale; with yUp the Y and Z lengths swap to follow
        /// FlipYZ's axis order. E.g. a Z stretch of 3 gives (1, 3, 1) with yUp and (1, 1, 3)
        /// without.
        /// </summary>
        public static Vector3d GetScale(this Transform xfm, bool yUp = true) => yUp ? 
            new Vector3d(xfm.GetColumn(0).Length, xfm.GetColumn(2).Length, xfm.GetColumn(1).Length)
            : new Vector3d(xfm.GetColumn(0).Length, xfm.GetColumn(1).Length, xfm.GetColumn(2).Length);

        /// <summary>
        /// Columns 0–2 come from the upper 3×3 part and column 3 is the translation, all without
        /// the bottom row; any other index throws ArgumentException.
        /// </summary>
        public static Vector3d GetColumn(this Transform xfm, int column)
        {
            switch (column)
            {
                case 0:
                    return new Vector3d(xfm.M00, xfm.M10, xfm.M20);
                case 1:
                    return new Vector3d(xfm.M01, xfm.M11, xfm.M21);
                case 2:
                    return new Vector3d(xfm.M02, xfm.M12, xfm.M22);
                case 3:
                    return new Vector3d(xfm.M03, xfm.M13, xfm.M23);
            }
            throw new ArgumentException(string.Format("Matrix does not have column {0}", column));
        }

        /// <summary>
        /// Decides from image flags first: translucent means not opaque, no alpha flag means
        /// opaque, and a pixel format without indexed or alpha bits means opaque. Only otherwise
        /// does it lock the pixels as 32bpp ARGB and scan every pixel, stopping at the first alpha
        /// below 255.
        /// </summary>
        unsafe internal static bool IsOpaque(this Bitmap bitmap)
        {
            if (((ImageFlags)bitmap.Flags).HasFlag(ImageFlags.HasTranslucent))
                return false;
            if (!((ImageFlags)bitmap.Flags).HasFlag(ImageFlags.HasAlpha))
                return true;

            // we need to check the pixels
            if ((bitmap.PixelFormat & (PixelFormat.Indexed | PixelFormat.Alpha | PixelFormat.PAlpha)) == 0)
                return true;

            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Lock the bitmap's bits.  
            var bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            try
            {
                var ptr = (uint*)bitmapData.Scan0;
                // Stride is in bytes and can include row padding, so dividing by 4 gives the row
                // pitch in uint pixels.
                var stride = bitmapData.Stride / 4;

                for (var y = 0; y < bitmap.Height; y++)
                {
                    var scanline = y * stride;
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        // A 32bpp ARGB pixel read as a uint has alpha in the top byte, so any
                        // value below 0xFF000000 has alpha under 255.
                        if (ptr[x + scanline] < 0xFF000000)
                            return false;
                    }
                }
                return true;
            }
            finally
            {
                // Runs in finally so the bits are unlocked on the early return as well.
                bitmap.UnlockBits(bitmapData);
            }
        }

        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                    return codec;
            }
            return null;
        }

        /// <summary>
        /// Draws the original into a new bitmap of the requested size; the original is left open
        /// and the caller disposes it.
        /// </summary>
        private static Bitmap GetResized(this Bitmap original, int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (var gfx = Graphics.FromImage(bitmap))
            {
                gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Default;
                gfx.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.Default;
                gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                gfx.DrawImage(original, 0, 0, bitmap.Width, bitmap.Height);
            }

            return bitmap;
        }

        /// <summary>
        /// A power of two has a single set bit, so x &amp; (x − 1) clears it to 0; zero is excluded
        /// explicitly.
        /// </summary>
        private static bool IsPowerOfTwo(ulong x) => (x != 0) && ((x & (x - 1)) == 0);

        /// <summary>
        /// Walks up the powers of two and returns the nearer one around val, with ties going to the
        /// higher one. A positive max caps the result at the largest power not above max. E.g. val
        /// 600 lies between 512 and 1024 and 88 &lt; 424 gives 512; val 900 gives 1024; val 768
        /// ties and gives 1024; with max 800, val 600 gives 512; val 1 or less gives 1.
        /// </summary>
        private static int GetClosestPOT(int val, int max = -1)
        {
            var power = 0;
            while (true)
            {
                var low = Math.Pow(2, power);
                var high = Math.Pow(2, power + 1);
                if (max > 0 && high > max) return (int)low;
                if (low >= val) return (int)low;
                if (high == val) return val;
                if (low < val && high > val)
                {
                    // Which is closer?
                    return Math.Abs(low - val) < Math.Abs(high - val) ? (int)low : (int)high;
                }

                power++;
            }
        }

        internal enum TextureFormat
        {
            Jpeg,
            Png
        }

        /// <summary>
        /// Loads the file and shrinks it to fit maxDim, or with forcePowerOfTwo snaps each side to
        /// the nearest power of two capped at maxDim. It encodes JPEG at jpgQuality when the file
        /// is .jpg/.jpeg or the pixels are fully opaque, and PNG otherwise. On a load or encode
        /// failure it writes a message and returns false with null data and the Jpeg format.
        /// </summary>
        internal static bool EncodeImage(string fn, int maxDim, bool forcePowerOfTwo, out TextureFormat textureFormat, out byte[] data, int jpgQuality = 70)
        {
            Bitmap bitmap = null;
            try
            {
                bitmap = new Bitmap(fn);
            }
            catch
            {
                RhinoApp.WriteLine("Unable to read texture file: " + fn);
                data = null;
                textureFormat = TextureFormat.Jpeg;
                return false;
            }

            // Only the extension rules alpha out; every other format goes through IsOpaque.
            var mayHaveAlpha = true;
            var extension = Path.GetExtension(fn).ToLower();
            if (extension == ".jpg" || extension == ".jpeg")
                mayHaveAlpha = false;

            try
            {
                // Texture must be resized?
                if (forcePowerOfTwo)
                {
                    // Resizes when either side exceeds maxDim or is not a power of two, so a
                    // power-of-two image within maxDim is kept as is.
                    if (bitmap.Width > maxDim || bitmap.Height > maxDim || !IsPowerOfTwo((ulong)bitmap.Width) || !IsPowerOfTwo((ulong)bitmap.Height))
                    {
                        // The factor is capped at 1, so the image is not scaled up before
                        // snapping, but snapping can still round a side up; e.g. 1000×600 with
                        // maxDim 2048 keeps factor 1 and becomes 1024×512.
                        double factor = Math.Min(1.0, Math.Min((double)maxDim / bitmap.Width, maxDim / (double)bitmap.Height));
                        var newBitmap = GetResized(bitmap, GetClosestPOT((int)(bitmap.Width * factor), maxDim), GetClosestPOT((int)(bitmap.Height * factor), maxDim));
                        bitmap.Dispose();
                        bitmap = newBitmap;
                    }
                }
                else if (bitmap.Width > maxDim || bitmap.Height > maxDim)
                {
                    // Keeps the aspect ratio and fits the larger side to maxDim; e.g. 4096×2048
                    // with maxDim 1024 gives factor 0.25 and 1024×512.
                    float factor = Math.Min((float)maxDim / bitmap.Width, (float)maxDim / bitmap.Height);
                    var newImage = GetResized(bitmap, (int)(bitmap.Width * factor), (int)(bitmap.Height * factor));
                    bitmap.Dispose();
                    bitmap = newImage;
                }

                using (var st = new MemoryStream())
                {
                    if (!mayHaveAlpha || bitmap.IsOpaque())
                    {
                        textureFormat = TextureFormat.Jpeg;
                        // First throws when no JPEG encoder is installed; the catch below reports
                        // that as a failure.
                        ImageCodecInfo jpgEncoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                        var myEncoderParameters = new EncoderParameters() { Param = new EncoderParameter[] { new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)jpgQuality) } };

                        // The bitmap is disposed and set to null right after saving, so the
                        // finally block does not dispose it again.
                        bitmap.Save(st, jpgEncoder, myEncoderParameters);
                        bitmap.Dispose();
                        bitmap = null;
                        data = st.ToArray();
                        return true;
                    }
                    else
                    {
                        textureFormat = TextureFormat.Png;
                        bitmap.Save(st, ImageFormat.Png);
                        bitmap.Dispose();
                        bitmap = null;
                        data = st.ToArray();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Failed to encode image: " + fn);
                RhinoApp.WriteLine(ex.ToString());
                data = null;
                textureFormat = TextureFormat.Jpeg;
                return false;
            }
            finally
            {
                // Covers paths where bitmap was not yet set to null, such as a throw during
                // resizing or saving.
                bitmap?.Dispose();
            }
        }


        /// <summary>
        /// Scene is going to be flipped along YZ axis, so we need to transform Rhino (Z up to Y up)
        /// </summary>
        public static Transform FlipYZ = new Transform()
        {
            M00 = 1,
            M01 = 0,
            M02 = 0,
            M03 = 0,
            M10 = 0,
            M11 = 0,
            M12 = 1,
            M13 = 0,
            M20 = 0,
            M21 = -1,
            M22 = 0,
            M23 = 0,
            M30 = 0,
            M31 = 0,
            M32 = 0,
            M33 = 1
        };

        /// <summary>
        /// Scales model units to meters first, then applies FlipYZ, mapping (x, y, z) to (x, z,
        /// −y); e.g. a point (0, 0, 1000) in millimeters becomes (0, 1, 0).
        /// </summary>
        public static Transform CoordinateTransform(RhinoDoc doc) => FlipYZ
            * Transform.Scale(Point3d.Origin, RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters));

        /// <summary>
        /// Uses the layer's render material index for MaterialFromLayer and the object's own index
        /// for every other source.
        /// </summary>
        internal static Rhino.DocObjects.Material GetObjectMaterial(ObjectAttributes attribute, RhinoDoc doc)
        {
            var matIndex = attribute.MaterialSource == ObjectMaterialSource.MaterialFromLayer
                ? doc.Layers[attribute.LayerIndex].RenderMaterialIndex
                : attribute.MaterialIndex;
            return doc.Materials[matIndex];
        }

        /// <summary>
        /// True only when the resolved material exists and has a bitmap texture; whether that
        /// texture is enabled is not checked here.
        /// </summary>
        internal static bool RequiresTextureCoordinates(ObjectAttributes attribute, RhinoDoc doc)
        {
            var material = GetObjectMaterial(attribute, doc);
            if (material == null) return false;
            var bitmapTex = material.GetBitmapTexture();
            if (bitmapTex == null) return false;

            return true;
        }

        /// <summary>
        /// Same resolution as GetObjectMaterial but returns the index; parent and object sources
        /// both read the attribute's own index.
        /// </summary>
        internal static int GetObjectMaterialIndex(ObjectAttributes attribute, RhinoDoc doc) => attribute.MaterialSource switch
        {
            ObjectMaterialSource.MaterialFromLayer => doc.Layers[attribute.LayerIndex].RenderMaterialIndex,
            ObjectMaterialSource.MaterialFromParent => attribute.MaterialIndex,
            ObjectMaterialSource.MaterialFromObject => attribute.MaterialIndex,
            _ => attribute.MaterialIndex,
        };
        /// <summary>
        /// Object and parent sources use ObjectColor and the layer source uses the layer color; any
        /// other source, such as material color, falls back to white.
        /// </summary>
        internal static Color GetObjectColor(ObjectAttributes attribute, RhinoDoc doc) => attribute.ColorSource switch
        {
            ObjectColorSource.ColorFromObject => attribute.ObjectColor,
            ObjectColorSource.ColorFromLayer => doc.Layers[attribute.LayerIndex].Color,
            ObjectColorSource.ColorFromParent => attribute.ObjectColor,
            _ => Color.White,
        };


        /// <summary>
        /// A new instance is built on each read, so callers can change it freely: white,
        /// double-sided, metallic 0.1 and roughness 0.5.
        /// </summary>
        internal static Material DefaultMaterial => new Material()
        {
            DoubleSided = true,
            Name = "Rhino Default",

            PBRMetallicRoughness = new Material.MaterialPBRMetallicRoughness()
            {
                BaseColorFactor = new Vec4(1, 1, 1, 1),
                MetallicFactor = 0.1f,
                RoughnessFactor = 0.5f
            }
        };
        /// <summary>
        /// Shine 0–255 becomes roughness 1 − Shine/255, Reflectivity becomes metallic, and alpha is
        /// 1 − Transparency kept at least 0.05. E.g. Shine 255, Reflectivity 0.2 and Transparency
        /// 0.5 give roughness 0, metallic 0.2 and alpha 0.5. Glossiness is 1 − roughness, and the
        /// specular factor is the specular color scaled by metallic.
        /// </summary>
        internal static void GetPBRMaterial(Rhino.DocObjects.Material rhinoMat,
            out Material.MaterialPBRMetallicRoughness pbr,
            out KHR_materials_pbrSpecularGlossiness pbrSpec)
        {
            var roughness = (float)(1 - rhinoMat.Shine / 255.0);
            var metallic = (float)rhinoMat.Reflectivity;
            var alpha = (float)Math.Max(0.05, 1 - rhinoMat.Transparency);

            var baseColor = rhinoMat.DiffuseColor.ToVec4(alpha);
            pbr = new Material.MaterialPBRMetallicRoughness()
            {
                BaseColorFactor = baseColor,
                RoughnessFactor = roughness,
                MetallicFactor = metallic,
            };

            // Get Specular too, purely for PBR (Non-Real-Time) renderers like Three.Js
            pbrSpec = new KHR_materials_pbrSpecularGlossiness()
            {
                DiffuseFactor = baseColor,
                GlossinessFactor = 1 - roughness,
                SpecularFactor = rhinoMat.SpecularColor.ToVec3().Scale(metallic),
            };
        }
        /// <summary>
        /// Here Shine is used as a 0–1 value, and metallic is the mean of the specular RGB; e.g.
        /// specular (255, 128, 0) gives 383/255/3 ≈ 0.50. Unlike the overload above, the specular
        /// factor is not scaled by metallic.
        /// </summary>
        internal static void GetPBRMaterial(DisplayMaterial rhinoMat, out Material.MaterialPBRMetallicRoughness pbr, out KHR_materials_pbrSpecularGlossiness pbrSpec)
        {
            var roughness = (float) (1 - rhinoMat.Shine);
            var metallic = (rhinoMat.Specular.R + rhinoMat.Specular.G + rhinoMat.Specular.B)/255f / 3f;
            var alpha = (float)Math.Max(0.05, 1 - rhinoMat.Transparency);

            var baseColor = rhinoMat.Diffuse.ToVec4(alpha);
            pbr = new Material.MaterialPBRMetallicRoughness()
            {
                BaseColorFactor =  baseColor,
                RoughnessFactor = roughness,
                MetallicFactor = metallic
            };

            // Get Specular too, purely for PBR (Non-Real-Time) renderers like Three.Js
            pbrSpec = new KHR_materials_pbrSpecularGlossiness()
            {
                DiffuseFactor = baseColor,
                GlossinessFactor = 1 - roughness,
                SpecularFactor = rhinoMat.Specular.ToVec3()
            };
        }

        /// <summary>
        /// Runs the render material's simulated material, with texture generation allowed, through
        /// the overload above and keeps only the metallic-roughness part.
        /// </summary>
        internal static Material.MaterialPBRMetallicRoughness GetPBRMaterial(RenderMaterial renderMaterial)
        {
            GetPBRMaterial(renderMaterial.SimulatedMaterial(RenderTexture.TextureGeneration.Allow), out var pbr, out _);
            return pbr;
        }

        internal static KHR_texture_transform GetTextureTransform(Rhino.DocObjects.Material rhinoMat)
        {
            return null;
        }

        /// <summary>
        /// The texture's repeat, offset and rotation as a glTF UV transform, null when they change nothing.
        /// Texture coordinates are flipped along V (see GetTextureCoordinates), so V offset and rotation are mirrored.
        /// </summary>
        internal static KHR_texture_transform GetTextureTransform(RenderTexture texture)
        {
            var repeat = texture.GetRepeat();
            var offset = texture.GetOffset();
            // Only the Z rotation is used, converted from degrees to radians.
            var rotation = texture.GetRotation().Z * Math.PI / 180.0;
            if (repeat.X == 1 && repeat.Y == 1 && offset.X == 0 && offset.Y == 0 && rotation == 0)
                return null;

            // E.g. repeat (2, 2), offset (0, 0) and rotation 0 give offset (0 − 2·0, 1 − 0 − 2·1)
            // = (0, −1), rotation 0 and scale (2, 2).
            return new KHR_texture_transform()
            {
                Offset = new[] { (float)(offset.X - repeat.Y * Math.Sin(rotation)), (float)(1 - offset.Y - repeat.Y * Math.Cos(rotation)) },
                Rotation = (float)-rotation,
                Scale = new[] { (float)repeat.X, (float)repeat.Y },
            };
        }

        /// <summary>
        /// Linear search over the document's layers; null when no layer has the id.
        /// </summary>
        internal static Layer FindLayer(Guid id, RhinoDoc doc)
        {
            foreach (var layer in doc.Layers)
            {
                if (layer.Id == id) return layer;
            }

            return null;
        }

        /// <summary>
        /// Overwrites the mesh's texture coordinates only when the object's material has an enabled
        /// bitmap texture whose mapping channel is among the object's texture channels and a
        /// mapping exists for it; otherwise the mesh keeps its coordinates.
        /// </summary>
        internal static void EnsureTextureMapping(RhinoObject source, Mesh target)
        {
            var texture = source.GetMaterial(true)?.GetBitmapTexture();
            if (texture != null && texture.Enabled)
            {
                var ids = source.GetTextureChannels();
                if(ids != null && ids.Length > 0 && ids.Contains(texture.MappingChannelId))
                {
                    var mapping = source.GetTextureMapping(texture.MappingChannelId, out var xf);
                    if(mapping != null)
                    {
                        target.TextureCoordinates.SetTextureCoordinates(mapping);
                    }
                }
            }
        }

        /// <summary>
        /// Surfaces, Breps and extrusions are meshed into their preview meshes with the given
        /// parameters, and the pieces are joined into the first one. A mesh object returns its
        /// geometry as a Mesh, and any other object gives null.
        /// </summary>
        internal static Mesh ExtractMesh(RhinoObject obj, MeshingParameters meshingParameters)
        {
            if (obj is SurfaceObject || obj is BrepObject || obj is ExtrusionObject)
            {
                obj.CreateMeshes(MeshType.Preview, meshingParameters, false);
                var meshes = obj.GetMeshes(MeshType.Preview);
                if (meshes == null || meshes.Length < 1) return null;
                var mesh = meshes[0];
                for(var i = 1; i < meshes.Length; i++)
                {
                    var other = meshes[i];
                    if (other == null) continue;
                    // A null first piece is handled by starting a new mesh, so later pieces are
                    // still appended.
                    if (mesh == null) mesh = new Mesh();
                    mesh.Append(other);
                }
                // Only extrusions have their texture mapping reapplied to the joined mesh.
                if (obj.ObjectType == ObjectType.Extrusion && mesh != null)
                    EnsureTextureMapping(obj, mesh);
                return mesh;
            }
            else if (obj is MeshObject)
                return obj.Geometry as Mesh;

            return null;
        }

        /// <summary>
        /// Breps are meshed with Mesh.CreateFromBrep and the per-face meshes are appended into the
        /// first one. A Surface is converted to a Brep and recursed, and a Mesh is returned as is.
        /// Anything else, or a meshing that yields nothing, gives null; subDisplayDensity is only
        /// passed along.
        /// </summary>
        internal static Mesh ExtractMesh(GeometryBase obj, MeshingParameters meshingParameters, int subDisplayDensity = 2)
        {
            if (obj is Brep brep)
            {
                // Its possible this yields a different number of meshes than face count if some faces are degenerate
                var meshes = Mesh.CreateFromBrep(brep, meshingParameters);
                if (meshes == null || meshes.Length == 0)
                    return null;

                var mesh = meshes[0];
                for(var i = 1; i < meshes.Length; i++)
                {
                    mesh.Append(meshes[i]);
                }

                return mesh;
            }
            else if (obj is Surface srf)
            {
                return ExtractMesh(srf.ToBrep(), meshingParameters, subDisplayDensity);
            }
            else if (obj is Mesh)
                return obj as Mesh;

            return null;
        }

        /// <summary>
        /// A curve that already is a polyline is returned directly. Otherwise its NURBS form is
        /// approximated using the tolerance and minimum distance from settings, converted from
        /// meters to model units; e.g. 0.01 becomes 10 in a millimeter model. Non-curve objects, or
        /// an approximation that is not a polyline, give null.
        /// </summary>
        internal static Polyline ExtractPolyline(RhinoObject obj, Settings settings)
        {
            if (obj is CurveObject curveObj)
            {
                if (curveObj.CurveGeometry.TryGetPolyline(out var p))
                    return p;

                var scale = RhinoMath.UnitScale(UnitSystem.Meters, obj.Document.ModelUnitSystem);
                if (curveObj.CurveGeometry.ToNurbsCurve().ToPolyline(0, 0, Math.PI, 1.0, 0.0, settings.CurveLinearTolerance * scale, settings.CurveMinimumDistance * scale, 0.0, true).TryGetPolyline(out var p2))
                    return p2;

                return null;
            }

            return null;
        }

        /// <summary>
        /// The point cloud of a point cloud object, otherwise null.
        /// </summary>
        internal static PointCloud ExtractPointCloud(RhinoObject obj)
        {
            if (obj is PointCloudObject pco)
                return pco.PointCloudGeometry;

            return null;
        }
    }
}
