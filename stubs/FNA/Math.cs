/*
 * Stand-in for FNA (not the real library): the math types Works and the stand-in game use,
 * Vector2/3, Point, Rectangle, Color, Matrix and MathHelper, with their real arithmetic.
 */
using System;

namespace Microsoft.Xna.Framework
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;

        public static Vector2 Zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 One { get { return new Vector2(1f, 1f); } }

        public Vector2(float x, float y) { X = x; Y = y; }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y); }

        public static float Distance(Vector2 value1, Vector2 value2) { return (value1 - value2).Length(); }

        public static Vector2 Lerp(Vector2 value1, Vector2 value2, float amount)
        {
            return new Vector2(MathHelper.Lerp(value1.X, value2.X, amount), MathHelper.Lerp(value1.Y, value2.Y, amount));
        }

        public static Vector2 Transform(Vector2 position, Matrix matrix)
        {
            return new Vector2(position.X * matrix.M11 + position.Y * matrix.M21 + matrix.M41,
                position.X * matrix.M12 + position.Y * matrix.M22 + matrix.M42);
        }

        public static Vector2 operator +(Vector2 value1, Vector2 value2) { return new Vector2(value1.X + value2.X, value1.Y + value2.Y); }
        public static Vector2 operator -(Vector2 value1, Vector2 value2) { return new Vector2(value1.X - value2.X, value1.Y - value2.Y); }
        public static Vector2 operator -(Vector2 value) { return new Vector2(-value.X, -value.Y); }
        public static Vector2 operator *(Vector2 value1, Vector2 value2) { return new Vector2(value1.X * value2.X, value1.Y * value2.Y); }
        public static Vector2 operator *(Vector2 value, float scaleFactor) { return new Vector2(value.X * scaleFactor, value.Y * scaleFactor); }
        public static Vector2 operator *(float scaleFactor, Vector2 value) { return new Vector2(value.X * scaleFactor, value.Y * scaleFactor); }
        public static Vector2 operator /(Vector2 value1, Vector2 value2) { return new Vector2(value1.X / value2.X, value1.Y / value2.Y); }
        public static Vector2 operator /(Vector2 value, float divider) { return new Vector2(value.X / divider, value.Y / divider); }
        public static bool operator ==(Vector2 value1, Vector2 value2) { return value1.X == value2.X && value1.Y == value2.Y; }
        public static bool operator !=(Vector2 value1, Vector2 value2) { return !(value1 == value2); }

        public bool Equals(Vector2 other) { return this == other; }
        public override bool Equals(object obj) { return obj is Vector2 && this == (Vector2)obj; }
        public override int GetHashCode() { return X.GetHashCode() + Y.GetHashCode(); }
        public override string ToString() { return "{X:" + X + " Y:" + Y + "}"; }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        public static Vector3 Zero { get { return new Vector3(0f, 0f, 0f); } }

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }

        public static float Distance(Vector3 value1, Vector3 value2) { return (value1 - value2).Length(); }

        public static Vector3 Lerp(Vector3 value1, Vector3 value2, float amount)
        {
            return new Vector3(MathHelper.Lerp(value1.X, value2.X, amount), MathHelper.Lerp(value1.Y, value2.Y, amount),
                MathHelper.Lerp(value1.Z, value2.Z, amount));
        }

        public static Vector3 Transform(Vector3 position, Matrix matrix)
        {
            return new Vector3(
                position.X * matrix.M11 + position.Y * matrix.M21 + position.Z * matrix.M31 + matrix.M41,
                position.X * matrix.M12 + position.Y * matrix.M22 + position.Z * matrix.M32 + matrix.M42,
                position.X * matrix.M13 + position.Y * matrix.M23 + position.Z * matrix.M33 + matrix.M43);
        }

        public static Vector3 operator +(Vector3 value1, Vector3 value2) { return new Vector3(value1.X + value2.X, value1.Y + value2.Y, value1.Z + value2.Z); }
        public static Vector3 operator -(Vector3 value1, Vector3 value2) { return new Vector3(value1.X - value2.X, value1.Y - value2.Y, value1.Z - value2.Z); }
        public static Vector3 operator -(Vector3 value) { return new Vector3(-value.X, -value.Y, -value.Z); }
        public static Vector3 operator *(Vector3 value, float scaleFactor) { return new Vector3(value.X * scaleFactor, value.Y * scaleFactor, value.Z * scaleFactor); }
        public static Vector3 operator *(float scaleFactor, Vector3 value) { return value * scaleFactor; }
        public static Vector3 operator /(Vector3 value, float divider) { return new Vector3(value.X / divider, value.Y / divider, value.Z / divider); }
        public static bool operator ==(Vector3 value1, Vector3 value2) { return value1.X == value2.X && value1.Y == value2.Y && value1.Z == value2.Z; }
        public static bool operator !=(Vector3 value1, Vector3 value2) { return !(value1 == value2); }

        public bool Equals(Vector3 other) { return this == other; }
        public override bool Equals(object obj) { return obj is Vector3 && this == (Vector3)obj; }
        public override int GetHashCode() { return X.GetHashCode() + Y.GetHashCode() + Z.GetHashCode(); }
        public override string ToString() { return "{X:" + X + " Y:" + Y + " Z:" + Z + "}"; }
    }

    public struct Point : IEquatable<Point>
    {
        public int X;
        public int Y;

        public static Point Zero { get { return new Point(0, 0); } }

        public Point(int x, int y) { X = x; Y = y; }

        public static Point operator +(Point value1, Point value2) { return new Point(value1.X + value2.X, value1.Y + value2.Y); }
        public static Point operator -(Point value1, Point value2) { return new Point(value1.X - value2.X, value1.Y - value2.Y); }
        public static bool operator ==(Point a, Point b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(Point a, Point b) { return !(a == b); }

        public bool Equals(Point other) { return this == other; }
        public override bool Equals(object obj) { return obj is Point && this == (Point)obj; }
        public override int GetHashCode() { return X ^ (Y << 16) ^ (Y >> 16); }
        public override string ToString() { return "{X:" + X + " Y:" + Y + "}"; }
    }

    public struct Rectangle : IEquatable<Rectangle>
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public static Rectangle Empty { get { return new Rectangle(); } }

        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }

        public int Left { get { return X; } }
        public int Right { get { return X + Width; } }
        public int Top { get { return Y; } }
        public int Bottom { get { return Y + Height; } }

        public Point Center { get { return new Point(X + Width / 2, Y + Height / 2); } }

        public bool Contains(int x, int y) { return X <= x && x < X + Width && Y <= y && y < Y + Height; }
        public bool Contains(Point value) { return Contains(value.X, value.Y); }
        public bool Contains(Vector2 value) { return X <= value.X && value.X < X + Width && Y <= value.Y && value.Y < Y + Height; }
        public bool Contains(Rectangle value)
        {
            return X <= value.X && value.X + value.Width <= X + Width && Y <= value.Y && value.Y + value.Height <= Y + Height;
        }

        public bool Intersects(Rectangle value)
        {
            return value.Left < Right && Left < value.Right && value.Top < Bottom && Top < value.Bottom;
        }

        public void Offset(int offsetX, int offsetY) { X += offsetX; Y += offsetY; }
        public void Offset(Point amount) { X += amount.X; Y += amount.Y; }

        public void Inflate(int horizontalAmount, int verticalAmount)
        {
            X -= horizontalAmount;
            Y -= verticalAmount;
            Width += horizontalAmount * 2;
            Height += verticalAmount * 2;
        }

        /// <summary>The overlap of two rectangles, or Empty where they don't overlap.</summary>
        public static Rectangle Intersect(Rectangle value1, Rectangle value2)
        {
            if (!value1.Intersects(value2)) return Empty;
            int left = Math.Max(value1.X, value2.X), top = Math.Max(value1.Y, value2.Y);
            return new Rectangle(left, top, Math.Min(value1.Right, value2.Right) - left, Math.Min(value1.Bottom, value2.Bottom) - top);
        }

        /// <summary>The smallest rectangle holding both.</summary>
        public static Rectangle Union(Rectangle value1, Rectangle value2)
        {
            int left = Math.Min(value1.X, value2.X), top = Math.Min(value1.Y, value2.Y);
            return new Rectangle(left, top, Math.Max(value1.Right, value2.Right) - left, Math.Max(value1.Bottom, value2.Bottom) - top);
        }

        public static bool operator ==(Rectangle a, Rectangle b)
        {
            return a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
        }
        public static bool operator !=(Rectangle a, Rectangle b) { return !(a == b); }

        public bool Equals(Rectangle other) { return this == other; }
        public override bool Equals(object obj) { return obj is Rectangle && this == (Rectangle)obj; }
        public override int GetHashCode() { return X ^ Y ^ Width ^ Height; }
        public override string ToString() { return "{X:" + X + " Y:" + Y + " Width:" + Width + " Height:" + Height + "}"; }
    }

    /// <summary>A colour packed as R, G, B, A bytes (R in the low byte).</summary>
    public struct Color : IEquatable<Color>
    {
        private uint packedValue;

        public Color(int r, int g, int b) : this(r, g, b, 255) { }

        public Color(int r, int g, int b, int alpha)
        {
            packedValue = 0;
            R = (byte)MathHelper.Clamp(r, 0, 255);
            G = (byte)MathHelper.Clamp(g, 0, 255);
            B = (byte)MathHelper.Clamp(b, 0, 255);
            A = (byte)MathHelper.Clamp(alpha, 0, 255);
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public Color(float r, float g, float b, float alpha)
            : this((int)Math.Round(r * 255f), (int)Math.Round(g * 255f), (int)Math.Round(b * 255f), (int)Math.Round(alpha * 255f)) { }

        public byte R
        {
            get { return (byte)packedValue; }
            set { packedValue = (packedValue & 0xFFFFFF00) | value; }
        }
        public byte G
        {
            get { return (byte)(packedValue >> 8); }
            set { packedValue = (packedValue & 0xFFFF00FF) | ((uint)value << 8); }
        }
        public byte B
        {
            get { return (byte)(packedValue >> 16); }
            set { packedValue = (packedValue & 0xFF00FFFF) | ((uint)value << 16); }
        }
        public byte A
        {
            get { return (byte)(packedValue >> 24); }
            set { packedValue = (packedValue & 0x00FFFFFF) | ((uint)value << 24); }
        }

        public uint PackedValue
        {
            get { return packedValue; }
            set { packedValue = value; }
        }

        /// <summary>Premultiplies straight-alpha components.</summary>
        public static Color FromNonPremultiplied(int r, int g, int b, int a)
        {
            return new Color(r * a / 255, g * a / 255, b * a / 255, a);
        }

        public static Color Lerp(Color value1, Color value2, float amount)
        {
            amount = MathHelper.Clamp(amount, 0f, 1f);
            return new Color((int)MathHelper.Lerp(value1.R, value2.R, amount), (int)MathHelper.Lerp(value1.G, value2.G, amount),
                (int)MathHelper.Lerp(value1.B, value2.B, amount), (int)MathHelper.Lerp(value1.A, value2.A, amount));
        }

        public static Color Multiply(Color value, float scale)
        {
            return new Color((int)(value.R * scale), (int)(value.G * scale), (int)(value.B * scale), (int)(value.A * scale));
        }

        public static Color operator *(Color value, float scale) { return Multiply(value, scale); }
        public static bool operator ==(Color a, Color b) { return a.packedValue == b.packedValue; }
        public static bool operator !=(Color a, Color b) { return a.packedValue != b.packedValue; }

        public bool Equals(Color other) { return packedValue == other.packedValue; }
        public override bool Equals(object obj) { return obj is Color && Equals((Color)obj); }
        public override int GetHashCode() { return packedValue.GetHashCode(); }
        public override string ToString() { return "{R:" + R + " G:" + G + " B:" + B + " A:" + A + "}"; }

        public static Color Transparent { get { return new Color(0, 0, 0, 0); } }
        public static Color Black { get { return new Color(0, 0, 0); } }
        public static Color White { get { return new Color(255, 255, 255); } }
        public static Color Gray { get { return new Color(128, 128, 128); } }
        public static Color DarkGray { get { return new Color(169, 169, 169); } }
        public static Color LightGray { get { return new Color(211, 211, 211); } }
        public static Color Red { get { return new Color(255, 0, 0); } }
        public static Color Orange { get { return new Color(255, 165, 0); } }
        public static Color OrangeRed { get { return new Color(255, 69, 0); } }
        public static Color Gold { get { return new Color(255, 215, 0); } }
        public static Color SandyBrown { get { return new Color(244, 164, 96); } }
    }

    /// <summary>A row-major 4x4 matrix; vectors are rows, so translation sits in M41..M43.</summary>
    public struct Matrix : IEquatable<Matrix>
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public Matrix(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
            float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        public static Matrix Identity { get { return new Matrix(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1); } }

        public static Matrix CreateTranslation(float xPosition, float yPosition, float zPosition)
        {
            var m = Identity;
            m.M41 = xPosition; m.M42 = yPosition; m.M43 = zPosition;
            return m;
        }

        public static Matrix CreateScale(float xScale, float yScale, float zScale)
        {
            var m = Identity;
            m.M11 = xScale; m.M22 = yScale; m.M33 = zScale;
            return m;
        }

        public static Matrix CreateOrthographic(float width, float height, float zNearPlane, float zFarPlane)
        {
            var m = Identity;
            m.M11 = 2f / width;
            m.M22 = 2f / height;
            m.M33 = 1f / (zNearPlane - zFarPlane);
            m.M43 = zNearPlane / (zNearPlane - zFarPlane);
            return m;
        }

        public static Matrix CreateOrthographicOffCenter(float left, float right, float bottom, float top, float zNearPlane, float zFarPlane)
        {
            var m = Identity;
            m.M11 = 2f / (right - left);
            m.M22 = 2f / (top - bottom);
            m.M33 = 1f / (zNearPlane - zFarPlane);
            m.M41 = (left + right) / (left - right);
            m.M42 = (top + bottom) / (bottom - top);
            m.M43 = zNearPlane / (zNearPlane - zFarPlane);
            return m;
        }

        public static Matrix Multiply(Matrix a, Matrix b)
        {
            return new Matrix(
                a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.M41,
                a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42,
                a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.M43,
                a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44,
                a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.M41,
                a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.M42,
                a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.M43,
                a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44,
                a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.M41,
                a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.M42,
                a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.M43,
                a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44,
                a.M41 * b.M11 + a.M42 * b.M21 + a.M43 * b.M31 + a.M44 * b.M41,
                a.M41 * b.M12 + a.M42 * b.M22 + a.M43 * b.M32 + a.M44 * b.M42,
                a.M41 * b.M13 + a.M42 * b.M23 + a.M43 * b.M33 + a.M44 * b.M43,
                a.M41 * b.M14 + a.M42 * b.M24 + a.M43 * b.M34 + a.M44 * b.M44);
        }

        public static Matrix operator *(Matrix matrix1, Matrix matrix2) { return Multiply(matrix1, matrix2); }

        public static bool operator ==(Matrix a, Matrix b)
        {
            return a.M11 == b.M11 && a.M12 == b.M12 && a.M13 == b.M13 && a.M14 == b.M14
                && a.M21 == b.M21 && a.M22 == b.M22 && a.M23 == b.M23 && a.M24 == b.M24
                && a.M31 == b.M31 && a.M32 == b.M32 && a.M33 == b.M33 && a.M34 == b.M34
                && a.M41 == b.M41 && a.M42 == b.M42 && a.M43 == b.M43 && a.M44 == b.M44;
        }
        public static bool operator !=(Matrix a, Matrix b) { return !(a == b); }

        public bool Equals(Matrix other) { return this == other; }
        public override bool Equals(object obj) { return obj is Matrix && this == (Matrix)obj; }
        /// <summary>
        /// The hash here XORs only five fields (M11, M22, M33, M41 and M42), unlike FNA's Matrix,
        /// which adds the hash codes of all sixteen. Matrices that differ only in the other eleven
        /// fields therefore share a hash code in this stub, while == and Equals still compare all
        /// sixteen fields.
        /// </summary>
        public override int GetHashCode() { return M11.GetHashCode() ^ M22.GetHashCode() ^ M33.GetHashCode() ^ M41.GetHashCode() ^ M42.GetHashCode(); }
    }

    public static class MathHelper
    {
        public static float Clamp(float value, float min, float max) { return value > max ? max : value < min ? min : value; }
        internal static int Clamp(int value, int min, int max) { return value > max ? max : value < min ? min : value; }
        public static float Lerp(float value1, float value2, float amount) { return value1 + (value2 - value1) * amount; }
    }
}
