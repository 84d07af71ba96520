/*
 * Builds and runs one game field from the files under data/field/<name>/, along with the Lua table
 * and script of the same name. Load creates the camera, the textured base and fore planes, the
 * collision point lists and the Lua script, and it subscribes to device events. Unload tears these
 * down and unsubscribes. Update runs once per frame: it advances the player, objects, triggers and
 * NPCs, makes the camera follow the player, calls the Lua and plugin update hooks, and handles
 * F9–F12 debug edit modes. Draw renders layers in a fixed order, with plugins inserted at their
 * chosen draw stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IrrlichtLime;
using IrrlichtLime.Video;
using IrrlichtLime.Core;
using System.IO;
using IrrlichtLime.Scene;

namespace Iso
{
    /// <summary>
    /// Represents a game scene.
    /// </summary>
    public class Scene : IScene
    {
        /// <summary>
        /// 0 shows debug info, 1 records collision points, 2 records inverse collision points, and
        /// 3 moves sprites. F9–F11 change it only while debugInfo is on.
        /// </summary>
        private int editMode = 0;

        /// <summary>
        /// Index into spritesKeys for sprite move mode, clamped to the list's bounds whenever it
        /// changes.
        /// </summary>
        private int currentSprite = 0;

        /// <summary>
        /// Faders color.
        /// </summary>
        public Color faderColor;

        public Texture foreground;

        public string name;

        /// <summary>
        /// Scene background plane.
        /// </summary>
        public MeshSceneNode basePlane;

        /// <summary>
        /// Scene foreground plane.
        /// </summary>
        public MeshSceneNode forePlane;

        /// <summary>
        /// Scene background image.
        /// </summary>
        public Texture back;

        /// <summary>
        /// Limits the camera can occupy.
        /// </summary>
        public Rectf camLimits;

        /// <summary>
        /// Players position when arriving at this scene.
        /// </summary>
        public Vector3Df startPos;

        /// <summary>
        /// Sprite rotation angle.
        /// </summary>
        public float spriteRotation;

        /// <summary>
        /// Scene player.
        /// </summary>
        public FieldPlayer player;

        /// <summary>
        /// Recreated empty on each Load and updated every frame. Sprite move mode looks entries up
        /// through spritesKeys, so every key in that list must exist here.
        /// </summary>
        public Dictionary<string, AnimatedSprite> objects;

        public List<PositionTrigger> triggers;

        public Dictionary<string, FieldNPC> npcs;

        /// <summary>
        /// Points stored as (X, Z) world coordinates. They are read from collisions.txt in Load and
        /// appended, in memory and on disk, in edit mode 1.
        /// </summary>
        public List<Vector2Df> collisions;

        /// <summary>
        /// Same format as collisions, backed by collisionsInverse.txt and filled in edit mode 2.
        /// </summary>
        public List<Vector2Df> collisionsInverse;

        /// <summary>
        /// Triangle selector of the scene.
        /// </summary>
        public TriangleSelector sel;

        public Dictionary<string, Menu> menus;

        public Dictionary<string, UIText> texts;

        public Dictionary<string, Recti> rects;

        public Dictionary<string, UISprite> sprites;

        public Dictionary<string, ICustomPlugin> plugins;

        public MousePointer pointer;

        /// <summary>
        /// Offsets added to the clamped player position each Update to give the camera position and
        /// its target, so the camera keeps a fixed relation to the player.
        /// </summary>
        public Vector3Df originalCamPos;
        public Vector3Df originalCamTarget;

        /// <summary>
        /// Scene constructor.
        /// </summary>
        public Scene(string name)
        {
            this.name = name;
            // Alpha 0 makes the full-screen fader drawn in Draw invisible until the color is
            // changed.
            faderColor = new Color(0, 0, 0, 0);
            // Wide default limits that in practice do not clamp the camera unless a script narrows
            // them.
            camLimits = new Rectf(-5000, -5000, 5000, 5000);
            spriteRotation = 0;

            menus = new Dictionary<string, Menu>();
            texts = new Dictionary<string, UIText>();
            rects = new Dictionary<string, Recti>();
            sprites = new Dictionary<string, UISprite>();
            plugins = new Dictionary<string, ICustomPlugin>();

            collisions = new List<Vector2Df>();
            collisionsInverse = new List<Vector2Df>();
        }

        /// <summary>
        /// Same as the other constructor, but it also sets startPos, which Load uses to place the
        /// player.
        /// </summary>
        public Scene(string name, Vector3Df position)
        {
            this.name = name;
            faderColor = new Color(0, 0, 0, 0);
            camLimits = new Rectf(-5000, -5000, 5000, 5000);
            startPos = position;
            spriteRotation = 0;

            menus = new Dictionary<string, Menu>();
            texts = new Dictionary<string, UIText>();
            rects = new Dictionary<string, Recti>();
            sprites = new Dictionary<string, UISprite>();
            plugins = new Dictionary<string, ICustomPlugin>();

            collisions = new List<Vector2Df>();
            collisionsInverse = new List<Vector2Df>();
        }

        /// <summary>
        /// Toggled by F12 in Update. While it is off, the edit mode keys are ignored and no debug
        /// caption is written.
        /// </summary>
        bool debugInfo;

        /// <summary>
        /// Ordered keys used to pick a sprite in move mode; Load starts it empty.
        /// </summary>
        public List<string> spritesKeys;

        /// <summary>
        /// Loads the scene.
        /// </summary>
        public virtual void Load()
        {
            // Any previous camera, with its animators and children, is removed so that only the
            // new camera drives the view.
            if (Engine.camera != null)
            {
                Engine.camera.RemoveAnimators();
                Engine.camera.RemoveChildren();
                Engine.camera.Remove();
            }
            Engine.camera = Engine.device.SceneManager.AddCameraSceneNode();

            // A single-tile 100×100 plane carries the field image. Alpha transparency and disabled
            // bilinear filtering keep hard pixel edges.
            basePlane = Engine.device.SceneManager.AddMeshSceneNode(Engine.device.SceneManager.AddHillPlaneMesh("baseplane", new Dimension2Df(100, 100), new Dimension2Di(1, 1)));
            basePlane.SetMaterialFlag(MaterialFlag.Lighting, false);
            basePlane.SetMaterialType(MaterialType.TransparentAlphaChannel);
            basePlane.SetMaterialFlag(MaterialFlag.BilinearFilter, false);

            // 0.png takes priority over 0.jpg. If neither file exists, the plane is hidden, but it
            // is still used for mouse picking.
            if (File.Exists("data/field/" + name + "/0.png"))
            {
                basePlane.SetMaterialTexture(0, Engine.device.VideoDriver.GetTexture("data/field/" + name + "/0.png"));
            }
            else if (File.Exists("data/field/" + name + "/0.jpg"))
            {
                basePlane.SetMaterialTexture(0, Engine.device.VideoDriver.GetTexture("data/field/" + name + "/0.jpg"));
            }
            else
                basePlane.Visible = false;

            // Picking selector over the base plane. Debug mode 0 casts the cursor ray against it,
            // and Unload drops it.
            sel = Engine.device.SceneManager.CreateTriangleSelector(basePlane.Mesh, basePlane);

            if (File.Exists("data/field/" + name + "/back.jpg"))
            {
                back = Engine.device.VideoDriver.GetTexture("data/field/" + name + "/back.jpg");
            }
            // Checked after back.jpg, so when both files exist the PNG overwrites the JPG.
            if (File.Exists("data/field/" + name + "/back.png"))
            {
                back = Engine.device.VideoDriver.GetTexture("data/field/" + name + "/back.png");
            }

            forePlane = Engine.device.SceneManager.AddMeshSceneNode(Engine.device.SceneManager.AddHillPlaneMesh("foreplane", new Dimension2Df(100, 100), new Dimension2Di(1, 1)));
            // Placed above and in front of the base plane so its image overlays sprites standing
            // on the field.
            forePlane.Position = new Vector3Df(0, 31, -20.5f);
            forePlane.SetMaterialFlag(MaterialFlag.Lighting, false);
            forePlane.SetMaterialFlag(MaterialFlag.BilinearFilter, false);
            forePlane.SetMaterialType(MaterialType.TransparentAlphaChannel);

            if (File.Exists("data/field/" + name + "/1.png"))
            {
                forePlane.SetMaterialTexture(0, Engine.device.VideoDriver.GetTexture("data/field/" + name + "/1.png"));
            }
            else
                forePlane.Visible = false;

            objects = new Dictionary<string, AnimatedSprite>();
            spritesKeys = new List<string>();

            // Each line holds "x;z" parsed with the invariant culture; for example, "12.5;-3"
            // becomes (12.5, -3). collisionsInverse.txt is read only inside this branch, that is,
            // only when collisions.txt exists.
            if (File.Exists("data/field/" + name + "/collisions.txt"))
            {
                string[] lines = Utility.GetFileLines("data/field/" + name + "/collisions.txt");

                foreach (string l in lines)
                {
                    string[] splits = l.Split(';');
                    Vector2Df pos = new Vector2Df(float.Parse(splits[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(splits[1], System.Globalization.CultureInfo.InvariantCulture));
                    collisions.Add(pos);
                }

                lines = Utility.GetFileLines("data/field/" + name + "/collisionsInverse.txt");
                foreach (string l in lines)
                {
                    string[] splits = l.Split(';');
                    Vector2Df pos = new Vector2Df(float.Parse(splits[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(splits[1], System.Globalization.CultureInfo.InvariantCulture));
                    collisionsInverse.Add(pos);
                }
            }

            triggers = new List<PositionTrigger>();
            npcs = new Dictionary<string, FieldNPC>();

            // The table named after the scene exists before the script runs, so the script can
            // define functions such as <name>.Update, <name>.KeyEvent and <name>.MouseEvent, which
            // are looked up later.
            Engine.lua.NewTable(name);
            Engine.lua.DoFile("data/field/" + name + "/scripts.lua");
            // The player is placed after the script has run, so a player set up by the script
            // lands on startPos.
            if (player != null && startPos != null)
                player.sprite.sceneNode.Position = startPos;
            // Unload removes this same handler. Each Load must be paired with an Unload, or events
            // would reach the scene more than once.
            Engine.device.OnEvent += new IrrlichtDevice.EventHandler(device_OnEvent);
        }

        /// <summary>
        /// Passes key events to the Lua function &lt;name&gt;.KeyEvent with the key code and mouse
        /// events to &lt;name&gt;.MouseEvent with the mouse event type, calling each only if the
        /// script defines it. Every event then goes to every plugin.
        /// </summary>
        private bool device_OnEvent(Event evnt)
        {
            if (evnt.Type == EventType.Key)
            {
                var func = Engine.lua.GetFunction(name + ".KeyEvent");

                if (func != null)
                {
                    func.Call(evnt.Key.Key);
                }
            }
            if (evnt.Type == EventType.Mouse)
            {
                var func = Engine.lua.GetFunction(name + ".MouseEvent");

                if (func != null)
                {
                    func.Call(evnt.Mouse.Type);
                }
            }
            foreach (ICustomPlugin plugin in plugins.Values)
                plugin.OnEvent(evnt);
            // Returning false lets the event continue to other handlers, including Keyboard.
            return false;
        }


        /// <summary>
        /// Unloads the scene.
        /// </summary>
        public virtual void Unload()
        {
            // UI elements are deleted first, then the event hook, planes and selector, and finally
            // the player, objects, NPCs and plugins.
            if (pointer != null)
                pointer.Delete();
            foreach (Menu menu in menus.Values)
                menu.Delete();
            foreach (UIText text in texts.Values)
                text.Delete();
            foreach (UISprite sprite in sprites.Values)
                sprite.Delete();
            Engine.device.OnEvent -= device_OnEvent;
            basePlane.Remove();
            forePlane.Remove();
            // Releases the selector created in Load.
            sel.Drop();
            if (player != null)
            {
                player.Remove();
                // Clearing the field means a later Load on this scene will not reposition a
                // removed player.
                player = null;
            }
            foreach (AnimatedSprite f in objects.Values)
                f.Remove();

            foreach (FieldNPC npc in npcs.Values)
                npc.Remove();

            foreach (ICustomPlugin plugin in plugins.Values)
                plugin.Unload();
        }

        /// <summary>
        /// Updates the scene.
        /// </summary>
        public virtual void Update()
        {
            if (player!=null)
                player.Update();
            foreach (AnimatedSprite a in objects.Values)
            {
                a.Update();
            }
            // i steps back after a RemoveAt, so the trigger that slides into that slot is checked
            // in the same frame.
            for (int i = 0;i<triggers.Count;i++)
			{
                // A Check result of 2 removes the trigger, so it never fires again. Triggers are
                // checked only when a player exists.
                if(player != null && triggers[i].Check(player.sprite.sceneNode.Position)==2)
                    triggers.RemoveAt(i--);
            }
            foreach (FieldNPC npc in npcs.Values)
            {
                // Without a player, NPCs receive null instead of a position.
                npc.Update(player == null ? null : player.sprite.sceneNode.Position);
            }
            if (player != null)
            {
                // The rectangle's X range clamps world X and its Y range clamps world Z, while the
                // player's height passes through unchanged. For example, with limits -5000..5000,
                // a player at X = 6000 gives desired X = 5000.
                Vector3Df desired = new Vector3Df(Utility.Clamp(player.sprite.sceneNode.Position.X, camLimits.UpperLeftCorner.X, camLimits.LowerRightCorner.X), player.sprite.sceneNode.Position.Y, Utility.Clamp(player.sprite.sceneNode.Position.Z, camLimits.UpperLeftCorner.Y, camLimits.LowerRightCorner.Y));
                Engine.camera.Position = desired+originalCamPos;
                Engine.camera.Target = desired+originalCamTarget;
            }
            // The Lua Update runs after the built-in movement, so a script sees this frame's
            // positions.
            var func = Engine.lua.GetFunction(name + ".Update");
            if (func != null)
                func.Call();

            foreach (ICustomPlugin plugin in plugins.Values)
                plugin.OnUpdate();

            // Pressing a mode's key again returns to mode 0. Reset stops a held key from toggling
            // the mode on every frame.
            if (Keyboard.IsKeyDown(KeyCode.F9) && debugInfo)
            {
                if (editMode == 1)
                    editMode = 0;
                else
                    editMode = 1;
                Keyboard.Reset();
            }
            if (Keyboard.IsKeyDown(KeyCode.F10) && debugInfo)
            {
                if (editMode == 2)
                    editMode = 0;
                else
                    editMode = 2;
                Keyboard.Reset();
            }
            if (Keyboard.IsKeyDown(KeyCode.F11) && debugInfo)
            {
                if (editMode == 3)
                    editMode = 0;
                else
                    editMode = 3;
                Keyboard.Reset();
            }
            // F12 is read regardless of debugInfo, so it is the only way to switch debug mode on.
            if (Keyboard.IsKeyDown(KeyCode.F12))
            {
                debugInfo = !debugInfo;
                Keyboard.Reset();
            }
            
            if (debugInfo && editMode == 0)
            {
                // The cursor ray is cast against the base plane selector. When it hits, the
                // caption adds the picked world point next to the FPS and the player position.
                Vector3Df intersection;
                Triangle3Df tri;
                SceneNode node;
                if (Engine.device.SceneManager.SceneCollisionManager.GetCollisionPoint(Engine.device.SceneManager.SceneCollisionManager.GetRayFromScreenCoordinates(Engine.device.CursorControl.Position), sel, out intersection, out tri, out node))
                    Engine.device.SetWindowCaption("FPS: " + Engine.device.VideoDriver.FPS + " SELECT: " + intersection + (player != null ? " POS: " + player.sprite.sceneNode.Position : ""));
                else
                    Engine.device.SetWindowCaption("FPS: " + Engine.device.VideoDriver.FPS + (player != null ? " POS: " + player.sprite.sceneNode.Position : ""));
                if (player != null)
                    player.colActive = true;
            }
            else if (debugInfo && editMode == 1)
            {
                // Modes 1–3 set player.colActive to false, and the final else sets it back to
                // true.
                Engine.device.SetWindowCaption("COLLISIONS ADD MODE");
                if (player != null)
                    player.colActive = false;
                if (player != null && Keyboard.IsKeyDown(KeyCode.Return))
                {
                    Engine.device.SetWindowCaption("COLLISIONS ADD MODE - SELECT: " + player.sprite.sceneNode.Position);
                    // The player's X and Z are stored as a new point, and a small unlit cube marks
                    // the spot in the scene.
                    collisions.Add(new Vector2Df(player.sprite.sceneNode.Position.X, player.sprite.sceneNode.Position.Z));
                    var node = Engine.device.SceneManager.AddCubeSceneNode(0.5f, null, -1, player.sprite.sceneNode.Position);
                    node.SetMaterialFlag(MaterialFlag.Lighting, false);

                    // A newline is written only when the file already has content, so the file
                    // stays in the "x;z" line format that Load parses.
                    if (!File.Exists("data/field/" + name + "/collisions.txt") || File.ReadAllText("data/field/" + name + "/collisions.txt") == "")
                        File.AppendAllText("data/field/" + name + "/collisions.txt", player.sprite.sceneNode.Position.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + player.sprite.sceneNode.Position.Z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    else
                        File.AppendAllText("data/field/" + name + "/collisions.txt", "\n" + player.sprite.sceneNode.Position.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + player.sprite.sceneNode.Position.Z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Keyboard.Reset();
                }
            }
            else if (debugInfo && editMode == 2)
            {
                Engine.device.SetWindowCaption("COLLISIONS INVERSE ADD MODE");
                if (player != null)
                    player.colActive = false;
                if (player != null && Keyboard.IsKeyDown(KeyCode.Return))
                {
                    Engine.device.SetWindowCaption("COLLISIONS INVERSE ADD MODE - SELECT: " + player.sprite.sceneNode.Position);
                    collisionsInverse.Add(new Vector2Df(player.sprite.sceneNode.Position.X, player.sprite.sceneNode.Position.Z));
                    var node = Engine.device.SceneManager.AddCubeSceneNode(0.5f, null, -1, player.sprite.sceneNode.Position);
                    node.SetMaterialFlag(MaterialFlag.Lighting, false);

                    if (!File.Exists("data/field/" + name + "/collisionsInverse.txt") || File.ReadAllText("data/field/" + name + "/collisionsInverse.txt") == "")
                        File.AppendAllText("data/field/" + name + "/collisionsInverse.txt", player.sprite.sceneNode.Position.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + player.sprite.sceneNode.Position.Z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    else
                        File.AppendAllText("data/field/" + name + "/collisionsInverse.txt", "\n" + player.sprite.sceneNode.Position.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + player.sprite.sceneNode.Position.Z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // Reset means each Return press records exactly one point.
                    Keyboard.Reset();
                }
            }
            else if (debugInfo && editMode == 3)
            {
                // With no objects, spritesKeys would also be empty, so indexing is skipped.
                if (objects.Count == 0)
                {
                    Engine.device.SetWindowCaption("SPRITE MOVE: ERR. NO SPRITES");
                }
                else
                {
                    // spritesKeys must contain keys present in objects, or the dictionary lookup
                    // throws.
                    Engine.device.SetWindowCaption("SPRITE MOVE: " + spritesKeys[currentSprite] + " POS: " + objects[spritesKeys[currentSprite]].sceneNode.Position);
                    if (player != null)
                        player.colActive = false;
                    if (Keyboard.IsKeyDown(KeyCode.PageUp))
                    {
                        // Clamping keeps the index in range. With 3 keys and currentSprite at 2,
                        // PageUp leaves it at 2; at 0, PageDown leaves it at 0.
                        currentSprite = Utility.Clamp(currentSprite + 1, 0, spritesKeys.Count - 1);
                        Keyboard.Reset();
                    }
                    else if (Keyboard.IsKeyDown(KeyCode.PageDown))
                    {
                        currentSprite = Utility.Clamp(currentSprite - 1, 0, spritesKeys.Count - 1);
                        Keyboard.Reset();
                    }
                    else if (Keyboard.IsKeyDown(KeyCode.Home))
                    {
                        // Home and End move the sprite ±1 on X, Insert and Delete ±1 on Z, and Q
                        // and Tab ±1 on Y. Only one key is handled per frame, and Reset limits
                        // each press to one step.
                        objects[spritesKeys[currentSprite]].sceneNode.Position += new Vector3Df(1, 0, 0);
                        Keyboard.Reset();
                    }
                    else if (Keyboard.IsKeyDown(KeyCode.End))
                    {
                        objects[spritesKeys[currentSprite]].sceneNode.Position += new Vector3Df(-1, 0, 0);
                        Keyboard.Reset();
                    }
                    else if (Keyboard.IsKeyDown(KeyCode.Insert))
                    {
                        objects[spritesKeys[currentSprite]].sceneNode.Position += new Vector3Df(0, 0, 1);
                        Keyboard.Reset();
                    }
                    else if (Keyboard.IsKeyDown(KeyCode.Delete))
                    {
                        objects[spritesKeys[currentSprite]].sceneNode.Position += new Vector3Df(0, 0, -1);
                        Keyboard.Reset();
                    }
                    else if (Keyboard.IsKeyDown(KeyCode.KeyQ))
                    {
                        objects[spritesKeys[currentSprite]].sceneNode.Position += new Vector3Df(0, 1, 0);
                        Keyboard.Reset();
                    }
                    else if (Keyboard.IsKeyDown(KeyCode.Tab))
                    {
                        objects[spritesKeys[currentSprite]].sceneNode.Position += new Vector3Df(0, -1, 0);
                        Keyboard.Reset();
                    }
                }
            }
            else
            {
                if (player != null)
                    player.colActive = true;
            }
        }

        /// <summary>
        /// Draws the scene.
        /// </summary>
        public virtual void Draw()
        {
            // Layers are drawn back to front: First plugins, then the background image,
            // AfterBackground plugins, the 3D scene, AfterObjects plugins, the foreground image,
            // nine-patch rects, menus, sprites, texts, the pointer, AfterUI plugins, the fader,
            // and finally AfterFader plugins.
            Engine.device.VideoDriver.BeginScene();

            foreach (ICustomPlugin plugin in plugins.Values)
                if (plugin.GetDrawOrder() == PluginDrawOrder.First)
                    plugin.OnDraw();
            
            if (back != null)
                Engine.device.VideoDriver.Draw2DImage(back, new Vector2Di(0, 0));

            foreach (ICustomPlugin plugin in plugins.Values)
                if (plugin.GetDrawOrder() == PluginDrawOrder.AfterBackground)
                    plugin.OnDraw();
            
            Engine.device.SceneManager.DrawAll();

            foreach (ICustomPlugin plugin in plugins.Values)
                if (plugin.GetDrawOrder() == PluginDrawOrder.AfterObjects)
                    plugin.OnDraw();

            if (foreground != null)
                Engine.device.VideoDriver.Draw2DImage(foreground, new Vector2Di());

            foreach (Recti rect in rects.Values)
                Utility.DrawNinePatch(rect);
            
            foreach (Menu menu in menus.Values)
            {
                menu.Draw();
            }

            foreach (UISprite s in sprites.Values)
                s.Draw();

            foreach (UIText t in texts.Values)
                t.Draw();

            if (pointer != null)
                pointer.Draw();

            foreach (ICustomPlugin plugin in plugins.Values)
                if (plugin.GetDrawOrder() == PluginDrawOrder.AfterUI)
                    plugin.OnDraw();

            // The fader covers the whole viewport above the UI. Raising the alpha of faderColor
            // darkens everything except AfterFader plugins.
            Engine.device.VideoDriver.Draw2DRectangle(Engine.device.VideoDriver.ViewPort, faderColor);

            foreach (ICustomPlugin plugin in plugins.Values)
                if (plugin.GetDrawOrder() == PluginDrawOrder.AfterFader)
                    plugin.OnDraw();

            Engine.device.VideoDriver.EndScene();

        }
    }





}
