// Stand-in for Rhino's API (RhinoCommon), written for this project:
// points, vectors, transforms, planes and quaternions with real arithmetic.
using System;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        /// <summary>
        /// X, Y and Z are public fields here, while RhinoCommon's Point3d exposes them as
        /// properties.
        /// </summary>
        public double X;
        public double Y;
        public double Z;

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Point3d(Point3d point) : this(point.X, point.Y, point.Z)
        {
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        /// <summary>Applies the full (homogeneous) transform to this point.</summary>
        public void Transform(Transform xform)
        {
            var x = xform.M00 * X + xform.M01 * Y + xform.M02 * Z + xform.M03;
            var y = xform.M10 * X + xform.M11 * Y + xform.M12 * Z + xform.M13;
            var z = xform.M20 * X + xform.M21 * Y + xform.M22 * Z + xform.M23;
            var w = xform.M30 * X + xform.M31 * Y + xform.M32 * Z + xform.M33;
            if (w != 0 && w != 1)
            {
                x /= w;
                y /= w;
                z /= w;
            }
            X = x;
            Y = y;
            Z = z;
        }

        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
    }

    public struct Point3f
    {
        public float X;
        public float Y;
        public float Z;

        public Point3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public struct Point2f
    {
        public float X;
        public float Y;

        public Point2f(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Vector3d
    {
        /// <summary>
        /// As with Point3d, these are fields here, whereas RhinoCommon's Vector3d has X, Y and Z
        /// properties.
        /// </summary>
        public double X;
        public double Y;
        public double Z;

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            var length = Length;
            if (length == 0)
            {
                return false;
            }
            X /= length;
            Y /= length;
            Z /= length;
            return true;
        }

        /// <summary>Applies the linear part of the transform (vectors don't move).</summary>
        public void Transform(Transform xform)
        {
            var x = xform.M00 * X + xform.M01 * Y + xform.M02 * Z;
            var y = xform.M10 * X + xform.M11 * Y + xform.M12 * Z;
            var z = xform.M20 * X + xform.M21 * Y + xform.M22 * Z;
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    public struct Vector3f
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>A 4x4 matrix acting on column vectors: p' = M * p.</summary>
    public struct Transform
    {
        public double M00 { get; set; }
        public double M01 { get; set; }
        public double M02 { get; set; }
        public double M03 { get; set; }
        public double M10 { get; set; }
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M20 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M30 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }

        /// <summary>A transform with the given value on the diagonal and zero elsewhere.</summary>
        public Transform(double diagonalValue) : this()
        {
            M00 = M11 = M22 = M33 = diagonalValue;
        }

        public static Transform Identity => new Transform(1.0);

        public double this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return M00;
                    case 1: return M01;
                    case 2: return M02;
                    case 3: return M03;
                    case 4: return M10;
                    case 5: return M11;
                    case 6: return M12;
                    case 7: return M13;
                    case 8: return M20;
                    case 9: return M21;
                    case 10: return M22;
                    case 11: return M23;
                    case 12: return M30;
                    case 13: return M31;
                    case 14: return M32;
                    case 15: return M33;
                }
                throw new IndexOutOfRangeException();
            }
            set
            {
                switch (row * 4 + column)
                {
                    case 0: M00 = value; return;
                    case 1: M01 = value; return;
                    case 2: M02 = value; return;
                    case 3: M03 = value; return;
                    case 4: M10 = value; return;
                    case 5: M11 = value; return;
                    case 6: M12 = value; return;
                    case 7: M13 = value; return;
                    case 8: M20 = value; return;
                    case 9: M21 = value; return;
                    case 10: M22 = value; return;
                    case 11: M23 = value; return;
                    case 12: M30 = value; return;
                    case 13: M31 = value; return;
                    case 14: M32 = value; return;
                    case 15: M33 = value; return;
                }
                throw new IndexOutOfRangeException();
            }
        }

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Translation(double dx, double dy, double dz)
        {
            var xform = Identity;
            xform.M03 = dx;
            xform.M13 = dy;
            xform.M23 = dz;
            return xform;
        }

        public static Transform Scale(Point3d anchor, double scaleFactor) =>
            Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), scaleFactor, scaleFactor, scaleFactor);

        /// <summary>Scales by x, y and z along the plane's axes, keeping the plane's origin fixed.</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var scale = Identity;
            scale.M00 = xScaleFactor;
            scale.M11 = yScaleFactor;
            scale.M22 = zScaleFactor;
            return PlaneToPlane(Plane.WorldXY, plane) * scale * PlaneToPlane(plane, Plane.WorldXY);
        }

        /// <summary>Rotation by angleRadians (right hand rule) about the axis through center.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            a.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var rotation = Identity;
            rotation.M00 = t * a.X * a.X + c;
            rotation.M01 = t * a.X * a.Y - s * a.Z;
            rotation.M02 = t * a.X * a.Z + s * a.Y;
            rotation.M10 = t * a.X * a.Y + s * a.Z;
            rotation.M11 = t * a.Y * a.Y + c;
            rotation.M12 = t * a.Y * a.Z - s * a.X;
            rotation.M20 = t * a.X * a.Z - s * a.Y;
            rotation.M21 = t * a.Y * a.Z + s * a.X;
            rotation.M22 = t * a.Z * a.Z + c;
            var center = rotationCenter - Point3d.Origin;
            return Translation(center) * rotation * Translation(-center);
        }

        /// <summary>Reflection through the plane.</summary>
        public static Transform Mirror(Plane mirrorPlane)
        {
            var n = mirrorPlane.ZAxis;
            var d = 2 * ((mirrorPlane.Origin - Point3d.Origin) * n);
            var mirror = Identity;
            mirror.M00 = 1 - 2 * n.X * n.X;
            mirror.M01 = -2 * n.X * n.Y;
            mirror.M02 = -2 * n.X * n.Z;
            mirror.M10 = -2 * n.Y * n.X;
            mirror.M11 = 1 - 2 * n.Y * n.Y;
            mirror.M12 = -2 * n.Y * n.Z;
            mirror.M20 = -2 * n.Z * n.X;
            mirror.M21 = -2 * n.Z * n.Y;
            mirror.M22 = 1 - 2 * n.Z * n.Z;
            mirror.M03 = d * n.X;
            mirror.M13 = d * n.Y;
            mirror.M23 = d * n.Z;
            return mirror;
        }

        /// <summary>Moves the plane "from" (its origin and axes) onto the plane "to".</summary>
        public static Transform PlaneToPlane(Plane from, Plane to)
        {
            var toWorld = FromFrame(to.Origin, to.XAxis, to.YAxis, to.ZAxis);
            var fromFrame = FromFrame(Point3d.Origin, from.XAxis, from.YAxis, from.ZAxis);
            var inverse = Identity;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    inverse[i, j] = fromFrame[j, i];
                }
            }
            return toWorld * inverse * Translation(Point3d.Origin - from.Origin);
        }

        private static Transform FromFrame(Point3d origin, Vector3d x, Vector3d y, Vector3d z)
        {
            var frame = Identity;
            frame.M00 = x.X; frame.M01 = y.X; frame.M02 = z.X; frame.M03 = origin.X;
            frame.M10 = x.Y; frame.M11 = y.Y; frame.M12 = z.Y; frame.M13 = origin.Y;
            frame.M20 = x.Z; frame.M21 = y.Z; frame.M22 = z.Z; frame.M23 = origin.Z;
            return frame;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var product = new Transform();
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    product[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
                }
            }
            return product;
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            p.Transform(m);
            return p;
        }

        public static bool operator ==(Transform a, Transform b)
        {
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    if (a[i, j] != b[i, j])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public override bool Equals(object obj) => obj is Transform t && t == this;
        public override int GetHashCode() => (M00, M11, M22, M03, M13, M23).GetHashCode();
    }

    /// <summary>An origin with orthonormal, right-handed X, Y and Z axes.</summary>
    public struct Plane
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        /// <summary>A plane through origin; the axes are made orthonormal from the two directions.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) : this()
        {
            Origin = origin;
            SetFrame(xDirection, yDirection);
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane WorldYZ => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);

        /// <summary>
        /// Moves the origin and the axis directions by the transform, then makes the axes
        /// orthonormal and right-handed again (so a mirror or a shear is lost).
        /// </summary>
        public bool Transform(Transform xform)
        {
            var origin = Origin;
            origin.Transform(xform);
            var x = XAxis;
            var y = YAxis;
            x.Transform(xform);
            y.Transform(xform);
            Origin = origin;
            return SetFrame(x, y);
        }

        private bool SetFrame(Vector3d x, Vector3d y)
        {
            var ok = x.Unitize();
            y -= x * (x * y);
            ok &= y.Unitize();
            var z = Vector3d.CrossProduct(x, y);
            ok &= z.Unitize();
            XAxis = x;
            YAxis = y;
            ZAxis = z;
            return ok;
        }
    }

    /// <summary>A + B*i + C*j + D*k.</summary>
    public struct Quaternion
    {
        /// <summary>
        /// A, B, C and D are fields in this stub, while RhinoCommon's Quaternion exposes them as
        /// properties.
        /// </summary>
        public double A;
        public double B;
        public double C;
        public double D;

        public Quaternion(double a, double b, double c, double d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public static Quaternion Zero => new Quaternion(0, 0, 0, 0);

        public bool IsScalar => B == 0 && C == 0 && D == 0;

        public bool Unitize()
        {
            var length = Math.Sqrt(A * A + B * B + C * C + D * D);
            if (length == 0)
            {
                return false;
            }
            A /= length;
            B /= length;
            C /= length;
            D /= length;
            return true;
        }

        /// <summary>The rotation that takes plane0's axes to plane1's axes.</summary>
        public static Quaternion Rotation(Plane plane0, Plane plane1)
        {
            // R = X1 X0^T + Y1 Y0^T + Z1 Z0^T
            var r = new double[3, 3];
            var from = new[] { plane0.XAxis, plane0.YAxis, plane0.ZAxis };
            var to = new[] { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            for (int k = 0; k < 3; k++)
            {
                var t = new[] { to[k].X, to[k].Y, to[k].Z };
                var f = new[] { from[k].X, from[k].Y, from[k].Z };
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        r[i, j] += t[i] * f[j];
                    }
                }
            }

            var trace = r[0, 0] + r[1, 1] + r[2, 2];
            Quaternion q;
            if (trace > 0)
            {
                var s = 2 * Math.Sqrt(1 + trace);
                q = new Quaternion(s / 4, (r[2, 1] - r[1, 2]) / s, (r[0, 2] - r[2, 0]) / s, (r[1, 0] - r[0, 1]) / s);
            }
            else if (r[0, 0] > r[1, 1] && r[0, 0] > r[2, 2])
            {
                var s = 2 * Math.Sqrt(1 + r[0, 0] - r[1, 1] - r[2, 2]);
                q = new Quaternion((r[2, 1] - r[1, 2]) / s, s / 4, (r[0, 1] + r[1, 0]) / s, (r[0, 2] + r[2, 0]) / s);
            }
            else if (r[1, 1] > r[2, 2])
            {
                var s = 2 * Math.Sqrt(1 + r[1, 1] - r[0, 0] - r[2, 2]);
                q = new Quaternion((r[0, 2] - r[2, 0]) / s, (r[0, 1] + r[1, 0]) / s, s / 4, (r[1, 2] + r[2, 1]) / s);
            }
            else
            {
                var s = 2 * Math.Sqrt(1 + r[2, 2] - r[0, 0] - r[1, 1]);
                q = new Quaternion((r[1, 0] - r[0, 1]) / s, (r[0, 2] + r[2, 0]) / s, (r[1, 2] + r[2, 1]) / s, s / 4);
            }
            return q;
        }
    }
}
