/*
 * Exposes the engine to Lua scripts. Register binds the static wrappers below to Lua globals of
 * the same names, and scripts then call them to build engine values, read input, play sounds,
 * drive the camera and add, fetch or remove objects, players, NPCs, triggers and UI elements. Most
 * wrappers work on Engine.currentScene cast to Scene, so such a scene must be current when a
 * script calls them. The timed helpers queue TimedOperation or LerpOperation entries on
 * Engine.timeline, and those callbacks look up Lua functions and the current scene when they fire,
 * not when they are queued. Named items are kept in per-scene collections keyed by a name the
 * script chooses, and that name links each Add, Get and Remove call.
 */
using System;
using System.Collections.Generic;

using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;

using IrrKlang;

using Timed;

using Iso.Common;

namespace Iso.Core
{
    /// <summary>
    /// Static bridge with no state of its own: everything it touches lives on Engine or on the
    /// current Scene, so every call works on whatever the engine currently holds.
    /// </summary>
    public static class LuaHook
    {
        /// <summary>
        /// Must run after Engine.lua exists and before any script uses these names. Each Lua name
        /// is resolved by reflection with GetMethod on the identical C# name, so renaming a method
        /// here without changing its string leaves a null MethodInfo. Adding an overload with the
        /// same name makes GetMethod throw an ambiguous-match error. The null target argument fits
        /// because every bound method is static.
        /// </summary>
        public static void Register()
        {
            // Lets one script call another Lua function by its name held in a string.
            Engine.lua.RegisterFunction("Call", null, typeof(LuaHook).GetMethod("Call"));

            // Generic math helpers; Lerp dispatches on the runtime type of its first argument.
            Engine.lua.RegisterFunction("Lerp", null, typeof(LuaHook).GetMethod("Lerp"));
            Engine.lua.RegisterFunction("Clamp", null, typeof(LuaHook).GetMethod("Clamp"));

            // Constructors for Irrlicht value types, since scripts cannot call their .NET
            // constructors directly through these globals.
            Engine.lua.RegisterFunction("Vector2i", null, typeof(LuaHook).GetMethod("Vector2i"));
            Engine.lua.RegisterFunction("Vector2", null, typeof(LuaHook).GetMethod("Vector2"));
            Engine.lua.RegisterFunction("Vector3", null, typeof(LuaHook).GetMethod("Vector3"));
            Engine.lua.RegisterFunction("Color", null, typeof(LuaHook).GetMethod("Color"));
            Engine.lua.RegisterFunction("Rect", null, typeof(LuaHook).GetMethod("Rect"));
            Engine.lua.RegisterFunction("PointInside", null, typeof(LuaHook).GetMethod("PointInside"));

            // Gives scripts a .NET string array to fill, for wrappers that take string[] such as
            // AddMenu and WriteFile.
            Engine.lua.RegisterFunction("StringArray", null, typeof(LuaHook).GetMethod("StringArray"));

            // Enum parsers plus application-level services: file access, window title and a global
            // variable store that outlives any one scene.
            Engine.lua.RegisterFunction("KeyCode", null, typeof(LuaHook).GetMethod("KeyCode"));
            Engine.lua.RegisterFunction("MouseEvent", null, typeof(LuaHook).GetMethod("MouseEvent"));
            Engine.lua.RegisterFunction("BaseData", null, typeof(LuaHook).GetMethod("BaseData"));
            Engine.lua.RegisterFunction("ClearTextures", null, typeof(LuaHook).GetMethod("ClearTextures"));
            Engine.lua.RegisterFunction("GetGlobalVariable", null, typeof(LuaHook).GetMethod("GetGlobalVariable"));
            Engine.lua.RegisterFunction("SetGlobalVariable", null, typeof(LuaHook).GetMethod("SetGlobalVariable"));
            Engine.lua.RegisterFunction("SetTitle", null, typeof(LuaHook).GetMethod("SetTitle"));
            Engine.lua.RegisterFunction("ReadFile", null, typeof(LuaHook).GetMethod("ReadFile"));
            Engine.lua.RegisterFunction("WriteFile", null, typeof(LuaHook).GetMethod("WriteFile"));

            // Polled keyboard state, read through the Keyboard class.
            Engine.lua.RegisterFunction("KeyboardReset", null, typeof(LuaHook).GetMethod("KeyboardReset"));
            Engine.lua.RegisterFunction("KeyboardDown", null, typeof(LuaHook).GetMethod("KeyboardDown"));

            // Scene switching: LoadField and LoadFieldPOS build a Scene from a name, while
            // LoadScene builds any IScene type by name.
            Engine.lua.RegisterFunction("LoadField", null, typeof(LuaHook).GetMethod("LoadField"));
            Engine.lua.RegisterFunction("LoadFieldPOS", null, typeof(LuaHook).GetMethod("LoadFieldPOS"));
            Engine.lua.RegisterFunction("LoadScene", null, typeof(LuaHook).GetMethod("LoadScene"));
            Engine.lua.RegisterFunction("EndGame", null, typeof(LuaHook).GetMethod("EndGame"));

            // Timeline access; all timecodes are on the same clock that GetCurrentTime returns.
            Engine.lua.RegisterFunction("GetCurrentTime", null, typeof(LuaHook).GetMethod("GetCurrentTime"));
            Engine.lua.RegisterFunction("AddTimeTrigger", null, typeof(LuaHook).GetMethod("AddTimeTrigger"));
            Engine.lua.RegisterFunction("AddTimeTriggerLerp", null, typeof(LuaHook).GetMethod("AddTimeTriggerLerp"));

            // Sound playback keyed by a script-chosen name in Engine.sounds.
            Engine.lua.RegisterFunction("PlaySound", null, typeof(LuaHook).GetMethod("PlaySound"));
            Engine.lua.RegisterFunction("FadeInSound", null, typeof(LuaHook).GetMethod("FadeInSound"));
            Engine.lua.RegisterFunction("FadeOutSound", null, typeof(LuaHook).GetMethod("FadeOutSound"));
            Engine.lua.RegisterFunction("StopSound", null, typeof(LuaHook).GetMethod("StopSound"));
            Engine.lua.RegisterFunction("StopAllSound", null, typeof(LuaHook).GetMethod("StopAllSound"));
            Engine.lua.RegisterFunction("GetSound", null, typeof(LuaHook).GetMethod("GetSound"));
            Engine.lua.RegisterFunction("MainVolume", null, typeof(LuaHook).GetMethod("MainVolume"));

            // Plugins are stored on the current scene and are loaded and unloaded as they are
            // added and removed.
            Engine.lua.RegisterFunction("AddCustomPlugin", null, typeof(LuaHook).GetMethod("AddCustomPlugin"));
            Engine.lua.RegisterFunction("GetCustomPlugin", null, typeof(LuaHook).GetMethod("GetCustomPlugin"));
            Engine.lua.RegisterFunction("RemoveCustomPlugin", null, typeof(LuaHook).GetMethod("RemoveCustomPlugin"));

            // Screen fades, sprite rotation, the base planes and camera setup for the current
            // scene.
            Engine.lua.RegisterFunction("FadeIn", null, typeof(LuaHook).GetMethod("FadeIn"));
            Engine.lua.RegisterFunction("FadeOut", null, typeof(LuaHook).GetMethod("FadeOut"));
            Engine.lua.RegisterFunction("BasePlane", null, typeof(LuaHook).GetMethod("BasePlane"));
            Engine.lua.RegisterFunction("SpriteRotation", null, typeof(LuaHook).GetMethod("SpriteRotation"));
            Engine.lua.RegisterFunction("CamLimits", null, typeof(LuaHook).GetMethod("CamLimits"));
            Engine.lua.RegisterFunction("CamPos", null, typeof(LuaHook).GetMethod("CamPos"));
            Engine.lua.RegisterFunction("CamIso", null, typeof(LuaHook).GetMethod("CamIso"));

            // Scene objects are kept in both scene.objects and scene.spritesKeys, so the two must
            // be updated together.
            Engine.lua.RegisterFunction("AddObject", null, typeof(LuaHook).GetMethod("AddObject"));
            Engine.lua.RegisterFunction("AddObjectCameraFacing", null, typeof(LuaHook).GetMethod("AddObjectCameraFacing"));
            Engine.lua.RegisterFunction("GetObject", null, typeof(LuaHook).GetMethod("GetObject"));
            Engine.lua.RegisterFunction("AnimateObject", null, typeof(LuaHook).GetMethod("AnimateObject"));
            Engine.lua.RegisterFunction("RemoveObject", null, typeof(LuaHook).GetMethod("RemoveObject"));
            Engine.lua.RegisterFunction("ObjectTransparent", null, typeof(LuaHook).GetMethod("ObjectTransparent"));

            // At most one player exists per scene, held in scene.player.
            Engine.lua.RegisterFunction("AddPlayer", null, typeof(LuaHook).GetMethod("AddPlayer"));
            Engine.lua.RegisterFunction("AddPlayerCameraFacing", null, typeof(LuaHook).GetMethod("AddPlayerCameraFacing"));
            Engine.lua.RegisterFunction("GetPlayer", null, typeof(LuaHook).GetMethod("GetPlayer"));
            Engine.lua.RegisterFunction("RemovePlayer", null, typeof(LuaHook).GetMethod("RemovePlayer"));
            Engine.lua.RegisterFunction("SetPlayer", null, typeof(LuaHook).GetMethod("SetPlayer"));
            Engine.lua.RegisterFunction("PlayerControl", null, typeof(LuaHook).GetMethod("PlayerControl"));
            
            Engine.lua.RegisterFunction("AnimatePlayer", null, typeof(LuaHook).GetMethod("AnimatePlayer"));
            Engine.lua.RegisterFunction("MovePlayer", null, typeof(LuaHook).GetMethod("MovePlayer"));
            Engine.lua.RegisterFunction("TimedAnimatePlayer", null, typeof(LuaHook).GetMethod("TimedAnimatePlayer"));
            Engine.lua.RegisterFunction("LerpMovePlayer", null, typeof(LuaHook).GetMethod("LerpMovePlayer"));

            // NPCs are held in scene.npcs by name, and their movement and animation mirror the
            // player calls.
            Engine.lua.RegisterFunction("AddNPC", null, typeof(LuaHook).GetMethod("AddNPC"));
            Engine.lua.RegisterFunction("AddNPCCameraFacing", null, typeof(LuaHook).GetMethod("AddNPCCameraFacing"));
            Engine.lua.RegisterFunction("GetNPC", null, typeof(LuaHook).GetMethod("GetNPC"));
            Engine.lua.RegisterFunction("RemoveNPC", null, typeof(LuaHook).GetMethod("RemoveNPC"));

            Engine.lua.RegisterFunction("AnimateNPC", null, typeof(LuaHook).GetMethod("AnimateNPC"));
            Engine.lua.RegisterFunction("MoveNPC", null, typeof(LuaHook).GetMethod("MoveNPC"));
            Engine.lua.RegisterFunction("TimedAnimateNPC", null, typeof(LuaHook).GetMethod("TimedAnimateNPC"));
            Engine.lua.RegisterFunction("LerpMoveNPC", null, typeof(LuaHook).GetMethod("LerpMoveNPC"));

            // Position triggers carry no name, so they are removed by matching all four of their
            // fields.
            Engine.lua.RegisterFunction("AddTrigger", null, typeof(LuaHook).GetMethod("AddTrigger"));
            Engine.lua.RegisterFunction("RemoveTrigger", null, typeof(LuaHook).GetMethod("RemoveTrigger"));
            
            // UI elements: menus, texts, rectangles and sprites, each in its own scene dictionary.
            Engine.lua.RegisterFunction("AddMenu", null, typeof(LuaHook).GetMethod("AddMenu"));
            Engine.lua.RegisterFunction("GetMenu", null, typeof(LuaHook).GetMethod("GetMenu"));
            Engine.lua.RegisterFunction("RemoveMenu", null, typeof(LuaHook).GetMethod("RemoveMenu"));

            Engine.lua.RegisterFunction("AddText", null, typeof(LuaHook).GetMethod("AddText"));
            Engine.lua.RegisterFunction("GetText", null, typeof(LuaHook).GetMethod("GetText"));
            Engine.lua.RegisterFunction("RemoveText", null, typeof(LuaHook).GetMethod("RemoveText"));

            Engine.lua.RegisterFunction("AddRect", null, typeof(LuaHook).GetMethod("AddRect"));
            Engine.lua.RegisterFunction("RemoveRect", null, typeof(LuaHook).GetMethod("RemoveRect"));

            Engine.lua.RegisterFunction("AddSprite", null, typeof(LuaHook).GetMethod("AddSprite"));
            Engine.lua.RegisterFunction("GetSprite", null, typeof(LuaHook).GetMethod("GetSprite"));
            Engine.lua.RegisterFunction("AnimateSprite", null, typeof(LuaHook).GetMethod("AnimateSprite"));
            Engine.lua.RegisterFunction("RemoveSprite", null, typeof(LuaHook).GetMethod("RemoveSprite"));

            Engine.lua.RegisterFunction("SetBackground", null, typeof(LuaHook).GetMethod("SetBackground"));
            Engine.lua.RegisterFunction("SetForeground", null, typeof(LuaHook).GetMethod("SetForeground"));
            Engine.lua.RegisterFunction("Capture", null, typeof(LuaHook).GetMethod("Capture"));

            // The mouse pointer is per scene, but GetMousePos reads the device cursor directly.
            Engine.lua.RegisterFunction("AddMousePointer", null, typeof(LuaHook).GetMethod("AddMousePointer"));
            Engine.lua.RegisterFunction("AnimateMousePointer", null, typeof(LuaHook).GetMethod("AnimateMousePointer"));
            Engine.lua.RegisterFunction("GetMousePos", null, typeof(LuaHook).GetMethod("GetMousePos"));
        }

        /// <summary>
        /// Looks up the Lua function when called, so a function defined after scripts load still
        /// resolves.
        /// </summary>
        public static void Call(string function)
        {
            // A name with no Lua function behind it gives null, and the null check turns that call
            // into a no-op rather than an error.
            LuaInterface.LuaFunction func = Engine.lua.GetFunction(function);
            if (func != null)
                func.Call();
        }

        // ### MATH STUFF ############

        public static object Lerp(object value1, object value2, float position)
        {
            // The branch is chosen only from value1's type, and value2 is then unboxed or cast to
            // that same type, so mixing types (say an int with a float) throws an invalid-cast
            // error. A double is narrowed to float on both sides, so Lerp(0.0, 10.0, 0.25) returns
            // a boxed float. Any type not listed, for example Vector2Df, falls through and returns
            // null.
            if (value1 is int)
                return Utility.Lerp((int)value1, (int)value2, position);
            else if (value1 is float)
                return Utility.Lerp((float)value1, (float)value2, position);
            else if (value1 is double)
                return Utility.Lerp((float)(double)value1, (float)(double)value2, position);
            else if (value1 is Vector3Df)
                return Utility.Lerp((Vector3Df)value1, (Vector3Df)value2, position);
            else if (value1 is Color)
                return Utility.Lerp((Color)value1, (Color)value2, position);
            else if (value1 is Colorf)
                return Utility.Lerp((Colorf)value1, (Colorf)value2, position);
            else
                return null;
        }

        /// <summary>
        /// Only the int form is exposed to Lua.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            return Utility.Clamp<int>(value, min, max);
        }

        //### VALUE GEN ###############

        public static Vector2Di Vector2i(int x, int y)
        {
            // Integer 2D vector, used for screen positions such as menu anchors and mouse
            // coordinates.
            return new Vector2Di(x, y);
        }

        public static Vector2Df Vector2(float x, float y)
        {
            return new Vector2Df(x, y);
        }

        public static Vector3Df Vector3(float x, float y, float z)
        {
            return new Vector3Df(x, y, z);
        }

        /// <summary>
        /// Component order is red, green, blue, then alpha, each in the range 0 to 255.
        /// </summary>
        public static Color Color(int r, int g, int b, int a)
        {
            return new Color(r, g, b, a);
        }

        /// <summary>
        /// Takes two corners, unlike AddRect and AddSprite, which take a corner plus a size.
        /// Rect(10, 20, 110, 70) covers the same area as AddRect(name, 10, 20, 100, 50).
        /// </summary>
        public static Recti Rect(int x1, int y1, int x2, int y2)
        {
            return new Recti(x1, y1, x2, y2);
        }

        public static bool PointInside(Recti rect, Vector2Di point)
        {
            // Useful with GetMousePos to hit-test UI areas from a script.
            return rect.IsPointInside(point);
        }

        //### ARRAY OPERATIONS

        public static string[] StringArray(int v)
        {
            // The elements start as null until the script fills them. A negative length makes the
            // allocation throw.
            return new string[v];
        }

        //### ENUMERATION STUFF ##########

        public static KeyCode KeyCode(string name)
        {
            // Matching ignores case, so "escape" and "Escape" both work. A name with no matching
            // member throws, so scripts must pass valid KeyCode names.
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }
        public static MouseEventType MouseEvent(string name)
        {
            // Same case-insensitive parsing as KeyCode, for MouseEventType names.
            return (MouseEventType)Enum.Parse(typeof(MouseEventType), name, true);
        }

        // ### APPLICATION STUFF ############

        public static string BaseData()
        {
            // Root data path that the sound, background and foreground loaders put in front of
            // their relative file names.
            return Engine.baseData;
        }

        public static void ClearTextures()
        {
            // Drops every texture the driver holds, including any made by Capture, so any texture
            // still in use must be reloaded afterwards.
            Engine.device.VideoDriver.RemoveAllTextures();
        }

        public static object GetGlobalVariable(string name)
        {
            // Uses the indexer, so the name must have been set before it is read.
            return Engine.globalVariables[name];
        }

        /// <summary>
        /// Removing first lets this call both create and overwrite a value without Add meeting an
        /// existing key.
        /// </summary>
        public static void SetGlobalVariable(string name, object value)
        {
            // if the var exists, remove it
            if (Engine.globalVariables.ContainsKey(name))
                Engine.globalVariables.Remove(name);

            // then add a new one
            Engine.globalVariables.Add(name, value);
        }

        public static void SetTitle(string title)
        {
            // Sets the OS window caption through the Irrlicht device.
            Engine.device.SetWindowCaption(title);
        }

        public static string[] ReadFile(string filename)
        {
            // Returns the lines of the file as an array that Lua can index.
            return Utility.GetFileLines(filename);
        }

        public static void WriteFile(string filename, string[] content)
        {
            // Overwrites any existing file, writing one line per array element.
            System.IO.File.WriteAllLines(filename, content);
        }

        // ### KEYBOARD STUFF ############

        public static void KeyboardReset()
        {
            // Resets the polled key state held by Keyboard.
            Keyboard.Reset();
        }

        public static bool KeyboardDown(KeyCode key)
        {
            return Keyboard.IsKeyDown(key);
        }

        // ### SCENE STUFF ################

        public static void LoadField(string name)
        {
            // Builds a Scene from a field name and hands it to the engine to switch to.
            Engine.LoadScene(new Scene(name));
        }

        public static void LoadFieldPOS(string name, Vector3Df position)
        {
            // Same as LoadField, but also passes a start position to the Scene constructor.
            Engine.LoadScene(new Scene(name, position));
        }

        public static void LoadScene(string name)
        {
            // Type.GetType needs a name it can resolve, which usually means a namespace-qualified
            // name and, for types outside this assembly, an assembly-qualified one. An unknown
            // name returns null and the chained call throws. The type must have a public
            // parameterless constructor and implement IScene.
            Engine.LoadScene((IScene)Type.GetType(name).GetConstructor(new Type[] { }).Invoke(null));
        }

        public static void EndGame()
        {
            // Closes the Irrlicht device, which ends the engine's run loop.
            Engine.device.Close();
        }

        // ### TIMED STUFF ###############

        public static uint GetCurrentTime()
        {
            // Timecodes for AddTimeTrigger, AddTimeTriggerLerp and the Lerp movers are on this
            // clock, so scripts add an offset to this value to schedule relative to now.
            return Engine.currentTime;
        }

        public static void AddTimeTrigger(uint timecode, string function)
        {
            // The timecode is absolute, not relative to now. The Lua function is looked up only
            // when the operation fires, so it may be defined later, but unlike Call it is not
            // null-checked and must exist by then.
            Engine.timeline.operations.Add(new TimedOperation(timecode, delegate(object s, TimedEventArgs args)
            {
                Engine.lua.GetFunction(function).Call();
            }));
        }

        /// <summary>
        /// On each timeline update between begin and end, the named Lua function receives begin,
        /// end and the current time, and works out its own progress from them.
        /// </summary>
        public static void AddTimeTriggerLerp(uint begin, uint end, string function)
        {
            Engine.timeline.operations.Add(new LerpOperation(begin, end, delegate(object s, LerpEventArgs args)
            {
                Engine.lua.GetFunction(function).Call(args.begin, args.end, args.current);
            }));
        }

        // ### SOUND STUFF ###############

        public static void PlaySound(string name, string file, bool playLooped, float speed, float pan, float volume)
        {
            // A name already in use is ignored, so the first sound keeps playing and the new
            // parameters are discarded. StopSound must run first to replace it.
            if (!Engine.sounds.ContainsKey(name))
            {
                // Starting paused gives back an ISound whose speed, volume and pan can be set
                // before anything is heard; the sound is only unpaused after they are applied. The
                // file path is built under baseData plus a sounds folder.
                ISound sound = Engine.soundEngine.Play2D(Engine.baseData + "sounds\\" + file, playLooped, true);

                sound.PlaybackSpeed = speed;
                sound.Volume = volume;
                sound.Pan = pan;
                sound.Paused = false;

                Engine.sounds.Add(name, sound);
            }
        }

        /// <summary>
        /// Ramps volume from 0 to 1 over time units starting now. With currentTime 5000 and time
        /// 2000, at 5500 the fraction is (5500-5000)/(7000-5000) = 0.25, so volume becomes 0.25.
        /// </summary>
        public static void FadeInSound(string name, uint time)
        {
            Engine.timeline.operations.Add(new LerpOperation(Engine.currentTime, Engine.currentTime + time, delegate(object s, LerpEventArgs args)
            {
                // The name is checked on each step, so stopping the sound mid-fade just turns the
                // remaining steps into no-ops.
                if (Engine.sounds.ContainsKey(name))
                    Engine.sounds[name].Volume = Utility.Lerp(0.0f, 1.0f, (float)(args.current - args.begin) / (args.end - args.begin));
            }));
        }

        /// <summary>
        /// Mirrors FadeInSound from 1 down to 0. The sound stays in Engine.sounds and keeps playing
        /// silently until StopSound removes it.
        /// </summary>
        public static void FadeOutSound(string name, uint time)
        {
            Engine.timeline.operations.Add(new LerpOperation(Engine.currentTime, Engine.currentTime + time, delegate(object s, LerpEventArgs args)
            {
                if (Engine.sounds.ContainsKey(name))
                    Engine.sounds[name].Volume = Utility.Lerp(1.0f, 0.0f, (float)(args.current - args.begin) / (args.end - args.begin));
            }));
        }

        /// <summary>
        /// Stops and disposes the sound, then drops its name so PlaySound can reuse it.
        /// </summary>
        public static void StopSound(string name)
        {
            if (Engine.sounds.ContainsKey(name))
            {
                Engine.sounds[name].Stop();
                Engine.sounds[name].Dispose();
                Engine.sounds.Remove(name);
            }
        }

        /// <summary>
        /// Stops every tracked sound; the dictionary is cleared only after the loop, since it
        /// cannot be changed while it is being enumerated.
        /// </summary>
        public static void StopAllSound()
        {
            foreach (ISound sound in Engine.sounds.Values)
            {
                sound.Stop();
                sound.Dispose();
            }

            // Empties the name table so every name can be reused by PlaySound.
            Engine.sounds.Clear();
        }

        /// <summary>
        /// Unlike most getters here, a missing name returns null instead of throwing.
        /// </summary>
        public static ISound GetSound(string name)
        {
            if (Engine.sounds.ContainsKey(name))
                return Engine.sounds[name];

            return null;
        }

        public static void MainVolume(float value)
        {
            // Sets the engine-wide volume that applies on top of each sound's own Volume.
            Engine.soundEngine.SoundVolume = value;
        }

        // ### PLUGIN STUFF ################

        public static void AddCustomPlugin(string className, string name, object parameter)
        {
            // The plugin belongs to the current scene, so it is only reachable while that scene is
            // current.
            Scene scene = (Scene)Engine.currentScene;

            // The class is found with Type.GetType and must expose a public constructor taking a
            // single object, which receives parameter. Load runs at once after storing, so the
            // plugin is live as soon as this returns.
            scene.plugins.Add(name, (ICustomPlugin)Type.GetType(className).GetConstructor(new Type[] { typeof(object) }).Invoke(new object[] { parameter }));
            scene.plugins[name].Load();
        }

        public static ICustomPlugin GetCustomPlugin(string name)
        {
            // Reads through the indexer, so the plugin name must already be registered.
            Scene scene = (Scene)Engine.currentScene;
            return scene.plugins[name];
        }

        public static void RemoveCustomPlugin(string name)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Unload runs before the entry is dropped, so the plugin can release what it loaded.
            scene.plugins[name].Unload();
            scene.plugins.Remove(name);
        }

        // ### SCENE STUFF #################
        public static void AddObject(string name, string spriteName, float width, float height, Vector3Df position)
        {
            // The sprite takes the scene's current spriteRotation. A later SpriteRotation call
            // updates every object already added.
            Scene scene = (Scene)Engine.currentScene;

            // The name goes into spritesKeys and objects together, and RemoveObject takes it out
            // of both, so the two stay in step.
            scene.spritesKeys.Add(name);
            scene.objects.Add(name, new AnimatedSprite(spriteName, new Dimension2Df(width, height), position, scene.spriteRotation));
        }

        public static void AddObjectCameraFacing(string name, string spriteName, float width, float height, Vector3Df position)
        {
            Scene scene = (Scene)Engine.currentScene;

            scene.spritesKeys.Add(name);
            // The trailing true is the only difference from AddObject and selects the
            // camera-facing form of AnimatedSprite.
            scene.objects.Add(name, new AnimatedSprite(spriteName, new Dimension2Df(width, height), position, scene.spriteRotation, true));
        }

        public static AnimatedSprite GetObject(string name)
        {
            Scene scene = (Scene)Engine.currentScene;
            // Reads through the indexer, so the object name must exist in this scene.
            return scene.objects[name];
        }

        public static void AnimateObject(string name, string anim)
        {
            Scene scene = (Scene)Engine.currentScene;
            // The animation name must be one that the object's sprite defines.
            scene.objects[name].SetAnimation(anim);
        }

        public static void RemoveObject(string name)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Remove on the sprite runs before the dictionary entries are dropped, so the scene
            // node is taken down while it can still be reached.
            scene.objects[name].Remove();
            scene.objects.Remove(name);
            scene.spritesKeys.Remove(name);
        }

        /// <summary>
        /// Switches the object to alpha-channel transparency while keeping depth writes on.
        /// filtering only toggles bilinear filtering.
        /// </summary>
        public static void ObjectTransparent(string name, bool filtering)
        {
            Scene scene = (Scene)Engine.currentScene;

            scene.objects[name].sceneNode.SetMaterialFlag(MaterialFlag.BilinearFilter, filtering);
            scene.objects[name].sceneNode.SetMaterialType(MaterialType.TransparentAlphaChannel);
            scene.objects[name].sceneNode.SetMaterialFlag(MaterialFlag.ZWrite, true);

            // Irrlicht normally skips depth writes for transparent materials. This scene-manager
            // attribute permits them, and it applies to every transparent node in the scene, not
            // just this object.
            Engine.device.SceneManager.Attributes.SetValue("Allow_ZWrite_On_Transparent", true);
        }

        // ### SCENE - FIELD STUFF #####################

        public static void AddPlayer(string name, float width, float height, Vector3Df position, float speed, Vector3Df offset, float orientation)
        {
            // An existing player is removed first, so calling this again replaces the player
            // instead of leaving an orphaned sprite.
            Scene scene = (Scene)Engine.currentScene;

            if (scene.player != null)
                RemovePlayer();

            // Here name is the sprite name. speed, offset and orientation go straight to
            // FieldPlayer, and the sprite takes the current spriteRotation.
            scene.player = new FieldPlayer(new AnimatedSprite(name, new Dimension2Df(width, height), position, scene.spriteRotation), speed, offset, orientation);
        }

        public static void AddPlayerCameraFacing(string name, float width, float height, Vector3Df position, float speed, Vector3Df offset, float orientation)
        {
            Scene scene = (Scene)Engine.currentScene;

            if (scene.player != null)
                RemovePlayer();

            // Same as AddPlayer but builds a camera-facing sprite.
            scene.player = new FieldPlayer(new AnimatedSprite(name, new Dimension2Df(width, height), position, scene.spriteRotation, true), speed, offset, orientation);
        }

        public static FieldPlayer GetPlayer()
        {
            Scene scene = (Scene)Engine.currentScene;
            // Returns null when the scene has no player.
            return scene.player;
        }

        public static void RemovePlayer()
        {
            Scene scene = (Scene)Engine.currentScene;

            // Expects a player to exist. Afterwards scene.player is null, so the player-based
            // wrappers need a new AddPlayer first.
            scene.player.Remove();
            scene.player = null;
        }

        public static void SetPlayer(string spriteName, float width, float height, Vector3Df position, float speed, Vector3Df offset, float orientation)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Does the same replacement as AddPlayer, calling Remove on the old player directly
            // rather than through RemovePlayer.
            if (scene.player != null)
                scene.player.Remove();

            scene.player = new FieldPlayer(new AnimatedSprite(spriteName, new Dimension2Df(width, height), position, scene.spriteRotation), speed, offset, orientation);
        }

        // ### SCENE - SCIFI - GAME STUFF #############

        public static void FadeIn(uint time)
        {
            // The fader is set to opaque black at once, so the screen is covered from the first
            // frame, before the timeline's first step.
            Scene scene = (Scene)Engine.currentScene;
            scene.faderColor = IrrlichtLime.Video.Color.OpaqueBlack;

            // Each step moves the fader from opaque black toward fully transparent black. It
            // writes to whichever scene is current when the step runs, not necessarily the scene
            // that started the fade.
            Engine.timeline.operations.Add(new LerpOperation(Engine.currentTime, Engine.currentTime + time, delegate(object s, LerpEventArgs e)
            {
                ((Scene)Engine.currentScene).faderColor = Utility.Lerp(IrrlichtLime.Video.Color.OpaqueBlack, new Color(0, 0, 0, 0), (float)(e.current - e.begin) / (e.end - e.begin));
            }));
        }

        public static void FadeOut(uint time)
        {
            // The reverse of FadeIn: the fader starts transparent and ends opaque black, leaving
            // the screen covered until something resets faderColor.
            Scene scene = (Scene)Engine.currentScene;
            scene.faderColor = new Color(0, 0, 0, 0);

            Engine.timeline.operations.Add(new LerpOperation(Engine.currentTime, Engine.currentTime + time, delegate(object s, LerpEventArgs e)
            {
                ((Scene)Engine.currentScene).faderColor = Utility.Lerp(new Color(0, 0, 0, 0), IrrlichtLime.Video.Color.OpaqueBlack, (float)(e.current - e.begin) / (e.end - e.begin));
            }));
        }

        public static void SpriteRotation(float value)
        {
            Scene scene = (Scene)Engine.currentScene;
            // Storing the value makes sprites created later start with this rotation.
            scene.spriteRotation = value;

            // Overwrites the whole rotation with a turn about Y, so any X or Z rotation on these
            // nodes is lost. Objects, NPC sprites and the player, if there is one, are all
            // updated.
            foreach (AnimatedSprite obj in scene.objects.Values)
                obj.sceneNode.Rotation = new Vector3Df(0, value, 0);

            foreach (FieldNPC npc in scene.npcs.Values)
                npc.sprite.sceneNode.Rotation = new Vector3Df(0, value, 0);

            if (scene.player != null)
                scene.player.sprite.sceneNode.Rotation = new Vector3Df(0, value, 0);
        }

        /// <summary>
        /// Applies one rotation, scale and filtering setting to both the base and fore planes so
        /// they stay aligned.
        /// </summary>
        public static void BasePlane(float scaleX, float scaleY, float rotX, float rotY, float rotZ, bool filtering)
        {
            Scene scene = (Scene)Engine.currentScene;

            scene.basePlane.Rotation = new Vector3Df(rotX, rotY, rotZ);
            // The Y scale is zero, which flattens the planes, so scaleY is applied to the Z axis.
            scene.basePlane.Scale = new Vector3Df(scaleX, 0, scaleY);
            scene.forePlane.Rotation = new Vector3Df(rotX, rotY, rotZ);
            scene.forePlane.Scale = new Vector3Df(scaleX, 0, scaleY);
            scene.basePlane.SetMaterialFlag(MaterialFlag.BilinearFilter, filtering);
            scene.forePlane.SetMaterialFlag(MaterialFlag.BilinearFilter, filtering);
        }

        public static void CamLimits(float x1, float y1, float x2, float y2)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Stored as corner coordinates x1, y1, x2, y2 for the scene to use.
            scene.camLimits = new Rectf(x1, y1, x2, y2);
        }

        public static void CamPos(float x, float y, float z, float lx, float ly, float lz)
        {
            // The scene also records the new position and target, so its stored originals always
            // follow the latest CamPos call.
            Engine.camera.Position = new Vector3Df(x, y, z);
            Engine.camera.Target = new Vector3Df(lx, ly, lz);

            Scene scene = (Scene)Engine.currentScene;

            scene.originalCamPos = Engine.camera.Position;
            scene.originalCamTarget = Engine.camera.Target;
        }

        /// <summary>
        /// With iso set, angle1 and angle2 are passed as the width and height of an orthographic
        /// view volume, and fov is ignored. Otherwise fov, in radians as Irrlicht expects, builds a
        /// perspective matrix whose aspect ratio comes from the viewport; an 800 by 600 viewport
        /// gives 1.333. The second argument tells the camera whether the projection is
        /// orthographic.
        /// </summary>
        public static void CamIso(bool iso, float fov, float angle1, float angle2)
        {
            if (iso)
                Engine.camera.SetProjectionMatrix(Matrix.Identity.BuildProjectionMatrixOrthoLH(angle1, angle2, 0.01f, 1000000.0f), true);
            else
                Engine.camera.SetProjectionMatrix(Matrix.Identity.BuildProjectionMatrixPerspectiveFovLH(fov, (float)Engine.device.VideoDriver.ViewPort.Width / (float)Engine.device.VideoDriver.ViewPort.Height, 0.01f, 100000.0f), false);
        }

        /// <summary>
        /// Expects a player to exist.
        /// </summary>
        public static void AnimatePlayer(string animName)
        {
            Scene scene = (Scene)Engine.currentScene;

            scene.player.Animate(animName);
        }

        /// <summary>
        /// Sets the player's playerControl flag; expects a player to exist.
        /// </summary>
        public static void PlayerControl(bool control)
        {
            Scene scene = (Scene)Engine.currentScene;
            scene.player.playerControl = control;
        }

        /// <summary>
        /// Stores the names of the NPC's update and action-button Lua functions in FieldNPC, and
        /// the sprite takes the current spriteRotation.
        /// </summary>
        public static void AddNPC(string name, string spriteName, float width, float height, Vector3Df position, string updateFunction, string actionButtonFunction)
        {
            Scene scene = (Scene)Engine.currentScene;
            scene.npcs.Add(name, new FieldNPC(new AnimatedSprite(spriteName, new Dimension2Df(width, height), position, scene.spriteRotation), updateFunction, actionButtonFunction));
        }

        public static void AddNPCCameraFacing(string name, string spriteName, float width, float height, Vector3Df position, string updateFunction, string actionButtonFunction)
        {
            Scene scene = (Scene)Engine.currentScene;
            // Same as AddNPC but builds a camera-facing sprite.
            scene.npcs.Add(name, new FieldNPC(new AnimatedSprite(spriteName, new Dimension2Df(width, height), position, scene.spriteRotation, true), updateFunction, actionButtonFunction));
        }

        public static FieldNPC GetNPC(string name)
        {
            Scene scene = (Scene)Engine.currentScene;
            // Reads through the indexer, so the NPC name must exist in this scene.
            return scene.npcs[name];
        }

        public static void RemoveNPC(string name)
        {
            Scene scene = (Scene)Engine.currentScene;
            // Remove on the NPC runs before its entry is dropped, as with objects.
            scene.npcs[name].Remove();
            scene.npcs.Remove(name);
        }

        public static void AnimateNPC(string name, string animName)
        {
            Scene scene = (Scene)Engine.currentScene;
            // The animation name must exist on the NPC's sprite.
            scene.npcs[name].Animate(animName);
        }

        public static void MovePlayer(Vector3Df position)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Moves the scene node at once, with no interpolation; expects a player to exist.
            scene.player.sprite.sceneNode.Position = position;
        }

        public static void MoveNPC(string name, Vector3Df position)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Moves the named NPC's scene node at once, with no interpolation.
            scene.npcs[name].sprite.sceneNode.Position = position;
        }

        public static void TimedAnimatePlayer(string animName, uint timecode)
        {
            // At the absolute timecode, animates whatever player the then-current scene holds, so
            // a player replaced in the meantime is the one that gets animated.
            Engine.timeline.operations.Add(new TimedOperation(timecode, delegate(object s, TimedEventArgs args)
            {
                Scene scene = (Scene)Engine.currentScene;
                scene.player.Animate(animName);
            }));
        }

        public static void TimedAnimateNPC(string name, string animName, uint timecode)
        {
            // The NPC is looked up by name when the operation fires, so it must still exist in the
            // scene that is current then.
            Engine.timeline.operations.Add(new TimedOperation(timecode, delegate(object s, TimedEventArgs args)
            {
                Scene scene = (Scene)Engine.currentScene;
                scene.npcs[name].Animate(animName);
            }));
        }

        public static void LerpMovePlayer(Vector3Df vbegin, Vector3Df vend, uint begin, uint end)
        {
            // vbegin and vend are captured now, while the player is found on each step. With begin
            // 1000, end 3000 and current 2500, the fraction is 0.75, placing the player three
            // quarters of the way from vbegin to vend.
            Engine.timeline.operations.Add(new LerpOperation(begin, end, delegate(object s, LerpEventArgs args)
            {
                Scene scene = (Scene)Engine.currentScene;

                scene.player.sprite.sceneNode.Position = Utility.Lerp(vbegin, vend, (float)(args.current - args.begin) / (args.end - args.begin));
            }));
        }

        public static void LerpMoveNPC(string name, Vector3Df vbegin, Vector3Df vend, uint begin, uint end)
        {
            // Same interpolation as LerpMovePlayer, applied to the named NPC on each step.
            Engine.timeline.operations.Add(new LerpOperation(begin, end, delegate(object s, LerpEventArgs args)
            {
                Scene scene = (Scene)Engine.currentScene;

                scene.npcs[name].sprite.sceneNode.Position = Utility.Lerp(vbegin, vend, (float)(args.current - args.begin) / (args.end - args.begin));
            }));
        }

        public static void AddTrigger(string function, Vector3Df position, float size, int type)
        {
            Scene scene = (Scene)Engine.currentScene;
            // Triggers have no name; the same four values must be passed again to RemoveTrigger.
            scene.triggers.Add(new PositionTrigger(position, size, function, type));
        }

        public static void RemoveTrigger(string function, Vector3Df position, float size, int type)
        {
            Scene scene = (Scene)Engine.currentScene;
            // Only the first trigger whose function, position, size and type all match is removed.
            // Position and size must match exactly, so a float that was recomputed and differs
            // slightly will not match.
            scene.triggers.Remove(scene.triggers.Find(t => t.function == function && t.position == position && t.size == size && t.type == type));
        }

        // ### SCENE - MENU AND UI STUFF ###

        public static void AddMenu(string name, string function, string font, float size, Color selectedColor, Color unselectedColor, int x, int y, int xSize, int ySize, int spacing, string[] options)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Irrlicht colors are converted to System.Drawing brushes through their packed ARGB
            // value, cast to int as FromArgb expects. The options array sets the menu entries, and
            // Load runs before the select handler is attached.
            Menu m = new Menu(new System.Drawing.Font(font, size), new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb((int)selectedColor.ARGB)), new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb((int)unselectedColor.ARGB)), new Vector2Di(x, y), xSize, ySize, spacing, options);
            m.Load();

            // The Lua function is looked up on each selection, not when the menu is made, so it
            // can be redefined later.
            m.OnSelect += new EventHandler(delegate(object s, EventArgs args) { Engine.lua.GetFunction(function).Call(); });

            scene.menus.Add(name, m);
        }

        public static Menu GetMenu(string name)
        {
            Scene scene = (Scene)Engine.currentScene;
            // Reads through the indexer, so the menu name must exist.
            return scene.menus[name];
        }

        public static void RemoveMenu(string name)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Delete runs before the entry is dropped so the menu's resources are released.
            scene.menus[name].Delete();
            scene.menus.Remove(name);
        }

        public static void AddText(string name, string val, string font, float size, Color color, int x, int y, int xSize, int ySize)
        {
            Scene scene = (Scene)Engine.currentScene;

            // The color is converted to System.Drawing the same way as in AddMenu, and the text
            // box is placed at x, y with size xSize by ySize.
            UIText text = new UIText(val, new System.Drawing.Font(font, size), System.Drawing.Color.FromArgb((int)color.ARGB), new Vector2Di(x, y), new Dimension2Di(xSize, ySize));
            scene.texts.Add(name, text);
        }

        public static UIText GetText(string name)
        {
            Scene scene = (Scene)Engine.currentScene;
            // Reads through the indexer, so the text name must exist.
            return scene.texts[name];
        }

        public static void RemoveText(string name)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Delete runs before the entry is dropped, as with menus.
            scene.texts[name].Delete();
            scene.texts.Remove(name);
        }

        public static void AddRect(string name, int x, int y, int xSize, int ySize)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Turns a corner plus a size into the two corners that Recti expects: x 10, y 20, size
            // 100 by 50 gives (10, 20, 110, 70).
            scene.rects.Add(name, new Recti(x, y, x + xSize, y + ySize));
        }

        public static void RemoveRect(string name)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Nothing is deleted beyond the entry, since a Recti is only a value.
            scene.rects.Remove(name);
        }

        public static void AddSprite(string name, string sprite, int destX, int destY, int width, int height)
        {
            Scene scene = (Scene)Engine.currentScene;

            // The destination rectangle is built the same corner-plus-size way as AddRect.
            scene.sprites.Add(name, new UISprite(sprite, new Recti(destX, destY, destX + width, destY + height)));
        }

        public static UISprite GetSprite(string name)
        {
            Scene scene = (Scene)Engine.currentScene;
            // Reads through the indexer, so the sprite name must exist.
            return scene.sprites[name];
        }

        public static void RemoveSprite(string name)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Delete runs before the entry is dropped, as with other UI elements.
            scene.sprites[name].Delete();
            scene.sprites.Remove(name);
        }

        public static void AnimateSprite(string name, string animName)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Sets the animation on the AnimatedSprite inside the UI sprite.
            scene.sprites[name].sprite.SetAnimation(animName);
        }

        public static void SetBackground(string name)
        {
            Scene scene = (Scene)Engine.currentScene;

            // name is given without an extension: the file is looked up under baseData in a ui
            // folder with .jpg added, so only JPEG files are found this way.
            scene.back = Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/" + name + ".jpg");
        }

        public static void SetForeground(string name)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Same path rule as SetBackground, stored as the scene's foreground texture.
            scene.foreground = Engine.device.VideoDriver.GetTexture(Engine.baseData + "ui/" + name + ".jpg");
        }

        public static Texture Capture()
        {
            // Takes a screenshot of the current frame and turns it into a texture that scripts can
            // draw.
            Image shot = Engine.device.VideoDriver.CreateScreenShot();
            // The texture is always added under the name "capture".
            Texture capture = Engine.device.VideoDriver.AddTexture("capture", shot);
            // The texture keeps its own data, so the screenshot image is released here once the
            // texture exists.
            shot.Drop();
            return capture;
        }

        public static void AddMousePointer(string name, int width, int height)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Replaces any pointer the scene already had.
            scene.pointer = new MousePointer(name, width, height);
        }
        public static void AnimateMousePointer(string name)
        {
            Scene scene = (Scene)Engine.currentScene;

            // Expects AddMousePointer to have been called in this scene.
            scene.pointer.sprite.SetAnimation(name);
        }
        public static Vector2Di GetMousePos()
        {
            // Reads the device cursor position in window pixels, whether or not a custom pointer
            // is set.
            return Engine.device.CursorControl.Position;
        }
    }
}
