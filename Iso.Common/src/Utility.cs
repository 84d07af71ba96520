using System;
using System.Linq;

using System.IO;
using System.Windows.Forms;

using IrrKlang;

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;


using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;

using Color = IrrlichtLime.Video.Color;

namespace Iso.Common
{
    public static class Utility
    {
        // Number extensions

        public static T Clamp<T>(this T val, T min, T max) where T : System.IComparable<T>
        {
            if (val.CompareTo(min) < 0)
                return min;
            else if (val.CompareTo(max) > 0)
                return max;
            else
                return val;
        }

        public static int Wrap(this int val, int min, int max)
        {
           // Integer division truncates toward zero, so offsets below min stay below it and are
           // lifted once by the check below. Example: Wrap(370,0,360) gives 10, Wrap(-10,0,360)
           // gives 350 and Wrap(5,10,20) gives 15. Max itself maps back to min; max equal to min
           // divides by zero.
           int ret = val - ((val - min) / (max - min)) * (max - min);

           if (ret < min)
               ret = ret + max - min;

           return ret;
        }

        public static float Wrap(this float val, float min, float max)
        {
            // The quotient is truncated as in the int version.
            float ret = val - (float)Math.Truncate((val - min) / (max - min)) * (max - min);

            if (ret < min)
                ret = ret + max - min;

            return ret;
        }

        public static double AngleBetweenToPoints(this Vector3Df p1, Vector3Df p2)
        {
            // Uses only the X difference over the full 3D distance, so the result is in 0..pi and
            // does not distinguish above from below; coincident points divide by zero and give
            // NaN.
            return (Math.Acos((p2.X - p1.X) / p1.GetDistanceFrom(p2)));
        }

        public static double ToRadians(this float val)
        {
            return (Math.PI * val) / 180.0;
        }

        public static float ToDegrees(this double val)
        {
            return (float)(val * (180.0 / Math.PI));
        }

        /// <summary>
        /// Linearly interpolates between two values.
        /// </summary>
        /// <param name="value1">Source value.</param>
        /// <param name="value2">Destination value.</param>
        /// <param name="position">Value between 0 and 1 indicating the weight of value2.</param>
        /// <returns>The interpolated value.</returns>
        public static int Lerp(this int value1, int value2, float position)
        {
            // Truncates toward zero, so Lerp(0,10,0.55f) gives 5, not 6. Positions outside 0..1
            // extrapolate.
            return (int)(value1 + ((value2 - value1) * position));
        }

        /// <summary>
        /// Linearly interpolates between two values.
        /// </summary>
        /// <param name="value1">Source value.</param>
        /// <param name="value2">Destination value.</param>
        /// <param name="position">Value between 0 and 1 indicating the weight of value2.</param>
        /// <returns>The interpolated value.</returns>
        public static float Lerp(this float value1, float value2, float position)
        {
            return value1 + ((value2 - value1) * position);
        }

        /// <summary>
        /// Linearly interpolates between two values.
        /// </summary>
        /// <param name="value1">Source value.</param>
        /// <param name="value2">Destination value.</param>
        /// <param name="position">Value between 0 and 1 indicating the weight of value2.</param>
        /// <returns>The interpolated value.</returns>
        public static Vector3Df Lerp(this Vector3Df value1, Vector3Df value2, float position)
        {
            return new Vector3Df(value1.X.Lerp(value2.X, position), value1.Y.Lerp(value2.Y, position), value1.Z.Lerp(value2.Z, position));
        }

        /// <summary>
        /// Linearly interpolates between two values.
        /// </summary>
        /// <param name="value1">Source value.</param>
        /// <param name="value2">Destination value.</param>
        /// <param name="position">Value between 0 and 1 indicating the weight of value2.</param>
        /// <returns>The interpolated value.</returns>
        public static Color Lerp(this Color value1, Color value2, float position)
        {
            // Each channel goes through the int Lerp, so channel values are truncated.
            return new Color(value1.Red.Lerp(value2.Red, position), value1.Green.Lerp(value2.Green, position), value1.Blue.Lerp(value2.Blue, position), value1.Alpha.Lerp(value2.Alpha, position));
        }

        /// <summary>
        /// Linearly interpolates between two values.
        /// </summary>
        /// <param name="value1">Source value.</param>
        /// <param name="value2">Destination value.</param>
        /// <param name="position">Value between 0 and 1 indicating the weight of value2.</param>
        /// <returns>The interpolated value.</returns>
        public static Colorf Lerp(this Colorf value1, Colorf value2, float position)
        {
            return new Colorf(value1.Red.Lerp(value2.Red, position), value1.Green.Lerp(value2.Green, position), value1.Blue.Lerp(value2.Blue, position), value1.Alpha.Lerp(value2.Alpha, position));
        }

        /// <summary>
        /// Percent inputs are 0..100 of the current viewport, e.g. 50,25 on 800x600 gives 400,150.
        /// </summary>
        public static Vector2Di ScreenPercent(this float percentX, float percentY)
        {
            float convX = percentX / 100.0f;
            float convY = percentY / 100.0f;

            return new Vector2Di((int)(Engine.device.VideoDriver.ViewPort.Width * convX), (int)(Engine.device.VideoDriver.ViewPort.Height * convY));
        }

        public static Vector2Df PointToScreen(this Vector3Df position)
        {
            // Halved size maps clip space -1..1 to pixels: x_ndc=0 lands at the screen centre, y
            // is flipped so +1 is the top row.
            Dimension2Di windowSize = Engine.device.VideoDriver.ScreenSize;

            windowSize.Width /= 2;
            windowSize.Height /= 2;

            float[] transformedPos = new float[4];
            Matrix pmat = new Matrix();

            // Projection times view, so the point is transformed by the view first, then
            // projected.
            pmat *= Engine.device.SceneManager.ActiveCamera.ProjectionMatrix;
            pmat *= Engine.device.SceneManager.ActiveCamera.ViewMatrix;

            transformedPos[0] = position.X;
            transformedPos[1] = position.Y;
            transformedPos[2] = position.Z;
            transformedPos[3] = 1.0f;

            pmat.MultiplyWith1x4Matrix(transformedPos);

            // A zero w skips the perspective divide instead of dividing by zero; points behind the
            // camera (negative w) still produce mirrored coordinates.
            float zDiv = transformedPos[3] == 0.0f ? 1.0f : 1.0f / transformedPos[3];

            return new Vector2Df(windowSize.Width * transformedPos[0] * zDiv + windowSize.Width, windowSize.Height - windowSize.Height * (transformedPos[1] * zDiv));
        }

        /// <summary>
        /// Same projection as PointToScreen, truncated to whole pixels.
        /// </summary>
        public static Vector2Di PointToScreenI(this Vector3Df position)
        {
            Dimension2Di windowSize = Engine.device.VideoDriver.ScreenSize;

            windowSize.Width /= 2;
            windowSize.Height /= 2;

            float[] transformedPos = new float[4];
            Matrix pmat = new Matrix();

            pmat *= Engine.device.SceneManager.ActiveCamera.ProjectionMatrix;
            pmat *= Engine.device.SceneManager.ActiveCamera.ViewMatrix;

            transformedPos[0] = position.X;
            transformedPos[1] = position.Y;
            transformedPos[2] = position.Z;
            transformedPos[3] = 1.0f;

            pmat.MultiplyWith1x4Matrix(transformedPos);

            float zDiv = transformedPos[3] == 0.0f ? 1.0f : 1.0f / transformedPos[3];

            return new Vector2Di((int)(windowSize.Width * transformedPos[0] * zDiv + windowSize.Width), (int)(windowSize.Height - windowSize.Height * (transformedPos[1] * zDiv)));
        }

        /// <summary>
        /// Draws a frame from 32-pixel tiles: four corners from a 64x64 sheet, stretched edges and
        /// centre from separate textures. The rect should be at least 64 pixels in each direction.
        /// </summary>
        public static void DrawNinePatch(this Recti rect)
        {
            // corners
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch0.png"), new Recti(rect.UpperLeftCorner, new Dimension2Di(32, 32)), new Recti(0, 0, 32, 32), null, null, true);
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch0.png"), new Recti(rect.LowerRightCorner - 32, new Dimension2Di(32, 32)), new Recti(32, 32, 64, 64), null, null, true);
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch0.png"), new Recti(rect.UpperLeftCorner.X, rect.LowerRightCorner.Y - 32, rect.UpperLeftCorner.X + 32, rect.LowerRightCorner.Y), new Recti(0, 32, 32, 64), null, null, true);
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch0.png"), new Recti(rect.LowerRightCorner.X - 32, rect.UpperLeftCorner.Y, rect.LowerRightCorner.X, rect.UpperLeftCorner.Y + 32), new Recti(32, 0, 64, 32), null, null, true);

            // borders
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch1.png"), new Recti(rect.UpperLeftCorner.X, rect.UpperLeftCorner.Y + 32, rect.UpperLeftCorner.X + 32, rect.LowerRightCorner.Y - 32), new Recti(0, 0, 32, rect.Height - 64));
            // Negative source width mirrors the left-edge texture for the right edge.
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch1.png"), new Recti(rect.LowerRightCorner.X - 32, rect.UpperLeftCorner.Y + 32, rect.LowerRightCorner.X, rect.LowerRightCorner.Y - 32), new Recti(0, 0, -32, rect.Height - 64));
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch2.png"), new Recti(rect.UpperLeftCorner.X + 32, rect.UpperLeftCorner.Y, rect.LowerRightCorner.X - 32, rect.UpperLeftCorner.Y + 32), new Recti(0, 0, rect.Width - 64, 32));
            // Negative source height mirrors the top-edge texture for the bottom edge.
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch2.png"), new Recti(rect.UpperLeftCorner.X + 32, rect.LowerRightCorner.Y - 32, rect.LowerRightCorner.X - 32, rect.LowerRightCorner.Y), new Recti(0, 0, rect.Width - 64, -32));

            // center
            Engine.device.VideoDriver.Draw2DImage(Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch3.png"), new Recti(rect.UpperLeftCorner + 32, rect.LowerRightCorner - 32), new Recti(0, 0, rect.Width - 64, rect.Height - 64));
        }

        /// <summary>
        /// Draws text into a 32-bit ARGB bitmap and copies the pixels row for row into a new
        /// texture of the same size.
        /// </summary>
        public static Texture RenderText(this string text, int width, int height, System.Drawing.Font font, Brush brush, StringAlignment align = StringAlignment.Near)
        {
            Texture tex = null;

            // Create a bitmap image.
            Bitmap bitmap = new Bitmap(width, height);

            // Create a Graphics object to draw on the bitmap.
            System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(bitmap);
            // Antialiased text gives partial alpha at glyph edges, kept by the ARGB copy.
            gr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            System.Drawing.StringFormat f = new System.Drawing.StringFormat();
            f.Alignment = align;

            // Draw some text.
            gr.DrawString(text, font, brush, new System.Drawing.Rectangle(new Point(), bitmap.Size), f);
            gr.Flush();

            if (bitmap != null)
            {

                // Create irrlicht texture with appropriate width and height.
                tex = Engine.device.VideoDriver.AddTexture( new Dimension2Di(bitmap.Width, bitmap.Height), "text", ColorFormat.A8R8G8B8);

                // Destination area for transfer from Bitmap to RenderTarget.
                // More advanced programs might want to set values so as to copy
                // only a selected rectangle from source to destination.
                BitmapData LockedBitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

                // Create byte aray to copy pixels to.
                byte[] bytes = new byte[LockedBitmapData.Height * LockedBitmapData.Stride];

                // Copy from bitmap to byte array.
                Marshal.Copy(LockedBitmapData.Scan0, bytes, 0, bytes.Length);

                //Lock irrlicht texture for writing. Write pixels and unlock.
                tex.Painter.Lock(TextureLockMode.WriteOnly);
                    // Copies Height*Stride bytes, which assumes the texture pitch equals the
                    // bitmap stride (width*4 for this format).
                    Marshal.Copy(bytes, 0, tex.Painter.MipMapLevelData, LockedBitmapData.Height * LockedBitmapData.Stride);
                tex.Painter.Unlock();
                // Unlock bitmap, required to prevent memory leaks.
                bitmap.UnlockBits(LockedBitmapData);
                gr.Dispose();
                f.Dispose();
                bitmap.Dispose();

                return tex;
            }
            else
            {
                bitmap.Dispose();

                return tex;
            }
        }

        /// <summary>
        /// Pixels are converted to 32bpp ARGB on lock regardless of the bitmap's own format; a null
        /// bitmap returns null.
        /// </summary>
        public static Texture BitmapToTexture(this Bitmap b)
        {
            Texture tex = null;

            if (b != null)
            {

                // Create irrlicht texture with appropriate width and height.
                tex = Engine.device.VideoDriver.AddTexture(new Dimension2Di(b.Width, b.Height), "bitmap", ColorFormat.A8R8G8B8);

                // Destination area for transfer from Bitmap to RenderTarget.
                // More advanced programs might want to set values so as to copy
                // only a selected rectangle from source to destination.
                BitmapData LockedBitmapData = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

                // Create byte aray to copy pixels to.
                byte[] bytes = new byte[LockedBitmapData.Height * LockedBitmapData.Stride];

                // Copy from bitmap to byte array.
                Marshal.Copy(LockedBitmapData.Scan0, bytes, 0, bytes.Length);

                //Lock irrlicht texture for writing. Write pixels and unlock.
                tex.Painter.Lock(TextureLockMode.WriteOnly);
                    Marshal.Copy(bytes, 0, tex.Painter.MipMapLevelData, LockedBitmapData.Height * LockedBitmapData.Stride);
                tex.Painter.Unlock();
                // Unlock bitmap, required to prevent memory leaks.
                b.UnlockBits(LockedBitmapData);

                return tex;
            }
            else
            {
                return tex;
            }
        }

        /// <summary>
        /// On a read failure shows a message, closes the device and returns null, so callers must
        /// handle null.
        /// </summary>
        public static string[] GetFileLines(this string filename)
        {
            try
            {
                return File.ReadAllLines(filename);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error in reading file: " + e.Message + ". Please report");
                Engine.device.Close();
            }

            return null;
        }

        /// <summary>
        /// Builds a single quad of two triangles from two opposite corners; corners mix X and Z
        /// from one point with Y from the other, so the quad stands in a vertical plane.
        /// </summary>
        public static Mesh CreateQuadMesh(this Vector3Df p1, Vector3Df p2)
        {
            VertexBuffer vb = VertexBuffer.Create();

            // The cross product of the two position vectors, not of two edges, so it is only a
            // true face normal for particular corner choices.
            Vector3Df normal = p1.CrossProduct(p2);

            vb.Add(new Vertex3D(p1, normal, Color.OpaqueWhite, new Vector2Df(0.0f, 0.0f)));
            vb.Add(new Vertex3D(new Vector3Df(p1.X, p2.Y, p1.Z), normal, Color.OpaqueWhite, new Vector2Df(1.0f, 0.0f)));
            vb.Add(new Vertex3D(new Vector3Df(p2.X, p1.Y, p2.Z), normal, Color.OpaqueWhite, new Vector2Df(0.0f, 1.0f)));
            vb.Add(new Vertex3D(p2, normal, Color.OpaqueWhite, new Vector2Df(1.0f, 1.0f)));

            MeshBuffer meshbuffer = MeshBuffer.Create(VertexType.Standard, IndexType._32Bit);
            // Triangles 0-1-2 and 1-3-2 share the 1-2 diagonal.
            meshbuffer.Append(vb.Vertices, new uint[] { 0, 1, 2, 1, 3, 2 });
            meshbuffer.RecalculateBoundingBox();
            // The mesh buffer keeps its own copy of the vertices, so the helper buffer can be
            // released here; the mesh likewise holds its own reference to the mesh buffer.
            vb.Drop();

            Mesh mesh = Mesh.Create();
            mesh.AddMeshBuffer(meshbuffer);
            meshbuffer.Drop();

            mesh.RecalculateBoundingBox();

            return mesh;
        }

        /// <summary>
        /// Preloads essential graphics
        /// </summary>
        public static void PreloadGraphics()
        {
            Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch0.png");
            Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch1.png");
            Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch2.png");
            Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/ninepatch3.png");
        }

        /// <summary>
        /// Angle in degrees, expected in 0..360; each 45 degree band maps to the next direction
        /// clockwise from N, negatives fall to N and 360 or more wraps to N.
        /// </summary>
        public static PlayerAnimRot GetRotation(this float angle)
        {
            /*
             *          NW
             *          |
             *     SW - -- - NE
             *          |
             *          SE
             */
            if (angle < 45.0f)
                return PlayerAnimRot.N;
            else if (angle < 90.0f)
                return PlayerAnimRot.NE;
            else if (angle < 135.0f)
                return PlayerAnimRot.E;
            else if (angle < 180.0f)
                return PlayerAnimRot.SE;
            else if (angle < 225.0f)
                return PlayerAnimRot.S;
            else if (angle < 270.0f)
                return PlayerAnimRot.SW;
            else if (angle < 315.0f)
                return PlayerAnimRot.W;
            else if (angle < 360.0f)
                return PlayerAnimRot.NW;
            else
                return PlayerAnimRot.N;
        }

        /// <summary> 
        ///  Gets if the point is located inside the polygon 
        /// </summary> 
        public static bool PointInPolygon(this Vector2Df[] points, Vector2Df point)
        {
            int i, j;

            bool c = false;

            // Even-odd ray cast: j trails i as the previous vertex, so the first edge joins the
            // last and first points.
            for (i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                // The half-open Y test skips horizontal edges, so the division never sees a zero
                // denominator, and counts a vertex shared by two edges once. Points on an edge may
                // go either way.
                if ((((points[i].Y <= point.Y) && (point.Y < points[j].Y)) || ((points[j].Y <= point.Y) && (point.Y < points[i].Y))) && (point.X < (points[j].X - points[i].X) * (point.Y - points[i].Y) / (points[j].Y - points[i].Y) + points[i].X)) c = !c;
            }

            return c;
        }
    }
}
