/*
 * Runs one field map, with its files read from the folder field/<name> under Engine.baseData. Load
 * builds the camera, a textured base plane and fore plane, and the collision point lists, then
 * runs the map's scripts.lua. Each frame, Update drives the player, sprites, triggers, NPCs, the
 * camera, the Lua hooks and the plugins, and Draw paints the layers. Unload tears the objects
 * down. It shares Engine.camera, Engine.device and Engine.lua with the rest of the engine. F12
 * turns on a debug mode whose sub-modes record collision points to disk or nudge sprites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;
using LuaInterface;
using Iso.Common;

namespace Iso.Core {
    public class Scene: IScene {
		/// <summary>
		/// Starts fully transparent; Draw paints it over the whole viewport, so raising its alpha
		/// fades the scene out.
		/// </summary>
		public Color faderColor;
		public Texture foreground;
		public string name;
		public MeshSceneNode basePlane;
		public MeshSceneNode forePlane;
		public Texture back;
		/// <summary>
		/// The camera clamp area: UpperLeftCorner.X to LowerRightCorner.X bounds X, and
		/// UpperLeftCorner.Y to LowerRightCorner.Y bounds Z. The default of ±5000 leaves the camera
		/// nearly free.
		/// </summary>
		public Rectf camLimits;
		public Vector3Df startPos;
		public float spriteRotation;
		public FieldPlayer player;
		/// <summary>
		/// Named sprites, created empty by Load. Edit mode 3 looks each name from spritesKeys up
		/// here, so a key without a matching entry throws there.
		/// </summary>
		public Dictionary<string, AnimatedSprite> objects;
		public List<PositionTrigger> triggers;
		public Dictionary<string, FieldNPC> npcs;
		/// <summary>
		/// X,Z points read from collisions.txt or added in edit mode 1; collisionsInverse takes its
		/// points the same way from its own file and from edit mode 2.
		/// </summary>
		public List<Vector2Df> collisions;
		public List<Vector2Df> collisionsInverse;
		public TriangleSelector sel;
		public Dictionary<string, Menu> menus;
		public Dictionary<string, UIText> texts;
		public Dictionary<string, Recti> rects;
		public Dictionary<string, UISprite> sprites;
		public Dictionary<string, ICustomPlugin> plugins;
		public MousePointer pointer;
		/// <summary>
		/// Offsets added to the clamped player position each frame to place the camera and its
		/// target.
		/// </summary>
		public Vector3Df originalCamPos;
		public Vector3Df originalCamTarget;
		/// <summary>
		/// 0 shows picking info, 1 records collision points, 2 records inverse collision points and
		/// 3 moves sprites. It only has effect while debugInfo is true.
		/// </summary>
		private int editMode = 0;
		/// <summary>
		/// Index into spritesKeys for edit mode 3, kept within 0..Count-1 by the PageUp/PageDown
		/// clamps.
		/// </summary>
		private int currentSprite = 0;
		private bool debugInfo = false;
		public List<string> spritesKeys;

		/// <summary>
		/// Leaves startPos unset, so Load does not move the player to a start position.
		/// </summary>
		public Scene(string name) {
			this.name = name;
			this.faderColor = new Color(0, 0, 0, 0);
			this.camLimits = new Rectf(-5000, -5000, 5000, 5000);
			this.spriteRotation = 0f;

			this.menus = new Dictionary<string, Menu>();
			this.texts = new Dictionary<string, UIText>();
			this.rects = new Dictionary<string, Recti>();
			this.sprites = new Dictionary<string, UISprite>();
			this.plugins = new Dictionary<string, ICustomPlugin>();
			this.collisions = new List<Vector2Df>();
			this.collisionsInverse = new List<Vector2Df>();
		}

		/// <summary>
		/// Same as the other constructor, but also stores the position Load gives the player after
		/// the script runs.
		/// </summary>
		public Scene(string name, Vector3Df position) {
			this.name = name;
			this.faderColor = new Color(0, 0, 0, 0);
			this.camLimits = new Rectf(-5000, -5000, 5000, 5000);
			this.startPos = position;
			this.spriteRotation = 0f;

			this.menus = new Dictionary<string, Menu>();
			this.texts = new Dictionary<string, UIText>();
			this.rects = new Dictionary<string, Recti>();
			this.sprites = new Dictionary<string, UISprite>();
			this.plugins = new Dictionary<string, ICustomPlugin>();
			this.collisions = new List<Vector2Df>();
			this.collisionsInverse = new List<Vector2Df>();
		}
		
		/// <summary>
		/// Creates a new camera, which replaces and removes any previous one along with its
		/// animators and children.
		/// </summary>
		public virtual void Load() {
			if (Engine.camera != null) {
				Engine.camera.RemoveAnimators();
				Engine.camera.RemoveChildren();
				Engine.camera.Remove();
			}
			Engine.camera = Engine.device.SceneManager.AddCameraSceneNode();

			this.basePlane = Engine.device.SceneManager.AddMeshSceneNode(
				Engine.device.SceneManager.AddHillPlaneMesh(
					"baseplane",
					new Dimension2Df(100f, 100f),
					new Dimension2Di(1, 1)
				)
			);
			this.basePlane.SetMaterialFlag(MaterialFlag.Lighting, false);
			this.basePlane.SetMaterialType(MaterialType.TransparentAlphaChannel);
			this.basePlane.SetMaterialFlag(MaterialFlag.BilinearFilter, false);
			// 0.png is preferred over 0.jpg; with neither file the plane is hidden.
			if (File.Exists(Engine.baseData + @"field/" + name + @"/0.png"))
				this.basePlane.SetMaterialTexture(0, Engine.device.VideoDriver.GetTexture(Engine.baseData + @"field/" + name + @"/0.png"));
			else if (File.Exists(Engine.baseData + @"field/" + name + @"/0.jpg"))
				this.basePlane.SetMaterialTexture(0, Engine.device.VideoDriver.GetTexture(Engine.baseData + @"field/" + name + @"/0.jpg"));
			else
				this.basePlane.Visible = false;
			// Used for cursor picking in debug mode 0 and dropped in Unload.
			sel = Engine.device.SceneManager.CreateTriangleSelector(basePlane.Mesh, this.basePlane);
			if (File.Exists(Engine.baseData + @"field/" + name + @"/back.jpg"))
				this.back = Engine.device.VideoDriver.GetTexture(Engine.baseData + @"field/" + name + @"/back.jpg");
			// Checked after back.jpg, so back.png wins when both files exist.
			if (File.Exists(Engine.baseData + @"field/" + name + @"/back.png"))
				this.back = Engine.device.VideoDriver.GetTexture(Engine.baseData + @"field/" + name + @"/back.png");

			this.forePlane = Engine.device.SceneManager.AddMeshSceneNode(
				Engine.device.SceneManager.AddHillPlaneMesh(
					"foreplane",
					new Dimension2Df(100f, 100f),
					new Dimension2Di(1, 1)
				)
			);
			// The foreground plane sits above and in front of the base plane so its texture
			// overlays the sprites.
			this.forePlane.Position = new Vector3Df(0, 31, -20.5f);
			this.forePlane.SetMaterialFlag(MaterialFlag.Lighting, false);
			this.forePlane.SetMaterialFlag(MaterialFlag.BilinearFilter, false);
			this.forePlane.SetMaterialType(MaterialType.TransparentAlphaChannel);
			if (File.Exists(Engine.baseData + @"field/" + name + @"/1.png"))
				this.forePlane.SetMaterialTexture(0, Engine.device.VideoDriver.GetTexture(Engine.baseData + @"field/" + name + @"/1.png"));
			else
				this.forePlane.Visible = false;
			
			this.objects = new Dictionary<string, AnimatedSprite>();
			this.spritesKeys = new List<string>();
			// Each line is "x;y" parsed with the invariant culture, so "12.5;-3" becomes (12.5,
			// -3). collisionsInverse.txt is only read when collisions.txt exists. Points are
			// appended to lists created in the constructor, so each call of Load adds them again.
			if (File.Exists(Engine.baseData + @"field/" + name + "/collisions.txt")) {
				string[] lines = Utility.GetFileLines(Engine.baseData + @"field/" + name + "/collisions.txt");
				foreach (string line in lines) {
					string[] coords = line.Split(';');
					Vector2Df newVector = new Vector2Df(float.Parse(coords[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(coords[1], System.Globalization.CultureInfo.InvariantCulture));
					this.collisions.Add(newVector);
				}
				lines = Utility.GetFileLines(Engine.baseData + @"field/" + name + "/collisionsInverse.txt");
				foreach (string line in lines) {
					string[] coords = line.Split(';');
					Vector2Df newVector = new Vector2Df(float.Parse(coords[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(coords[1], System.Globalization.CultureInfo.InvariantCulture));
					this.collisionsInverse.Add(newVector);
				}
			}
			
			// Triggers and NPCs are created before the script runs, so the script can fill them.
			this.triggers = new List<PositionTrigger>();

			this.npcs = new Dictionary<string, FieldNPC>();

			// A global Lua table named after the scene holds its hooks, which are looked up as
			// name.KeyEvent, name.MouseEvent and name.Update.
			Engine.lua.NewTable(name);
			Engine.lua.DoFile(Engine.baseData + @"field/" + name + @"/scripts.lua");
			// Load never assigns player itself; it is non-null here only if it was set before or
			// during the script.
			if (this.player != null && this.startPos != null)
				this.player.sprite.sceneNode.Position = this.startPos;
			
			// Unload detaches this handler again with an equal delegate.
			Engine.device.OnEvent += new IrrlichtDevice.EventHandler(device_OnEvent);
		}

		/// <summary>
		/// Sends the key code or mouse event type to the matching Lua hook if the script defined
		/// one, then sends every event to all plugins. Returning false leaves the event unhandled
		/// for other receivers.
		/// </summary>
		private bool device_OnEvent(Event evnt) {
			if (evnt.Type == EventType.Key) {
				LuaFunction luaFunc = Engine.lua.GetFunction(name + ".KeyEvent");
				if (luaFunc != null)
					luaFunc.Call(evnt.Key.Key);
			} else if (evnt.Type == EventType.Mouse) {
				LuaFunction luaFunc = Engine.lua.GetFunction(name + ".MouseEvent");
				if (luaFunc != null)
					luaFunc.Call(evnt.Mouse.Type);
			}
			foreach (ICustomPlugin p in plugins.Values)
				p.OnEvent(evnt);
			return false;
		}

		/// <summary>
		/// Deletes the UI items and removes the scene nodes, the player and the sprites. It leaves
		/// the dictionaries themselves filled.
		/// </summary>
		public virtual void Unload() {
			if (pointer != null)
				pointer.Delete();
			foreach (Menu m in menus.Values)
				m.Delete();
			foreach (UIText ut in texts.Values)
				ut.Delete();
			foreach (UISprite us in sprites.Values)
				us.Delete();
			Engine.device.OnEvent -= new IrrlichtDevice.EventHandler(device_OnEvent);
			this.basePlane.Remove();
			this.forePlane.Remove();
			this.sel.Drop();
			if (this.player != null) {
				this.player.Remove();
				this.player = null;
			}
			foreach (AnimatedSprite a in this.objects.Values)
				a.Remove();
			foreach (FieldNPC npc in this.npcs.Values)
				npc.Remove();
			foreach (ICustomPlugin c in this.plugins.Values)
				c.Unload();
		}
		
		/// <summary>
		/// Runs in a fixed order: player, sprites, triggers, NPCs, camera follow, the Lua Update
		/// hook, plugins, and then the debug keys and modes.
		/// </summary>
		public virtual void Update() {
			if (this.player != null)
				this.player.Update();
			foreach (AnimatedSprite a in this.objects.Values)
				a.Update();
			// A trigger whose Check returns 2 is removed, and i-- makes the loop test the element
			// that moved into its slot. For example, with [A, B], if A returns 2 at i=0, B moves
			// to index 0, i becomes -1 and then 0, and B is checked.
			for (int i = 0; i < this.triggers.Count; i++)
				if (this.player != null && this.triggers[i].Check(this.player.sprite.sceneNode.Position) == 2)
					this.triggers.RemoveAt(i--);
			foreach (FieldNPC npc in this.npcs.Values)
				npc.Update(this.player == null ? null : this.player.sprite.sceneNode.Position);
			if (this.player != null) {
				// Only X and Z are clamped; Y follows the player. For example, X=6000 under the
				// default limits gives 5000, so the camera stops while the player walks on.
				Vector3Df camClampPos = new Vector3Df(
					Utility.Clamp<float>(this.player.sprite.sceneNode.Position.X, this.camLimits.UpperLeftCorner.X, this.camLimits.LowerRightCorner.X),
					this.player.sprite.sceneNode.Position.Y,
					Utility.Clamp<float>(this.player.sprite.sceneNode.Position.Z, this.camLimits.UpperLeftCorner.Y, this.camLimits.LowerRightCorner.Y)
				);
				Engine.camera.Position = camClampPos + this.originalCamPos;
				Engine.camera.Target = camClampPos + this.originalCamTarget;
			}
			LuaFunction luaFunc = Engine.lua.GetFunction(name + ".Update");
			if (luaFunc != null)
				luaFunc.Call();
			foreach (ICustomPlugin p in this.plugins.Values)
				p.OnUpdate();
			// F9, F10 and F11 each switch their own mode on, or back to 0 if it is already active.
			// They only respond while debugInfo is on.
			if (Keyboard.IsKeyDown(KeyCode.F9) && debugInfo) {
				if (editMode == 1)
					editMode = 0;
				else
					editMode = 1;
				Keyboard.Reset();
			}
			if (Keyboard.IsKeyDown(KeyCode.F10) && debugInfo) {
				if (editMode == 2)
					editMode = 0;
				else
					editMode = 2;
				Keyboard.Reset();
			}
			if (Keyboard.IsKeyDown(KeyCode.F11) && debugInfo) {
				if (editMode == 3)
					editMode = 0;
				else
					editMode = 3;
				Keyboard.Reset();
			}
			// F12 works at any time. Turning debug off leaves editMode unchanged, so turning it
			// back on resumes the last mode.
			if (Keyboard.IsKeyDown(KeyCode.F12)) {
				debugInfo = !debugInfo;
				Keyboard.Reset();
			}
			// Casts a ray from the cursor against the base plane selector and shows the hit point,
			// the FPS and the player position in the window caption.
			if (debugInfo && editMode == 0) {
				Vector3Df intersection;
				Triangle3Df hitTriangle;
				SceneNode hitObject;
				if(Engine.device.SceneManager.SceneCollisionManager.GetCollisionPoint(
					Engine.device.SceneManager.SceneCollisionManager.GetRayFromScreenCoordinates(
						Engine.device.CursorControl.Position
					),
					this.sel,
					out intersection,
					out hitTriangle,
					out hitObject
				)) {
					Engine.device.SetWindowCaption("FPS: " + Engine.device.VideoDriver.FPS + " SELECT: " + intersection.ToString() + (this.player != null ? " POS: " + this.player.sprite.sceneNode.Position.ToString() : ""));
				} else {
					Engine.device.SetWindowCaption("FPS: " + Engine.device.VideoDriver.FPS + (this.player != null ? " POS: " + this.player.sprite.sceneNode.Position.ToString() : ""));
				}
				if (this.player != null)
					this.player.colActive = true;
			}
			else if (debugInfo && editMode == 1) {
				Engine.device.SetWindowCaption("COLLISIONS ADD MODE");
				if (this.player != null)
					this.player.colActive = false;
				// Return records the player's X,Z, marks it with a small unlit cube and appends it
				// to collisions.txt. The newline goes before the entry only when the file already
				// has content, so the file never starts with a blank line that Load would then
				// parse.
				if (this.player != null && Keyboard.IsKeyDown(KeyCode.Return)) {
					Engine.device.SetWindowCaption("COLLISIONS ADD MODE - SELECT: " + this.player.sprite.sceneNode.Position.ToString());
					this.collisions.Add(new Vector2Df(this.player.sprite.sceneNode.Position.X, this.player.sprite.sceneNode.Position.Z));
					SceneNode node = Engine.device.SceneManager.AddCubeSceneNode(0.5f, null, -1, this.player.sprite.sceneNode.Position);
					node.SetMaterialFlag(MaterialFlag.Lighting, false);
					
					if (!File.Exists(Engine.baseData + @"field/" + this.name + @"/collisions.txt") || File.ReadAllText(Engine.baseData + @"field/" + this.name + @"/collisions.txt") == "")
						File.AppendAllText(Engine.baseData + @"field/" + this.name + @"/collisions.txt", (this.player.sprite.sceneNode.Position.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + this.player.sprite.sceneNode.Position.Z.ToString(System.Globalization.CultureInfo.InvariantCulture)));
					else
						File.AppendAllText(Engine.baseData + @"field/" + this.name + @"/collisions.txt", "\n" + (this.player.sprite.sceneNode.Position.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + this.player.sprite.sceneNode.Position.Z.ToString(System.Globalization.CultureInfo.InvariantCulture)));

					Keyboard.Reset();
				}
			}
			else if (debugInfo && editMode == 2) {
				Engine.device.SetWindowCaption("COLLISIONS INVERSE ADD MODE");
				if (this.player != null)
					this.player.colActive = false;
				// Same as mode 1, but for the inverse list and collisionsInverse.txt.
				if (this.player != null && Keyboard.IsKeyDown(KeyCode.Return)) {
					Engine.device.SetWindowCaption("COLLISIONS INVERSE ADD MODE - SELECT: " + this.player.sprite.sceneNode.Position.ToString());
					this.collisionsInverse.Add(new Vector2Df(this.player.sprite.sceneNode.Position.X, this.player.sprite.sceneNode.Position.Z));
					SceneNode node = Engine.device.SceneManager.AddCubeSceneNode(0.5f, null, -1, this.player.sprite.sceneNode.Position);
					node.SetMaterialFlag(MaterialFlag.Lighting, false);
					
					if (!File.Exists(Engine.baseData + @"field/" + this.name + @"/collisionsInverse.txt") || File.ReadAllText(Engine.baseData + @"field/" + this.name + @"/collisionsInverse.txt") == "")
						File.AppendAllText(Engine.baseData + @"field/" + this.name + @"/collisionsInverse.txt", (this.player.sprite.sceneNode.Position.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + this.player.sprite.sceneNode.Position.Z.ToString(System.Globalization.CultureInfo.InvariantCulture)));
					else
						File.AppendAllText(Engine.baseData + @"field/" + this.name + @"/collisionsInverse.txt", "\n" + (this.player.sprite.sceneNode.Position.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + this.player.sprite.sceneNode.Position.Z.ToString(System.Globalization.CultureInfo.InvariantCulture)));

					Keyboard.Reset();
				}
			}
			else if (debugInfo && editMode == 3) {
				// With no sprites the mode only reports an error and leaves player collision as it
				// was.
				if (this.objects.Count == 0)
					Engine.device.SetWindowCaption("SPRITE MOVE: ERR. NO SPRITES");
				else {
					Engine.device.SetWindowCaption("SPRITE MOVE: " + this.spritesKeys[this.currentSprite] + " POS: " + this.objects[this.spritesKeys[this.currentSprite]].sceneNode.Position.ToString());
					if (this.player != null)
						this.player.colActive = false;
					if (Keyboard.IsKeyDown(KeyCode.PageUp)) {
						// Clamped rather than wrapped, so with three keys PageUp at index 2 stays
						// at 2.
						this.currentSprite = Utility.Clamp<int>(this.currentSprite + 1, 0, this.spritesKeys.Count - 1);
						Keyboard.Reset();
					}
					else if (Keyboard.IsKeyDown(KeyCode.PageDown)) {
						this.currentSprite = Utility.Clamp<int>(this.currentSprite - 1, 0, this.spritesKeys.Count - 1);
						Keyboard.Reset();
					}
					else if (Keyboard.IsKeyDown(KeyCode.Home)) {
						// Home and End move the selected sprite by ±1 on X, Insert and Delete by
						// ±1 on Z, and Q and Tab by ±1 on Y. Only one key is acted on per frame.
						// These moves are not written to any file.
						this.objects[this.spritesKeys[this.currentSprite]].sceneNode.Position += new Vector3Df(1, 0, 0);
						Keyboard.Reset();
					}
					else if (Keyboard.IsKeyDown(KeyCode.End)) {
						this.objects[this.spritesKeys[this.currentSprite]].sceneNode.Position += new Vector3Df(-1, 0, 0);
						Keyboard.Reset();
					}
					else if (Keyboard.IsKeyDown(KeyCode.Insert)) {
						this.objects[this.spritesKeys[this.currentSprite]].sceneNode.Position += new Vector3Df(0, 0, 1);
						Keyboard.Reset();
					}
					else if (Keyboard.IsKeyDown(KeyCode.Delete)) {
						this.objects[this.spritesKeys[this.currentSprite]].sceneNode.Position += new Vector3Df(0, 0, -1);
						Keyboard.Reset();
					}
					else if (Keyboard.IsKeyDown(KeyCode.KeyQ)) {
						this.objects[this.spritesKeys[this.currentSprite]].sceneNode.Position += new Vector3Df(0, 1, 0);
						Keyboard.Reset();
					}
					else if (Keyboard.IsKeyDown(KeyCode.Tab)) {
						this.objects[this.spritesKeys[this.currentSprite]].sceneNode.Position += new Vector3Df(0, -1, 0);
						Keyboard.Reset();
					}
				}
			}
			else if (this.player != null) {
				// Outside the debug edit modes, player collision is always turned back on.
				this.player.colActive = true;
			}
		}
		
		
		/// <summary>
		/// Plugins are drawn at five fixed points: before the background image, before the 3D
		/// scene, before the foreground image, after the interface, and after the fader.
		/// </summary>
		public virtual void Draw() {
			Engine.device.VideoDriver.BeginScene();
			foreach (ICustomPlugin p in this.plugins.Values) {
				if (p.GetDrawOrder() == PluginDrawOrder.First)
					p.OnDraw();
			}
			if (this.back != null)
				Engine.device.VideoDriver.Draw2DImage(this.back, new Vector2Di(0, 0));
			foreach (ICustomPlugin p in this.plugins.Values) {
				if (p.GetDrawOrder() == PluginDrawOrder.AfterBackground)
					p.OnDraw();
			}
			Engine.device.SceneManager.DrawAll();
			foreach (ICustomPlugin p in this.plugins.Values) {
				if (p.GetDrawOrder() == PluginDrawOrder.AfterObjects)
					p.OnDraw();
			}
			if (this.foreground != null)
				Engine.device.VideoDriver.Draw2DImage(this.foreground, new Vector2Di(0, 0));
			// Nine-patch rectangles, menus, UI sprites, texts and the pointer are drawn in that
			// order, so each later group appears over the earlier ones.
			foreach (Recti r in this.rects.Values)
				Utility.DrawNinePatch(r);
			foreach (Menu m in this.menus.Values)
				m.Draw();
			foreach (UISprite us in this.sprites.Values)
				us.Draw();
			foreach (UIText t in this.texts.Values)
				t.Draw();
			if (this.pointer != null)
				this.pointer.Draw();
			foreach (ICustomPlugin p in this.plugins.Values) {
				if (p.GetDrawOrder() == PluginDrawOrder.AfterUI)
					p.OnDraw();
			}
			// The fader is drawn over the whole viewport after the interface, so an opaque
			// faderColor hides everything but AfterFader plugins; alpha 0 shows all.
			Engine.device.VideoDriver.Draw2DRectangle(Engine.device.VideoDriver.ViewPort, this.faderColor);
			foreach (ICustomPlugin p in this.plugins.Values) {
				if (p.GetDrawOrder() == PluginDrawOrder.AfterFader)
					p.OnDraw();
			}
			Engine.device.VideoDriver.EndScene();
		}
    }
}
