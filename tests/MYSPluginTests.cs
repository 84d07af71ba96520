/*
 * Exercises the MYSPlugin library inside a running game. Each test writes a field script that
 * first loads the plug-in DLL from the test's base directory, then starts the field, drives frames
 * and input, and checks globals, plug-in state or screen pixels. Private state is read by
 * reflection: a plug-in's scene node, a material's texture matrices, and the shader constants set
 * through the GPU services. The tests cover floating text, the dialog queue, the grid shader,
 * script helpers for grids and picking, and video playback timed against the engine clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;
using Iso;
using Xunit;

namespace IsoTests
{
    public class MYSPluginTests
    {
        /// <summary>
        /// Finds non-public instance members. Field adds Public, so either kind is found.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Uses an absolute path, so the script finds the DLL wherever the game folder is.
        /// </summary>
        static string LoadPlugin { get { return "LoadPlugin('mys', '" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MYSPlugin.dll") + "')\n"; } }

        static object Global(string name) { return Engine.globalVariables[name]; }

        /// <summary>
        /// Looks the field up on the runtime type of o. A wrong name gives a null FieldInfo, and
        /// GetValue then throws.
        /// </summary>
        static object Field(object o, string name) { return o.GetType().GetField(name, Hidden | BindingFlags.Public).GetValue(o); }

        /// <summary>
        /// A constant the plug-in handed a shader, as the stand-in keeps it (the only place it shows).
        /// </summary>
        static float[] Constant(string name)
        {
            GPUProgrammingServices gpu = Engine.device.VideoDriver.GPUProgrammingServices;
            // Goes through the services' Services field to its Constants dictionary, keyed by
            // shader constant name. An unknown name throws KeyNotFoundException.
            return ((Dictionary<string, float[]>)Field(Field(gpu, "Services"), "Constants"))[name];
        }

        static void Png(GameFolder game, string file, System.Drawing.Color color)
        {
            // Creates the target folders first, then saves a 64 × 64 bitmap cleared to the given
            // colour.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game.Root, file)));
            using (var b = new System.Drawing.Bitmap(64, 64))
            {
                using (var g = System.Drawing.Graphics.FromImage(b))
                    g.Clear(color);
                b.Save(Path.Combine(game.Root, file));
            }
        }

        [Fact]
        public void OverTextSinksTenUnitsOverTwoSecondsThenRemovesItself()
        {
            using (var game = new IsoGame())
            {
                // Two calls check that names count up: the first text is OT0, the second OT1.
                game.Field("field", LoadPlugin + "OverText('hit', Vector3(0, 0, 5))\nOverText('again', Vector3(0, 0, 5))");
                var scene = game.Start("field");
                ICustomPlugin text = scene.plugins["OT0"];
                // Reads the position live from the plug-in's private scene node.
                Func<Vector3Df> position = () => ((SceneNode)Field(text, "sceneNode")).Position;

                Assert.Equal(new[] { "OT0", "OT1" }, scene.plugins.Keys);
                // The text does no plug-in drawing, so its draw order is Off.
                Assert.Equal(PluginDrawOrder.Off, text.GetDrawOrder());
                // The text starts about 10 units above the given point and keeps Z at 5. After 1 s
                // it is near 5. After 2.1 s it is near 0 and both entries have removed themselves.
                Assert.InRange(position().Y, 9.8f, 10f);
                Assert.Equal(5f, position().Z);
                game.Run(1000);
                Assert.InRange(position().Y, 4f, 6f);
                game.Run(1100);
                Assert.InRange(position().Y, 0f, 0.3f);
                Assert.Empty(scene.plugins);
            }
        }

        [Fact]
        public void ReturnClosesTheFrontDialogDrawnAfterTheUIAndRunsItsOnClose()
        {
            using (var game = new IsoGame())
            {
                // Solid icons make (110,520) tell which dialog is in front: red for A, blue for B.
                Png(game, "data/ui/textIcons/red.png", System.Drawing.Color.Red);
                Png(game, "data/ui/textIcons/blue.png", System.Drawing.Color.Blue);
                game.Field("field", LoadPlugin + @"
                    AddDialogManager()
                    AddRect('r', 60, 450, 200, 140)
                    Say('A', 'red', 'first', 'field.A')
                    Say('B', 'blue', 'second', 'field.B')
                    closed = ''
                    function field.A() closed = closed .. 'A' SetGlobalVariable('closed', closed) end
                    function field.B()
                        closed = closed .. 'B' SetGlobalVariable('closed', closed)
                        FadeIn(60000)
                        TimedSay('C', 'red', 'third', GetCurrentTime(), 'field.C')
                    end
                    function field.C() closed = closed .. 'C' SetGlobalVariable('closed', closed) end");
                game.Start("field");
                Assert.Equal(System.Drawing.Color.Red.ToArgb(), IsoGame.Pixel(110, 520).ToArgb());

                // Two frames after Return, A is closed, its function has run, and B's blue icon is
                // in front.
                Window.Key(Keys.Return, true);
                game.Frame();
                game.Frame();
                Assert.Equal("A", Global("closed"));
                Assert.Equal(System.Drawing.Color.Blue.ToArgb(), IsoGame.Pixel(110, 520).ToArgb());

                // Return is released and pressed again to close B.
                Window.Key(Keys.Return, false);
                game.Frame();
                Window.Key(Keys.Return, true);
                game.Frame();
                Window.Key(Keys.Return, false);
                Assert.Equal("AB", Global("closed"));

                // B's function starts a 60 s fade and a timed dialog C due now. 50 ms later,
                // (110,520) reads red 0 to 4 under the fade, even though C's icon is red.
                game.Run(50);
                Assert.InRange(IsoGame.Pixel(110, 520).R, 0, 4);
                Window.Key(Keys.Return, true);
                game.Frame();
                // Return still reaches C under the fade and runs field.C.
                Assert.Equal("ABC", Global("closed"));
            }
        }

        [Fact]
        public void GridDrawHandsItsShaderTheGridPointUnderTheMouse()
        {
            using (var game = new IsoGame())
            {
                string bin = AppDomain.CurrentDomain.BaseDirectory;
                // Copies the real shader and grid image from the build output into the game
                // folder.
                foreach (string file in new[] { "data/shaders/grid.hlsl", "data/spritesheets/battleui/grid.png" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game.Root, file)));
                    File.Copy(Path.Combine(bin, file), Path.Combine(game.Root, file));
                }
                game.Field("field", LoadPlugin + @"
                    CamPos(0, 100, -100, 0, 0, 0)
                    BasePlane(2, 2, 0, 0, 0, false)
                    AddCustomPlugin('mys', 'MYSPlugin.GridDraw', 'grid', 10)
                    function field.KeyEvent(key) RemoveCustomPlugin('grid') end");
                game.Start("field");
                Assert.Equal(PluginDrawOrder.Off, game.Scene.plugins["grid"].GetDrawOrder());

                // Screen point of (70, 0.1, 20) on the plane. The mouse constant must come back as
                // about (70, 1.1, 20), one unit higher in Y.
                Vector2Di inside = Iso.Utility.PointToScreenI(new Vector3Df(70, 0.1f, 20));
                Window.MouseMove(inside.X, inside.Y);
                game.Frame();
                float[] mouse = Constant("xMousePos");
                Assert.InRange(mouse[0], 69f, 71f);
                Assert.InRange(mouse[1], 1.09f, 1.11f);
                Assert.InRange(mouse[2], 19f, 21f);

                float[] vp = Constant("xViewProjection");
                // The matrix given to the shader must match projection × view in its first 12
                // entries. Its last four must hold that product applied to (0, 0.1, 0, 1). All are
                // compared to 3 decimals.
                float[] pv = (Engine.camera.ProjectionMatrix * Engine.camera.ViewMatrix).ToArray();
                float[] origin = { 0, 0.1f, 0, 1 };
                (Engine.camera.ProjectionMatrix * Engine.camera.ViewMatrix).MultiplyWith1x4Matrix(origin);
                for (int i = 0; i < 16; i++)
                    Assert.Equal(i < 12 ? pv[i] : origin[i - 12], vp[i], 3);

                // At X 120 the mouse is off the grid, and the constant becomes (999, 1, 999).
                Vector2Di outside = Iso.Utility.PointToScreenI(new Vector3Df(120, 0.1f, 0));
                Window.MouseMove(outside.X, outside.Y);
                game.Frame();
                Assert.Equal(new[] { 999f, 1f, 999f }, Constant("xMousePos"));

                // Space runs field.KeyEvent, which removes the grid. Moving back inside no longer
                // updates the constant, so it keeps the off-grid value.
                Window.Key(Keys.Space, true);
                Window.MouseMove(inside.X, inside.Y);
                game.Frame();
                Assert.False(game.Scene.plugins.ContainsKey("grid"));
                Assert.Equal(new[] { 999f, 1f, 999f }, Constant("xMousePos"));
            }
        }

        [Fact]
        public void GridAndPickingHelpersWorkFromAScript()
        {
            using (var game = new IsoGame())
            {
                game.SpriteSheet("sheet", 1, 1, 20);
                // Without its .txt the object is not animated, which would set its texture matrix each frame.
                File.Delete(Path.Combine(game.Root, "data/spritesheets/sheet.txt"));
                game.Field("field", LoadPlugin + @"
                    CamPos(0, 100, -100, 0, 0, 0)
                    AddObject('o', 'sheet', 10, 10, Vector3(0, 0, 0))
                    SetObjectTextureMatrix('o', 0.5, 0.25, 0.75, 0.125, 0.375, 2, 3)
                    local c = GetCenterCoord(3, 2, 10, 5)
                    SetGlobalVariable('center', c)
                    SetGlobalVariable('quad', GetQuadCoordX(Vector3(27, 0, 14), 10) * 10 + GetQuadCoordY(Vector3(27, 0, 14), 10))
                    SetGlobalVariable('back', GetQuadCoordX(c, 10) * 10 + GetQuadCoordY(c, 10))
                    SetGlobalVariable('distance', GridDistance(1, 1, 4, 5))
                    SetGlobalVariable('sum', SumVector3(Vector3(1, 2, 3), c))
                    function field.MouseEvent(t) SetGlobalVariable('hit', GetMouseIntersect()) end");
                var scene = game.Start("field");

                // GetCenterCoord(3, 2, 10, 5) gives (3 × 10, 5, 2 × 10) = (30, 5, 20).
                Assert.Equal(new Vector3Df(30, 5, 20), Global("center"));
                // Quad coordinates are packed as X × 10 + Y. (27, 0, 14) gives 31, that is X 3 and
                // Y 1. The center (30, 5, 20) maps back to X 3 and Y 2, giving 32.
                Assert.Equal(31.0, Global("quad"));
                Assert.Equal(32.0, Global("back"));
                // From (1,1) to (4,5) is 3 across and 4 along, so the distance is 5.
                Assert.Equal(5.0, Convert.ToDouble(Global("distance")), 5);
                // The sum of (1, 2, 3) and the center (30, 5, 20).
                Assert.Equal(new Vector3Df(31, 7, 23), Global("sum"));
                // Reads the material's private texture matrices. The first must equal a texture
                // transform built from rotation 0.5, centre (0.25, 0.75), translation (0.125,
                // 0.375) and scale (2, 3).
                var matrices = (Matrix[])Field(scene.objects["o"].sceneNode.GetMaterial(0), "TextureMatrices");
                Assert.Equal(Matrix.Identity.BuildTextureTransform(0.5f, new Vector2Df(0.25f, 0.75f), new Vector2Df(0.125f, 0.375f), new Vector2Df(2, 3)).ToArray(), matrices[0].ToArray());

                Vector2Di pixel = Iso.Utility.PointToScreenI(new Vector3Df(30, 0, 20));
                // MouseMove fires field.MouseEvent, which stores the ground point under the
                // cursor. At the screen point of (30, 0, 20), that point lies within a unit of it.
                Window.MouseMove(pixel.X, pixel.Y);
                var hit = (Vector3Df)Global("hit");
                Assert.InRange(hit.X, 29f, 31f);
                Assert.InRange(hit.Y, -0.01f, 0.01f);
                Assert.InRange(hit.Z, 19f, 21f);
                // At (400,0), the top edge, nothing is hit and the global becomes null.
                Window.MouseMove(400, 0);
                Assert.Null(Global("hit"));
            }
        }

        [Fact]
        public void PlayVideoDrawsTheFramesInTimeThenCallsOnEnd()
        {
            using (var game = new IsoGame())
            {
                Directory.CreateDirectory(Path.Combine(game.Root, "data/fmv"));
                // ffmpeg must be on the path. It writes a 0.5 s, 10 fps, 64 × 48 clip whose
                // brightness rises with each of its five frames.
                var info = new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i nullsrc=s=64x48:r=10,geq=lum=40+40*N:cb=128:cr=128 -t 0.5 -pix_fmt yuv420p data/fmv/clip.mp4") { UseShellExecute = false };
                using (Process ffmpeg = Process.Start(info))
                    ffmpeg.WaitForExit();
                game.Field("field", LoadPlugin + "function field.Ended() SetGlobalVariable('ended', GetCurrentTime()) end\nfunction field.KeyEvent(k) PlayVideo('clip.mp4', 'field.Ended') end");
                game.Start("field");
                Window.Key(Keys.Space, true);
                game.Frame();
                var operations = Engine.timeline.operations;
                // The newest timeline entry is taken as the clip's end, 500 ms after playback
                // began, so subtracting 500 gives the start time.
                int start = (int)((Timed.TimedOperation)operations[operations.Count - 1]).timecode - 500;

                // Frame k is due strictly after start + 100 k: each check draws every frame due, none early.
                int shown = -1;
                var clock = Stopwatch.StartNew();
                // Loops until field.Ended has stored its time, with a 3 s limit.
                while (!Engine.globalVariables.ContainsKey("ended") && clock.ElapsedMilliseconds < 3000)
                {
                    int before = (int)Engine.currentTime;
                    game.Frame();
                    // Turns the green level at screen centre back into a frame index. For example,
                    // green 121 gives (121 − 27) / 46.75 ≈ 2.01, which is frame 2.
                    int frame = (int)Math.Round((IsoGame.Pixel(400, 300).G - 27) / 46.75);
                    // The lower bound says frames never go back and every frame due before this
                    // Frame began must show, capped at 4. The upper bound says no frame due after
                    // the Frame ended may show. For example, before = start + 250 needs frame ≥
                    // floor(249 / 100) = 2.
                    Assert.InRange(frame, Math.Max(shown, Math.Min(4, (int)Math.Floor((before - start - 1) / 100.0))), ((int)Engine.currentTime - start + 1) / 100);
                    // A frame that began after the clip's 500 ms must find the end callback
                    // already run.
                    Assert.True(before <= start + 500 || Engine.globalVariables.ContainsKey("ended"));
                    shown = frame;
                }
                // The last frame, 4, was shown, and the end callback ran after the clip's end.
                Assert.Equal(4, shown);
                Assert.True(Convert.ToDouble(Global("ended")) > start + 500);
            }
        }
    }
}
