// Plain stand-in for the IrrlichtLime 3D engine: the video driver draws 2D for real into a back
// buffer that EndScene shows in the window; it draws no 3D and compiles no shader.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using Matrix = IrrlichtLime.Core.Matrix;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;

namespace IrrlichtLime.Video
{
    /// <summary>
    /// Drop does nothing in this stub, so the bitmap stays until it is collected; in IrrlichtLime,
    /// Drop releases a reference and dropping the last one frees the image.
    /// </summary>
    public enum DriverType { Null, Software, BurningsVideo, Direct3D8, Direct3D9, OpenGL }
    public enum ColorFormat { A1R5G5B5, R5G6B5, R8G8B8, A8R8G8B8 }
    public enum TextureLockMode { ReadWrite, ReadOnly, WriteOnly }
    public enum TransformationState { View, World, Projection }
    public enum VertexShaderType { VS_1_1, VS_2_0, VS_2_a, VS_3_0 }
    public enum PixelShaderType { PS_1_1, PS_1_2, PS_1_3, PS_1_4, PS_2_0, PS_2_a, PS_2_b, PS_3_0 }
    public enum VertexType { Standard, TTCoords, Tangents }
    public enum IndexType { _16Bit, _32Bit }
    public enum MaterialType { Solid, TransparentAddColor, TransparentAlphaChannel, TransparentAlphaChannelRef, TransparentVertexAlpha }
    public enum MaterialFlag { Wireframe, PointCloud, GouraudShading, Lighting, ZBuffer, ZWrite, BackFaceCulling, FrontFaceCulling, BilinearFilter, TrilinearFilter }

    public class Color
    {
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public int Alpha { get; set; }

        public Color(int r, int g, int b, int a = 255) { Red = r; Green = g; Blue = b; Alpha = a; }

        public static Color OpaqueWhite { get { return new Color(255, 255, 255); } }
        public static Color OpaqueBlack { get { return new Color(0, 0, 0); } }

        public uint ARGB { get { return (uint)(Alpha & 255) << 24 | (uint)(Red & 255) << 16 | (uint)(Green & 255) << 8 | (uint)(Blue & 255); } }

        public static bool operator ==(Color a, Color b) { return Equals(a, b); }
        public static bool operator !=(Color a, Color b) { return !Equals(a, b); }

        public override bool Equals(object o) { var c = o as Color; return c != null && c.ARGB == ARGB; }
        public override int GetHashCode() { return (int)ARGB; }
        public override string ToString() { return "ARGB " + ARGB.ToString("X8"); }
    }

    public class Colorf
    {
        public float Red { get; set; }
        public float Green { get; set; }
        public float Blue { get; set; }
        public float Alpha { get; set; }

        public Colorf(float r, float g, float b, float a = 1) { Red = r; Green = g; Blue = b; Alpha = a; }

        public override bool Equals(object o) { var c = o as Colorf; return c != null && c.Red == Red && c.Green == Green && c.Blue == Blue && c.Alpha == Alpha; }
        public override int GetHashCode() { return Red.GetHashCode() ^ Green.GetHashCode() * 7 ^ Blue.GetHashCode() * 13 ^ Alpha.GetHashCode() * 31; }
    }

    /// <summary>
    /// A picture held in memory, as the screenshot hands it out.
    /// </summary>
    public class Image
    {
        internal Bitmap Bitmap;

        internal Image(Bitmap bitmap) { Bitmap = bitmap; }

        /// <summary>
        /// Drop does nothing in this stub, so the bitmap stays until it is collected; in
        /// IrrlichtLime, Drop releases a reference and dropping the last one frees the image.
        /// </summary>
        public void Drop() { }
    }

    public class Texture
    {
        internal Bitmap Bitmap;

        internal Texture(Bitmap bitmap)
        {
            Bitmap = bitmap;
            Painter = new TexturePainter(this);
        }

        public Dimension2Di Size { get { return new Dimension2Di(Bitmap.Width, Bitmap.Height); } }

        public TexturePainter Painter { get; private set; }

        /// <summary>
        /// A 32-bit ARGB copy of any picture, so every texture has the same pixel layout.
        /// </summary>
        internal static Bitmap Copy(System.Drawing.Image source)
        {
            var b = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(source, new Rectangle(0, 0, b.Width, b.Height));
            }
            return b;
        }
    }

    /// <summary>
    /// Lock hands out the texture's ARGB pixels (rows of width * 4 bytes) at MipMapLevelData;
    /// Unlock keeps what was written there.
    /// </summary>
    public class TexturePainter
    {
        Texture texture;

        internal TexturePainter(Texture texture) { this.texture = texture; }

        public IntPtr MipMapLevelData { get; private set; }

        public bool Lock(TextureLockMode mode)
        {
            Bitmap b = texture.Bitmap;
            int bytes = b.Width * b.Height * 4;
            MipMapLevelData = Marshal.AllocHGlobal(bytes);
            BitmapData data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var copy = new byte[bytes];
            Marshal.Copy(data.Scan0, copy, 0, bytes);
            b.UnlockBits(data);
            Marshal.Copy(copy, 0, MipMapLevelData, bytes);
            return true;
        }

        public void Unlock()
        {
            Bitmap b = texture.Bitmap;
            var copy = new byte[b.Width * b.Height * 4];
            Marshal.Copy(MipMapLevelData, copy, 0, copy.Length);
            BitmapData data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(copy, 0, data.Scan0, copy.Length);
            b.UnlockBits(data);
            Marshal.FreeHGlobal(MipMapLevelData);
            MipMapLevelData = IntPtr.Zero;
        }
    }

    public class Material
    {
        public MaterialType Type { get; set; }
        internal Dictionary<MaterialFlag, bool> Flags = new Dictionary<MaterialFlag, bool>();
        internal Texture[] Textures = new Texture[4];
        internal Matrix[] TextureMatrices = { new Matrix(), new Matrix(), new Matrix(), new Matrix() };

        public static Material Identity { get { return new Material(); } }

        public void SetTextureMatrix(int level, Matrix matrix) { TextureMatrices[level] = matrix; }
        public Texture GetTexture(int level) { return Textures[level]; }
    }

    public class VideoDriver
    {
        IrrlichtDevice device;
        Bitmap back, front;
        Graphics graphics;
        Dictionary<string, Texture> cache = new Dictionary<string, Texture>();
        Stopwatch fpsClock = Stopwatch.StartNew();
        int frames;

        internal VideoDriver(IrrlichtDevice device)
        {
            this.device = device;
            GPUProgrammingServices = new GPUProgrammingServices();
            front = new Bitmap(Math.Max(1, device.ClientSize.Width), Math.Max(1, device.ClientSize.Height), PixelFormat.Format32bppArgb);
        }

        public GPUProgrammingServices GPUProgrammingServices { get; private set; }

        public int FPS { get; private set; }

        public Recti ViewPort { get { return new Recti(0, 0, device.ClientSize.Width, device.ClientSize.Height); } }

        public Dimension2Di ScreenSize { get { return new Dimension2Di(device.ClientSize.Width, device.ClientSize.Height); } }

        internal Bitmap Front { get { return front; } }

        /// <summary>
        /// Starts a frame in a back buffer the size of the window, cleared to black.
        /// </summary>
        public bool BeginScene()
        {
            System.Drawing.Size size = device.ClientSize;
            if (back == null || back.Size != size)
            {
                if (graphics != null) graphics.Dispose();
                back = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppArgb);
                graphics = Graphics.FromImage(back);
                graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                graphics.PixelOffsetMode = PixelOffsetMode.Half;
            }
            graphics.Clear(System.Drawing.Color.Black);
            return true;
        }

        /// <summary>
        /// Shows the frame in the window and counts it for FPS.
        /// </summary>
        public bool EndScene()
        {
            Bitmap shown = front;
            front = (Bitmap)back.Clone();
            shown.Dispose();
            device.Show(front);
            frames++;
            if (fpsClock.ElapsedMilliseconds >= 1000)
            {
                FPS = (int)(frames * 1000 / fpsClock.ElapsedMilliseconds);
                frames = 0;
                fpsClock.Restart();
            }
            return true;
        }

        public void Draw2DImage(Texture texture, Vector2Di destPos)
        {
            if (texture != null)
                Draw(texture, new Rectangle(destPos.X, destPos.Y, texture.Bitmap.Width, texture.Bitmap.Height), new Rectangle(0, 0, texture.Bitmap.Width, texture.Bitmap.Height));
        }

        public void Draw2DImage(Texture texture, Recti destRect, Recti sourceRect)
        {
            Draw2DImage(texture, destRect, sourceRect, null, null, true);
        }

        public void Draw2DImage(Texture texture, Vector2Di destPos, Recti sourceRect, Recti clipRect, Color color, bool useAlphaChannelOfTexture)
        {
            // The colour argument is dropped here (null goes on), so it has no effect in this
            // stub; Irrlicht tints the drawn image by that colour.
            Draw2DImage(texture, new Recti(destPos, new Dimension2Di(sourceRect.Width, sourceRect.Height)), sourceRect, clipRect, null, useAlphaChannelOfTexture);
        }

        /// <summary>
        /// Draws the source rectangle of the texture stretched over the destination; a source
        /// with a negative width or height runs backwards from its corner, wrapping round the
        /// texture as repeated texture coordinates do, so it is drawn mirrored.
        /// </summary>
        public void Draw2DImage(Texture texture, Recti destRect, Recti sourceRect, Recti clipRect, List<Color> colors, bool useAlphaChannelOfTexture)
        {
            // Clip rectangle, colours and useAlphaChannelOfTexture are ignored in this stub: the
            // picture is never clipped or tinted and always blends by its own alpha, whereas
            // Irrlicht clips to clipRect, tints by the corner colours and uses the texture's alpha
            // only when asked.
            if (texture == null)
                return;
            Vector2Di s = sourceRect.UpperLeftCorner;
            Draw(texture, new Rectangle(destRect.UpperLeftCorner.X, destRect.UpperLeftCorner.Y, destRect.Width, destRect.Height), new Rectangle(s.X, s.Y, sourceRect.Width, sourceRect.Height));
        }

        void Draw(Texture texture, Rectangle dest, Rectangle source)
        {
            if (dest.Width == 0 || dest.Height == 0 || source.Width == 0 || source.Height == 0)
                return;
            if (source.Width < 0)
            {
                source = new Rectangle(source.X + source.Width, source.Y, -source.Width, source.Height);
                dest = new Rectangle(dest.Right, dest.Y, -dest.Width, dest.Height);
            }
            if (source.Height < 0)
            {
                source = new Rectangle(source.X, source.Y + source.Height, source.Width, -source.Height);
                dest = new Rectangle(dest.X, dest.Bottom, dest.Width, -dest.Height);
            }
            if (source.X < 0)
                source.X += texture.Bitmap.Width;
            if (source.Y < 0)
                source.Y += texture.Bitmap.Height;
            // libgdiplus draws the whole image when given a source rectangle, so the source is cut
            // out first.
            source.Intersect(new Rectangle(0, 0, texture.Bitmap.Width, texture.Bitmap.Height));
            if (source.Width <= 0 || source.Height <= 0)
                return;
            using (Bitmap part = texture.Bitmap.Clone(source, PixelFormat.Format32bppArgb))
                graphics.DrawImage(part, new[] { new Point(dest.Left, dest.Top), new Point(dest.Right, dest.Top), new Point(dest.Left, dest.Bottom) });
        }

        /// <summary>
        /// Fills the rectangle, blending by the colour's alpha.
        /// </summary>
        public void Draw2DRectangle(Recti rect, Color color)
        {
            using (var brush = new SolidBrush(System.Drawing.Color.FromArgb((int)color.ARGB)))
                graphics.FillRectangle(brush, rect.UpperLeftCorner.X, rect.UpperLeftCorner.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// Loads the image file once and keeps it under its path, written with either slash;
        /// null when the file is missing.
        /// </summary>
        public Texture GetTexture(string path)
        {
            string key = path.Replace('\\', '/');
            Texture texture;
            if (cache.TryGetValue(key, out texture))
                return texture;
            if (!File.Exists(key))
                return null;
            using (var loaded = System.Drawing.Image.FromFile(key))
                texture = new Texture(Texture.Copy(loaded));
            cache[key] = texture;
            return texture;
        }

        /// <summary>
        /// Always a new texture, even under a name already used.
        /// </summary>
        public Texture AddTexture(Dimension2Di size, string name, ColorFormat format)
        {
            // Name and format are ignored in this stub: the texture is always 32-bit ARGB and is
            // not kept, so GetTexture(name) does not find it; Irrlicht keeps an added texture
            // under its name.
            return new Texture(new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb));
        }

        public Texture AddTexture(string name, Image image)
        {
            // Here too the name is not kept, unlike Irrlicht, where GetTexture finds the added
            // texture by that name.
            return new Texture(Texture.Copy(image.Bitmap));
        }

        public void RemoveTexture(Texture texture)
        {
            foreach (var entry in new List<KeyValuePair<string, Texture>>(cache))
                if (entry.Value == texture)
                    cache.Remove(entry.Key);
        }

        public void RemoveAllTextures()
        {
            cache.Clear();
        }

        /// <summary>
        /// The last frame shown.
        /// </summary>
        public Image CreateScreenShot()
        {
            return new Image(Texture.Copy(front));
        }

        /// <summary>
        /// The current camera's matrices; World is the node being drawn, else the identity.
        /// </summary>
        public Matrix GetTransform(TransformationState state)
        {
            CameraSceneNode camera = device.SceneManager.ActiveCamera;
            if (state == TransformationState.World)
                return device.SceneManager.World ?? new Matrix();
            if (camera == null)
                return new Matrix();
            return state == TransformationState.View ? camera.ViewMatrix : camera.ProjectionMatrix;
        }
    }

    public delegate void SetConstantsHandler(MaterialRendererServices services, int userData);

    /// <summary>
    /// Shader materials: the files are read and a new material type handed out; there is no GPU,
    /// so nothing is compiled. The scene raises OnSetConstants for each visible node of such a
    /// material when it draws.
    /// </summary>
    public class GPUProgrammingServices
    {
        internal List<MaterialType> Materials = new List<MaterialType>();
        internal MaterialRendererServices Services = new MaterialRendererServices();

        public event SetConstantsHandler OnSetConstants;

        public MaterialType AddHighLevelShaderMaterialFromFiles(string vertexShaderProgramFileName, string vertexShaderEntryPointName, VertexShaderType vsCompileTarget,
            string pixelShaderProgramFileName, string pixelShaderEntryPointName, PixelShaderType psCompileTarget, MaterialType baseMaterial)
        {
            File.ReadAllText(vertexShaderProgramFileName);
            File.ReadAllText(pixelShaderProgramFileName);
            var type = (MaterialType)(100 + Materials.Count);
            Materials.Add(type);
            return type;
        }

        internal void SetConstants()
        {
            if (OnSetConstants != null)
                OnSetConstants(Services, 0);
        }
    }

    /// <summary>
    /// Keeps the constants a shader material is given, by name.
    /// </summary>
    public class MaterialRendererServices
    {
        List<string> names = new List<string>();
        internal Dictionary<string, float[]> Constants = new Dictionary<string, float[]>();

        public int GetVertexShaderConstantID(string name) { return Id(name); }
        public int GetPixelShaderConstantID(string name) { return Id(name); }
        public bool SetVertexShaderConstant(int id, float[] values) { return Set(id, values); }
        public bool SetPixelShaderConstant(int id, float[] values) { return Set(id, values); }

        /// <summary>
        /// An unknown name gets a new id in this stub; Irrlicht gives -1 for a name the shader does
        /// not use.
        /// </summary>
        int Id(string name)
        {
            if (!names.Contains(name))
                names.Add(name);
            return names.IndexOf(name);
        }

        bool Set(int id, float[] values)
        {
            Constants[names[id]] = (float[])values.Clone();
            return true;
        }
    }
}
