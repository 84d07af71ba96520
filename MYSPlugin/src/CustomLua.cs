/*
 * Exposes static methods to Lua as global functions. Scripts can use them to spawn floating text,
 * queue dialogs, transform an object's texture, convert between grid cells and world positions,
 * pick the ground under the mouse and start a video. Each function reaches into
 * Engine.currentScene cast to Scene, mainly its plugins and objects collections. Say and TimedSay
 * look up the "dialogManager" plugin, so AddDialogManager must have run on that scene before they
 * fire. Register must be called before any script uses these names.
 */
using System;

using Iso;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;
using Timed;

using LuaInterface;

namespace MYSPlugin
{
    public static class CustomLua
    {
        /// <summary>
        /// Each name is bound to the public static method of the same name, found by reflection;
        /// the target is null because the methods are static.
        /// </summary>
        public static void Register()
        {
            Engine.lua.RegisterFunction("OverText", null, typeof(CustomLua).GetMethod("OverText"));

            Engine.lua.RegisterFunction("AddDialogManager", null, typeof(CustomLua).GetMethod("AddDialogManager"));
            Engine.lua.RegisterFunction("Say", null, typeof(CustomLua).GetMethod("Say"));
            Engine.lua.RegisterFunction("TimedSay", null, typeof(CustomLua).GetMethod("TimedSay"));

            Engine.lua.RegisterFunction("SetObjectTextureMatrix", null, typeof(CustomLua).GetMethod("SetObjectTextureMatrix"));

            Engine.lua.RegisterFunction("GetCenterCoord", null, typeof(CustomLua).GetMethod("GetCenterCoord"));
            Engine.lua.RegisterFunction("GetQuadCoordX", null, typeof(CustomLua).GetMethod("GetQuadCoordX"));
            Engine.lua.RegisterFunction("GetQuadCoordY", null, typeof(CustomLua).GetMethod("GetQuadCoordY"));

            Engine.lua.RegisterFunction("GridDistance", null, typeof(CustomLua).GetMethod("GridDistance"));

            Engine.lua.RegisterFunction("GetMouseIntersect", null, typeof(CustomLua).GetMethod("GetMouseIntersect"));

            Engine.lua.RegisterFunction("SumVector3", null, typeof(CustomLua).GetMethod("SumVector3"));
            Engine.lua.RegisterFunction("PlayVideo", null, typeof(CustomLua).GetMethod("PlayVideo"));
        }

        public static void OverText(string value, Vector3Df position)
        {
            // Takes the first unused key from OT0 to OT1023, so several floating texts can exist
            // at once; if all 1024 keys are in use, nothing is shown.
            for (int i = 0; i < 1024; ++i)
                if (!((Scene)Engine.currentScene).plugins.ContainsKey("OT" + i))
                {
                    ((Scene)Engine.currentScene).plugins.Add("OT" + i, new OverText("OT" + i, value, position));
                    ((Scene)Engine.currentScene).plugins["OT" + i].Load();
                    // Leaves the loop after one text has been added and loaded.
                    break;
                }
        }

        /// <summary>
        /// Say and TimedSay find the manager by this exact key.
        /// </summary>
        public static void AddDialogManager()
        {
            ((Scene)Engine.currentScene).plugins.Add("dialogManager", new DialogManager());
        }

        /// <summary>
        /// The icon is a file name without extension under data/ui/textIcons. The dialog is queued
        /// and only appears once the dialogs ahead of it are dismissed.
        /// </summary>
        public static void Say(string title, string icon, string text, string onClose)
        {
            ((DialogManager)((Scene)Engine.currentScene).plugins["dialogManager"]).Add(title, Engine.device.VideoDriver.GetTexture("data/ui/textIcons/" + icon + ".png"), text, onClose);
        }

        public static void TimedSay(string title, string icon, string text, uint timecode, string onClose)
        {
            // The manager lookup and the texture load run when the timeline reaches timecode, not
            // now, so the manager only has to exist by then.
            Engine.timeline.operations.Add(new TimedOperation(timecode, (object s, TimedEventArgs args) =>
            {
                ((DialogManager)((Scene)Engine.currentScene).plugins["dialogManager"]).Add(title, Engine.device.VideoDriver.GetTexture("data/ui/textIcons/" + icon + ".png"), text, onClose);
            }));
        }

        /// <summary>
        /// Affects only material 0, texture layer 0 of the named object's node: rotation about
        /// (rpX, rpY), then translation (tX, tY) and scale (sX, sY).
        /// </summary>
        public static void SetObjectTextureMatrix(string name, float rotation, float rpX, float rpY, float tX, float tY, float sX, float sY)
        {
            ((Scene)Engine.currentScene).objects[name].sceneNode.GetMaterial(0).SetTextureMatrix(0, Matrix.Identity.BuildTextureTransform(rotation, new Vector2Df(rpX, rpY), new Vector2Df(tX, tY), new Vector2Df(sX, sY)));
        }

        public static Vector3Df GetCenterCoord(int X, int Y, float size, float oy)
        {
            // Grid cells lie on the XZ plane, with oy as the height; for example X=3, Y=2,
            // size=50, oy=1 gives (150, 1, 100).
            return new Vector3Df(X * size, oy, Y * size);
        }

        public static int GetQuadCoordX(Vector3Df pos, float size)
        {
            // Inverse of GetCenterCoord: world X 140 with size 50 gives 2.8, which rounds to 3.
            // Math.Round defaults to rounding halves to even, so 2.5 gives 2 and 3.5 gives 4.
            return (int)Math.Round(pos.X / size, 0);
        }

        public static int GetQuadCoordY(Vector3Df pos, float size)
        {
            // Same as GetQuadCoordX, but reads world Z, because grid Y maps to Z.
            return (int)Math.Round(pos.Z / size, 0);
        }

        public static float GridDistance(int x1,int y1,int x2, int y2)
        {
            // Straight-line distance in cells, not steps; for example (0,0) to (3,4) gives 5.
            return (float)Math.Sqrt(Math.Abs(Math.Pow(y2-y1,2)+Math.Pow(x2-x1,2)));
        }

        public static Vector3Df GetMouseIntersect()
        {
            Vector3Df mousePos3D;
            Triangle3Df tri;
            SceneNode node;
            // Casts a ray from the mouse's screen position against the scene's sel selector; the
            // hit triangle and node are discarded.
            Engine.device.SceneManager.SceneCollisionManager.GetCollisionPoint(Engine.device.SceneManager.SceneCollisionManager.GetRayFromScreenCoordinates(LuaHook.GetMousePos()), ((Scene)Engine.currentScene).sel, out mousePos3D, out tri, out node);

            return mousePos3D;
        }

        public static Vector3Df SumVector3(Vector3Df a, Vector3Df b)
        {
            return a + b;
        }

        /// <summary>
        /// Replaces the current scene with the video; the path is relative to data/fmv.
        /// </summary>
        public static void PlayVideo(string filename, string onEnd)
        {
            // onEnd names a Lua function that is run after the last frame.
            Engine.LoadScene(new VideoPlayer("data/fmv/" + filename, onEnd));
        }
    }
}
