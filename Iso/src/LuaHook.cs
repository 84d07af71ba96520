/*
 * Exposes engine, scene, sound and timeline operations to Lua scripts as global functions.
 * Register binds each public static method of LuaHook to a Lua global of the same name, so a
 * script call runs the matching method directly. Most methods cast Engine.currentScene to Scene
 * and add, read or remove entries in that scene's collections, which are keyed by names the script
 * chooses. The rest act on static Engine state: the device, the sound table, global variables, or
 * the timeline, where closures are queued to call back into Lua or change the scene at given
 * times. Register must run once Engine.lua exists and before any script uses these names, and the
 * scene functions need the current scene to be a Scene, since the cast throws otherwise.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;
using System.IO;
using Timed;

namespace Iso
{
	public static class LuaHook
	{
		/// <summary>
		/// A null target binds each method as static. The Lua name and the C# method name are the
		/// same string, looked up by reflection. Renaming a method here means changing its string
		/// too, and an overload of any listed name would make GetMethod ambiguous.
		/// </summary>
		public static void Register()
		{
			Engine.lua.RegisterFunction("Call", null, typeof(LuaHook).GetMethod("Call"));
			Engine.lua.RegisterFunction("Lerp", null, typeof(LuaHook).GetMethod("Lerp"));
			Engine.lua.RegisterFunction("Clamp", null, typeof(LuaHook).GetMethod("Clamp"));
			Engine.lua.RegisterFunction("Vector2i", null, typeof(LuaHook).GetMethod("Vector2i"));
			Engine.lua.RegisterFunction("Vector2", null, typeof(LuaHook).GetMethod("Vector2"));
			Engine.lua.RegisterFunction("Vector3", null, typeof(LuaHook).GetMethod("Vector3"));
			Engine.lua.RegisterFunction("Color", null, typeof(LuaHook).GetMethod("Color"));
			Engine.lua.RegisterFunction("Rect", null, typeof(LuaHook).GetMethod("Rect"));
			Engine.lua.RegisterFunction("PointInside", null, typeof(LuaHook).GetMethod("PointInside"));

			// These three let scripts build values the Lua side cannot write as literals: a
			// string[] for AddMenu and WriteFile, and the enum values that KeyboardDown and mouse
			// handling take.
			Engine.lua.RegisterFunction("StringArray", null, typeof(LuaHook).GetMethod("StringArray"));
			Engine.lua.RegisterFunction("KeyCode", null, typeof(LuaHook).GetMethod("KeyCode"));
			Engine.lua.RegisterFunction("MouseEvent", null, typeof(LuaHook).GetMethod("MouseEvent"));

			Engine.lua.RegisterFunction("LoadPlugin", null, typeof(LuaHook).GetMethod("LoadPlugin"));
			Engine.lua.RegisterFunction("ClearTextures", null, typeof(LuaHook).GetMethod("ClearTextures"));

			Engine.lua.RegisterFunction("GetGlobalVariable", null, typeof(LuaHook).GetMethod("GetGlobalVariable"));
			Engine.lua.RegisterFunction("SetGlobalVariable", null, typeof(LuaHook).GetMethod("SetGlobalVariable"));
			Engine.lua.RegisterFunction("SetTitle", null, typeof(LuaHook).GetMethod("SetTitle"));
			Engine.lua.RegisterFunction("ReadFile", null, typeof(LuaHook).GetMethod("ReadFile"));
			Engine.lua.RegisterFunction("WriteFile", null, typeof(LuaHook).GetMethod("WriteFile"));

			Engine.lua.RegisterFunction("KeyboardReset", null, typeof(LuaHook).GetMethod("KeyboardReset"));
			Engine.lua.RegisterFunction("KeyboardDown", null, typeof(LuaHook).GetMethod("KeyboardDown"));

			Engine.lua.RegisterFunction("LoadField", null, typeof(LuaHook).GetMethod("LoadField"));
			Engine.lua.RegisterFunction("LoadFieldPOS", null, typeof(LuaHook).GetMethod("LoadFieldPOS"));
			Engine.lua.RegisterFunction("LoadScene", null, typeof(LuaHook).GetMethod("LoadScene"));
			Engine.lua.RegisterFunction("EndGame", null, typeof(LuaHook).GetMethod("EndGame"));

			Engine.lua.RegisterFunction("GetCurrentTime", null, typeof(LuaHook).GetMethod("GetCurrentTime"));
			Engine.lua.RegisterFunction("AddTimeTrigger", null, typeof(LuaHook).GetMethod("AddTimeTrigger"));
			Engine.lua.RegisterFunction("AddTimeTriggerLerp", null, typeof(LuaHook).GetMethod("AddTimeTriggerLerp"));

			Engine.lua.RegisterFunction("PlaySound", null, typeof(LuaHook).GetMethod("PlaySound"));
			Engine.lua.RegisterFunction("FadeInSound", null, typeof(LuaHook).GetMethod("FadeInSound"));
			Engine.lua.RegisterFunction("FadeOutSound", null, typeof(LuaHook).GetMethod("FadeOutSound"));
			Engine.lua.RegisterFunction("StopSound", null, typeof(LuaHook).GetMethod("StopSound"));
			Engine.lua.RegisterFunction("StopAllSound", null, typeof(LuaHook).GetMethod("StopAllSound"));
			Engine.lua.RegisterFunction("GetSound", null, typeof(LuaHook).GetMethod("GetSound"));
			Engine.lua.RegisterFunction("MainVolume", null, typeof(LuaHook).GetMethod("MainVolume"));

			Engine.lua.RegisterFunction("AddCustomPlugin", null, typeof(LuaHook).GetMethod("AddCustomPlugin"));
			Engine.lua.RegisterFunction("GetCustomPlugin", null, typeof(LuaHook).GetMethod("GetCustomPlugin"));
			Engine.lua.RegisterFunction("RemoveCustomPlugin", null, typeof(LuaHook).GetMethod("RemoveCustomPlugin"));

			Engine.lua.RegisterFunction("FadeIn", null, typeof(LuaHook).GetMethod("FadeIn"));
			Engine.lua.RegisterFunction("FadeOut", null, typeof(LuaHook).GetMethod("FadeOut"));
			Engine.lua.RegisterFunction("BasePlane", null, typeof(LuaHook).GetMethod("BasePlane"));
			Engine.lua.RegisterFunction("SpriteRotation", null, typeof(LuaHook).GetMethod("SpriteRotation"));
			Engine.lua.RegisterFunction("CamLimits", null, typeof(LuaHook).GetMethod("CamLimits"));
			Engine.lua.RegisterFunction("CamPos", null, typeof(LuaHook).GetMethod("CamPos"));
			Engine.lua.RegisterFunction("CamIso", null, typeof(LuaHook).GetMethod("CamIso"));

			Engine.lua.RegisterFunction("AddObject", null, typeof(LuaHook).GetMethod("AddObject"));
			Engine.lua.RegisterFunction("AddObjectCameraFacing", null, typeof(LuaHook).GetMethod("AddObjectCameraFacing"));
			Engine.lua.RegisterFunction("GetObject", null, typeof(LuaHook).GetMethod("GetObject"));
			Engine.lua.RegisterFunction("AnimateObject", null, typeof(LuaHook).GetMethod("AnimateObject"));
			Engine.lua.RegisterFunction("RemoveObject", null, typeof(LuaHook).GetMethod("RemoveObject"));
			Engine.lua.RegisterFunction("ObjectTransparent", null, typeof(LuaHook).GetMethod("ObjectTransparent"));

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

			Engine.lua.RegisterFunction("AddNPC", null, typeof(LuaHook).GetMethod("AddNPC"));
			Engine.lua.RegisterFunction("AddNPCCameraFacing", null, typeof(LuaHook).GetMethod("AddNPCCameraFacing"));
			Engine.lua.RegisterFunction("GetNPC", null, typeof(LuaHook).GetMethod("GetNPC"));
			Engine.lua.RegisterFunction("RemoveNPC", null, typeof(LuaHook).GetMethod("RemoveNPC"));
			Engine.lua.RegisterFunction("AnimateNPC", null, typeof(LuaHook).GetMethod("AnimateNPC"));
			Engine.lua.RegisterFunction("MoveNPC", null, typeof(LuaHook).GetMethod("MoveNPC"));
			Engine.lua.RegisterFunction("TimedAnimateNPC", null, typeof(LuaHook).GetMethod("TimedAnimateNPC"));
			Engine.lua.RegisterFunction("LerpMoveNPC", null, typeof(LuaHook).GetMethod("LerpMoveNPC"));

			Engine.lua.RegisterFunction("AddTrigger", null, typeof(LuaHook).GetMethod("AddTrigger"));
			Engine.lua.RegisterFunction("RemoveTrigger", null, typeof(LuaHook).GetMethod("RemoveTrigger"));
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
			Engine.lua.RegisterFunction("AddMousePointer", null, typeof(LuaHook).GetMethod("AddMousePointer"));
			Engine.lua.RegisterFunction("AnimateMousePointer", null, typeof(LuaHook).GetMethod("AnimateMousePointer"));

			Engine.lua.RegisterFunction("GetMousePos", null, typeof(LuaHook).GetMethod("GetMousePos"));
		}

		/// <summary>
		/// Looks up a Lua global function by name and calls it with no arguments, discarding its
		/// results. An unknown name does nothing.
		/// </summary>
		public static void Call(string function)
		{
			LuaInterface.LuaFunction func = Engine.lua.GetFunction(function);
			if (func != null)
				func.Call();
		}

		public static Object Lerp(Object value1, Object value2, float position)
		{
			// The type of value1 picks the overload, and value2 must be the same type or the cast
			// throws. Lua numbers arrive as double and take the float form. Any other type returns
			// nil to Lua.
			if (value1 is Int32)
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

			return null;
		}

		/// <summary>
		/// Lua numbers reach this int signature through the binding's conversion, and the bounds
		/// are inclusive as Utility.Clamp defines them.
		/// </summary>
		public static int Clamp(int value, int min, int max)
		{
			return Utility.Clamp(value, min, max);
		}

		/// <summary>
		/// These factories build the IrrlichtLime value types that the other functions take, e.g.
		/// Vector3 for positions passed to AddObject, LoadFieldPOS or LerpMovePlayer.
		/// </summary>
		public static Vector2Di Vector2i(int x, int y)
		{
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

		public static Color Color(int r, int g, int b, int a)
		{
			return new Color(r, g, b, a);
		}

		/// <summary>
		/// Takes two corners, (x1,y1) and (x2,y2), not a position and size. AddRect and AddSprite
		/// take a size instead and convert it.
		/// </summary>
		public static Recti Rect(int x1, int y1, int x2, int y2)
		{
			return new Recti(x1, y1, x2, y2);
		}

		/// <summary>
		/// Pairs with GetMousePos for hit tests, e.g. PointInside(Rect(0,0,100,50), GetMousePos()).
		/// </summary>
		public static bool PointInside(Recti rect, Vector2Di point)
		{
			return rect.IsPointInside(point);
		}

		/// <summary>
		/// Every entry starts null, so the script must fill each slot before passing the array on.
		/// </summary>
		public static string[] StringArray(int v)
		{
			return new string[v];
		}


		/// <summary>
		/// Parsing ignores case, so "space" and "Space" give the same key. A numeric string also
		/// parses, and an unknown name throws ArgumentException back into Lua.
		/// </summary>
		public static KeyCode KeyCode(string name)
		{
			return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
		}

		public static MouseEventType MouseEvent(string name)
		{
			return (MouseEventType)Enum.Parse(typeof(MouseEventType), name, true);
		}


		public static void LoadPlugin(string name, string filename)
		{
			// The file path is resolved against the working directory. The assembly is stored
			// under the given name before OnLoad runs, and LoadScene and AddCustomPlugin later
			// find it under that name.
			Engine.plugins.Add(name, Assembly.LoadFile(Path.GetFullPath(filename)));
			// Only the first module is scanned. Every type there named Main must have a static,
			// parameterless OnLoad, because Invoke gets no target and no arguments.
			foreach (Type t in Engine.plugins[name].GetModules()[0].GetTypes())
				if (t.Name == "Main")
					t.GetMethod("OnLoad").Invoke(null, null);
		}

		public static void ClearTextures()
		{
			// Empties the driver's texture cache. After this, a GetTexture call for a path loads
			// the file again instead of reusing the cached texture.
			Engine.device.VideoDriver.RemoveAllTextures();
		}

		public static Object GetGlobalVariable(string name)
		{
			// Variables live on Engine, not on the current Scene. A name must have been set with
			// SetGlobalVariable before it can be read.
			return Engine.globalVariables[name];
		}

		public static void SetGlobalVariable(string name, Object value)
		{
			// The old entry is removed first so that Add never meets the same key, which turns a
			// repeated SetGlobalVariable into an overwrite.
			if (Engine.globalVariables.ContainsKey(name))
				Engine.globalVariables.Remove(name);
			Engine.globalVariables.Add(name, value);
		}

		public static void SetTitle(string title)
		{
			Engine.device.SetWindowCaption(title);
		}

		public static string[] ReadFile(string filename)
		{
			return Utility.GetFileLines(filename);
		}

		public static void WriteFile(string filename, string[] content)
		{
			// Creates the file or overwrites it, writing one line per array element. ReadFile is
			// the matching reader.
			File.WriteAllLines(filename, content);
		}

		public static void KeyboardReset()
		{
			Iso.Keyboard.Reset();
		}

		/// <summary>
		/// Scripts get the key value from KeyCode("name").
		/// </summary>
		public static bool KeyboardDown(IrrlichtLime.KeyCode key)
		{
			return Iso.Keyboard.IsKeyDown(key);
		}

		public static void LoadField(string name)
		{
			// Builds a field Scene from the name and hands it to the engine. LoadFieldPOS does the
			// same but also passes a start position.
			Engine.LoadScene(new Scene(name));
		}

		public static void LoadFieldPOS(string name, Vector3Df position)
		{
			Engine.LoadScene(new Scene(name, position));
		}

		public static void LoadScene(string plugin, string name)
		{
			// The type name must be the full, namespace-qualified name inside the plugin's
			// assembly, and the type needs a public parameterless constructor. The new object is
			// cast to IScene, not Scene, so functions that cast the current scene to Scene will
			// throw while it is active.
			Engine.LoadScene((IScene)Engine.plugins[plugin].GetType(name).GetConstructor(new Type[] {}).Invoke(null));
		}

		public static void EndGame()
		{
			// Closing the device ends the engine's device loop. Nothing is saved or released here.
			Engine.device.Close();
		}

		public static uint GetCurrentTime()
		{
			// This is the clock that every timecode below is measured on. FadeIn, FadeOut and the
			// sound fades take it as their start time.
			return Engine.currentTime;
		}

		public static void AddTimeTrigger(uint timecode, string function)
		{
			// The timecode is absolute, not a delay: to fire 500 units from now, pass
			// GetCurrentTime()+500. The function is looked up by name only when the operation
			// fires, so it may be defined after this call.
			Engine.timeline.operations.Add(new Timed.TimedOperation(timecode,
				delegate(object s, TimedEventArgs args) { Engine.lua.GetFunction(function).Call(); },
				new Object[] { }));
		}

		public static void AddTimeTriggerLerp(uint begin, uint end, string function)
		{
			// The Lua function receives begin, end and current each time the timeline invokes it,
			// and must work out its own progress. For example, with begin 1000, end 3000 and
			// current 1500, (1500-1000)/(3000-1000) gives 0.25.
			Engine.timeline.operations.Add(new Timed.LerpOperation(begin, end,
				delegate(object s, LerpEventArgs args)
				{ Engine.lua.GetFunction(function).Call(args.begin, args.end, args.current); },
				new Object[] { }));
		}

		public static void PlaySound(string name, string file, bool playLooped, float speed, float pan, float volume)
		{
			// The name is the handle. If the name is already in use the call does nothing, and a
			// finished non-looped sound keeps its name until StopSound or StopAllSound removes it.
			if (!Engine.sounds.ContainsKey(name))
			{
				// The sound starts paused so that speed, volume and pan are applied before it is
				// heard. It is unpaused only after it has been stored under its name.
				IrrKlang.ISound sound = Engine.soundEngine.Play2D("data\\sounds\\" + file, playLooped, true);
				sound.PlaybackSpeed = speed;
				sound.Volume = volume;
				sound.Pan = pan;
				Engine.sounds.Add(name, sound);
				sound.Paused = false;
			}
		}

		public static void FadeInSound(string name, uint time)
		{
			// Volume goes from 0 to 1 between now and now+time. For example, with time 2000 and
			// 500 elapsed, the fraction is 0.25 and the volume 0.25. The sound keeps its PlaySound
			// volume until the first invocation, and the fade ends at 1 whatever volume PlaySound
			// was given.
			Engine.timeline.operations.Add(new Timed.LerpOperation(Engine.currentTime, Engine.currentTime + time,
				delegate(object s, LerpEventArgs args)
				{
					// The sound is looked up on every step, so stopping it mid-fade just makes the
					// remaining steps do nothing.
					if (Engine.sounds.ContainsKey(name))
						Engine.sounds[name].Volume = Utility.Lerp(0f, 1f, (float)(args.current - args.begin) / (float)(args.end - args.begin));
				},
				new Object[] { }));
		}

		public static void FadeOutSound(string name, uint time)
		{
			// The mirror of FadeInSound, going from 1 to 0. At the end the sound is neither
			// stopped nor removed; it stays in Engine.sounds at volume 0 until StopSound.
			Engine.timeline.operations.Add(new Timed.LerpOperation(Engine.currentTime, Engine.currentTime + time,
				delegate(object s, LerpEventArgs args)
				{
					if (Engine.sounds.ContainsKey(name))
						Engine.sounds[name].Volume = Utility.Lerp(1f, 0f, (float)(args.current - args.begin) / (float)(args.end - args.begin));
				},
				new Object[] { }));
		}

		public static void StopSound(string name)
		{
			// Unknown names are ignored. Once removed, the name can be used again by PlaySound.
			if (Engine.sounds.ContainsKey(name))
			{
				Engine.sounds[name].Stop();
				Engine.sounds[name].Dispose();
				Engine.sounds.Remove(name);
			}
		}

		public static void StopAllSound()
		{
			foreach (var sound in Engine.sounds.Values)
			{
				sound.Stop();
				sound.Dispose();
			}
			// The table is cleared after the loop because removing entries while enumerating
			// Values would break the enumeration.
			Engine.sounds.Clear();
		}

		public static IrrKlang.ISound GetSound(string name)
		{
			// An unknown name gives null, which reaches the script as nil.
			return (Engine.sounds.ContainsKey(name)) ? Engine.sounds[name] : null;
		}

		public static void MainVolume(float value)
		{
			// This is irrKlang's master volume. It applies to every sound on top of the per-sound
			// Volume that PlaySound and the fades set.
			Engine.soundEngine.SoundVolume = value;
		}

		public static void AddCustomPlugin(string plugin, string className, string name, Object parameter)
		{
			Scene scene = (Scene)Engine.currentScene;
			// The plugin assembly must have been loaded with LoadPlugin under this plugin name.
			// The class needs a public constructor taking a single Object, which receives the
			// script's parameter. Custom plugins belong to the current scene's table, not to
			// Engine.
			scene.plugins.Add(name, (ICustomPlugin)Engine.plugins[plugin].GetType(className).GetConstructor(new Type[] { typeof(Object) }).Invoke(new Object[] { parameter }));
			// Load runs only after the instance is stored, so it can already be found with
			// GetCustomPlugin.
			scene.plugins[name].Load();
		}

		public static ICustomPlugin GetCustomPlugin(string name)
		{
			return ((Scene)Engine.currentScene).plugins[name];
		}

		public static void RemoveCustomPlugin(string name)
		{
			Scene scene = (Scene)Engine.currentScene;
			// Unload runs before the entry is dropped.
			scene.plugins[name].Unload();
			scene.plugins.Remove(name);
		}

		public static void AddObject(string name, string spriteName, float width, float height, Vector3Df position)
		{
			Scene scene = (Scene)Engine.currentScene;
			// Each object name is recorded both in spritesKeys and in objects. RemoveObject
			// removes it from both, and the two must stay in step.
			scene.spritesKeys.Add(name);
			// The object takes the scene's current spriteRotation. The last argument, false here
			// and true in AddObjectCameraFacing, is the only difference between the two.
			scene.objects.Add(name, new AnimatedSprite(spriteName, new Dimension2Df(width, height), position, scene.spriteRotation, false));
		}

		public static void AddObjectCameraFacing(string name, string spriteName, float width, float height, Vector3Df position)
		{
			Scene scene = (Scene)Engine.currentScene;
			scene.spritesKeys.Add(name);
			scene.objects.Add(name, new AnimatedSprite(spriteName, new Dimension2Df(width, height), position, scene.spriteRotation, true));
		}

		public static AnimatedSprite GetObject(string name)
		{
			return ((Scene)Engine.currentScene).objects[name];
		}

		public static void AnimateObject(string name, string anim)
		{
			((Scene)Engine.currentScene).objects[name].SetAnimation(anim);
		}

		public static void RemoveObject(string name)
		{
			Scene scene = (Scene)Engine.currentScene;
			// The sprite's own Remove runs before both references to it are dropped.
			scene.objects[name].Remove();
			scene.objects.Remove(name);
			scene.spritesKeys.Remove(name);
		}

		public static void ObjectTransparent(string name, bool filtering)
		{
			Scene scene = (Scene)Engine.currentScene;
			// Switches the object to alpha-channel transparency with depth writes kept on.
			// filtering toggles bilinear filtering of its texture.
			scene.objects[name].sceneNode.SetMaterialFlag(MaterialFlag.BilinearFilter, filtering);
			scene.objects[name].sceneNode.SetMaterialType(MaterialType.TransparentAlphaChannel);
			scene.objects[name].sceneNode.SetMaterialFlag(MaterialFlag.ZWrite, true);
			// Irrlicht skips depth writes for transparent materials unless this scene-manager
			// attribute is set. The attribute is global, so once any object calls this it applies
			// to every transparent material in the scene manager.
			Engine.device.SceneManager.Attributes.SetValue("Allow_ZWrite_On_Transparent", true);
		}

		public static void AddPlayer(string name, float width, float height, Vector3Df position, float speed, Vector3Df offset, float orientation)
		{
			// A scene holds one player, so an existing one is removed first. The name argument is
			// the sprite name, and speed, offset and orientation go straight to FieldPlayer.
			if (((Scene)Engine.currentScene).player != null) RemovePlayer();
			((Scene)Engine.currentScene).player = new FieldPlayer(new AnimatedSprite(name, new Dimension2Df(width, height), position, ((Scene)Engine.currentScene).spriteRotation, false), speed, offset, orientation);
		}

		public static void AddPlayerCameraFacing(string name, float width, float height, Vector3Df position, float speed, Vector3Df offset, float orientation)
		{
			if (((Scene)Engine.currentScene).player != null) RemovePlayer();
			((Scene)Engine.currentScene).player = new FieldPlayer(new AnimatedSprite(name, new Dimension2Df(width, height), position, ((Scene)Engine.currentScene).spriteRotation, true), speed, offset, orientation);
		}

		public static FieldPlayer GetPlayer()
		{
			return ((Scene)Engine.currentScene).player;
		}

		public static void RemovePlayer()
		{
			Scene scene = (Scene)Engine.currentScene;
			// The scene must have a player, since it is dereferenced without a check.
			scene.player.Remove();
			scene.player = null;
		}

		public static void SetPlayer(string spriteName, float width, float height, Vector3Df position, float speed, Vector3Df offset, float orientation)
		{
			Scene scene = (Scene)Engine.currentScene;
			// Does the same as AddPlayer with a non-camera-facing sprite, removing any old
			// player's sprite directly instead of through RemovePlayer.
			if (scene.player != null) scene.player.Remove();
			scene.player = new FieldPlayer(new AnimatedSprite(spriteName, new Dimension2Df(width, height), position, scene.spriteRotation, false), speed, offset, orientation);
		}

		public static void FadeIn(uint time)
		{
			((Scene)Engine.currentScene).faderColor = IrrlichtLime.Video.Color.OpaqueBlack;
			// The fader is set to opaque black at once, then its alpha is lerped to 0 over time.
			// The closure reads Engine.currentScene on every step, so if the scene changes
			// mid-fade the new scene's fader is written.
			Engine.timeline.operations.Add(new Timed.LerpOperation(Engine.currentTime, Engine.currentTime + time,
				delegate(object s, LerpEventArgs e)
				{ ((Scene)Engine.currentScene).faderColor = Utility.Lerp(IrrlichtLime.Video.Color.OpaqueBlack, new Color(0, 0, 0, 0), (float)(e.current - e.begin) / (float)(e.end - e.begin)); },
				new Object[] { }));
		}

		public static void FadeOut(uint time)
		{
			((Scene)Engine.currentScene).faderColor = new Color(0, 0, 0, 0);
			// The reverse of FadeIn: the fader starts fully transparent and ends opaque black. It
			// stays black until something changes faderColor again.
			Engine.timeline.operations.Add(new Timed.LerpOperation(Engine.currentTime, Engine.currentTime + time,
				delegate(object s, LerpEventArgs e)
				{ ((Scene)Engine.currentScene).faderColor = Utility.Lerp(new Color(0, 0, 0, 0), IrrlichtLime.Video.Color.OpaqueBlack, (float)(e.current - e.begin) / (float)(e.end - e.begin)); },
				new Object[] { }));
		}

		public static void SpriteRotation(float value)
		{
			Scene scene = (Scene)Engine.currentScene;
			// The stored value applies to sprites created later. The loops below update existing
			// objects, NPCs and the player, while UI sprites in scene.sprites are left alone.
			scene.spriteRotation = value;
			// The whole rotation is replaced by (0,value,0), so any X or Z rotation set elsewhere
			// on these nodes is cleared.
			foreach (var spr in scene.objects.Values) spr.sceneNode.Rotation = new Vector3Df(0, value, 0);
			foreach (var spr in scene.npcs.Values) spr.sprite.sceneNode.Rotation = new Vector3Df(0, value, 0);
			if (scene.player != null) scene.player.sprite.sceneNode.Rotation = new Vector3Df(0, value, 0);
		}

		public static void BasePlane(float scaleX, float scaleY, float rotX, float rotY, float rotZ, bool filtering)
		{
			Scene scene = (Scene)Engine.currentScene;
			// The base and fore planes always get the same transform so they stay aligned. Y scale
			// is 0, which flattens them, and scaleY lands on the Z axis.
			scene.basePlane.Rotation = new Vector3Df(rotX, rotY, rotZ);
			scene.basePlane.Scale = new Vector3Df(scaleX, 0, scaleY);
			scene.forePlane.Rotation = new Vector3Df(rotX, rotY, rotZ);
			scene.forePlane.Scale = new Vector3Df(scaleX, 0, scaleY);
			scene.basePlane.SetMaterialFlag(MaterialFlag.BilinearFilter, filtering);
			scene.forePlane.SetMaterialFlag(MaterialFlag.BilinearFilter, filtering);
		}

		public static void CamLimits(float x1, float y1, float x2, float y2)
		{
			((Scene)Engine.currentScene).camLimits = new Rectf(x1, y1, x2, y2);
		}

		public static void CamPos(float x, float y, float z, float lx, float ly, float lz)
		{
			// The values are copied back from the camera into the scene as its original position
			// and target, to be read elsewhere.
			Engine.camera.Position = new Vector3Df(x, y, z);
			Engine.camera.Target = new Vector3Df(lx, ly, lz);
			((Scene)Engine.currentScene).originalCamPos = Engine.camera.Position;
			((Scene)Engine.currentScene).originalCamTarget = Engine.camera.Target;
		}

		public static void CamIso(bool iso, float fov, float angle1, float angle2)
		{
			// With iso true, fov is ignored, and angle1 and angle2 are the width and height of the
			// orthographic view volume. The true flag marks the matrix as orthogonal.
			if (iso)
				Engine.camera.SetProjectionMatrix(Matrix.Identity.BuildProjectionMatrixOrthoLH(
					angle1, angle2,
					0.01f, 1000000.0f), true);
			else
				Engine.camera.SetProjectionMatrix(Matrix.Identity.BuildProjectionMatrixPerspectiveFovLH(
					fov,
					(float)Engine.device.VideoDriver.ViewPort.Width / (float)Engine.device.VideoDriver.ViewPort.Height,
					0.01f, 100000.0f), false);
		}

		/// <summary>
		/// This and the player functions below all need the scene to have a player.
		/// </summary>
		public static void AnimatePlayer(string animName)
		{
			((Scene)Engine.currentScene).player.Animate(animName);
		}

		public static void PlayerControl(bool control)
		{
			((Scene)Engine.currentScene).player.playerControl = control;
		}

		/// <summary>
		/// The update and action-button function names are stored as strings on the FieldNPC, to be
		/// called by name later.
		/// </summary>
		public static void AddNPC(string name, string spriteName, float width, float height, Vector3Df position,
			string updateFunction, string actionButtonFunction)
		{
			((Scene)Engine.currentScene).npcs.Add(name, new FieldNPC(new AnimatedSprite(spriteName, new Dimension2Df(width, height), position, ((Scene)Engine.currentScene).spriteRotation, false),
				updateFunction, actionButtonFunction));
		}

		public static void AddNPCCameraFacing(string name, string spriteName, float width, float height, Vector3Df position,
			string updateFunction, string actionButtonFunction)
		{
			((Scene)Engine.currentScene).npcs.Add(name, new FieldNPC(new AnimatedSprite(spriteName, new Dimension2Df(width, height), position, ((Scene)Engine.currentScene).spriteRotation, true),
				updateFunction, actionButtonFunction));
		}

		public static FieldNPC GetNPC(string name)
		{
			return ((Scene)Engine.currentScene).npcs[name];
		}

		public static void RemoveNPC(string name)
		{
			((Scene)Engine.currentScene).npcs[name].Remove();
			((Scene)Engine.currentScene).npcs.Remove(name);
		}

		public static void AnimateNPC(string name, string animName)
		{
			((Scene)Engine.currentScene).npcs[name].Animate(animName);
		}

		/// <summary>
		/// Sets the position at once. LerpMovePlayer moves it over time instead.
		/// </summary>
		public static void MovePlayer(Vector3Df position)
		{
			((Scene)Engine.currentScene).player.sprite.sceneNode.Position = position;
		}

		public static void MoveNPC(string name, Vector3Df position)
		{
			((Scene)Engine.currentScene).npcs[name].sprite.sceneNode.Position = position;
		}

		public static void TimedAnimatePlayer(string animName, uint timecode)
		{
			// The timecode is absolute. The player is looked up when the operation fires, so
			// whatever player the scene has at that moment is animated.
			Engine.timeline.operations.Add(new Timed.TimedOperation(timecode,
				delegate(object s, TimedEventArgs args) { ((Scene)Engine.currentScene).player.Animate(animName); },
				new Object[] { }));
		}

		public static void TimedAnimateNPC(string name, string animName, uint timecode)
		{
			Engine.timeline.operations.Add(new Timed.TimedOperation(timecode,
				delegate(object s, TimedEventArgs args) { ((Scene)Engine.currentScene).npcs[name].Animate(animName); },
				new Object[] { }));
		}

		public static void LerpMovePlayer(Vector3Df vbegin, Vector3Df vend, uint begin, uint end)
		{
			// begin and end are absolute times. For example, with vbegin (0,0,0), vend (10,0,0),
			// begin 100, end 300 and current 150, the fraction is 50/200 = 0.25 and the position
			// (2.5,0,0).
			Engine.timeline.operations.Add(new Timed.LerpOperation(begin, end,
				delegate(object s, LerpEventArgs args)
				{ ((Scene)Engine.currentScene).player.sprite.sceneNode.Position = Utility.Lerp(vbegin, vend, (float)(args.current - args.begin) / (float)(args.end - args.begin)); },
				new Object[] { }));
		}

		public static void LerpMoveNPC(string name, Vector3Df vbegin, Vector3Df vend, uint begin, uint end)
		{
			// As in LerpMovePlayer, but the NPC is looked up by name on every step, so the name
			// must stay in the scene until the move ends.
			Engine.timeline.operations.Add(new Timed.LerpOperation(begin, end,
				delegate(object s, LerpEventArgs args)
				{ ((Scene)Engine.currentScene).npcs[name].sprite.sceneNode.Position = Utility.Lerp(vbegin, vend, (float)(args.current - args.begin) / (float)(args.end - args.begin)); },
				new Object[] { }));
		}

		public static void AddTrigger(string function, Vector3Df position, float size, int type)
		{
			((Scene)Engine.currentScene).triggers.Add(new PositionTrigger(position, size, function, type));
		}

		public static void RemoveTrigger(string function, Vector3Df position, float size, int type)
		{
			List<PositionTrigger> triggers = ((Scene)Engine.currentScene).triggers;
			// Removes only the first trigger whose function, position, size and type all equal the
			// arguments. Removing duplicates takes one call each, and the arguments must be the
			// ones given to AddTrigger.
			triggers.Remove(triggers.Find(t => t.function == function && t.position == position && t.size == size && t.type == type));
		}

		public static void AddMenu(string name, string function, string font, float size,
			Color selectedColor, Color unselectedColor, int x, int y, int xSize, int ySize, int spacing, string[] options)
		{
			// IrrlichtLime colours are converted to System.Drawing colours through their packed
			// ARGB value. The uint-to-int cast keeps the bits, e.g. opaque white 0xFFFFFFFF
			// becomes -1, which FromArgb reads back as alpha 255 white.
			Menu menu = new Menu(new System.Drawing.Font(font, size),
				new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb((int)selectedColor.ARGB)), new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb((int)unselectedColor.ARGB)),
				new Vector2Di(x, y), xSize, ySize, spacing, options);
			// The menu is loaded before its handler is attached and before it is stored in the
			// scene.
			menu.Load();
			// The Lua function is resolved by name each time an option is selected, and it gets no
			// arguments.
			menu.OnSelect += new EventHandler(
				delegate(object s, EventArgs args) { Engine.lua.GetFunction(function).Call(); });
			((Scene)Engine.currentScene).menus.Add(name, menu);
		}

		public static Menu GetMenu(string name)
		{
			return ((Scene)Engine.currentScene).menus[name];
		}

		public static void RemoveMenu(string name)
		{
			((Scene)Engine.currentScene).menus[name].Delete();
			((Scene)Engine.currentScene).menus.Remove(name);
		}

		public static void AddText(string name, string val,
			string font, float size, Color color, int x, int y, int xSize, int ySize)
		{
			// The font is built from a family name and a size in points. The colour is converted
			// the same way as in AddMenu.
			UIText text = new UIText(val,
				new System.Drawing.Font(font, size), System.Drawing.Color.FromArgb((int)color.ARGB),
				new Vector2Di(x, y), new Dimension2Di(xSize, ySize));
			((Scene)Engine.currentScene).texts.Add(name, text);
		}

		public static UIText GetText(string name)
		{
			return ((Scene)Engine.currentScene).texts[name];
		}

		public static void RemoveText(string name)
		{
			((Scene)Engine.currentScene).texts[name].Delete();
			((Scene)Engine.currentScene).texts.Remove(name);
		}

		public static void AddRect(string name, int x, int y, int xSize, int ySize)
		{
			((Scene)Engine.currentScene).rects.Add(name, new Recti(x, y, x + xSize, y + ySize));
		}

		public static void RemoveRect(string name)
		{
			((Scene)Engine.currentScene).rects.Remove(name);
		}

		public static void AddSprite(string name, string sprite, int destX, int destY, int width, int height)
		{
			((Scene)Engine.currentScene).sprites.Add(name, new UISprite(sprite, new Recti(destX, destY, destX + width, destY + height)));
		}

		public static UISprite GetSprite(string name)
		{
			return ((Scene)Engine.currentScene).sprites[name];
		}

		public static void RemoveSprite(string name)
		{
			((Scene)Engine.currentScene).sprites[name].Delete();
			((Scene)Engine.currentScene).sprites.Remove(name);
		}

		public static void AnimateSprite(string name, string animName)
		{
			((Scene)Engine.currentScene).sprites[name].sprite.SetAnimation(animName);
		}

		public static void SetBackground(string name)
		{
			((Scene)Engine.currentScene).back = Engine.device.VideoDriver.GetTexture("data/ui/" + name + ".jpg");
		}

		public static void SetForeground(string name)
		{
			((Scene)Engine.currentScene).foreground = Engine.device.VideoDriver.GetTexture("data/ui/" + name + ".jpg");
		}

		public static Texture Capture()
		{
			// The screenshot image is copied into a driver texture named "capture". The image's
			// own reference is then dropped, and the texture is what the script keeps.
			Image shot = Engine.device.VideoDriver.CreateScreenShot();
			Texture capture = Engine.device.VideoDriver.AddTexture("capture", shot);
			shot.Drop();
			return capture;
		}

		public static void AddMousePointer(string name, int width, int height)
		{
			((Scene)Engine.currentScene).pointer = new MousePointer(name, width, height);
		}

		public static void AnimateMousePointer(string name)
		{
			((Scene)Engine.currentScene).pointer.sprite.SetAnimation(name);
		}

		public static Vector2Di GetMousePos()
		{
			// The cursor position is in window pixels, ready for PointInside against rects built
			// with Rect.
			return Engine.device.CursorControl.Position;
		}
	}
}
