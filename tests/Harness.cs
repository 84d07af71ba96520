using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using Xunit;

// The engines keep their state in static fields, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IsoTests
{
    /// <summary>
    /// A temporary game folder made the working folder: config.cfg and data/ui from the build
    /// folder, and whatever the test writes.
    /// </summary>
    public class GameFolder : IDisposable
    {
        public readonly string Root;
        readonly string previous;

        public GameFolder()
        {
            previous = Directory.GetCurrentDirectory();
            Root = Path.Combine(Path.GetTempPath(), "iso-test-" + Guid.NewGuid().ToString("N"));
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Root, "data/ui"));
            File.Copy(Path.Combine(bin, "config.cfg"), Path.Combine(Root, "config.cfg"));
            foreach (string png in Directory.GetFiles(Path.Combine(bin, "data/ui")))
                File.Copy(png, Path.Combine(Root, "data/ui", Path.GetFileName(png)));
            Directory.SetCurrentDirectory(Root);
        }

        public void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, file)));
            File.WriteAllText(Path.Combine(Root, file), text);
        }

        public string Read(string file)
        {
            return File.ReadAllText(Path.Combine(Root, file));
        }

        /// <summary>
        /// A field whose scripts.lua is the given text.
        /// </summary>
        public void Field(string name, string script)
        {
            Write("data/field/" + name + "/scripts.lua", script);
        }

        /// <summary>
        /// A sprite sheet of columns x rows cells of 8x8 pixels, cell i filled with grey level
        /// 10 * (i + 1), and its .txt with the given animation lines ("name begin end loop").
        /// </summary>
        public void SpriteSheet(string name, int columns, int rows, uint msPerFrame, params string[] animations)
        {
            using (var b = new System.Drawing.Bitmap(columns * 8, rows * 8))
            {
                using (var g = System.Drawing.Graphics.FromImage(b))
                    for (int i = 0; i < columns * rows; i++)
                        using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(10 * (i + 1), 10 * (i + 1), 10 * (i + 1))))
                            g.FillRectangle(brush, i % columns * 8, i / columns * 8, 8, 8);
                Directory.CreateDirectory(Path.Combine(Root, "data/spritesheets"));
                b.Save(Path.Combine(Root, "data/spritesheets/" + name + ".png"));
            }
            Write("data/spritesheets/" + name + ".txt", msPerFrame + "\n" + columns + "\n" + rows + "\n" + string.Join("\n", animations));
        }

        /// <summary>
        /// The player sheet: every standing and walking animation that FieldPlayer asks for.
        /// </summary>
        public void PlayerSheet(string name)
        {
            var lines = new List<string>();
            foreach (string d in new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" })
            {
                lines.Add(d + "S 0 0 true");
                lines.Add(d + "W 1 2 true");
            }
            SpriteSheet(name, 4, 1, 50, lines.ToArray());
        }

        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Input as the device's window receives it from the system.
    /// </summary>
    public static class Window
    {
        public static Form Current { get { return Application.OpenForms[Application.OpenForms.Count - 1]; } }

        static void Send(string handler, EventArgs e)
        {
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(Current, new object[] { e });
        }

        public static void Key(Keys key, bool down) { Send(down ? "OnKeyDown" : "OnKeyUp", new KeyEventArgs(key)); }

        public static void Press(Keys key) { Key(key, true); Key(key, false); }

        public static void MouseMove(int x, int y) { Send("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); }

        public static void Click(int x, int y) { Send("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }

        public static string Caption { get { return Current.Text; } }
    }

    /// <summary>
    /// Iso started with the steps of Iso.Engine.Main, its frame loop stepped by the test.
    /// </summary>
    public class IsoGame : GameFolder
    {
        public IsoGame()
        {
            string[] lines = Iso.Utility.GetFileLines("config.cfg");
            string[] resolution = lines[0].Split('x');
            Iso.Engine.device = IrrlichtDevice.CreateDevice(new IrrlichtCreationParameters()
            {
                WindowSize = new Dimension2Di(int.Parse(resolution[0]), int.Parse(resolution[1])),
                DriverType = DriverType.Direct3D9,
                AntiAliasing = byte.Parse(lines[1]),
                Fullscreen = bool.Parse(lines[2]),
                BitsPerPixel = 32
            });
            Iso.Engine.soundEngine = new IrrKlang.ISoundEngine();
            Iso.Engine.soundEngine.SoundVolume = 0;
            Iso.Engine.sounds = new Dictionary<string, IrrKlang.ISound>();
            Iso.Engine.lua = new LuaInterface.Lua();
            Iso.Engine.globalVariables = new Dictionary<string, object>();
            Iso.Engine.plugins = new Dictionary<string, Assembly>();
            Iso.Keyboard.Reset();
            Iso.Keyboard.Register(Iso.Engine.device);
            Iso.LuaHook.Register();
            Iso.Utility.PreloadGraphics();
            Iso.Engine.timeline = new Timed.Timeline();
            Iso.Engine.currentScene = Iso.Engine.nextScene = null;
            Iso.Engine.then = Iso.Engine.device.Timer.Time;
        }

        /// <summary>
        /// Loads the field and steps the frame that swaps it in.
        /// </summary>
        public Iso.Scene Start(string field)
        {
            Iso.Engine.LoadScene(new Iso.Scene(field));
            Frame();
            return Scene;
        }

        public Iso.Scene Scene { get { return Iso.Engine.currentScene as Iso.Scene; } }

        /// <summary>
        /// One pass of the frame loop; false once the window is closed.
        /// </summary>
        public bool Frame()
        {
            if (!Iso.Engine.device.Run())
                return false;
            if (Iso.Engine.nextScene != null)
            {
                if (Iso.Engine.currentScene != null)
                    Iso.Engine.UnloadScene();
                Iso.Engine.currentScene = Iso.Engine.nextScene;
                Iso.Engine.currentScene.Load();
                Iso.Engine.nextScene = null;
            }
            Iso.Engine.timeline.Check(Iso.Engine.device.Timer.RealTime);
            Iso.Engine.currentScene.Update();
            Iso.Engine.currentScene.Draw();
            Iso.Engine.now = Iso.Engine.device.Timer.Time;
            Iso.Engine.then = Iso.Engine.now;
            Iso.Engine.soundEngine.Update();
            return true;
        }

        /// <summary>
        /// Steps frames for about that many milliseconds.
        /// </summary>
        public void Run(int ms)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < ms && Frame())
                Thread.Sleep(5);
        }

        /// <summary>
        /// The colour of a pixel of the last frame shown.
        /// </summary>
        public static System.Drawing.Color Pixel(int x, int y)
        {
            Texture shot = Iso.Engine.device.VideoDriver.AddTexture("shot", Iso.Engine.device.VideoDriver.CreateScreenShot());
            shot.Painter.Lock(TextureLockMode.ReadOnly);
            int argb = System.Runtime.InteropServices.Marshal.ReadInt32(shot.Painter.MipMapLevelData, (y * shot.Size.Width + x) * 4);
            shot.Painter.Unlock();
            return System.Drawing.Color.FromArgb(argb);
        }

        public override void Dispose()
        {
            if (Iso.Engine.currentScene != null)
                Iso.Engine.UnloadScene();
            Iso.Engine.nextScene = null;
            Iso.Engine.device.Drop();
            Iso.Engine.soundEngine.Dispose();
            Iso.Engine.lua.Close();
            base.Dispose();
        }
    }
}
