/*
 * Holds the program's shared state in static fields: device, data path, sounds, Lua state,
 * timeline, camera, scene slots and a global variable map. Scene changes are split: LoadScene only
 * queues a scene in nextScene, and UnloadScene unloads the current one and clears it.
 */
using System.Collections.Generic;

using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;

using IrrKlang;

using LuaInterface;


namespace Iso.Common
{
    public class Engine
    {
        public static IrrlichtDevice device;
        public static string baseData;
        public static ISoundEngine soundEngine;
        public static Dictionary<string, ISound> sounds;
        public static Lua lua;
        public static uint then, now;
        public static Timed.Timeline timeline;

        public static CameraSceneNode camera;

        public static IScene currentScene;
        public static IScene nextScene;

        public static Dictionary<string, object> globalVariables;

        public static float delta
        {
            get
            {
                // Reading delta also updates now; the result is seconds since then, which this
                // class never sets, so then=1000 and now=1016 give 0.016.
                now = device.Timer.Time;
                return (float)(now - then) / 1000.0f;
            }
        }

        public static uint currentTime
        {
            get
            {
                // This uses RealTime, while delta uses Time.
                return device.Timer.RealTime;
            }
        }

        public static void LoadScene(IScene scene)
        {
            nextScene = scene;
        }

        public static void UnloadScene()
        {
            // currentScene must be non-null here.
            currentScene.Unload();
            currentScene = null;
        }
    }
}
