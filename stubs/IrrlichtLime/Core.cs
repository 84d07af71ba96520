// Plain stand-in for the IrrlichtLime 3D engine: the math types the project uses, as classes
// with value equality. No published source of the engine or its wrapper is copied here.
using System;
using System.Globalization;

namespace IrrlichtLime.Core
{
    public class Vector2Di
    {
        public int X { get; set; }
        public int Y { get; set; }

        public Vector2Di() { }
        public Vector2Di(int x, int y) { X = x; Y = y; }

        public static Vector2Di operator +(Vector2Di a, int b) { return new Vector2Di(a.X + b, a.Y + b); }
        public static Vector2Di operator -(Vector2Di a, int b) { return new Vector2Di(a.X - b, a.Y - b); }
        public static bool operator ==(Vector2Di a, Vector2Di b) { return Equals(a, b); }
        public static bool operator !=(Vector2Di a, Vector2Di b) { return !Equals(a, b); }

        public override bool Equals(object o) { var v = o as Vector2Di; return v != null && v.X == X && v.Y == Y; }
        public override int GetHashCode() { return X * 397 ^ Y; }
        public override string ToString() { return Text.Of(X, Y); }
    }

    public class Vector2Df
    {
        public float X { get; set; }
        public float Y { get; set; }

        public Vector2Df() { }
        public Vector2Df(float x, float y) { X = x; Y = y; }

        public static bool operator ==(Vector2Df a, Vector2Df b) { return Equals(a, b); }
        public static bool operator !=(Vector2Df a, Vector2Df b) { return !Equals(a, b); }

        public override bool Equals(object o) { var v = o as Vector2Df; return v != null && v.X == X && v.Y == Y; }
        public override int GetHashCode() { return X.GetHashCode() * 397 ^ Y.GetHashCode(); }
        public override string ToString() { return Text.Of(X, Y); }
    }

    public class Vector3Df
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public Vector3Df() { }
        public Vector3Df(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3Df operator +(Vector3Df a, Vector3Df b) { return new Vector3Df(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3Df operator -(Vector3Df a, Vector3Df b) { return new Vector3Df(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3Df operator *(Vector3Df a, float f) { return new Vector3Df(a.X * f, a.Y * f, a.Z * f); }
        public static bool operator ==(Vector3Df a, Vector3Df b) { return Equals(a, b); }
        public static bool operator !=(Vector3Df a, Vector3Df b) { return !Equals(a, b); }

        public float GetDistanceFrom(Vector3Df o) { return (float)Math.Sqrt(Dot(this - o, this - o)); }

        public Vector3Df CrossProduct(Vector3Df o) { return new Vector3Df(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X); }

        /// <summary>
        /// Degrees: Y is the turn about the vertical axis from +Z toward +X, X the tilt, both in
        /// 0 to 360.
        /// </summary>
        public Vector3Df HorizontalAngle
        {
            get
            {
                float yaw = Deg(Math.Atan2(X, Z));
                float pitch = Deg(Math.Atan2(Math.Sqrt(X * X + Z * Z), Y)) - 90;
                return new Vector3Df(Wrap(pitch), Wrap(yaw), 0);
            }
        }

        public float[] ToArray() { return new[] { X, Y, Z }; }

        internal static float Dot(Vector3Df a, Vector3Df b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        internal Vector3Df Normalized() { float l = (float)Math.Sqrt(Dot(this, this)); return l == 0 ? new Vector3Df(X, Y, Z) : this * (1 / l); }
        static float Deg(double rad) { return (float)(rad * 180 / Math.PI); }
        static float Wrap(float deg) { return deg < 0 ? deg + 360 : deg >= 360 ? deg - 360 : deg; }

        public override bool Equals(object o) { var v = o as Vector3Df; return v != null && v.X == X && v.Y == Y && v.Z == Z; }
        public override int GetHashCode() { return (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode(); }
        public override string ToString() { return Text.Of(X, Y, Z); }
    }

    public class Dimension2Di
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public Dimension2Di(int width, int height) { Width = width; Height = height; }

        public override bool Equals(object o) { var d = o as Dimension2Di; return d != null && d.Width == Width && d.Height == Height; }
        public override int GetHashCode() { return Width * 397 ^ Height; }
        public override string ToString() { return Text.Of(Width, Height); }
    }

    public class Dimension2Df
    {
        public float Width { get; set; }
        public float Height { get; set; }

        public Dimension2Df(float width, float height) { Width = width; Height = height; }

        public override bool Equals(object o) { var d = o as Dimension2Df; return d != null && d.Width == Width && d.Height == Height; }
        public override int GetHashCode() { return Width.GetHashCode() * 397 ^ Height.GetHashCode(); }
        public override string ToString() { return Text.Of(Width, Height); }
    }

    public class Recti
    {
        int x1, y1, x2, y2;

        public Recti(int x1, int y1, int x2, int y2) { this.x1 = x1; this.y1 = y1; this.x2 = x2; this.y2 = y2; }
        public Recti(Vector2Di position, Dimension2Di size) : this(position.X, position.Y, position.X + size.Width, position.Y + size.Height) { }
        public Recti(Vector2Di upperLeft, Vector2Di lowerRight) : this(upperLeft.X, upperLeft.Y, lowerRight.X, lowerRight.Y) { }

        public Vector2Di UpperLeftCorner { get { return new Vector2Di(x1, y1); } }
        public Vector2Di LowerRightCorner { get { return new Vector2Di(x2, y2); } }
        public int Width { get { return x2 - x1; } }
        public int Height { get { return y2 - y1; } }

        /// <summary>
        /// Edges count as inside.
        /// </summary>
        public bool IsPointInside(Vector2Di p) { return p.X >= x1 && p.X <= x2 && p.Y >= y1 && p.Y <= y2; }

        public override bool Equals(object o) { var r = o as Recti; return r != null && r.x1 == x1 && r.y1 == y1 && r.x2 == x2 && r.y2 == y2; }
        public override int GetHashCode() { return ((x1 * 397 ^ y1) * 397 ^ x2) * 397 ^ y2; }
        public override string ToString() { return Text.Of(x1, y1, x2, y2); }
    }

    public class Rectf
    {
        float x1, y1, x2, y2;

        public Rectf(float x1, float y1, float x2, float y2) { this.x1 = x1; this.y1 = y1; this.x2 = x2; this.y2 = y2; }

        public Vector2Df UpperLeftCorner { get { return new Vector2Df(x1, y1); } }
        public Vector2Df LowerRightCorner { get { return new Vector2Df(x2, y2); } }

        public override bool Equals(object o) { var r = o as Rectf; return r != null && r.x1 == x1 && r.y1 == y1 && r.x2 == x2 && r.y2 == y2; }
        public override int GetHashCode() { return ((x1.GetHashCode() * 397 ^ y1.GetHashCode()) * 397 ^ x2.GetHashCode()) * 397 ^ y2.GetHashCode(); }
        public override string ToString() { return Text.Of(x1, y1, x2, y2); }
    }

    public class Line3Df
    {
        public Vector3Df Start { get; set; }
        public Vector3Df End { get; set; }

        public Line3Df(Vector3Df start, Vector3Df end) { Start = start; End = end; }
    }

    public class Triangle3Df
    {
        public Vector3Df A { get; set; }
        public Vector3Df B { get; set; }
        public Vector3Df C { get; set; }

        public Triangle3Df(Vector3Df a, Vector3Df b, Vector3Df c) { A = a; B = b; C = c; }

        /// <summary>
        /// Distance along the line from its start to where it crosses the triangle, as a share of
        /// the line's length (0 to 1); negative when it does not cross.
        /// </summary>
        internal float Intersect(Line3Df line)
        {
            Vector3Df dir = line.End - line.Start, e1 = B - A, e2 = C - A;
            Vector3Df p = dir.CrossProduct(e2);
            float det = Vector3Df.Dot(e1, p);
            if (Math.Abs(det) < 1e-9f)
                return -1;
            Vector3Df s = line.Start - A;
            float u = Vector3Df.Dot(s, p) / det;
            Vector3Df q = s.CrossProduct(e1);
            float v = Vector3Df.Dot(dir, q) / det;
            float t = Vector3Df.Dot(e2, q) / det;
            return u < 0 || v < 0 || u + v > 1 || t < 0 || t > 1 ? -1 : t;
        }
    }

    /// <summary>
    /// 4x4 matrix kept column by column: element (row r, column c) is m[c * 4 + r], so the
    /// translation sits in m[12], m[13] and m[14] and a point is transformed as M times (x, y, z, 1).
    /// </summary>
    public class Matrix
    {
        internal float[] m = new float[16];

        public Matrix() { m[0] = m[5] = m[10] = m[15] = 1; }

        public static Matrix Identity { get { return new Matrix(); } }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            var r = new Matrix();
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 4; row++)
                {
                    float s = 0;
                    for (int k = 0; k < 4; k++)
                        s += a.m[k * 4 + row] * b.m[c * 4 + k];
                    r.m[c * 4 + row] = s;
                }
            return r;
        }

        public Matrix BuildProjectionMatrixOrthoLH(float width, float height, float zNear, float zFar)
        {
            m = new float[16];
            m[0] = 2 / width; m[5] = 2 / height; m[10] = 1 / (zFar - zNear); m[14] = zNear / (zNear - zFar); m[15] = 1;
            return this;
        }

        public Matrix BuildProjectionMatrixPerspectiveFovLH(float fieldOfViewRadians, float aspectRatio, float zNear, float zFar)
        {
            float h = (float)(1 / Math.Tan(fieldOfViewRadians / 2));
            m = new float[16];
            m[0] = h / aspectRatio; m[5] = h; m[10] = zFar / (zFar - zNear); m[11] = 1; m[14] = -zNear * zFar / (zFar - zNear);
            return this;
        }

        /// <summary>
        /// Texture coordinates (u, v) become scale * rotate(u - center, v - center) + center +
        /// translate; the 2D transform uses rows and columns 0, 1 and 2.
        /// </summary>
        public Matrix BuildTextureTransform(float rotateRad, Vector2Df rotateCenter, Vector2Df translate, Vector2Df scale)
        {
            float c = (float)Math.Cos(rotateRad), s = (float)Math.Sin(rotateRad);
            m = new float[16];
            m[0] = c * scale.X; m[1] = s * scale.Y;
            m[4] = -s * scale.X; m[5] = c * scale.Y;
            m[8] = -(m[0] * rotateCenter.X + m[4] * rotateCenter.Y) + rotateCenter.X + translate.X;
            m[9] = -(m[1] * rotateCenter.X + m[5] * rotateCenter.Y) + rotateCenter.Y + translate.Y;
            m[10] = m[15] = 1;
            return this;
        }

        /// <summary>
        /// Replaces the four values with this matrix times them.
        /// </summary>
        public void MultiplyWith1x4Matrix(ref float[] values) { MultiplyWith1x4Matrix(values); }

        public void MultiplyWith1x4Matrix(float[] values)
        {
            float[] v = (float[])values.Clone();
            for (int row = 0; row < 4; row++)
                values[row] = m[row] * v[0] + m[4 + row] * v[1] + m[8 + row] * v[2] + m[12 + row] * v[3];
        }

        public float[] ToArray() { return (float[])m.Clone(); }

        internal Vector3Df TransformPoint(Vector3Df p)
        {
            float[] v = { p.X, p.Y, p.Z, 1 };
            MultiplyWith1x4Matrix(v);
            float w = v[3] == 0 ? 1 : v[3];
            return new Vector3Df(v[0] / w, v[1] / w, v[2] / w);
        }

        internal static Matrix LookAtLH(Vector3Df position, Vector3Df target, Vector3Df up)
        {
            Vector3Df z = (target - position).Normalized(), x = up.CrossProduct(z).Normalized(), y = z.CrossProduct(x);
            var r = new Matrix();
            Vector3Df[] axes = { x, y, z };
            for (int row = 0; row < 3; row++)
            {
                r.m[row] = axes[row].X; r.m[4 + row] = axes[row].Y; r.m[8 + row] = axes[row].Z;
                r.m[12 + row] = -Vector3Df.Dot(axes[row], position);
            }
            return r;
        }

        /// <summary>
        /// Translation times rotation (degrees, X applied first, then Y, then Z) times scale.
        /// </summary>
        internal static Matrix Transform(Vector3Df position, Vector3Df rotationDeg, Vector3Df scale)
        {
            Matrix t = new Matrix(), s = new Matrix();
            t.m[12] = position.X; t.m[13] = position.Y; t.m[14] = position.Z;
            s.m[0] = scale.X; s.m[5] = scale.Y; s.m[10] = scale.Z;
            return t * Rotation(2, rotationDeg.Z) * Rotation(1, rotationDeg.Y) * Rotation(0, rotationDeg.X) * s;
        }

        static Matrix Rotation(int axis, float deg)
        {
            float c = (float)Math.Cos(deg * Math.PI / 180), s = (float)Math.Sin(deg * Math.PI / 180);
            int a = (axis + 1) % 3, b = (axis + 2) % 3;
            var r = new Matrix();
            r.m[a * 4 + a] = c; r.m[b * 4 + b] = c;
            r.m[a * 4 + b] = s; r.m[b * 4 + a] = -s;
            return r;
        }

        /// <summary>
        /// Gauss-Jordan inverse; a singular matrix gives the identity.
        /// </summary>
        internal Matrix Inverse()
        {
            double[,] a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                    a[r, c] = m[c * 4 + r];
                a[r, 4 + r] = 1;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-12)
                    return new Matrix();
                for (int k = 0; k < 8; k++) { double t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t; }
                double d = a[c, c];
                for (int k = 0; k < 8; k++) a[c, k] /= d;
                for (int r = 0; r < 4; r++)
                    if (r != c)
                    {
                        double f = a[r, c];
                        for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                    }
            }
            var inv = new Matrix();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    inv.m[c * 4 + r] = (float)a[r, 4 + c];
            return inv;
        }
    }

    static class Text
    {
        internal static string Of(params object[] values)
        {
            var parts = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
                parts[i] = Convert.ToString(values[i], CultureInfo.InvariantCulture);
            return "(" + string.Join(", ", parts) + ")";
        }
    }
}
