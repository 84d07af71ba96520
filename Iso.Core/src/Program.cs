/*
 * Reads config.cfg, builds the window, a muted sound engine, a Lua interpreter and shared tables,
 * then queues the field named by args[0] as the first scene. Each pass of the loop swaps in any
 * queued scene, fires due timeline entries, updates and draws the current scene, records the frame
 * time and updates sound. When the window closes, the current scene is unloaded and the device,
 * sound engine and Lua are released.
 */
using System.Collections.Generic;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using IrrKlang;
using LuaInterface;
using Iso.Common;

namespace Iso.Core
{
    /// <summary>
    /// Starts the core engine on the field named by the first argument, with data/ as the base
    /// data folder, and runs the frame loop until the window closes or a script calls EndGame.
    /// </summary>
    public static class Program
    {
        static void Main(string[] args)
        {
            Engine.baseData = "data/";
            string[] lines = Utility.GetFileLines("config.cfg");
            // config.cfg's first line is the window size as width x height, so "1024x768" gives
            // 1024 by 768; the second line is the anti-aliasing level and the third is true or
            // false for fullscreen. A missing line or a bad number throws before any window opens.
            string[] resolution = lines[0].Split('x');
            Engine.device = IrrlichtDevice.CreateDevice(new IrrlichtCreationParameters()
            {
                WindowSize = new Dimension2Di(int.Parse(resolution[0]), int.Parse(resolution[1])),
                DriverType = DriverType.Direct3D9,
                AntiAliasing = byte.Parse(lines[1]),
                Fullscreen = bool.Parse(lines[2]),
                BitsPerPixel = 32
            });
            Engine.device.CursorControl.Visible = false;

            Engine.soundEngine = new ISoundEngine();
            // Master volume starts at 0, so nothing is heard until SoundVolume is raised.
            Engine.soundEngine.SoundVolume = 0;
            Engine.sounds = new Dictionary<string, ISound>();
            Engine.lua = new Lua();
            Engine.globalVariables = new Dictionary<string, object>();

            Keyboard.Register(Engine.device);
            LuaHook.Register();
            Utility.PreloadGraphics();
            Engine.timeline = new Timed.Timeline();
            // With no argument, args[0] throws here; the scene is loaded later, in the loop's swap
            // at the top of the first frame.
            Engine.LoadScene(new Scene(args[0]));
            Engine.then = Engine.device.Timer.Time;
            while (Engine.device.Run())
            {
                // The scene queued by LoadScene is swapped in here, between frames.
                if (Engine.nextScene != null)
                {
                    // The old scene is unloaded before the new one's Load runs.
                    if (Engine.currentScene != null)
                        Engine.UnloadScene();
                    Engine.currentScene = Engine.nextScene;
                    Engine.currentScene.Load();
                    Engine.nextScene = null;
                }

                // Due entries are checked against the live clock rather than the frame's
                // Timer.Time, and before the scene updates.
                Engine.timeline.Check(Engine.device.Timer.RealTime);
                Engine.currentScene.Update();
                Engine.currentScene.Draw();

                Engine.now = Engine.device.Timer.Time;
                Engine.then = Engine.now;

                Engine.soundEngine.Update();
            }
            // The scene is unloaded before the device is dropped.
            if (Engine.currentScene != null)
                Engine.UnloadScene();
            Engine.device.Drop();
            Engine.soundEngine.Dispose();
            Engine.lua.Close();
        }
    }
}
