/*
 * Extension helpers used across the engine: clamping and range wrapping, linear interpolation for
 * numbers, vectors and colours, angle conversion, projecting world points to screen pixels through
 * the active camera, nine-patch frame drawing, conversion of text and bitmaps into Irrlicht
 * textures, file reading, quad mesh building, mapping an angle to one of eight facings, and a
 * point-in-polygon test. Every helper that touches Engine.device needs the device to have been
 * created first, and each texture returned here belongs to the caller, who must remove it from the
 * driver.
 */
using System;
using System.Collections.Generic;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using IrrlichtLime.Scene;
using System.Drawing.Imaging;

namespace Iso
{   
    public static class Utility
    {
        /// <summary>
        /// Compares against min before max, so Clamp(5, 0, 3) gives 3, and when min exceeds max a
        /// value below min returns min.
        /// </summary>
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            else return val;
        }

        /// <summary>
        /// Maps val into the range min to max with a truncated quotient: Wrap(370, 0, 360) = 10,
        /// Wrap(-30, 0, 360) = 330 and Wrap(5, 10, 20) = 15. max equal to min throws
        /// DivideByZeroException in the int form.
        /// </summary>
        public static int Wrap(this int val, int min, int max)
        {
            int v = val - (((val - min) / (max - min)) * (max - min));
            // A truncated quotient leaves values below min still below it, so one range is added
            // back: -30 in 0 to 360 gives a quotient of 0, v = -30, then 330.
            if (v < min)
                v = v + max - min;

            return v;
        }

        public static float Wrap(this float val, float min, float max)
        {
            // Truncate mirrors the integer form, so Wrap(370.5f, 0, 360) gives 10.5; when max
            // equals min the division yields infinity or NaN and the result is NaN.
            float v = val - ((float)Math.Truncate((val - min) / (max - min)) * (max - min));
            if (v < min)
                v = v + max - min;

            return v;
        }

        public static double AngleBetweenToPoints(this Vector3Df p1, Vector3Df p2)
        {
            // Acos of the X difference over the distance gives the angle, from 0 to pi radians,
            // between the segment p1 to p2 and the +X axis; for p1 at the origin and p2 at (0, 1,
            // 0) it gives pi/2, and coincident points give NaN.
            return Math.Acos((p2.X - p1.X) / p1.GetDistanceFrom(p2));
        }

        public static double ToRadians(this float val)
        {
            return (Math.PI / 180) * val;
        }

        public static float ToDegrees(this double val)
        {
            return (float)(val * (180.0 / Math.PI));
        }

        public static int Lerp(this int value1, int value2, float position)
        {
            // The cast truncates toward zero, so Lerp(0, 10, 0.55f) gives 5; a position outside 0
            // to 1 extrapolates past either end.
            return (int)(value1 + (value2 - value1) * position);
        }

        public static float Lerp(this float value1, float value2, float position)
        {
            return value1 + (value2 - value1) * position;
        }

        public static Vector3Df Lerp(this Vector3Df value1, Vector3Df value2, float position)
        {
            return new Vector3Df(value1.X.Lerp(value2.X, position), value1.Y.Lerp(value2.Y, position), value1.Z.Lerp(value2.Z, position));
        }

        public static Color Lerp(this Color value1, Color value2, float position)
        {
            // Interpolates each channel separately, alpha included.
            return new Color(value1.Red.Lerp(value2.Red, position), value1.Green.Lerp(value2.Green, position), value1.Blue.Lerp(value2.Blue, position), value1.Alpha.Lerp(value2.Alpha, position));
        }

        public static Colorf Lerp(this Colorf value1, Colorf value2, float position)
        {
            return new Colorf(value1.Red.Lerp(value2.Red, position), value1.Green.Lerp(value2.Green, position), value1.Blue.Lerp(value2.Blue, position), value1.Alpha.Lerp(value2.Alpha, position));
        }

        public static Vector2Di ScreenPercent(this float percentX, float percentY)
        {
            float xp = percentX / 100f;
            float yp = percentY / 100f;

            // Percentages of the current viewport: 50 and 25 on an 800 by 600 viewport give (400,
            // 150).
            return new Vector2Di((int)(Engine.device.VideoDriver.ViewPort.Width * xp), (int)(Engine.device.VideoDriver.ViewPort.Height * yp));
        }

        /// <summary>
        /// Projects a world point through the active camera's projection times view matrices,
        /// divides by the homogeneous w, and maps the resulting -1 to 1 range to pixels. X grows to
        /// the right and Y is flipped so that +1 is the top; on an 800 by 600 screen, a projected
        /// (0, 0) lands at (400, 300) and (1, 1) at (800, 0).
        /// </summary>
        public static Vector2Df PointToScreen(this Vector3Df position)
        {
            Dimension2Di screenSize = Engine.device.VideoDriver.ScreenSize;
            // Halved because the projected coordinates span -1 to 1, a range of two half-screens.
            screenSize.Width /= 2; screenSize.Height /= 2;
            float[] p = new float[4];

            Matrix matrix = new Matrix();
            matrix = matrix * Engine.device.SceneManager.ActiveCamera.ProjectionMatrix;
            matrix = matrix * Engine.device.SceneManager.ActiveCamera.ViewMatrix;

            p[0] = position.X;
            p[1] = position.Y;
            p[2] = position.Z;
            p[3] = 1.0f;

            matrix.MultiplyWith1x4Matrix(ref p);
            // A w of exactly zero is left undivided so the division cannot fail.
            float invw = (p[3] == 0f) ? 1f : 1f / p[3];
            return new Vector2Df(screenSize.Width * p[0] * invw + screenSize.Width, screenSize.Height - screenSize.Height * (p[1] * invw));
        }

        /// <summary>
        /// Same projection as PointToScreen, with each screen coordinate truncated to an integer.
        /// </summary>
        public static Vector2Di PointToScreenI(this Vector3Df position)
        {
            Dimension2Di screenSize = Engine.device.VideoDriver.ScreenSize;
            screenSize.Width /= 2; screenSize.Height /= 2;
            float[] p = new float[4];

            Matrix matrix = new Matrix();
            matrix = matrix * Engine.device.SceneManager.ActiveCamera.ProjectionMatrix;
            matrix = matrix * Engine.device.SceneManager.ActiveCamera.ViewMatrix;

            p[0] = position.X;
            p[1] = position.Y;
            p[2] = position.Z;
            p[3] = 1.0f;

            matrix.MultiplyWith1x4Matrix(ref p);
            float invw = (p[3] == 0f) ? 1f : 1f / p[3];
            return new Vector2Di((int)(screenSize.Width * p[0] * invw + screenSize.Width), (int)(screenSize.Height - screenSize.Height * (p[1] * invw)));
        }

        /// <summary>
        /// Draws a framed box with 32-pixel borders. The four corners come from the 64 by 64
        /// quadrants of ninepatch0.png, the left and right edges from ninepatch1.png, the top and
        /// bottom edges from ninepatch2.png, and the centre from ninepatch3.png. The rect must be
        /// at least 64 wide and 64 tall; a 200 by 100 rect leaves a 136 by 36 centre.
        /// </summary>
        public static void DrawNinePatch(this Recti rect)
        {
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture("data/ui/ninepatch0.png"), new Recti(rect.UpperLeftCorner, new Dimension2Di(32, 32)), new Recti(0, 0, 32, 32), (Recti)null, (List<Color>)null, true);
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture("data/ui/ninepatch0.png"), new Recti(rect.LowerRightCorner - 32, new Dimension2Di(32, 32)), new Recti(32, 32, 64, 64), (Recti)null, (List<Color>)null, true);
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture("data/ui/ninepatch0.png"), new Recti(rect.UpperLeftCorner.X, rect.LowerRightCorner.Y - 32, rect.UpperLeftCorner.X + 32, rect.LowerRightCorner.Y), new Recti(0, 32, 32, 64), (Recti)null, (List<Color>)null, true);
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture("data/ui/ninepatch0.png"), new Recti(rect.LowerRightCorner.X - 32, rect.UpperLeftCorner.Y, rect.LowerRightCorner.X, rect.UpperLeftCorner.Y + 32), new Recti(32, 0, 64, 32), (Recti)null, (List<Color>)null, true);

            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture("data/ui/ninepatch1.png"), new Recti(rect.UpperLeftCorner.X, rect.UpperLeftCorner.Y + 32, rect.UpperLeftCorner.X + 32, rect.LowerRightCorner.Y - 32), new Recti(0, 0, 32, rect.Height - 64));
            // A negative source width runs the texture coordinates backwards, so the right edge
            // reuses the left edge image reversed.
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture("data/ui/ninepatch1.png"), new Recti(rect.LowerRightCorner.X - 32, rect.UpperLeftCorner.Y + 32, rect.LowerRightCorner.X, rect.LowerRightCorner.Y - 32), new Recti(0, 0, -32, rect.Height - 64));

            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture("data/ui/ninepatch2.png"), new Recti(rect.UpperLeftCorner.X + 32, rect.UpperLeftCorner.Y, rect.LowerRightCorner.X - 32, rect.UpperLeftCorner.Y + 32), new Recti(0, 0, rect.Width - 64, 32));
            // The negative source height likewise reverses the top edge image for the bottom edge.
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture("data/ui/ninepatch2.png"), new Recti(rect.UpperLeftCorner.X + 32, rect.LowerRightCorner.Y - 32, rect.LowerRightCorner.X - 32, rect.LowerRightCorner.Y), new Recti(0, 0, rect.Width - 64, -32));

            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture("data/ui/ninepatch3.png"), new Recti(rect.UpperLeftCorner + 32, rect.LowerRightCorner - 32), new Recti(0, 0, rect.Width - 64, rect.Height - 64));
        }

        /// <summary>
        /// Draws the text with anti-aliasing into a new width by height bitmap, aligned within its
        /// full area. The bitmap's 32-bit ARGB rows are then copied byte for byte into a new
        /// A8R8G8B8 texture, and the caller becomes the owner of that texture.
        /// </summary>
        public static Texture RenderText(this string text, int width, int height, System.Drawing.Font font, System.Drawing.Brush brush, System.Drawing.StringAlignment align = System.Drawing.StringAlignment.Near)
        {
            Texture retVal = null;
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(width, height);
            System.Drawing.Graphics bmp_gf = System.Drawing.Graphics.FromImage(bmp);
            bmp_gf.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            var format = new System.Drawing.StringFormat();
            format.Alignment = align;
            bmp_gf.DrawString(text, font, brush, new System.Drawing.Rectangle(new System.Drawing.Point(), bmp.Size), format);      
            bmp_gf.Flush();

            if (bmp != null)
            {
                retVal = Engine.device.VideoDriver.AddTexture(new IrrlichtLime.Core.Dimension2Di(bmp.Width, bmp.Height), "text", IrrlichtLime.Video.ColorFormat.A8R8G8B8);
                System.Drawing.Imaging.BitmapData bmp_data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // Stride bytes per row times the row count covers the whole locked bitmap.
                byte[] bytes = new byte[bmp_data.Height * bmp_data.Stride];

                System.Runtime.InteropServices.Marshal.Copy(bmp_data.Scan0, bytes, 0, bytes.Length);

                retVal.Painter.Lock(IrrlichtLime.Video.TextureLockMode.WriteOnly);
                // The write copies stride times height bytes into the first mip level, matching
                // the bytes read from the bitmap.
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, retVal.Painter.MipMapLevelData, bmp_data.Height * bmp_data.Stride);
                retVal.Painter.Unlock();

                bmp.UnlockBits(bmp_data);
                // The drawing objects and the bitmap are released here, once their pixels live in
                // the texture.
                bmp_gf.Dispose();
                format.Dispose();
                bmp.Dispose();

                return retVal;
            }
            else
            {
                bmp.Dispose();
                return retVal;
            }
        }

        /// <summary>
        /// Copies an existing bitmap into a new texture the same way RenderText does; the bitmap
        /// stays with the caller and is not disposed, and a null bitmap gives null.
        /// </summary>
        public static Texture BitmapToTexture(this System.Drawing.Bitmap b)
        {
            Texture retVal = null;

            if (b != null)
            {
                retVal = Engine.device.VideoDriver.AddTexture(new IrrlichtLime.Core.Dimension2Di(b.Width, b.Height), "bitmap", IrrlichtLime.Video.ColorFormat.A8R8G8B8);
                System.Drawing.Imaging.BitmapData data = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                byte[] bytes = new byte[data.Height * data.Stride];

                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);

                retVal.Painter.Lock(IrrlichtLime.Video.TextureLockMode.WriteOnly);
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, retVal.Painter.MipMapLevelData, data.Height * data.Stride);
                retVal.Painter.Unlock();

                b.UnlockBits(data);

                return retVal;
            }
            else
            {
                return retVal;
            }
        }

        /// <summary>
        /// Returns every line of the file; on any read error it shows the message, closes the
        /// device and returns null.
        /// </summary>
        public static string[] GetFileLines(this string filename)
        {
            try
            {
                return System.IO.File.ReadAllLines(filename);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error in reading file: " + ex.Message + ". Please report");
                Engine.device.Close();
            }
            return null;
        }

        /// <summary>
        /// Builds a one-buffer mesh from four corners: p1, (p1.X, p2.Y, p1.Z), (p2.X, p1.Y, p2.Z)
        /// and p2, with texture coordinates (0,0), (1,0), (0,1) and (1,1), joined as triangles
        /// 0-1-2 and 1-3-2. Every vertex gets the cross product of p1 and p2 as its normal,
        /// unnormalised.
        /// </summary>
        public static Mesh CreateQuadMesh(this Vector3Df p1, Vector3Df p2)
        {
            VertexBuffer vb = VertexBuffer.Create();
            Vector3Df cross = p1.CrossProduct(p2);

            vb.Add(new Vertex3D(p1, cross, Color.OpaqueWhite, new Vector2Df(0, 0)));
            vb.Add(new Vertex3D(new Vector3Df(p1.X, p2.Y, p1.Z), cross, Color.OpaqueWhite, new Vector2Df(1, 0)));
            vb.Add(new Vertex3D(new Vector3Df(p2.X, p1.Y, p2.Z), cross, Color.OpaqueWhite, new Vector2Df(0, 1)));
            vb.Add(new Vertex3D(p2, cross, Color.OpaqueWhite, new Vector2Df(1, 1)));
            MeshBuffer mb = MeshBuffer.Create(VertexType.Standard, IndexType._32Bit);
            mb.Append(vb.Vertices, new uint[] { 0, 1, 2, 1, 3, 2 });
            mb.RecalculateBoundingBox();
            // Drop releases only this method's references to the buffers; the returned mesh still
            // has to be dropped by the caller.
            vb.Drop();
            Mesh m = Mesh.Create();
            m.AddMeshBuffer(mb);
            mb.Drop();
            m.RecalculateBoundingBox();
            return m;
        }

        public static void PreloadGraphics()
        {
            // GetTexture caches each file in the driver, so DrawNinePatch later finds these four
            // already loaded.
            Engine.device.VideoDriver.GetTexture("data/ui/ninepatch0.png");
            Engine.device.VideoDriver.GetTexture("data/ui/ninepatch1.png");
            Engine.device.VideoDriver.GetTexture("data/ui/ninepatch2.png");
            Engine.device.VideoDriver.GetTexture("data/ui/ninepatch3.png");
        }

        /// <summary>
        /// Takes degrees and splits them into 45-degree sectors clockwise from N: 44 gives N, 45
        /// gives NE and 100 gives E. Negative angles, 360 and above, and NaN all fall back to N.
        /// </summary>
        public static PlayerAnimRot GetRotation(this float angle)
        {
            if (angle < 45) return PlayerAnimRot.N;
            else if (angle < 90) return PlayerAnimRot.NE;
            else if (angle < 135) return PlayerAnimRot.E;
            else if (angle < 180) return PlayerAnimRot.SE;
            else if (angle < 225) return PlayerAnimRot.S;
            else if (angle < 270) return PlayerAnimRot.SW;
            else if (angle < 315) return PlayerAnimRot.W;
            else if (angle < 360) return PlayerAnimRot.NW;
            else return PlayerAnimRot.N;
        }

        /// <summary>
        /// Even-odd ray casting, where j trails i so that the closing edge from the last vertex to
        /// the first is tested as well. An edge toggles the result when it straddles point.Y and
        /// crosses to the right of the point; because straddling excludes horizontal edges, the
        /// division never has a zero denominator. For the square (0,0), (2,0), (2,2), (0,2) and the
        /// point (1,1), only the right edge qualifies, so the result is true; an empty array gives
        /// false.
        /// </summary>
        public static bool PointInPolygon(this Vector2Df[] points, Vector2Df point)
        {
            int i, j;
            bool c = false;

            for (i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                if (((points[i].Y > point.Y) != (points[j].Y > point.Y)) &&
                    (point.X < (points[j].X - points[i].X) * (point.Y - points[i].Y) / (points[j].Y - points[i].Y) + points[i].X))
                    c = !c;
            }

            return c;
        }
    }
}
