/*
 * Vertical text menu. Load renders each option into a highlighted and a plain texture, lays out
 * one rectangle per option and hooks the device event handler. Draw blits the highlighted or plain
 * texture for each row. The handler moves selectedIndex with the Up/Down keys or mouse hover, and
 * raises OnSelect on Return or a left click. Delete frees the textures and unhooks the handler.
 * The lists share indices with selectedIndex and are filled only by Load, so Load must run before
 * Draw or any input can have an effect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using IrrlichtLime.Scene;
using Iso.Common;

namespace Iso.Core
{
    public class Menu
    {
        /// <summary>
        /// Parallel lists indexed by option: texts is set at construction, and the other three are
        /// filled by Load and emptied by Delete.
        /// </summary>
        public List<string> texts;
        public List<Texture> texturesON;
        public List<Texture> texturesOFF;
        public List<Recti> rects;
        public int selectedIndex;

        public event EventHandler OnSelect;

        Font font;
        Brush selectedBrush;
        Brush unselectedBrush;
        Vector2Di position;
        int xSize;
        int ySize;
        int spacing;
        /// <summary>
        /// Gates the event handler; Load sets it and Delete clears it.
        /// </summary>
        public bool active;
        /// <summary>
        /// Set on a key press and cleared on any key release, so auto-repeat from a held key moves
        /// the selection only once.
        /// </summary>
        bool pressed;
        /// <summary>
        /// Previous selection, compared after input to decide whether to play the move sound.
        /// </summary>
        int lastIndex;

        public Menu(Font font, Brush selectedBrush, Brush unselectedBrush, Vector2Di position, int xSize, int ySize, int spacing, string[] options)
        {
            texts = new List<string>(options);
            texturesON = new List<Texture>();
            texturesOFF = new List<Texture>();
            rects = new List<Recti>();
            this.font = font;
            this.selectedBrush = selectedBrush;
            this.unselectedBrush = unselectedBrush;
            this.position = position;
            this.xSize = xSize;  
            this.ySize = ySize;
            this.spacing = spacing;
            selectedIndex = 0;
            lastIndex = 0;
            pressed = false;          
        }

        public void Draw()
        {
            // Loops over texturesON, so nothing is drawn before Load or after Delete. The source
            // rect takes the top-left xSize by ySize area of each texture.
            for (int a = 0; a < texturesON.Count; a++)
            {
                if (a == selectedIndex)
                    Engine.device.VideoDriver.Draw2DImage(texturesON[a], rects[a], new Recti(0, 0, xSize, ySize), null, (List<IrrlichtLime.Video.Color>)null, true);
                else
                    Engine.device.VideoDriver.Draw2DImage(texturesOFF[a], rects[a], new Recti(0, 0, xSize, ySize), null, (List<IrrlichtLime.Video.Color>)null, true);
            }
        }

        public void Load()
        {
            for (int a = 0; a < texts.Count; a++)
            {
                // Row a starts a*(ySize+spacing) below position and is ySize tall. For example,
                // position (100,50) with ySize 40 and spacing 10 puts row 1 from y 100 to y 140.
                rects.Add(new Recti(position.X, position.Y + spacing * a + ySize * a, position.X + xSize, position.Y + spacing * a + ySize * (a + 1)));
                texturesON.Add(Utility.RenderText(texts[a], rects[a].Width, rects[a].Height, font, selectedBrush, StringAlignment.Near));
                texturesOFF.Add(Utility.RenderText(texts[a], rects[a].Width, rects[a].Height, font, unselectedBrush, StringAlignment.Near));
            }
            active = true;
            Engine.device.OnEvent += new IrrlichtDevice.EventHandler(device_OnEvent);
        }

        bool device_OnEvent(Event evnt)
        {
            if (active)
            {
                if (evnt.Type == EventType.Key && evnt.Key.PressedDown && !pressed)
                {
                    // Clamping stops at the ends without wrapping. Up at index 0 gives -1, which
                    // clamps back to 0, so lastIndex is unchanged and no sound plays.
                    if (evnt.Key.Key == IrrlichtLime.KeyCode.Up)
                        selectedIndex = Utility.Clamp<int>(selectedIndex - 1, 0, texturesON.Count - 1);
                    else if (evnt.Key.Key == IrrlichtLime.KeyCode.Down)
                        selectedIndex = Utility.Clamp<int>(selectedIndex + 1, 0, texturesON.Count - 1);
                    else if (evnt.Key.Key == IrrlichtLime.KeyCode.Return)
                        if (OnSelect != null)
                        {
                            Engine.soundEngine.Play2D(Engine.baseData + "sounds\\click2.wav");
                            OnSelect(this, new EventArgs());
                        }
                    if (lastIndex != selectedIndex)
                    {
                        Engine.soundEngine.Play2D(Engine.baseData + "sounds\\click.wav");
                        lastIndex = selectedIndex;
                    }
                    pressed = true;
                }
                else if (evnt.Type == EventType.Key && !evnt.Key.PressedDown)
                {
                    pressed = false;
                }
                else if (active && evnt.Type == EventType.Mouse)
                {
                    // Every rect under the cursor is tested. A left press fires OnSelect without
                    // setting selectedIndex, so the handler sees the index last set by hovering or
                    // keys. Any other mouse event over a row selects that row.
                    for (int a = 0; a < rects.Count; a++)
                        if (rects[a].IsPointInside(new Vector2Di(evnt.Mouse.X, evnt.Mouse.Y)))
                            if (evnt.Mouse.Type == MouseEventType.LeftDown)
                            {
                                Engine.soundEngine.Play2D(Engine.baseData + "sounds\\click2.wav");
                                if (OnSelect != null)
                                    OnSelect(this, new EventArgs());
                            }
                            else
                            {
                                selectedIndex = a;
                                if (lastIndex != selectedIndex)
                                {
                                    Engine.soundEngine.Play2D(Engine.baseData + "sounds\\click.wav");
                                    lastIndex = selectedIndex;
                                }
                            }
                }
            }
            // Returning false leaves the event unconsumed, so other handlers still receive it.
            return false;
        }

        public void Delete()
        {
            for (int a = 0; a < texturesON.Count; a++)
                Engine.device.VideoDriver.RemoveTexture(texturesON[a]);
            texturesON.Clear();
            for (int a = 0; a < texturesOFF.Count; a++)
                Engine.device.VideoDriver.RemoveTexture(texturesOFF[a]);
            texturesOFF.Clear();
            rects.Clear();
            active = false;
            // Removing a newly built delegate works because delegates bound to the same method and
            // instance compare equal.
            Engine.device.OnEvent -= new IrrlichtDevice.EventHandler(device_OnEvent);
        }
    }
}
