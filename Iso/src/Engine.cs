/*
 * Sets up the program and runs its frame loop. It reads config.cfg for the window size,
 * anti-aliasing level and fullscreen flag, then creates a Direct3D9 Irrlicht device, a muted sound
 * engine, a Lua state and the shared dictionaries, all held in static fields that the rest of the
 * code reads through Engine. Scene changes are deferred: LoadScene only records nextScene, and the
 * loop swaps it in at the top of the next pass, unloading the current scene first. Each pass
 * checks the timeline against real time, updates and draws the current scene, resets the delta
 * baseline and updates sound. On exit the scene is unloaded and the device, sound engine and Lua
 * state are released.
 */
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;
using System;
using System.Collections.Generic;
using IrrKlang;
using System.Windows.Forms;
using LuaInterface;
using System.Reflection;

namespace Iso
{
    public enum PlayerAnimRot
    {
        N, NE, E, SE, S, SW, W, NW
    }

    public class Engine
    {
        public static IrrlichtDevice device;
        public static ISoundEngine soundEngine;
        public static Dictionary<string, ISound> sounds;
        public static Lua lua;

        /// <summary>
        /// Timer value at the end of the previous frame; delta measures from it.
        /// </summary>
        public static uint then;
        public static uint now;

        public static Timed.Timeline timeline;

        public static CameraSceneNode camera;

        public static IScene currentScene, nextScene;

        public static Dictionary<string, object> globalVariables;

        public static Dictionary<string, Assembly> plugins;

        static void Main(string[] args)
        {
            string[] lines = Utility.GetFileLines("config.cfg");
            // The first line holds the resolution as width x height, so "1280x720" gives a 1280 by
            // 720 window; the second and third lines hold the anti-aliasing level and the
            // fullscreen flag.
            string[] resolution = lines[0].Split('x');
            device = IrrlichtDevice.CreateDevice(new IrrlichtCreationParameters()
            {
                WindowSize = new Dimension2Di(int.Parse(resolution[0]), int.Parse(resolution[1])),
                DriverType = DriverType.Direct3D9,
                AntiAliasing = byte.Parse(lines[1]),
                Fullscreen = bool.Parse(lines[2]),
                BitsPerPixel = 32
            });
            device.CursorControl.Visible = false;

            soundEngine = new ISoundEngine();
            soundEngine.SoundVolume = 0;
            sounds = new Dictionary<string, ISound>();
            
            // Create LUA engine
            lua = new Lua();

            globalVariables = new Dictionary<string, object>();

            plugins = new Dictionary<string, Assembly>();

            if (device != null)
            {
                Keyboard.Register(device);
                LuaHook.Register();
                Utility.PreloadGraphics();
                timeline = new Timed.Timeline();
                // The first command-line argument, when given, names the Scene to open, otherwise
                // VoxelTest opens; either one only becomes current at the top of the first loop
                // pass.
                LoadScene(args.Length > 0 ? (IScene)new Scene(args[0]) : new VoxelTest());
                then = device.Timer.Time;
                while (device.Run())
                {
                    // Switching here, between frames, lets a scene call LoadScene from its own
                    // Update or Draw and still finish that frame before it is unloaded.
                    if (nextScene != null)
                    {
                        if (currentScene != null)
                            UnloadScene();
                        currentScene = nextScene;
                        currentScene.Load();
                        nextScene = null;
                    }

                    timeline.Check(device.Timer.RealTime);
                    currentScene.Update();
                    currentScene.Draw();

                    // delta
                    now = device.Timer.Time;
                    // Resetting the baseline after Draw makes delta, read during the next Update
                    // or Draw, the time elapsed since this point.
                    then = now;

                    soundEngine.Update();
                }
                if (currentScene != null)
                    UnloadScene();
                device.Drop();
                soundEngine.Dispose();
                lua.Close();
            }
            else
            {
                MessageBox.Show("Cannot initialize DirectX9 device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        /// <summary>
        /// Reads the timer on every access and divides the milliseconds since then by 1000, so then
        /// 5000 and a timer of 5016 give 0.016 seconds.
        /// </summary>
        public static float delta { get { now = device.Timer.Time; return (float)(now - then) / 1000.0f; } }
        public static uint currentTime { get { return device.Timer.RealTime; } }

        public static void LoadScene(IScene scene)
        {
            nextScene = scene;
        }

        public static void UnloadScene()
        {
            currentScene.Unload();
            currentScene = null;
        }
    }
}
