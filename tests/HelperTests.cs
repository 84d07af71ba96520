/*
 * Checks that the helpers of Iso.Utility and Iso.Common.Utility give the same results. The pure
 * number helpers are called directly. The helpers that need the device run inside an IsoGame,
 * which makes a temporary game folder the working folder and starts the engine. Each theory runs
 * once per library; UseCommon points Iso.Common's engine fields at the IsoGame device before the
 * variant is picked. Pixels reads textures back as ARGB ints so they can be compared with
 * System.Drawing colours.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;
using Xunit;
using Color = System.Drawing.Color;
using Texture = IrrlichtLime.Video.Texture;

namespace IsoTests
{
    public class HelperTests
    {
        /// <summary>
        /// Iso.Common's helpers draw on the same device, with data/ as the base data folder, as
        /// Iso.Core's start sets them.
        /// </summary>
        static bool UseCommon(bool common)
        {
            // Iso.Common keeps its own static engine fields, so they must be set to the device
            // IsoGame created before any Iso.Common helper that draws or loads is called.
            Iso.Common.Engine.device = Iso.Engine.device;
            Iso.Common.Engine.baseData = "data/";
            // The flag is returned unchanged so the call can sit inside the first conditional that
            // picks a helper. The fields are then set for both variants, before either helper
            // runs.
            return common;
        }

        static int[] Pixels(Texture texture)
        {
            // One int per pixel: Marshal.Copy reads Width*Height 32-bit values from the locked
            // level, so the level is read as tightly packed ARGB rows.
            var pixels = new int[texture.Size.Width * texture.Size.Height];
            texture.Painter.Lock(TextureLockMode.ReadOnly);
            Marshal.Copy(texture.Painter.MipMapLevelData, pixels, 0, pixels.Length);
            texture.Painter.Unlock();
            return pixels;
        }

        /// <summary>
        /// Worked cases: 370 in [0,360) loses one 360 to give 10; -30 gains 360 to give 330; -370
        /// gains 720 to give 350; 5 is below [10,20) and gains the span of 10 to give 15. The float
        /// overloads are compared to 3 decimal places.
        /// </summary>
        [Theory]
        [InlineData(370, 0, 360, 10)]
        [InlineData(5, 10, 20, 15)]
        [InlineData(-30, 0, 360, 330)]
        [InlineData(-370, 0, 360, 350)]
        public void WrapMapsIntoTheRange(int value, int min, int max, int wrapped)
        {
            Assert.Equal(wrapped, Iso.Utility.Wrap(value, min, max));
            Assert.Equal(wrapped, Iso.Common.Utility.Wrap(value, min, max));
            Assert.Equal(wrapped, Iso.Utility.Wrap((float)value, min, max), 3);
            Assert.Equal(wrapped, Iso.Common.Utility.Wrap((float)value, min, max), 3);
        }

        [Fact]
        public void NumberHelpersOfIso()
        {
            Assert.Equal(new[] { 0, 5, 10 }, new[] { Iso.Utility.Clamp(-3, 0, 10), Iso.Utility.Clamp(5, 0, 10), Iso.Utility.Clamp(12, 0, 10) });
            // 0 to 10 at 0.55 is 5.5, and the int overload is expected to give 5, so the fraction
            // is dropped.
            Assert.Equal(5, Iso.Utility.Lerp(0, 10, 0.55f));
            Assert.Equal(2.5f, Iso.Utility.Lerp(2f, 4f, 0.25f));
            Assert.Equal(new Vector3Df(5, 15, 0), Iso.Utility.Lerp(new Vector3Df(0, 10, -10), new Vector3Df(10, 20, 10), 0.5f));
            // Each channel goes halfway: 0 and 100 give 50, 100 and 200 give 150, 200 and 0 give
            // 100, 255 and 55 give 155.
            Assert.Equal(new IrrlichtLime.Video.Color(50, 150, 100, 155), Iso.Utility.Lerp(new IrrlichtLime.Video.Color(0, 100, 200, 255), new IrrlichtLime.Video.Color(100, 200, 0, 55), 0.5f));
            Assert.Equal(Math.PI, Iso.Utility.ToRadians(180f), 5);
            Assert.Equal(90f, Iso.Utility.ToDegrees(Math.PI / 2), 4);
            // The expected values are the angle between +X and the direction from the first point
            // to the second. (0,0,5) gives π/2, (-3,0,0) gives π, and (3,4,0) of length 5 gives
            // acos(3/5).
            Assert.Equal(Math.PI / 2, Iso.Utility.AngleBetweenToPoints(new Vector3Df(1, 0, 0), new Vector3Df(1, 0, 5)), 5);
            Assert.Equal(Math.PI, Iso.Utility.AngleBetweenToPoints(new Vector3Df(1, 0, 0), new Vector3Df(-2, 0, 0)), 5);
            Assert.Equal(Math.Acos(0.6), Iso.Utility.AngleBetweenToPoints(new Vector3Df(0, 0, 0), new Vector3Df(3, 4, 0)), 5);
            // Sectors start at multiples of 45: 44.9 is still N and 45 is NE, 100 is E, 180 is S,
            // 359 is NW, and both -1 and 360 give N.
            Assert.Equal("N N NE E S NW N", string.Join(" ", Array.ConvertAll(new[] { -1f, 44.9f, 45f, 100f, 180f, 359f, 360f }, a => Iso.Utility.GetRotation(a).ToString())));
            var diamond = new[] { new Vector2Df(0, -1), new Vector2Df(1, 0), new Vector2Df(0, 1), new Vector2Df(-1, 0) };
            // The diamond holds the points with |x| + |y| < 1. The origin and (-0.5,0) are inside.
            // (0.9,0.9) sums to 1.8, and (-2,0) and (0,1.5) lie beyond a vertex, so all three are
            // outside.
            Assert.Equal("True True False False False", string.Join(" ", Array.ConvertAll(new[] { new Vector2Df(0, 0), new Vector2Df(-0.5f, 0), new Vector2Df(-2, 0), new Vector2Df(0.9f, 0.9f), new Vector2Df(0, 1.5f) }, p => Iso.Utility.PointInPolygon(diamond, p).ToString())));
            Assert.False(Iso.Utility.PointInPolygon(new Vector2Df[0], new Vector2Df(0, 0)));
        }

        [Fact]
        public void NumberHelpersOfIsoCommon()
        {
            // The same cases as NumberHelpersOfIso, run against Iso.Common.Utility; a change to
            // one library's expected values must be made in both tests.
            Assert.Equal(new[] { 0, 5, 10 }, new[] { Iso.Common.Utility.Clamp(-3, 0, 10), Iso.Common.Utility.Clamp(5, 0, 10), Iso.Common.Utility.Clamp(12, 0, 10) });
            Assert.Equal(5, Iso.Common.Utility.Lerp(0, 10, 0.55f));
            Assert.Equal(2.5f, Iso.Common.Utility.Lerp(2f, 4f, 0.25f));
            Assert.Equal(new Vector3Df(5, 15, 0), Iso.Common.Utility.Lerp(new Vector3Df(0, 10, -10), new Vector3Df(10, 20, 10), 0.5f));
            Assert.Equal(new IrrlichtLime.Video.Color(50, 150, 100, 155), Iso.Common.Utility.Lerp(new IrrlichtLime.Video.Color(0, 100, 200, 255), new IrrlichtLime.Video.Color(100, 200, 0, 55), 0.5f));
            Assert.Equal(Math.PI, Iso.Common.Utility.ToRadians(180f), 5);
            Assert.Equal(90f, Iso.Common.Utility.ToDegrees(Math.PI / 2), 4);
            Assert.Equal(Math.PI / 2, Iso.Common.Utility.AngleBetweenToPoints(new Vector3Df(1, 0, 0), new Vector3Df(1, 0, 5)), 5);
            Assert.Equal(Math.PI, Iso.Common.Utility.AngleBetweenToPoints(new Vector3Df(1, 0, 0), new Vector3Df(-2, 0, 0)), 5);
            Assert.Equal(Math.Acos(0.6), Iso.Common.Utility.AngleBetweenToPoints(new Vector3Df(0, 0, 0), new Vector3Df(3, 4, 0)), 5);
            Assert.Equal("N N NE E S NW N", string.Join(" ", Array.ConvertAll(new[] { -1f, 44.9f, 45f, 100f, 180f, 359f, 360f }, a => Iso.Common.Utility.GetRotation(a).ToString())));
            var diamond = new[] { new Vector2Df(0, -1), new Vector2Df(1, 0), new Vector2Df(0, 1), new Vector2Df(-1, 0) };
            Assert.Equal("True True False False False", string.Join(" ", Array.ConvertAll(new[] { new Vector2Df(0, 0), new Vector2Df(-0.5f, 0), new Vector2Df(-2, 0), new Vector2Df(0.9f, 0.9f), new Vector2Df(0, 1.5f) }, p => Iso.Common.Utility.PointInPolygon(diamond, p).ToString())));
            Assert.False(Iso.Common.Utility.PointInPolygon(new Vector2Df[0], new Vector2Df(0, 0)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ScreenPercentAndPointToScreenUseTheViewportAndCamera(bool common)
        {
            using (var game = new IsoGame())
            {
                game.Field("field", "CamPos(0, 100, -100, 0, 0, 0)");
                game.Start("field");
                // UseCommon runs in this first selection, so the Iso.Common fields are set before
                // any of the three delegates is called.
                Func<float, float, Vector2Di> percent = UseCommon(common) ? (Func<float, float, Vector2Di>)Iso.Common.Utility.ScreenPercent : Iso.Utility.ScreenPercent;
                Func<Vector3Df, Vector2Df> toScreen = common ? (Func<Vector3Df, Vector2Df>)Iso.Common.Utility.PointToScreen : Iso.Utility.PointToScreen;
                Func<Vector3Df, Vector2Di> toScreenI = common ? (Func<Vector3Df, Vector2Di>)Iso.Common.Utility.PointToScreenI : Iso.Utility.PointToScreenI;

                // 25% and 75% give 256 and 576, which is what a 1024x768 viewport yields.
                Assert.Equal(new Vector2Di(256, 576), percent(25, 75));
                Vector2Df point = toScreen(new Vector3Df(12, 5, 0));
                Assert.Equal(557.99f, point.X, 1);
                Assert.Equal(370.44f, point.Y, 1);
                // The float result 557.99, 370.44 becomes 557, 370, so the int variant drops the
                // fraction rather than rounding.
                Assert.Equal(new Vector2Di(557, 370), toScreenI(new Vector3Df(12, 5, 0)));
            }
        }

        [Fact]
        public void DrawNinePatchDrawsTheWholeBottomEdgeOfAWideRect()
        {
            using (var game = new IsoGame())
            {
                // The wide rect spans y 100 to 164, so y 150 lies inside it, near its bottom.
                game.Field("field", "AddRect('wide', 100, 100, 300, 64)\nAddRect('tall', 500, 100, 200, 150)");
                game.Start("field");
                // Called only to point Iso.Common at the device for the direct DrawNinePatch call
                // below; the returned flag is ignored.
                UseCommon(true);
                int edge = Color.FromArgb(28, 40, 73).ToArgb();

                foreach (int x in new[] { 133, 250, 367 })
                {
                    // Pixel reads a screenshot of the last frame, so these samples show what the
                    // script's rects drew in the frame stepped by Start.
                    Assert.Equal(edge, IsoGame.Pixel(x, 110).ToArgb());
                    Assert.Equal(edge, IsoGame.Pixel(x, 150).ToArgb());
                }
                // The centre of the tall rect (500..700, 100..250) is sampled to check the fill
                // colour.
                Assert.Equal(Color.FromArgb(232, 227, 215).ToArgb(), IsoGame.Pixel(600, 175).ToArgb());

                // DrawNinePatch is drawn between BeginScene and EndScene, so the screenshot sees
                // it. Its rect is 300 by 64 like the wide one, and y 350 sits 14 pixels above its
                // bottom, at the same depth as y 150 above.
                Iso.Engine.device.VideoDriver.BeginScene();
                Iso.Common.Utility.DrawNinePatch(new Recti(100, 300, 400, 364));
                Iso.Engine.device.VideoDriver.EndScene();
                foreach (int x in new[] { 133, 250, 367 })
                    Assert.Equal(edge, IsoGame.Pixel(x, 350).ToArgb());
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RenderTextAndBitmapToTextureMakeARGBTextures(bool common)
        {
            using (var game = new IsoGame())
            {
                var renderText = UseCommon(common) ? (Func<string, int, int, Font, Brush, StringAlignment, Texture>)Iso.Common.Utility.RenderText : Iso.Utility.RenderText;
                var toTexture = common ? (Func<Bitmap, Texture>)Iso.Common.Utility.BitmapToTexture : Iso.Utility.BitmapToTexture;

                // StringAlignment.Far puts the glyph at the right, so every pixel in the left 30
                // columns of the 60-wide texture must stay 0, meaning fully transparent.
                Texture text = renderText("I", 60, 40, new Font("Helvetica", 20), Brushes.Red, StringAlignment.Far);
                Assert.Equal(new Dimension2Di(60, 40), text.Size);
                int[] pixels = Pixels(text);
                Assert.Contains(Color.Red.ToArgb(), pixels);
                for (int i = 0; i < pixels.Length; i++)
                    if (i % 60 < 30)
                        Assert.Equal(0, pixels[i]);

                using (var bitmap = new Bitmap(2, 2))
                {
                    // Pixel (0,1) is never set and stays 0. Row-major order gives (0,0), (1,0),
                    // (0,1), (1,1), and the half-alpha pixel is expected back with its colour
                    // unchanged.
                    bitmap.SetPixel(0, 0, Color.FromArgb(128, 10, 20, 30));
                    bitmap.SetPixel(1, 0, Color.Red);
                    bitmap.SetPixel(1, 1, Color.Blue);
                    Assert.Equal(new[] { Color.FromArgb(128, 10, 20, 30).ToArgb(), Color.Red.ToArgb(), 0, Color.Blue.ToArgb() }, Pixels(toTexture(bitmap)));
                }
                Assert.Null(toTexture(null));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateQuadMeshCoversTheQuadBetweenItsCorners(bool common)
        {
            using (var game = new IsoGame())
            {
                // The quad lies in the plane z = 50, over x -10..10 and y 0..20. Each probe is a
                // ray along +Z from z 0 to 100 at the given x, y.
                var corners = new[] { new Vector3Df(-10, 0, 50), new Vector3Df(10, 20, 50) };
                Mesh mesh = UseCommon(common) ? Iso.Common.Utility.CreateQuadMesh(corners[0], corners[1]) : Iso.Utility.CreateQuadMesh(corners[0], corners[1]);
                SceneManager scene = Iso.Engine.device.SceneManager;
                TriangleSelector selector = scene.CreateTriangleSelector(mesh, scene.AddMeshSceneNode(mesh));
                Func<float, float, bool> hits = (x, y) =>
                {
                    Vector3Df point;
                    Triangle3Df triangle;
                    SceneNode node;
                    return scene.SceneCollisionManager.GetCollisionPoint(new Line3Df(new Vector3Df(x, y, 0), new Vector3Df(x, y, 100)), selector, out point, out triangle, out node);
                };

                Assert.True(hits(-9, 1) && hits(9, 1) && hits(-9, 19) && hits(9, 19) && hits(0, 10));
                // Each probe lies one unit beyond an edge, so a quad any larger than its corners
                // fails here.
                Assert.False(hits(11, 10) || hits(0, 21) || hits(0, -1));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PreloadGraphicsKeepsTheNinePatchTexturesLoaded(bool common)
        {
            using (var game = new IsoGame())
            {
                // The Iso.Common variant moves its base folder to core/ and copies the four
                // nine-patch images there; the Iso variant uses data/ui as IsoGame prepared it.
                string ui = (UseCommon(common) ? Iso.Common.Engine.baseData = "core/" : "data/") + "ui/";
                Directory.CreateDirectory(ui);
                for (int i = 0; i < 4 && common; i++)
                    File.Copy("data/ui/ninepatch" + i + ".png", ui + "ninepatch" + i + ".png");
                // This clears what the IsoGame constructor preloaded, so textures found afterwards
                // come from the PreloadGraphics call under test.
                Iso.Engine.device.VideoDriver.RemoveAllTextures();

                (common ? (Action)Iso.Common.Utility.PreloadGraphics : Iso.Utility.PreloadGraphics)();
                // With the files deleted, GetTexture cannot load them from disk, so each non-null
                // result must be a texture PreloadGraphics kept loaded.
                for (int i = 0; i < 4; i++)
                    File.Delete(ui + "ninepatch" + i + ".png");
                for (int i = 0; i < 4; i++)
                    Assert.NotNull(Iso.Engine.device.VideoDriver.GetTexture(ui + "ninepatch" + i + ".png"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetFileLinesReadsLinesAndOnErrorShowsAMessageAndClosesTheDevice(bool common)
        {
            using (var game = new IsoGame())
            {
                var getFileLines = UseCommon(common) ? (Func<string, string[]>)Iso.Common.Utility.GetFileLines : Iso.Utility.GetFileLines;
                game.Write("lines.txt", "a\nb");
                Assert.Equal(new[] { "a", "b" }, getFileLines("lines.txt"));

                string message = null;
                // The failed read shows a modal message box. This WinForms timer ticks on the UI
                // thread while that box runs its message loop. It finds the box by its form type
                // name, reads the text through reflection on a private field, and closes the box,
                // so getFileLines can return.
                var timer = new Timer { Interval = 20 };
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms)
                        if (form.GetType().Name == "MessageBoxForm")
                        {
                            message = (string)form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                            form.Close();
                            return;
                        }
                };
                timer.Start();
                string[] lines = getFileLines("missing.txt");
                timer.Dispose();

                Assert.Null(lines);
                Assert.StartsWith("Error in reading file: ", message);
                Assert.Contains("missing.txt", message);
                // After the error, the device no longer runs, so the next frame reports the window
                // closed.
                Assert.False(game.Frame());
            }
        }
    }
}
