/*
 * Tests the screen UI of a running game through scripts. Each test builds a temporary game and
 * starts a script with Play.Start. It feeds simulated keys and mouse moves through Window, steps
 * frames, and then reads back screen pixels, global variables or scene dictionaries. Menus, text,
 * rects, sprites, the pointer, timers, sounds and custom plug-ins are covered. Two plug-in classes
 * report back through static fields: Probe logs each callback it gets, and Layer paints the
 * viewport red and records how many shader passes ran before it. A test that reads those statics
 * resets them first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using IrrlichtLime;
using IrrlichtLime.Video;
using Xunit;
using Iso;

namespace IsoTests
{
    /// <summary>
    /// Logs each callback as a string, so a test can compare the whole sequence in order. The
    /// nested Main.OnLoad adds 'onload', and the test expects that entry before construction.
    /// </summary>
    public class Probe : ICustomPlugin
    {
        /// <summary>
        /// Static and shared by every Probe instance. A test must clear it before starting a script
        /// that adds one.
        /// </summary>
        public static List<string> Log = new List<string>();

        public class Main
        {
            public static void OnLoad() { Log.Add("onload"); }
        }

        /// <summary>
        /// The parameter comes from the script's AddCustomPlugin call, so 3 is logged as 'new 3'.
        /// </summary>
        public Probe(object parameter) { Log.Add("new " + parameter); }
        public void Load() { Log.Add("load"); }
        public void Unload() { Log.Add("unload"); }
        public void OnEvent(Event evnt) { Log.Add("event " + evnt.Type); }
        public void OnUpdate() { Log.Add("update"); }
        public void OnDraw() { Log.Add("draw"); }
        public PluginDrawOrder GetDrawOrder() { return PluginDrawOrder.AfterUI; }
    }

    /// <summary>
    /// Fills the screen red when drawn; notes how many shader nodes were drawn before it.
    /// </summary>
    public class Layer : ICustomPlugin
    {
        /// <summary>
        /// Shaded is raised by the test's shader-constant handler. OnDraw copies it to
        /// ShadedAtDraw, so a value of 1 there means the shaded object was drawn before this layer.
        /// </summary>
        public static int Shaded, ShadedAtDraw;
        PluginDrawOrder order;

        /// <summary>
        /// The draw order arrives from the script as a number, the test's (int)order, and is
        /// converted back to the enum.
        /// </summary>
        public Layer(object order) { this.order = (PluginDrawOrder)Convert.ToInt32(order); }
        public void Load() { }
        public void Unload() { }
        public void OnEvent(Event evnt) { }
        public void OnUpdate() { }
        public void OnDraw()
        {
            ShadedAtDraw = Shaded;
            Engine.device.VideoDriver.Draw2DRectangle(Engine.device.VideoDriver.ViewPort, new Color(255, 0, 0));
        }
        public PluginDrawOrder GetDrawOrder() { return order; }
    }

    public class IsoUiTests
    {
        /// <summary>
        /// The boxes the tests check hold the first two items. Item 0 lies in 10–110 × 10–30 and
        /// item 1 in 10–110 × 35–55. Picking adds to the 'picks' count and stores the selected
        /// index in 'picked'.
        /// </summary>
        const string Menu = @"local o = StringArray(3) o[0] = 'New' o[1] = 'Load' o[2] = 'Quit'
            AddMenu('main', 'demo.Pick', 'Arial', 14, Color(255, 255, 255, 255), Color(100, 100, 100, 255), 10, 10, 100, 20, 5, o)
            function demo.Pick() count('picks') SetGlobalVariable('picked', GetMenu('main').selectedIndex) end";
        /// <summary>
        /// Script line that loads this test assembly as plug-in 't', so IsoTests.Probe and
        /// IsoTests.Layer can be named in AddCustomPlugin.
        /// </summary>
        static readonly string Plugin = "LoadPlugin('t', '" + typeof(Probe).Assembly.Location + "')\n";

        static int[] Pixels(Texture t)
        {
            // Copies width × height ints, one per pixel, from the top mip level while the texture
            // is locked read-only, then unlocks it.
            var px = new int[t.Size.Width * t.Size.Height];
            t.Painter.Lock(TextureLockMode.ReadOnly);
            System.Runtime.InteropServices.Marshal.Copy(t.Painter.MipMapLevelData, px, 0, px.Length);
            t.Painter.Unlock();
            return px;
        }

        /// <summary>
        /// The highest red level shown in the rectangle.
        /// </summary>
        static int Brightest(int x1, int y1, int x2, int y2)
        {
            // Takes a screenshot, uploads it as texture 's' and reads it back. Each int is ARGB,
            // so >> 16 & 255 keeps the red byte. The row index uses the screen width.
            int[] px = Pixels(Engine.device.VideoDriver.AddTexture("s", Engine.device.VideoDriver.CreateScreenShot()));
            int width = Engine.device.VideoDriver.ScreenSize.Width, best = 0;
            for (int y = y1; y < y2; y++)
                for (int x = x1; x < x2; x++)
                    best = Math.Max(best, px[y * width + x] >> 16 & 255);
            return best;
        }

        static int Grey(int x, int y)
        {
            // Maps a red level back to a small number: red 30 gives 30 / 10 − 1 = 2. The sprite
            // tests compare the result with frame numbers.
            return IsoGame.Pixel(x, y).R / 10 - 1;
        }

        [Fact]
        public void MenuHighlightsTheSelectionMovedByDownAndReturnCallsItsFunction()
        {
            using (var game = new IsoGame())
            {
                Play.Start(game, Menu);
                // Red above 200 in an item's box counts as highlighted, and 100 or below as not.
                // Item 0 is selected at start.
                Assert.True(Brightest(10, 10, 110, 30) > 200 && Brightest(10, 35, 110, 55) <= 100);
                Window.Press(Keys.Down);
                game.Frame();
                Assert.True(Brightest(10, 10, 110, 30) <= 100 && Brightest(10, 35, 110, 55) > 200);
                Window.Press(Keys.Return);
                // Return runs demo.Pick, which stores the selected index, 1.
                Assert.Equal(1, Play.N("picked"));
            }
        }

        [Fact]
        public void MenuSelectionStaysInRangeStepsOncePerPressFollowsTheMouseAndStopsWhenRemoved()
        {
            using (var game = new IsoGame())
            {
                var menu = Play.Start(game, Menu).menus["main"];
                // Up at index 0 leaves it at 0, so the selection does not wrap below the first
                // item.
                Window.Press(Keys.Up);
                Assert.Equal(0, menu.selectedIndex);
                // Two key-down events without a release move the selection only once.
                Window.Key(Keys.Down, true);
                Window.Key(Keys.Down, true);
                Assert.Equal(1, menu.selectedIndex);
                Window.Key(Keys.Down, false);
                // After the release, two presses go from 1 to 2 and then stay at 2, the last of
                // the three items.
                Window.Press(Keys.Down);
                Window.Press(Keys.Down);
                Assert.Equal(2, menu.selectedIndex);

                // Hovering at y 40 lies over item 1 and selects it. The click then picks it, so
                // 'picks' and 'picked' both read 1.
                Window.MouseMove(50, 40);
                Assert.Equal(1, menu.selectedIndex);
                Window.Click(50, 40);
                Assert.Equal(new double[] { 1, 1 }, new[] { Play.N("picks"), Play.N("picked") });
                // After the menu is deleted and loaded again it still takes clicks, and the next
                // click counts a second pick.
                Play.Run("GetMenu('main'):Delete() GetMenu('main'):Load()");
                Window.Click(50, 40);
                Assert.Equal(2, Play.N("picks"));

                // After RemoveMenu, neither Return nor a click reaches demo.Pick, so 'picks' stays
                // at 2.
                Play.Run("RemoveMenu('main')");
                Window.Press(Keys.Return);
                Window.Click(50, 40);
                Assert.Equal(2, Play.N("picks"));
            }
        }

        [Fact]
        public void ScreenUiDrawsBackgroundFramesTextSpritesAndPointer()
        {
            using (var game = new IsoGame())
            {
                Play.Picture(game, "data/ui/bg.jpg", System.Drawing.Color.Blue, 64);
                Play.Picture(game, "data/ui/fg.jpg", System.Drawing.Color.Red, 16);
                game.SpriteSheet("sheet", 4, 2, 20, "b 2 2 true", "c 3 3 true");
                Play.Start(game, @"SetBackground('bg')
                    SetForeground('fg')
                    AddRect('frame', 100, 100, 128, 128)
                    AddText('t', 'Hello', 'Arial', 20, Color(255, 255, 255, 255), 300, 100, 100, 40)
                    AddSprite('s', 'sheet', 500, 100, 16, 16)
                    AnimateSprite('s', 'b')
                    AddMousePointer('sheet', 8, 8)
                    AnimateMousePointer('c')
                    SetGlobalVariable('x', GetText('t').position.X + GetSprite('s').dest.Width)");
                Window.MouseMove(600, 300);
                game.Frame();

                // The test expects blue from the background at (30,30) and red from the foreground
                // at (8,8).
                Assert.True(IsoGame.Pixel(30, 30).B > 200 && IsoGame.Pixel(8, 8).R > 200);
                // Two points inside the frame rectangle at 100,100 must show exact red levels: 28
                // at (110,110) and 232 at (164,164).
                Assert.Equal(new[] { 28, 232 }, new int[] { IsoGame.Pixel(110, 110).R, IsoGame.Pixel(164, 164).R });
                Assert.True(Brightest(300, 100, 400, 140) > 200);
                // The text's X of 300 plus the sprite's width of 16 gives 316.
                Assert.Equal(316, Play.N("x"));
                // Sprite 's' at 500,100 shows frame 2 of animation 'b'. The pointer at the mouse
                // position (600,300) shows frame 3 of 'c'.
                Assert.Equal(new[] { 2, 3 }, new[] { Grey(508, 108), Grey(604, 304) });
                Play.Run("SetGlobalVariable('shot', Capture())");
                // Capture() yields a texture of the screen. Its pixel at row 108, column 508 of
                // the 1024-wide image must equal the same screen pixel.
                Assert.Equal(IsoGame.Pixel(508, 108).ToArgb(), Pixels((Texture)Engine.globalVariables["shot"])[108 * 1024 + 508]);

                // The background file is rewritten as lime. Calling ClearTextures before
                // SetBackground makes the new file show, so (30,30) must read green.
                Play.Picture(game, "data/ui/bg.jpg", System.Drawing.Color.Lime, 64);
                Play.Run("RemoveText('t') RemoveRect('frame') RemoveSprite('s') ClearTextures() SetBackground('bg')");
                game.Frame();
                // With the text, rect and sprite removed, no red is left anywhere over their area.
                Assert.Equal(0, Brightest(100, 100, 520, 140));
                Assert.True(IsoGame.Pixel(30, 30).G > 200);
            }
        }

        [Fact]
        public void ScreenSpriteFramesLoopInTheirRangeAndAOneShotStaysOnItsLastFrame()
        {
            using (var game = new IsoGame())
            {
                // Animation 'loop' covers frames 5 to 7 and repeats. 'once' covers 1 to 3 and does
                // not repeat.
                game.SpriteSheet("sheet", 4, 2, 20, "loop 5 7 true", "once 1 3 false");
                var scene = Play.Start(game, "AddSprite('a', 'sheet', 0, 0, 8, 8) AnimateSprite('a', 'once')\nAddSprite('b', 'sheet', 20, 0, 8, 8) AnimateSprite('b', 'loop')");
                var seen = new HashSet<int>();
                for (int i = 0; i < 20; i++)
                {
                    // Samples every 10 ms for 200 ms. Sprite b sits at 20,0 with size 8, so (24,4)
                    // lies inside it.
                    game.Run(10);
                    seen.Add(Grey(24, 4));
                }
                // The looping sprite must show more than one frame and never leave 5–7. The
                // failure message lists the frames seen.
                Assert.True(seen.Count > 1 && seen.All(c => c >= 5 && c <= 7), string.Join(",", seen));
                Assert.True(scene.sprites["a"].sprite.isFinished);
                // The one-shot sprite ends marked finished and still shows its last frame, 3.
                Assert.Equal(3, Grey(4, 4));
            }
        }

        [Fact]
        public void TimedCallsFireOnceAfterTheirTimeAndLerpCallsSeeTheirProgress()
        {
            using (var game = new IsoGame())
            {
                // The trigger is due 60 ms after start. The lerp callback stores its progress
                // (current − begin) / (end − begin), so 300 ms in gives 0.3.
                Play.Start(game, @"local now = GetCurrentTime()
                    AddTimeTrigger(now + 60, 'demo.Ring')
                    AddTimeTriggerLerp(now, now + 1000, 'demo.Step')
                    function demo.Ring() count('ring') end
                    function demo.Step(b, e, c) SetGlobalVariable('f', (c - b) / (e - b)) end");
                // Right after Start, the 60 ms trigger has not yet fired.
                Assert.Equal(0, Play.N("ring"));
                // Play.Until steps frames until the condition holds. The lerp progress seen at
                // that point lies strictly inside its range, and it must grow on later frames.
                Assert.True(Play.Until(game, () => Play.N("ring") == 1));
                double f = Play.N("f");
                Assert.InRange(f, 0.01, 0.99);
                Assert.True(Play.Until(game, () => Play.N("f") > f));
                // The trigger has fired exactly once, even though frames kept running.
                Assert.Equal(1, Play.N("ring"));
            }
        }

        [Fact]
        public void SoundsPlayWithTheirSettingsFadeAndStop()
        {
            using (var game = new IsoGame())
            {
                // Two sounds share the name 'music'. The asserts expect the first call's settings
                // to remain under that name.
                Play.Start(game, @"PlaySound('music', 'song.ogg', true, 1.5, -0.5, 0.8)
                    PlaySound('music', 'other.ogg', false, 1, 0, 1)
                    PlaySound('in', 'a.wav', false, 1, 0, 0)
                    PlaySound('out', 'b.wav', false, 1, 0, 1)
                    MainVolume(0.25)
                    FadeInSound('in', 200)
                    FadeOutSound('out', 200)
                    function demo.KeyEvent(k) if k == KeyCode('KeyS') then StopSound('music') else StopAllSound() end SetGlobalVariable('out', GetSound('out')) end");
                var sounds = Engine.sounds;
                var music = sounds["music"];
                // Speed 1.5, pan −0.5 and volume 0.8, all from the first PlaySound.
                Assert.Equal(new[] { 1.5f, -0.5f, 0.8f }, new[] { music.PlaybackSpeed, music.Pan, music.Volume });
                Assert.False(music.Paused);
                Assert.Equal(0.25f, Engine.soundEngine.SoundVolume);
                game.Run(100);
                // 100 ms into the two 200 ms fades, 'in' is part way up, and the two volumes sum
                // to 1 within one decimal place.
                Assert.InRange(sounds["in"].Volume, 0.1, 0.9);
                Assert.Equal(1, sounds["in"].Volume + sounds["out"].Volume, 1);

                // S stops only 'music', then stores sound 'out' in a global. The global must hold
                // the same object as the engine's dictionary.
                Window.Press(Keys.S);
                Assert.Equal(new[] { "in", "out" }, sounds.Keys.OrderBy(k => k));
                Assert.Same(sounds["out"], Engine.globalVariables["out"]);
                // Any other key stops every sound, which empties the dictionary, so
                // GetSound('out') then gives null.
                Window.Press(Keys.A);
                Assert.Empty(sounds);
                Assert.Null(Engine.globalVariables["out"]);
            }
        }

        [Fact]
        public void PluginIsLoadedAddedFedWithEventsUpdatesAndDrawsUntilRemoved()
        {
            using (var game = new IsoGame())
            {
                // Log is static, so clearing it keeps entries from earlier runs out of the
                // expected sequence.
                Probe.Log.Clear();
                var scene = Play.Start(game, Plugin + @"AddCustomPlugin('t', 'IsoTests.Probe', 'probe', 3)
                    SetGlobalVariable('probe', GetCustomPlugin('probe'))
                    function demo.KeyEvent(k) RemoveCustomPlugin('probe') end");
                Assert.Same(scene.plugins["probe"], Engine.globalVariables["probe"]);
                Window.MouseMove(1, 1);
                Window.Key(Keys.A, true);
                game.Frame();
                // The expected log shows the whole life cycle in order: the static OnLoad,
                // construction with 3, load, one update and one draw, the mouse event, then unload
                // once the key handler removes the plug-in. The key event itself never reaches the
                // plug-in.
                Assert.Equal(new[] { "onload", "new 3", "load", "update", "draw", "event Mouse", "unload" }, Probe.Log);
            }
        }

        /// <summary>
        /// Each row states whether the red layer ends up over the background, the shaded object,
        /// the pointer and the fader. Off draws nothing at all.
        /// </summary>
        [Theory]
        [InlineData(PluginDrawOrder.First, false, false, false, false)]
        [InlineData(PluginDrawOrder.AfterBackground, true, false, false, false)]
        [InlineData(PluginDrawOrder.AfterObjects, true, true, false, false)]
        [InlineData(PluginDrawOrder.AfterUI, true, true, true, false)]
        [InlineData(PluginDrawOrder.AfterFader, true, true, true, true)]
        [InlineData(PluginDrawOrder.Off, false, false, false, false)]
        public void PluginDrawsAtItsStage(PluginDrawOrder order, bool overBack, bool overObjects, bool overUi, bool overFader)
        {
            using (var game = new IsoGame())
            {
                Play.Picture(game, "data/field/demo/back.png", System.Drawing.Color.Blue, 40);
                game.SpriteSheet("sheet", 4, 2, 20);
                var scene = Play.Start(game, Plugin + "AddObject('o', 'sheet', 8, 8, Vector3(0, 0, 0))\nAddMousePointer('sheet', 16, 16)\nAddCustomPlugin('t', 'IsoTests.Layer', 'layer', " + (int)order + ")");
                var gpu = Engine.device.VideoDriver.GPUProgrammingServices;
                game.Write("s.hlsl", "");
                // Each shader-constant callback counts one shaded draw of the object.
                gpu.OnSetConstants += (services, data) => Layer.Shaded++;
                scene.objects["o"].sceneNode.SetMaterialType(gpu.AddHighLevelShaderMaterialFromFiles("s.hlsl", "main", VertexShaderType.VS_1_1, "s.hlsl", "main", PixelShaderType.PS_1_1, MaterialType.Solid));
                Window.MouseMove(100, 100);
                // Both counts are reset after setup, so only the frame below is measured.
                Layer.Shaded = Layer.ShadedAtDraw = 0;
                game.Frame();

                // A pixel is exactly red only where the layer painted last.
                Func<int, int, bool> red = (x, y) => IsoGame.Pixel(x, y).ToArgb() == System.Drawing.Color.Red.ToArgb();
                // (60,60) is covered by the layer whenever the layer draws at all.
                Assert.Equal(order != PluginDrawOrder.Off, red(60, 60));
                Assert.Equal(overBack, red(20, 20));
                Assert.Equal(overObjects, Layer.ShadedAtDraw == 1);
                // (108,108) lies inside the 16-pixel pointer drawn at the mouse position 100,100.
                Assert.Equal(overUi, red(108, 108));
                // A long fade keeps the fader over the screen, so only AfterFader leaves (60,60)
                // red.
                Play.Run("FadeIn(100000)");
                game.Frame();
                Assert.Equal(overFader, red(60, 60));
            }
        }
    }
}
