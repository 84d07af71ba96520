/*
 * Helpers and field-level tests for the isometric engine. Play.Start writes the hero sheet, any
 * collision files and the field script, with a Lua prelude placed in front of the script, and then
 * starts the "demo" field. Later steps drive the game by key or mouse input and by frames. They
 * read results back through Play.N, which reads globals set by the prelude's count and by the
 * scripts. Play.Run runs more Lua in the live engine between frames. The tests cover loading a
 * field and moving on, triggers, the camera, fades, script utilities and the F9–F12 debug and
 * recording modes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using Xunit;

namespace IsoTests
{
    /// <summary>
    /// Helpers of the Iso field tests: a field "demo" with the player sheet "hero", the camera
    /// set, and a Lua count(name) that counts calls in a global variable.
    /// </summary>
    public static class Play
    {
        /// <summary>
        /// Fixes the camera at (0, 50, -50) looking at the origin. count(k) keeps its tally in a
        /// Lua table and copies it into the global variable k after each call.
        /// </summary>
        const string Prelude = "CamPos(0, 50, -50, 0, 0, 0)\nn = {}\nfunction count(k) n[k] = (n[k] or 0) + 1 SetGlobalVariable(k, n[k]) end\n";

        /// <summary>
        /// The hero sheet is written only when its file is missing. When walk is null, no collision
        /// files are written. When walk is given, the inverse file is written too, empty unless
        /// hole is passed.
        /// </summary>
        public static Iso.Scene Start(IsoGame game, string script, string walk = null, string hole = "")
        {
            if (!File.Exists("data/spritesheets/hero.txt"))
                game.PlayerSheet("hero");
            if (walk != null)
            {
                game.Write("data/field/demo/collisions.txt", walk);
                game.Write("data/field/demo/collisionsInverse.txt", hole);
            }
            game.Field("demo", Prelude + script);
            return game.Start("demo");
        }

        /// <summary>
        /// Returns 0 when the global was never set, so a count that never ran reads as zero.
        /// </summary>
        public static double N(string name)
        {
            object v;
            return Iso.Engine.globalVariables.TryGetValue(name, out v) ? Convert.ToDouble(v) : 0;
        }

        /// <summary>
        /// The Lua text goes to run.lua, which is overwritten on each call, and is run at once in
        /// the engine's Lua state, outside any frame.
        /// </summary>
        public static void Run(string lua)
        {
            File.WriteAllText("run.lua", lua);
            Iso.Engine.lua.DoFile("run.lua");
        }

        /// <summary>
        /// Runs frames, with a 5 ms sleep between them, until done holds, 2 seconds pass or
        /// game.Frame returns false. The final check decides the result, so a time-out returns
        /// false.
        /// </summary>
        public static bool Until(IsoGame game, Func<bool> done)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < 2000 && game.Frame())
                System.Threading.Thread.Sleep(5);
            return done();
        }

        /// <summary>
        /// The key is down for exactly the given number of frames and then released. The tests use
        /// this to count one press no matter how long the key is held.
        /// </summary>
        public static void Hold(IsoGame game, Keys key, int frames = 1)
        {
            Window.Key(key, true);
            for (int i = 0; i < frames; i++)
                game.Frame();
            Window.Key(key, false);
        }

        /// <summary>
        /// Creates the folder if needed and writes a square image of one color, as JPEG for a .jpg
        /// name and as PNG otherwise.
        /// </summary>
        public static void Picture(GameFolder game, string file, System.Drawing.Color color, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game.Root, file)));
            using (var b = new System.Drawing.Bitmap(size, size))
            {
                using (var g = System.Drawing.Graphics.FromImage(b))
                    g.Clear(color);
                b.Save(Path.Combine(game.Root, file), file.EndsWith(".jpg") ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// The sheet cell an object's texture matrix shows.
        /// </summary>
        public static int Cell(Iso.AnimatedSprite s)
        {
            // TextureMatrices is not public, so it is read by reflection from the node's first
            // material.
            var all = (Matrix[])typeof(Material).GetField("TextureMatrices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s.sceneNode.GetMaterial(0));
            float[] m = all[0].ToArray();
            // Entries 8 and 9 of the texture matrix hold its translation, in fractions of the
            // sheet. For example, with sheetWidth 4 and sheetHeight 2, a translation of (0.25,
            // 0.5) gives column 1 and row 1, so the cell is 1 + 1 × 4 = 5.
            return (int)Math.Round(m[8] * s.sheetWidth) + (int)Math.Round(m[9] * s.sheetHeight) * s.sheetWidth;
        }
    }

    /// <summary>
    /// Minimal scene loaded by LoadScene through LoadPlugin. It only counts its Update calls, so a
    /// test can tell the engine switched to it and ran it for a frame.
    /// </summary>
    public class FlowScene : Iso.IScene
    {
        public int frames;
        public void Load() { }
        public void Unload() { }
        public void Update() { frames++; }
        public void Draw() { }
    }

    public class IsoFieldTests
    {
        const string Hero = "AddPlayer('hero', 8, 8, Vector3(0, 0, 0), 20, Vector3(0, 0, 0), 0)\n";
        const string Square = "-10;-10\n10;-10\n10;10\n-10;10";

        [Fact]
        public void FieldLoadsItsFilesRunsItsHandlersAndMovesOn()
        {
            using (var game = new IsoGame())
            {
                // The three pictures are back.png and two numbered planes, each filled red, so the
                // center pixel must show red.
                foreach (string file in new[] { "back.png", "0.png", "1.png" })
                    Play.Picture(game, "data/field/demo/" + file, System.Drawing.Color.Red, 16);
                game.Field("next", "CamPos(0, 50, -50, 0, 0, 0)\n" + Hero + "function next.KeyEvent(k) EndGame() end");
                var scene = Play.Start(game, @"
                    function demo.Update() count('update') end
                    function demo.MouseEvent(t) SetGlobalVariable('mouse', t) end
                    function demo.KeyEvent(k) SetGlobalVariable('key', k) LoadFieldPOS('next', Vector3(4, 0, 5)) end", Square, "0;0\n1;0\n1;1");

                Assert.True(scene.basePlane.Visible && scene.forePlane.Visible);
                Assert.Equal(System.Drawing.Color.Red.ToArgb(), IsoGame.Pixel(8, 8).ToArgb());
                // Square gives 4 collision points and the hole 3 inverse points.
                Assert.Equal(new[] { 4, 3 }, new[] { scene.collisions.Count, scene.collisionsInverse.Count });
                game.Frame();
                // demo.Update has already run once during Start, so one more frame brings the
                // count to 2.
                Assert.Equal(2, Play.N("update"));
                Window.MouseMove(5, 5);
                Assert.Equal(MouseEventType.Move, Iso.Engine.globalVariables["mouse"]);
                Window.Press(Keys.A);
                Assert.Equal(KeyCode.KeyA, Iso.Engine.globalVariables["key"]);

                // LoadFieldPOS was called from KeyEvent, and the swap to "next" shows after the
                // next frame, with the player placed at (4, 0, 5).
                game.Frame();
                Assert.Equal("next", game.Scene.name);
                Assert.Equal(new Vector3Df(4, 0, 5), game.Scene.player.sprite.sceneNode.Position);
                Window.Key(Keys.A, true);
                // In "next", any key calls EndGame, and the frame after that returns false.
                Assert.False(game.Frame());
            }
        }

        [Fact]
        public void LoadFieldAndLoadSceneSwapInTheNextScene()
        {
            using (var game = new IsoGame())
            {
                game.Field("other", "function other.KeyEvent(k) LoadScene('t', 'IsoTests.FlowScene') end");
                // The plugin is loaded from the test assembly's own file, so 'IsoTests.FlowScene'
                // can be found there.
                Play.Start(game, "LoadPlugin('t', '" + typeof(FlowScene).Assembly.Location + "')\nfunction demo.KeyEvent(k) LoadField('other') end");
                Window.Press(Keys.A);
                game.Frame();
                Assert.Equal("other", game.Scene.name);
                Window.Press(Keys.A);
                game.Frame();
                // After the second press, the next frame runs the loaded FlowScene exactly once.
                Assert.Equal(1, ((FlowScene)Iso.Engine.currentScene).frames);
            }
        }

        [Fact]
        public void TriggerCallsItsFunctionWithThePlayersPosition()
        {
            using (var game = new IsoGame())
            {
                Play.Start(game, @"AddPlayer('hero', 8, 8, Vector3(1, 0, 0), 20, Vector3(0, 0, 0), 0)
                    AddTrigger('demo.Hit', Vector3(0, 0, 0), 4, 0)
                    function demo.Hit(p) SetGlobalVariable('x', p.X) end");
                // The player at X 1 is inside the radius-4 trigger at start, and the function
                // receives the player's position.
                Assert.Equal(1, Play.N("x"));
            }
        }

        static double[] Counts()
        {
            // The order is Once, Always, First, Second, Kept, matching the arrays the test
            // compares against.
            return new[] { "Once", "Always", "First", "Second", "Kept" }.Select(Play.N).ToArray();
        }

        [Fact]
        public void TriggerTypesFireOncePerEntryEveryFrameOrOnceAndRemoveTriggerDropsTheMatchingOne()
        {
            using (var game = new IsoGame())
            {
                // Each name gets a counting function and a radius-4 trigger at the origin of the
                // type given in the pair. Kept gets two triggers, of types 1 and 0, and
                // RemoveTrigger drops only the one matching type 1. KeyEvent moves the player to X
                // 3 on the O key and back to 0 on any other key.
                var scene = Play.Start(game, Hero + @"
                    for _, t in ipairs({ {'Once', 0}, {'Always', 1}, {'First', 2}, {'Second', 2}, {'Kept', 1}, {'Kept', 0} }) do
                        demo[t[1]] = function() count(t[1]) end
                        AddTrigger('demo.' .. t[1], Vector3(0, 0, 0), 4, t[2])
                    end
                    RemoveTrigger('demo.Kept', Vector3(0, 0, 0), 4, 1)
                    function demo.KeyEvent(k) MovePlayer(Vector3(k == KeyCode('KeyO') and 3 or 0, 0, 0)) end");
                Assert.Equal(new double[] { 1, 1, 1, 1, 1 }, Counts());
                // Six triggers were added and one was removed. First and Second, of type 2, fired
                // once at start and are gone, which leaves Once, Always and the type-0 Kept.
                Assert.Equal(3, scene.triggers.Count);

                game.Frame();
                game.Frame();
                Window.Press(Keys.O);
                game.Frame();
                Window.Press(Keys.I);
                game.Frame();
                // The expected counts mean the move to X 3 takes the player out of the triggers
                // for a frame. Always counts 1 + 3 = 4, missing one of the four frames, while Once
                // and Kept fire again on re-entry, reaching 2.
                Assert.Equal(new double[] { 2, 4, 1, 1, 2 }, Counts());
            }
        }

        [Fact]
        public void CameraFollowsThePlayerInsideItsLimitsAndPlanesAndSpritesTakeTheScriptsTransform()
        {
            using (var game = new IsoGame())
            {
                var scene = Play.Start(game, @"AddPlayer('hero', 8, 8, Vector3(15, 0, -3), 20, Vector3(0, 0, 0), 0)
                    CamPos(0, 50, -50, 0, 0, 0)
                    CamLimits(-10, -10, 10, 10)
                    CamIso(true, 0, 100, 75)
                    BasePlane(2, 3, 0, 45, 0, false)
                    SpriteRotation(30)
                    AddObject('tree', 'hero', 8, 8, Vector3(0, 0, 0))");

                // The player's X of 15 is clamped to the limit 10 and Z -3 stays. The camera keeps
                // CamPos's (0, 50, -50) offset from that target, which gives (10, 50, -53).
                Assert.Equal(new Vector3Df(10, 50, -53), Iso.Engine.camera.Position);
                Assert.Equal(new Vector3Df(10, 0, -3), Iso.Engine.camera.Target);
                float[] ortho = Iso.Engine.camera.ProjectionMatrix.ToArray();
                // With CamIso's 100 and 75, the orthographic matrix holds 2/100 = 0.02 and 2/75,
                // and entry 11 is 0. Switching the iso mode off in the later CamIso call sets
                // entry 11 to 1.
                Assert.Equal(new[] { 0.02f, 2 / 75f, 0 }, new[] { ortho[0], ortho[5], ortho[11] });
                // BasePlane's 2 and 3 appear as the fore plane's X and Z scale, and 45 appears as
                // the base plane's Y rotation.
                Assert.Equal(new Vector3Df(2, 0, 3), scene.forePlane.Scale);
                Assert.Equal(new Vector3Df(0, 45, 0), scene.basePlane.Rotation);
                // SpriteRotation(30) applies to the player and to objects alike.
                Assert.Equal(30, scene.player.sprite.sceneNode.Rotation.Y);
                Assert.Equal(30, scene.objects["tree"].sceneNode.Rotation.Y);

                Play.Run("CamIso(false, 1, 0, 0)");
                Assert.Equal(1, Iso.Engine.camera.ProjectionMatrix.ToArray()[11]);
            }
        }

        [Fact]
        public void FadeInUncoversTheSceneAndFadeOutCoversIt()
        {
            using (var game = new IsoGame())
            {
                Play.Picture(game, "data/field/demo/back.png", System.Drawing.Color.White, 16);
                // The background is white, so the center pixel's red channel measures how far the
                // fade has gone.
                Play.Start(game, "FadeIn(200)");
                Assert.True(IsoGame.Pixel(8, 8).R < 64);
                game.Run(350);
                Assert.True(IsoGame.Pixel(8, 8).R > 128);

                Play.Run("FadeOut(200)");
                // One frame into FadeOut(200) the scene is still bright. After 350 ms it has
                // darkened past half.
                game.Frame();
                Assert.True(IsoGame.Pixel(8, 8).R > 192);
                game.Run(350);
                Assert.True(IsoGame.Pixel(8, 8).R < 128);
            }
        }

        [Fact]
        public void ScriptUtilitiesWorkFromAScript()
        {
            using (var game = new IsoGame())
            {
                game.Write("in.txt", "a\nb");
                // ReadFile's result is indexed from 0 here: lines[1] is "b", the second line. Call
                // on a missing function must not stop the script, because the globals set after it
                // and the Update function are still checked.
                Play.Start(game, @"
                    SetGlobalVariable('seven', 7)
                    SetGlobalVariable('copy', GetGlobalVariable('seven'))
                    local lines = ReadFile('in.txt')
                    local out = StringArray(3)
                    out[0] = lines[1]
                    out[1] = tostring(Clamp(15, 0, 10))
                    out[2] = tostring(PointInside(Rect(0, 0, 10, 10), Vector2i(5, 5)) and not PointInside(Rect(0, 0, 10, 10), Vector2i(5, 11)))
                    WriteFile('out.txt', out)
                    SetTitle('utilities')
                    SetGlobalVariable('v', Lerp(Vector3(0, 0, 0), Vector3(10, 20, 30), 0.5))
                    SetGlobalVariable('c', Lerp(Color(0, 0, 0, 0), Color(200, 100, 50, 250), 0.5))
                    SetGlobalVariable('n', Lerp(2, 4, 0.25))
                    SetGlobalVariable('v2', Vector2(1.5, 2))
                    SetGlobalVariable('left', MouseEvent('leftdown'))
                    function demo.Other() count('called') end
                    Call('demo.Other')
                    Call('demo.Missing')
                    function demo.Update()
                        if KeyboardDown(KeyCode('space')) then count('space') KeyboardReset() end
                        SetGlobalVariable('mouse', GetMousePos())
                    end");

                Assert.Equal("b\n10\ntrue\n", game.Read("out.txt").Replace("\r", ""));
                Assert.Equal("utilities", Window.Caption);
                Assert.Equal(7, Play.N("copy"));
                // Lerp at 0.5 halves each component: (10, 20, 30) gives (5, 10, 15), and color
                // (200, 100, 50, 250) gives (100, 50, 25, 125). Lerp(2, 4, 0.25) gives 2.5.
                Assert.Equal(new Vector3Df(5, 10, 15), Iso.Engine.globalVariables["v"]);
                Assert.Equal(new Color(100, 50, 25, 125), Iso.Engine.globalVariables["c"]);
                Assert.Equal(2.5, Play.N("n"));
                Assert.Equal(new Vector2Df(1.5f, 2), Iso.Engine.globalVariables["v2"]);
                Assert.Equal(MouseEventType.LeftDown, Iso.Engine.globalVariables["left"]);
                Assert.Equal(1, Play.N("called"));

                // Space stays down for two frames but counts once, because KeyboardReset after the
                // first count clears the key state that KeyboardDown reads.
                Window.Key(Keys.Space, true);
                Window.MouseMove(30, 40);
                game.Frame();
                game.Frame();
                Assert.Equal(1, Play.N("space"));
                Assert.Equal(new Vector2Di(30, 40), Iso.Engine.globalVariables["mouse"]);
            }
        }

        [Fact]
        public void DebugCaptionShowsTheGroundPointUnderTheCursorAndThePlayer()
        {
            using (var game = new IsoGame())
            {
                Play.Start(game, Hero + "CamIso(true, 0, 100, 75)");
                // F12 turns on the debug caption. The caption gives the ground point under the
                // cursor, expected near (25, 0, 26.5) with CamIso(true, 0, 100, 75), and the
                // player's position at the origin.
                Window.MouseMove(768, 192);
                Play.Hold(game, Keys.F12);

                Match m = Regex.Match(Window.Caption, @"^FPS: \d+ SELECT: \((.+), (.+), (.+)\) POS: \(0, 0, 0\)$");
                Assert.True(m.Success, Window.Caption);
                // The coordinates are parsed with InvariantCulture to match the dot-separated
                // numbers in the caption.
                Func<int, float> at = i => float.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
                Assert.InRange(at(1), 24.5, 25.5);
                Assert.InRange(at(2), -0.01, 0.01);
                Assert.InRange(at(3), 26, 27);
            }
        }

        [Fact]
        public void RecordingModesAppendPointsToTheCollisionFilesOneALine()
        {
            using (var game = new IsoGame())
            {
                var scene = Play.Start(game, "AddPlayer('hero', 8, 8, Vector3(1.5, 0, -2), 20, Vector3(0, 0, 0), 0)");
                // This F9, F12, F9 sequence must end in collisions add mode, as the caption
                // confirms.
                Play.Hold(game, Keys.F9);
                Play.Hold(game, Keys.F12);
                Play.Hold(game, Keys.F9);
                Assert.Equal("COLLISIONS ADD MODE", Window.Caption);
                // Each Return press appends the player's X and Z as one point, once per press even
                // when held for two frames. The first point is 1.5;-2, and 3;4 follows after the
                // move.
                Play.Hold(game, Keys.Return, 2);
                Play.Run("MovePlayer(Vector3(3, 0, 4))");
                Play.Hold(game, Keys.Return, 2);
                // F10 switches appending to the inverse file, so the next two presses write 3;4
                // twice.
                Play.Hold(game, Keys.F10);
                Play.Hold(game, Keys.Return, 2);
                Play.Hold(game, Keys.Return, 2);

                Assert.Equal("1.5;-2\n3;4", game.Read("data/field/demo/collisions.txt"));
                Assert.Equal("3;4\n3;4", game.Read("data/field/demo/collisionsInverse.txt"));
                Assert.Equal(new[] { 2, 2 }, new[] { scene.collisions.Count, scene.collisionsInverse.Count });
                Assert.Equal(new Vector2Df(3, 4), scene.collisions[1]);
                // The scene's lists grow with the files, and restarting demo reads the two inverse
                // points back from disk.
                Assert.Equal(2, game.Start("demo").collisionsInverse.Count);
            }
        }

        [Fact]
        public void ObjectMoveModeStepsThroughObjectsAndMovesTheChosenOne()
        {
            using (var game = new IsoGame())
            {
                var scene = Play.Start(game, "AddObject('a', 'hero', 8, 8, Vector3(0, 0, 0))\nAddObject('b', 'hero', 8, 8, Vector3(5, 0, 5))");
                Play.Hold(game, Keys.F12);
                // With only objects and no player, the debug caption shows FPS and, optionally, a
                // SELECT point.
                Assert.Matches(@"^FPS: \d+( SELECT: \(.+\))?$", Window.Caption);
                Play.Hold(game, Keys.F11);
                Assert.Equal("SPRITE MOVE: a POS: (0, 0, 0)", Window.Caption);
                // Each key is held for two frames. The keys before Tab leave 'a' at (-1, -1, -1),
                // Tab steps the selection to 'b', and the rest leave 'b' one unit up on each axis
                // from (5, 0, 5).
                foreach (Keys key in new[] { Keys.PageDown, Keys.End, Keys.Delete, Keys.Tab, Keys.PageUp, Keys.PageUp, Keys.Home, Keys.Insert, Keys.Q })
                    Play.Hold(game, key, 2);

                Assert.Equal(new Vector3Df(-1, -1, -1), scene.objects["a"].sceneNode.Position);
                Assert.Equal("SPRITE MOVE: b POS: (6, 1, 6)", Window.Caption);
            }
        }
    }
}
