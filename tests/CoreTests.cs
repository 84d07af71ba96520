/*
 * Tests Iso.Core end to end by writing Lua fields, images and sprite sheets into a game folder,
 * starting the engine as Program.Main does, and stepping its frame loop by hand. CoreGame does the
 * shared engine setup in its constructor and undoes it in Dispose, since Engine keeps its state in
 * static fields that every test reuses. Scripts report back through Count, which mirrors a Lua
 * counter into Engine.globalVariables for G to read. Drawing is checked through screenshots of the
 * last frame shown, and sprite cells and scene membership through private IrrlichtLime fields read
 * by reflection. Input goes through Window, and most asserts read their result straight after
 * Window.Press or MouseMove, without stepping a frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using Iso.Common;
using Iso.Core;
using Xunit;
using static IsoTests.CoreGame;
using Keys = System.Windows.Forms.Keys;
using DColor = System.Drawing.Color;

namespace IsoTests
{
    /// <summary>
    /// Iso.Core started with the steps of Iso.Core.Program.Main, its frame loop stepped by the
    /// test; sheets "hero" (PlayerSheet) and "box" (4 cells, 25 ms) are written.
    /// </summary>
    public class CoreGame : GameFolder
    {
        /// <summary>
        /// Non-public instance fields, for reading Material.TextureMatrices and SceneManager.Nodes
        /// by reflection.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Runs the start-up steps in Main's order; config.cfg gives the window size on its first
        /// line, then anti-aliasing and fullscreen on lines two and three.
        /// </summary>
        public CoreGame()
        {
            Engine.baseData = "data/";
            string[] lines = Utility.GetFileLines("config.cfg");
            // The size is WIDTHxHEIGHT: '640x480' splits into 640 and 480; a line without an 'x'
            // fails on resolution[1].
            string[] resolution = lines[0].Split('x');
            Engine.device = IrrlichtDevice.CreateDevice(new IrrlichtCreationParameters()
            {
                WindowSize = new Dimension2Di(int.Parse(resolution[0]), int.Parse(resolution[1])),
                DriverType = DriverType.Direct3D9,
                AntiAliasing = byte.Parse(lines[1]),
                Fullscreen = bool.Parse(lines[2]),
                BitsPerPixel = 32
            });
            Engine.soundEngine = new IrrKlang.ISoundEngine();
            // Muted so test runs stay silent; the sound test checks that MainVolume changes this
            // value.
            Engine.soundEngine.SoundVolume = 0;
            Engine.sounds = new Dictionary<string, IrrKlang.ISound>();
            Engine.lua = new LuaInterface.Lua();
            Engine.globalVariables = new Dictionary<string, object>();
            Keyboard.Reset();
            Keyboard.Register(Engine.device);
            LuaHook.Register();
            Utility.PreloadGraphics();
            Engine.timeline = new Timed.Timeline();
            // Both cleared because Engine's fields outlive a test: otherwise the first Frame could
            // unload or load a scene left by an earlier test.
            Engine.currentScene = Engine.nextScene = null;
            // then starts at the current timer time, as Frame leaves it after every frame.
            Engine.then = Engine.device.Timer.Time;
            PlayerSheet("hero");
            // Box: 4 cells in one row at 25 ms a cell. Each animation string gives a name, first
            // cell, last cell and whether it loops, as the tests rely on: 'once' stops on cell 3,
            // and 'loop' cycles cells 0 and 1.
            SpriteSheet("box", 4, 1, 25, "NS 0 0 true", "once 1 3 false", "loop 0 1 true", "walk 1 3 true");
        }

        /// <summary>
        /// A field whose KeyEvent calls NAME[key] (e.g. NAME.F1) on key down; Count(k) counts
        /// into global variable k; the camera is placed (the camera follow needs CamPos).
        /// </summary>
        public void Script(string name, string body)
        {
            // C survives field changes because the Lua state is shared ('C = C or {}'), so counts
            // go on across scenes. KeyEvent takes the first word of the key's string, so F1 calls
            // NAME.F1. It checks KeyboardDown, so only the key-down event calls the function. body
            // comes after these lines, so a field can still override Count or the camera.
            Field(name, "C = C or {} function Count(k) C[k] = (C[k] or 0) + 1 SetGlobalVariable(k, C[k]) end CamPos(0,10,-10,0,0,0)\nfunction "
                + name + ".KeyEvent(k) local f = " + name + "[tostring(k):match('%w+')] if f and KeyboardDown(k) then f() end end\n" + body);
        }

        public void Image(string file, int width, int height, DColor color)
        {
            // JPEG is chosen for '.jpg' names and is lossy, which is why colour checks on such
            // images use thresholds (B > 200) rather than exact values.
            Write(file, "");
            using (var b = new System.Drawing.Bitmap(width, height))
            {
                using (var g = System.Drawing.Graphics.FromImage(b))
                    g.Clear(color);
                b.Save(System.IO.Path.Combine(Root, file), file.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png);
            }
        }

        public Scene Start(string field)
        {
            // Frame swaps in Engine.nextScene when one is pending, so the returned scene has been
            // loaded, updated and drawn once; tests that count per frame include this first frame.
            Engine.LoadScene(new Scene(field));
            Frame();
            return Engine.currentScene as Scene;
        }

        public bool Frame()
        {
            // False once the device stops running, which also ends Run.
            if (!Engine.device.Run())
                return false;
            if (Engine.nextScene != null)
            {
                if (Engine.currentScene != null)
                    Engine.UnloadScene();
                Engine.currentScene = Engine.nextScene;
                Engine.currentScene.Load();
                Engine.nextScene = null;
            }
            // Timed calls are checked against RealTime, while now and then follow Time.
            Engine.timeline.Check(Engine.device.Timer.RealTime);
            Engine.currentScene.Update();
            Engine.currentScene.Draw();
            Engine.now = Engine.device.Timer.Time;
            // then is brought up to now after drawing, so both hold the time this frame ended.
            Engine.then = Engine.now;
            Engine.soundEngine.Update();
            return true;
        }

        // Steps frames for ms, or until done().
        public void Run(int ms, Func<bool> done = null)
        {
            // done is asked before each frame, so a condition that is already true returns at once
            // with no frame; the 5 ms sleep lets the timer move between frames. Example: Run(2000,
            // () => Cell(s) == 0) returns as soon as the sprite is back on cell 0, or after 2 s.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < ms && (done == null || !done()) && Frame())
                System.Threading.Thread.Sleep(5);
        }

        /// <summary>
        /// The key is down during exactly one frame, so code that looks at held keys in that frame
        /// sees it once; debug keys and Return are sent this way.
        /// </summary>
        public void Hit(Keys key)
        {
            Window.Key(key, true);
            Frame();
            Window.Key(key, false);
        }

        public static double G(string name)
        {
            object v;
            return Engine.globalVariables.TryGetValue(name, out v) ? Convert.ToDouble(v) : 0;
        }

        // ARGB values of the last frame shown, in the rectangle x1,y1 - x2,y2.
        public static List<int> Pixels(int x1, int y1, int x2, int y2)
        {
            // AddTexture copies the screenshot of the last frame shown, so pixels change only once
            // a frame has been drawn; Lock hands out its 32-bit ARGB rows, read here as one int
            // per pixel.
            Texture shot = Engine.device.VideoDriver.AddTexture("shot", Engine.device.VideoDriver.CreateScreenShot());
            var all = new int[shot.Size.Width * shot.Size.Height];
            shot.Painter.Lock(TextureLockMode.ReadOnly);
            Marshal.Copy(shot.Painter.MipMapLevelData, all, 0, all.Length);
            shot.Painter.Unlock();
            var list = new List<int>();
            // Row-major and half-open: x runs from x1 to x2 - 1 and y from y1 to y2 - 1, so
            // Pixels(10, 10, 110, 30) gives 100 * 20 = 2000 values.
            for (int y = y1; y < y2; y++)
                for (int x = x1; x < x2; x++)
                    list.Add(all[y * shot.Size.Width + x]);
            return list;
        }

        public static DColor Pixel(int x, int y)
        {
            return DColor.FromArgb(Pixels(x, y, x + 1, y + 1)[0]);
        }

        // The sheet cell a scene sprite shows, from its texture matrix.
        public static int Cell(AnimatedSprite s)
        {
            var m = (Matrix[])typeof(Material).GetField("TextureMatrices", Hidden).GetValue(s.sceneNode.GetMaterial(0));
            float[] a = m[0].ToArray();
            // a[8] and a[9] are the texture matrix's u and v offsets, each a fraction of the
            // sheet: column = u * sheetWidth, row = v * sheetHeight, cell = column + row *
            // sheetWidth. For the 4-wide box sheet, u = 0.75 and v = 0 give cell 3; rounding
            // absorbs float error.
            return (int)Math.Round(a[8] * s.sheetWidth + a[9] * s.sheetHeight * s.sheetWidth);
        }

        public static bool InScene(IrrlichtLime.Scene.SceneNode node)
        {
            // SceneManager keeps its nodes in a private list; the node of a removed sprite should
            // no longer be in it.
            var nodes = (System.Collections.IList)typeof(IrrlichtLime.Scene.SceneManager).GetField("Nodes", Hidden).GetValue(Engine.device.SceneManager);
            return nodes.Contains(node);
        }

        public override void Dispose()
        {
            // The scene is unloaded while the device, sound engine and Lua state still exist; they
            // go after it.
            if (Engine.currentScene != null)
                Engine.UnloadScene();
            // Cleared so that no queued scene reaches the next test through the static field.
            Engine.nextScene = null;
            Engine.device.Drop();
            Engine.soundEngine.Dispose();
            Engine.lua.Close();
            base.Dispose();
        }
    }

    public class CoreTestScene : IScene
    {
        /// <summary>
        /// Static, so it counts loads over the whole test run; only one test loads this scene, and
        /// it expects 1.
        /// </summary>
        public static int loads;
        public void Load() { loads++; }
        public void Unload() { }
        public void Update() { }
        public void Draw() { }
    }

    public class OrderPlugin : ICustomPlugin
    {
        public static List<string> log = new List<string>();
        public static int updates, events;
        readonly PluginDrawOrder order;

        /// <summary>
        /// The draw order arrives from Lua as a number (AddCustomPlugin's third argument) and is
        /// converted to int, then to the enum; by the plugin test's log, 0 is First and 5 is Off.
        /// </summary>
        public OrderPlugin(object parameter) { order = (PluginDrawOrder)Convert.ToInt32(parameter); }
        public void Load() { log.Add("+" + order); }
        public void Unload() { log.Add("-" + order); }
        public void OnEvent(Event e) { events++; }
        public void OnUpdate() { updates++; }
        public PluginDrawOrder GetDrawOrder() { return order; }

        public void OnDraw()
        {
            log.Add(order.ToString());
            // A white 10-pixel square at x = order * 10 shows whether and when each plugin drew:
            // First (0) covers x 0-9 and AfterFader (4) x 40-49; Off (5) never draws, so x 50-59
            // keeps the background.
            Engine.device.VideoDriver.Draw2DRectangle(new Recti((int)order * 10, 0, (int)order * 10 + 10, 10), Color.OpaqueWhite);
        }
    }

    public class CoreTests
    {
        /// <summary>
        /// Main runs its own loop here: the field writes BaseData to ran.txt, and EndGame makes
        /// Main return with no scene left.
        /// </summary>
        [Fact]
        public void MainStartsNamedFieldAndReturnsOnEndGame()
        {
            using (var folder = new GameFolder())
            {
                folder.Field("start", "local s = StringArray(1) s[0] = BaseData() WriteFile('ran.txt', s) EndGame()");

                typeof(Iso.Core.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "start" } });

                Assert.Equal("data/", folder.Read("ran.txt").Trim());
                Assert.Null(Engine.currentScene);
            }
        }

        /// <summary>
        /// Field 'a' has 4 collision points and 3 inverse ones, one 'x;y' pair per line. F1 moves
        /// to field 'b' at a given position, and F2 goes from 'b' to a C# scene named by its
        /// assembly-qualified type.
        /// </summary>
        [Fact]
        public void FieldLoadsFilesRunsHandlersAndSwapsScenes()
        {
            using (var game = new CoreGame())
            {
                game.Image("data/field/a/0.png", 4, 4, DColor.Gray);
                game.Image("data/field/a/1.png", 4, 4, DColor.Gray);
                game.Image("data/field/a/back.png", 20, 20, DColor.Red);
                game.Write("data/field/a/collisions.txt", "0.5;-1.5\n10;-10\n10;10\n-10;10");
                game.Write("data/field/a/collisionsInverse.txt", "1;1\n2;2\n1;2");
                game.Script("a", @"
AddPlayer('hero', 2, 4, Vector3(0,0,0), 10, Vector3(0,0,0), 0)
function a.Update() Count('update') end
function a.MouseEvent(t) Count(tostring(t):match('%a+')) end
function a.F1() LoadFieldPOS('b', Vector3(3,0,4)) end");
                game.Script("b", @"
AddPlayer('hero', 2, 4, Vector3(0,0,0), 10, Vector3(0,0,0), 0)
function b.F2() LoadScene('" + typeof(CoreTestScene).AssemblyQualifiedName + "') end");

                var a = game.Start("a");
                Assert.True(a.basePlane.Visible && a.forePlane.Visible);
                Assert.Equal(new Vector2Df(0.5f, -1.5f), a.collisions[0]);
                Assert.Equal(new[] { 4, 3 }, new[] { a.collisions.Count, a.collisionsInverse.Count });
                // back.png, all red, shows at the top left after the first frame.
                Assert.Equal(DColor.Red.ToArgb(), Pixel(1, 1).ToArgb());
                Assert.False(a.player.sprite.facingCamera);
                Assert.Equal(1, G("update"));
                Window.MouseMove(5, 5);
                // MouseEvent counts the first word of the event type, so one move gives 'Move' =
                // 1.
                Assert.Equal(1, G("Move"));

                Window.Press(Keys.F1);
                game.Frame();
                var b = (Scene)Engine.currentScene;
                Assert.Equal("b", b.name);
                Assert.Equal(new Vector3Df(3, 0, 4), b.player.sprite.sceneNode.Position);
                Window.MouseMove(6, 6);
                // Field b has no MouseEvent, so the move leaves the count from field a at 1.
                Assert.Equal(1, G("Move"));

                Window.Press(Keys.F2);
                game.Frame();
                Assert.IsType<CoreTestScene>(Engine.currentScene);
                Assert.Equal(1, CoreTestScene.loads);
            }
        }

        /// <summary>
        /// Speed 20 is in units per second of timer time: if the timer moved 510 ms while Right was
        /// held, X should be about 10.2, within 2 %. The wide collision square keeps the walk free.
        /// </summary>
        [Fact]
        public void PlayerWalksItsSpeedPerSecondOfFrameTime()
        {
            using (var game = new CoreGame())
            {
                game.Write("data/field/w/collisions.txt", "-500;-500\n500;-500\n500;500\n-500;500");
                game.Write("data/field/w/collisionsInverse.txt", "");
                game.Script("w", "AddPlayer('hero', 8, 8, Vector3(0,0,0), 20, Vector3(0,0,0), 0) PlayerControl(true)");
                var node = game.Start("w").player.sprite.sceneNode;
                uint start = Engine.device.Timer.Time;
                Window.Key(Keys.Right, true);
                game.Run(500);
                Assert.InRange(node.Position.X / (20f * (Engine.device.Timer.Time - start) / 1000f), 0.98f, 1.02f);
            }
        }

        /// <summary>
        /// The collisions form the square of ±10, and CamLimits lets the camera follow only one
        /// unit each way.
        /// </summary>
        [Fact]
        public void PlayerWalksInsideCollisionsAndCameraFollowsInLimits()
        {
            using (var game = new CoreGame())
            {
                game.Write("data/field/p/collisions.txt", "-10;-10\n10;-10\n10;10\n-10;10");
                game.Write("data/field/p/collisionsInverse.txt", "");
                game.Script("p", @"
SetPlayer('hero', 2, 4, Vector3(0,0,0), 50, Vector3(8,0,0), 0)
PlayerControl(true)
CamLimits(-1, -1, 1, 1)
function p.F1() MovePlayer(Vector3(-5,0,0)) end
function p.F2() MovePlayer(Vector3(3,0,0)) end
function p.F3()
    PlayerControl(false) AnimatePlayer('SEW')
    local t = GetCurrentTime()
    LerpMovePlayer(Vector3(0,0,0), Vector3(0,0,-4), t, t + 200) TimedAnimatePlayer('SS', t + 200)
end
function p.F4() AddPlayerCameraFacing('hero', 2, 4, Vector3(5,0,5), 1, Vector3(0,0,0), 0) end
function p.F5() RemovePlayer() SetGlobalVariable('none', GetPlayer() == nil) end");

                var s = game.Start("p");
                var player = s.player;
                var sprite = player.sprite;
                var node = sprite.sceneNode;
                Assert.False(sprite.facingCamera);
                Window.Key(Keys.Up, true);
                game.Run(2000, () => Cell(sprite) > 0);
                // Walking shows cells 1 or 2 of the player sheet, and standing shows cell 0.
                Assert.InRange(Cell(sprite), 1, 2);
                game.Run(300);
                Window.Key(Keys.Up, false);
                game.Run(2000, () => Cell(sprite) == 0);
                Assert.Equal(0, node.Position.X);
                Assert.InRange(node.Position.Z, 5f, 10f);
                Assert.Equal(0, Cell(sprite));
                // Held Up walks the player to the top edge, so X stays 0 and Z stops between 5 and
                // 10. The camera starts at z -10 from CamPos and, limited to one unit, ends at -9.
                Assert.Equal(new Vector3Df(0, 10, -9), Engine.camera.Position);

                // Up+Right probes offset.X to the right: free from x -5, blocked from 3.
                Window.Press(Keys.F1);
                Window.Key(Keys.Up, true);
                Window.Key(Keys.Right, true);
                game.Run(40);
                Assert.True(node.Position.X > -5);
                Window.Press(Keys.F2);
                game.Run(40);
                Window.Key(Keys.Up, false);
                Window.Key(Keys.Right, false);
                Assert.Equal(new Vector3Df(3, 0, 0), node.Position);
                Assert.Equal(PlayerAnimRot.NE, player.rotation);

                // F3 lerps the player to z -4 over 200 ms while 'SEW' plays, and the timed 'SS' at
                // the end brings it back to cell 0; two frames let the walk animation start.
                Window.Press(Keys.F3);
                game.Frame();
                game.Frame();
                Assert.InRange(Cell(sprite), 1, 2);
                game.Run(2000, () => Cell(sprite) == 0);
                Assert.InRange(node.Position.Z, -4f, -1f);
                Assert.Equal(0, Cell(sprite));

                // F4 adds a camera-facing player in place of the first one, whose node leaves the
                // scene.
                Window.Press(Keys.F4);
                Assert.True(s.player.sprite.facingCamera);
                Assert.False(InScene(node));
                Window.Press(Keys.F5);
                game.Frame();
                Assert.Null(s.player);
                Assert.Equal(true, Engine.globalVariables["none"]);
            }
        }

        /// <summary>
        /// 'near' (x 3) is in talking range and 'far' (x 30) is not. tick runs as near's update
        /// function and talk as the action, counted per whole X.
        /// </summary>
        [Fact]
        public void NpcsRunTheirUpdateAndActionFunctions()
        {
            using (var game = new CoreGame())
            {
                game.Script("n", @"
AddPlayer('hero', 2, 4, Vector3(0,0,0), 1, Vector3(0,0,0), 0)
AddNPC('near', 'box', 2, 4, Vector3(3,0,0), 'tick', 'talk')
AddNPCCameraFacing('far', 'box', 2, 4, Vector3(30,0,0), '', 'talk')
function tick(s) Count('tick') end
function talk(s) Count('talk' .. math.floor(s.sceneNode.Position.X)) end
function n.F1() AnimateNPC('near', 'walk') MoveNPC('far', Vector3(0,0,5)) end
function n.F2()
    local t = GetCurrentTime()
    LerpMoveNPC('near', Vector3(0,0,0), Vector3(0,0,-4), t, t + 200) TimedAnimateNPC('near', 'NS', t + 200)
end
function n.F3() RemoveNPC('near') end");

                var s = game.Start("n");
                var near = s.npcs["near"].sprite;
                Assert.False(near.facingCamera);
                Assert.True(s.npcs["far"].sprite.facingCamera);
                Window.Key(Keys.Return, true);
                game.Frame();
                game.Frame();
                Window.Key(Keys.Return, false);
                game.Frame();
                // Return held over two frames still calls talk only once.
                Assert.Equal(new[] { 1.0, 0 }, new[] { G("talk3"), G("talk30") });
                // The update function runs every frame: the start frame plus three more.
                Assert.True(G("tick") > 2);

                Window.Press(Keys.F1);
                game.Run(2000, () => Cell(near) > 0);
                Assert.InRange(Cell(near), 1, 3);
                game.Hit(Keys.Return);
                // After F1 moved 'far' to x 0, one Return reaches both NPCs: near's count goes to
                // 2 and far's, now counted as talk0, to 1.
                Assert.Equal(new[] { 2.0, 1 }, new[] { G("talk3"), G("talk0") });

                Window.Press(Keys.F2);
                game.Run(2000, () => Cell(near) == 0);
                // The lerp ends at z -4; the timed 'NS' at the end brings the NPC back to cell 0.
                Assert.InRange(near.sceneNode.Position.Z, -4f, -1f);
                Assert.Equal(0, Cell(near));
                Window.Press(Keys.F3);
                Assert.False(s.npcs.ContainsKey("near") || InScene(near.sceneNode));
            }
        }

        /// <summary>
        /// Box cells last 25 ms, so 'once' reaches its last cell within a few frames and stays
        /// there: after another 50 ms it still shows cell 3.
        /// </summary>
        [Fact]
        public void ObjectsShowSheetFramesAndOneShotsStayOnLastFrame()
        {
            using (var game = new CoreGame())
            {
                game.Script("o", @"
AddObject('a', 'box', 2, 2, Vector3(10,0,0))
AddObjectCameraFacing('c', 'box', 2, 2, Vector3(10,0,0))
function o.F1() AnimateObject('a', 'once') end
function o.F2() SetGlobalVariable('name', GetObject('a').name) ObjectTransparent('a', true) RemoveObject('c') end");

                var s = game.Start("o");
                var a = s.objects["a"];
                var c = s.objects["c"];
                Assert.False(a.facingCamera);
                // Seen from (10,0,0), the camera that Script places at (0,10,-10) lies along x
                // -10, z -10, so the yaw is atan2(-10, -10) = -135, given as 225.
                Assert.Equal(225, c.sceneNode.Rotation.Y, 3);
                Window.Press(Keys.F1);
                game.Frame();
                Assert.InRange(Cell(a), 1, 3);
                game.Run(2000, () => a.isFinished);
                Assert.True(a.isFinished);
                Assert.Equal(3, Cell(a));
                game.Run(50);
                Assert.Equal(3, Cell(a));

                Window.Press(Keys.F2);
                // F2 reads the object's name (its sheet, 'box'), makes 'a' alpha-blended and
                // removes 'c' from the dictionary, the sprite key list and the scene.
                Assert.Equal("box", Engine.globalVariables["name"]);
                Assert.Equal(MaterialType.TransparentAlphaChannel, a.sceneNode.GetMaterial(0).Type);
                Assert.Equal(new[] { "a" }, s.spritesKeys);
                Assert.False(s.objects.ContainsKey("c") || InScene(c.sceneNode));
            }
        }

        /// <summary>
        /// Trigger types, as the asserts show: 0 fires on entering, 1 fires every frame inside, and
        /// 2 fires once and is then removed. Both 'once' triggers cover the player at start, so
        /// 'once' counts 2 and only two triggers remain.
        /// </summary>
        [Fact]
        public void TriggersFireByTheirTypeAndRemoveTrigger()
        {
            using (var game = new CoreGame())
            {
                game.Script("t", @"
AddPlayer('hero', 2, 4, Vector3(0,0,0), 1, Vector3(0,0,0), 0)
AddTrigger('enter', Vector3(0,0,0), 4, 0)
AddTrigger('every', Vector3(0,0,0), 4, 1)
AddTrigger('once', Vector3(0,0,0), 4, 2)
AddTrigger('once', Vector3(1,0,0), 4, 2)
function enter() Count('enter') end
function every() Count('every') end
function once() Count('once') end
function t.F1() MovePlayer(Vector3(5,0,0)) end
function t.F2() MovePlayer(Vector3(0,0,0)) RemoveTrigger('every', Vector3(0,0,0), 4, 1) end");

                var s = game.Start("t");
                Assert.Equal(2, G("once"));
                Assert.Equal(2, s.triggers.Count);
                game.Frame();
                Window.Press(Keys.F1);
                game.Frame();
                // After F1 the player is outside: 'enter' counted the first entry once, and
                // 'every' counted the two frames inside.
                Assert.Equal(new[] { 1.0, 2 }, new[] { G("enter"), G("every") });
                Window.Press(Keys.F2);
                game.Frame();
                // F2 brings the player back, so 'enter' fires again; 'every' is removed in the
                // same handler and stays at 2.
                Assert.Equal(new[] { 2.0, 2 }, new[] { G("enter"), G("every") });
                Assert.Single(s.triggers);
            }
        }

        /// <summary>
        /// Items are 20 pixels high with 5 pixels between them, starting at y 10, so the rows span
        /// y 10-29 and 35-54. The selected item is drawn red and the others blue.
        /// </summary>
        [Fact]
        public void MenusMoveSelectionByKeysAndMouseAndCallFunction()
        {
            using (var game = new CoreGame())
            {
                game.Script("m", @"
local o = StringArray(3) o[0] = 'One' o[1] = 'Two' o[2] = 'Three'
AddMenu('list', 'pick', 'Arial', 14, Color(255,0,0,255), Color(0,0,255,255), 10, 10, 100, 20, 5, o)
function pick() SetGlobalVariable('picked', GetMenu('list').selectedIndex) end
function m.F1() RemoveMenu('list') end
function m.F2() GetMenu('list'):Delete() GetMenu('list'):Load() end");

                var s = game.Start("m");
                Assert.Contains(DColor.Red.ToArgb(), Pixels(10, 10, 110, 30));
                Assert.DoesNotContain(DColor.Red.ToArgb(), Pixels(10, 35, 110, 55));
                // Down three times from item 0 stops at item 2 instead of wrapping, and Up then
                // gives 1; wrapping would have ended on 2.
                foreach (var key in new[] { Keys.Down, Keys.Down, Keys.Down, Keys.Up, Keys.Return })
                    Window.Press(key);
                Assert.Equal(1, G("picked"));
                Window.MouseMove(50, 15);
                Window.Click(50, 15);
                Assert.Equal(0, G("picked"));
                Window.Press(Keys.F2);
                Window.MouseMove(50, 40);
                // Delete and Load rebuild the menu, and the mouse at y 40 then selects the second
                // row.
                Assert.Equal(1, s.menus["list"].selectedIndex);
                Window.Press(Keys.F1);
                Window.Press(Keys.Down);
                Window.Press(Keys.Return);
                // With the menu removed, keys no longer call pick, so 'picked' stays 0.
                Assert.Equal(0, G("picked"));
                Assert.Empty(s.menus);
            }
        }

        /// <summary>
        /// The foreground (blue, 20 pixels) is drawn over the background (lime, 40 pixels), so (5,
        /// 5) is blue and (30, 30) lime; being JPEG, both are checked by threshold.
        /// </summary>
        [Fact]
        public void ScreenUiDrawsTextsRectsSpritesAndImages()
        {
            using (var game = new CoreGame())
            {
                game.Image("data/ui/bg.jpg", 40, 40, DColor.Lime);
                game.Image("data/ui/fg.jpg", 20, 20, DColor.Blue);
                game.Script("u", @"
AddText('t', 'WWW', 'Arial', 20, Color(255,0,0,255), 100, 0, 100, 40)
AddRect('r', 200, 0, 64, 64)
AddSprite('s', 'box', 300, 0, 8, 8)
AnimateSprite('s', 'once')
AddMousePointer('box', 8, 8)
AnimateMousePointer('loop')
SetBackground('bg')
SetForeground('fg')
function u.F1()
    SetGlobalVariable('x', GetText('t').position.X) SetGlobalVariable('w', Capture().Size.Width) SetGlobalVariable('end', GetSprite('s').sprite.isFinished)
    RemoveText('t') RemoveRect('r') ClearTextures()
end
function u.F2() RemoveSprite('s') end");

                var s = game.Start("u");
                Window.MouseMove(400, 300);
                game.Run(120);
                Assert.Contains(DColor.Red.ToArgb(), Pixels(100, 0, 200, 40));
                Assert.Contains(Pixels(200, 0, 264, 64), p => (p & 0xFFFFFF) != 0);
                Assert.True(Pixel(5, 5).B > 200 && Pixel(30, 30).G > 200);
                Window.Press(Keys.F1);
                game.Run(50);
                // F1 saw the text at x 100, a capture 1024 wide and the one-shot sprite finished
                // (true reads 1); after that, the text and rect are gone and their area is black.
                Assert.Equal(new[] { 100.0, 1024, 1 }, new[] { G("x"), G("w"), G("end") });
                Assert.All(Pixels(100, 0, 264, 64), p => Assert.Equal(0, p & 0xFFFFFF));

                // One-shot stays on its last cell (grey 40); the pointer loops cells 0-1.
                Assert.Equal(40, Pixel(306, 4).R);
                Assert.Contains(Pixel(406, 302).R, new[] { 10, 20 });
                Window.Press(Keys.F2);
                game.Frame();
                // With the sprite removed, its last cell no longer shows there.
                Assert.Equal(0, Pixel(306, 4).R);
            }
        }

        [Fact]
        public void CameraAndPlanesFollowTheScript()
        {
            using (var game = new CoreGame())
            {
                game.Script("c", @"
AddPlayer('hero', 2, 4, Vector3(0,0,0), 1, Vector3(0,0,0), 0)
AddObject('a', 'box', 2, 2, Vector3(0,0,0))
AddNPC('n', 'box', 2, 2, Vector3(9,0,0), '', '')
SpriteRotation(30)
AddObject('b', 'box', 2, 2, Vector3(0,0,0))
CamPos(1,2,3, 4,5,6)
CamIso(true, 0, 100, 50)
BasePlane(2, 3, 0, 45, 0, true)
function c.F1() CamIso(false, 1, 0, 0) end");

                var s = game.Start("c");
                Assert.Equal(new Vector3Df(1, 2, 3), Engine.camera.Position);
                Assert.Equal(new Vector3Df(4, 5, 6), Engine.camera.Target);
                // CamIso(true, 0, 100, 50) gives an orthographic projection 100 units wide, whose
                // first element is 2 / 100 = 0.02.
                Assert.Equal(0.02f, Engine.camera.ProjectionMatrix.ToArray()[0]);
                Assert.Equal(new Vector3Df(2, 0, 3), s.forePlane.Scale);
                Assert.Equal(new Vector3Df(0, 45, 0), s.basePlane.Rotation);
                // SpriteRotation(30) turns sprites added both before and after it.
                Assert.All(new[] { s.player.sprite, s.objects["a"], s.objects["b"], s.npcs["n"].sprite }, a => Assert.Equal(30, a.sceneNode.Rotation.Y));
                Window.Press(Keys.F1);
                // The perspective projection set by F1 has 1 in element 11.
                Assert.Equal(1, Engine.camera.ProjectionMatrix.ToArray()[11]);
            }
        }

        [Fact]
        public void FadesLerpTheFaderOverTheScreen()
        {
            using (var game = new CoreGame())
            {
                game.Image("data/field/f/back.png", 10, 10, DColor.White);
                game.Script("f", "function f.F1() FadeOut(200) end function f.F2() FadeIn(200) end");

                var s = game.Start("f");
                Assert.Equal(255, Pixel(5, 5).R);
                Window.Press(Keys.F1);
                game.Run(100);
                Assert.InRange(s.faderColor.Alpha, 1, 254);
                game.Run(150);
                Assert.True(Pixel(5, 5).R < 128);
                Window.Press(Keys.F2);
                // FadeIn starts from a full fader (alpha 255) and clears it over 200 ms, while
                // FadeOut darkens the white background over the same time.
                Assert.Equal(255, s.faderColor.Alpha);
                game.Run(250);
                Assert.True(Pixel(5, 5).R > 128);
            }
        }

        [Fact]
        public void TimedCallsFireOnTheTimeline()
        {
            using (var game = new CoreGame())
            {
                game.Script("t", @"
function fire() Count('fire') end
function step(b, e, c) SetGlobalVariable('span', e - b) if c <= b or c >= e then Count('out') end end
function t.F1() local t = GetCurrentTime() AddTimeTrigger(t + 100, 'fire') AddTimeTriggerLerp(t, t + 100, 'step') end");

                game.Start("t");
                Window.Press(Keys.F1);
                game.Frame();
                Assert.Equal(0, G("fire"));
                game.Run(200);
                // One frame after F1 the 100 ms trigger had not fired. The lerp callback gets
                // begin, end and current times, and current always lies strictly between them.
                Assert.Equal(new[] { 1.0, 100, 0 }, new[] { G("fire"), G("span"), G("out") });
            }
        }

        [Fact]
        public void SoundFunctionsDriveTheSoundEngine()
        {
            using (var game = new CoreGame())
            {
                game.Script("s", @"
function s.F1() PlaySound('a', 'x.wav', true, 1.5, -0.5, 0.75) PlaySound('a', 'y.wav', false, 1, 0, 1) MainVolume(0.5) FadeOutSound('a', 200) end
function s.F2() FadeInSound('a', 200) end
function s.F3() PlaySound('b', 'x.wav', false, 1, 0, 1) StopSound('a') SetGlobalVariable('none', GetSound('a') == nil) end
function s.F4() StopAllSound() end");

                game.Start("s");
                Window.Press(Keys.F1);
                var a = Engine.sounds["a"];
                // Playing under a name already in use keeps the first sound: 'a' still has x.wav's
                // speed 1.5, pan -0.5 and volume 0.75, and there is one entry.
                Assert.Equal(new[] { 1.5f, -0.5f, 0.75f, 0.5f }, new[] { a.PlaybackSpeed, a.Pan, a.Volume, Engine.soundEngine.SoundVolume });
                Assert.False(a.Paused);
                Assert.Single(Engine.sounds);
                game.Run(250);
                // Fading out from 0.75 ends below 0.5, and fading in ends above it.
                Assert.True(a.Volume < 0.5);
                Window.Press(Keys.F2);
                game.Run(250);
                Assert.True(a.Volume > 0.5);
                Window.Press(Keys.F3);
                Assert.Equal(new[] { "b" }, Engine.sounds.Keys);
                Assert.Equal(true, Engine.globalVariables["none"]);
                Window.Press(Keys.F4);
                Assert.Empty(Engine.sounds);
            }
        }

        [Fact]
        public void ScriptUtilitiesWorkFromTheScript()
        {
            using (var game = new CoreGame())
            {
                game.Write("in.txt", "first\nsecond");
                game.Script("u", @"
SetGlobalVariable('g', 'v')
SetTitle('title')
function later() Count('later') end
Call('later')
function u.F1()
    local o, r = StringArray(8), Rect(0,0,10,10)
    o[0] = BaseData() .. GetGlobalVariable('g') .. ReadFile('in.txt')[1]
    o[1] = tostring(Clamp(15, 0, 10)) .. tostring(Clamp(-5, 0, 10)) .. ' ' .. tostring(Lerp(2, 4, 0.25))
    o[2] = Lerp(Vector3(0,0,0), Vector3(10,20,30), 0.5):ToString()
    o[3] = Lerp(Color(0,0,0,0), Color(200,100,50,255), 0.5):ToString()
    o[4] = tostring(PointInside(r, Vector2i(5,5))) .. tostring(PointInside(r, Vector2i(11,5)))
    o[5] = Vector2(1.5, 2):ToString() .. GetMousePos():ToString()
    o[6] = tostring(KeyboardDown(KeyCode('space'))) .. tostring(KeyboardDown(KeyCode('Up')))
    KeyboardReset()
    o[7] = tostring(KeyboardDown(KeyCode('space'))) .. MouseEvent('leftdown'):ToString()
    WriteFile('out.txt', o)
end");

                game.Start("u");
                Window.MouseMove(7, 9);
                Window.Key(Keys.Space, true);
                Window.Press(Keys.F1);
                string[] lines = game.Read("out.txt").Split('\n');
                // Item by item: 'data/' + 'v' + the second line of in.txt (ReadFile's array starts
                // at 0); Clamp gives 10 and 0, and Lerp(2, 4, 0.25) = 2.5; the vector halfway is
                // (5, 10, 15). The colour halfway has alpha 127 (0x7F), red 100 (0x64), green 50
                // (0x32) and blue 25 (0x19), so fractions are dropped. (11, 5) lies outside the
                // 10-pixel rect, and KeyboardReset clears the held space.
                Assert.Equal("data/vsecond 100 2.5 (5, 10, 15) ARGB 7F643219 truefalse (1.5, 2)(7, 9) truefalse falseLeftDown", string.Join(" ", lines, 0, 8));
                Assert.Equal("title", Window.Caption);
                Assert.Equal(1, G("later"));
            }
        }

        /// <summary>
        /// Plugins load in the order added (p5 down to p0) and draw by draw order, while Off loads
        /// but never draws. Over the red background, First (x 5) is painted over, AfterBackground
        /// (15) and AfterUI (35) show white, and Off (55) leaves red. Under a fresh FadeIn, AfterUI
        /// goes dark below the fader and AfterFader (45) stays white above it.
        /// </summary>
        [Fact]
        public void PluginsGetCallsAndDrawAtTheirOrder()
        {
            using (var game = new CoreGame())
            {
                OrderPlugin.log.Clear();
                OrderPlugin.updates = OrderPlugin.events = 0;
                game.Image("data/field/g/back.png", 100, 20, DColor.Red);
                game.Script("g", "for i = 5, 0, -1 do AddCustomPlugin('" + typeof(OrderPlugin).AssemblyQualifiedName + @"', 'p' .. i, i) end
function g.F1() FadeIn(100000) end
function g.F2() SetGlobalVariable('got', tostring(GetCustomPlugin('p2'):GetDrawOrder())) RemoveCustomPlugin('p2') end");

                var s = game.Start("g");
                Assert.Equal("+Off +AfterFader +AfterUI +AfterObjects +AfterBackground +First First AfterBackground AfterObjects AfterUI AfterFader", string.Join(" ", OrderPlugin.log));
                // Each of the six plugins gets one update per frame and one event per mouse move.
                Assert.Equal(6, OrderPlugin.updates);
                Window.MouseMove(1, 1);
                Assert.Equal(6, OrderPlugin.events);
                int red = DColor.Red.ToArgb(), white = DColor.White.ToArgb();
                Assert.Equal(new[] { red, white, white, red }, new[] { 5, 15, 35, 55 }.Select(x => Pixel(x, 5).ToArgb()));
                Window.Press(Keys.F1);
                game.Frame();
                Assert.True(Pixel(35, 5).R < 10);
                Assert.Equal(white, Pixel(45, 5).ToArgb());
                Window.Press(Keys.F2);
                Assert.StartsWith("AfterObjects", (string)Engine.globalVariables["got"]);
                Assert.Equal("-AfterObjects", OrderPlugin.log.Last());
                // RemoveCustomPlugin unloads p2 (AfterObjects) and leaves five.
                Assert.Equal(5, s.plugins.Count);
            }
        }

        /// <summary>
        /// F12 shows FPS, the selection and the player's position in the caption. In collision add
        /// mode, Return records the player's position (1.5, 2), and as the asserts show, points
        /// after F10 go to the inverse list and its file. F11 then moves the selected objects with
        /// the keys that follow.
        /// </summary>
        [Fact]
        public void DebugAndEditModesShowRecordAndMove()
        {
            using (var game = new CoreGame())
            {
                game.Script("d", @"
AddPlayer('hero', 2, 4, Vector3(1.5,0,2), 1, Vector3(0,0,0), 0)
CamPos(0,50,-50, 0,0,0)
AddObject('a', 'box', 2, 2, Vector3(0,0,0))
AddObject('b', 'box', 2, 2, Vector3(0,0,0))");

                var s = game.Start("d");
                Window.MouseMove(400, 300);
                game.Hit(Keys.F9);
                game.Hit(Keys.F12);
                Assert.Matches(@"^FPS: \d+ SELECT: \(.+\) POS: \(1.5, 0, 2\)$", Window.Caption);
                game.Hit(Keys.F9);
                Assert.Equal("COLLISIONS ADD MODE", Window.Caption);
                foreach (var key in new[] { Keys.Return, Keys.Return, Keys.F10, Keys.Return })
                    game.Hit(key);
                Assert.Equal("1.5;2\n1.5;2", game.Read("data/field/d/collisions.txt"));
                Assert.Equal("1.5;2", game.Read("data/field/d/collisionsInverse.txt"));
                Assert.Equal(new[] { 2, 1 }, new[] { s.collisions.Count, s.collisionsInverse.Count });

                game.Hit(Keys.F11);
                foreach (var key in new[] { Keys.Home, Keys.Insert, Keys.Q, Keys.PageUp, Keys.PageUp, Keys.End, Keys.Delete, Keys.Tab, Keys.PageDown })
                    game.Hit(key);
                game.Frame();
                Assert.Equal(new Vector3Df(-1, -1, -1), s.objects["b"].sceneNode.Position);
                Assert.Equal("SPRITE MOVE: a POS: (1, 1, 1)", Window.Caption);
            }
        }

        /// <summary>
        /// Without a player the caption has no POS part, and triggers, debug mode and edit mode
        /// still run.
        /// </summary>
        [Fact]
        public void TriggersAndDebugModesRunWithoutAPlayer()
        {
            using (var game = new CoreGame())
            {
                game.Script("e", "CamPos(0,50,-50, 0,0,0)\nAddTrigger('enter', Vector3(0,0,0), 4, 0)\nAddObject('a', 'box', 2, 2, Vector3(0,0,0))");
                game.Start("e");
                Window.MouseMove(400, 300);
                game.Hit(Keys.F12);
                Assert.Matches(@"^FPS: \d+ SELECT: \(.+\)$", Window.Caption);
                game.Hit(Keys.F11);
                game.Hit(Keys.Home);
                game.Frame();
                Assert.Equal("SPRITE MOVE: a POS: (1, 0, 0)", Window.Caption);
            }
        }
    }
}
