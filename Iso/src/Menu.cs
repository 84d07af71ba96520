/*
 * Keeps a list of options that responds to keyboard and mouse. Load lays out the rows and renders
 * them to textures, Draw shows them, and Delete frees them; because Draw iterates the texture
 * list, it shows nothing before Load. Load subscribes device_OnEvent to the device, so input
 * reaches the menu only between Load and Delete, and the active flag gates it further. Up and Down
 * move the selection, Return or a left click raises OnSelect, and hovering over a row selects it.
 * A click sound plays whenever the selection changes.
 */
using System;
using System.Collections.Generic;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using System.Drawing;

namespace Iso
{
    /// <summary>
    /// Vertical list of text options. Each option is rendered twice, as texturesON in
    /// selectedBrush for the selected entry and as texturesOFF in unselectedBrush for the others,
    /// so switching the highlight needs no new rendering.
    /// </summary>
    public class Menu
    {
        public event EventHandler OnSelect;

        public List<string> texts;
        public List<Texture> texturesON;
        public List<Texture> texturesOFF;
        public List<Recti> rects;
        public int selectedIndex;

        private Font font;
        private Brush selectedBrush, unselectedBrush;
        private Vector2Di position;
        private int xSize, ySize, spacing;

        public bool active;
        /// <summary>
        /// Set on a key press and cleared on any key release, so auto-repeated key-down events for
        /// a held key move the selection only once.
        /// </summary>
        private bool pressed = false;
        /// <summary>
        /// Index the click sound last played for, so the sound plays only when the selection
        /// actually changes.
        /// </summary>
        private int lastIndex = 0;

        public Menu(Font font, Brush selectedBrush, Brush unselectedBrush, Vector2Di position, int xSize, int ySize, int spacing, string[] options)
        {
            texts = new List<string>(options);
            texturesON = new List<Texture>();
            texturesOFF = new List<Texture>();
            rects = new List<Recti>();
            selectedIndex = 0;

            this.font = font; this.selectedBrush = selectedBrush; this.unselectedBrush = unselectedBrush; this.position = position;
            this.xSize = xSize; this.ySize = ySize; this.spacing = spacing;
        }

        public void Draw()
        {
            for (int i = 0; i < texturesON.Count; i++)
            {
                if (i == selectedIndex)
                    Engine.device.VideoDriver.Draw2DImage(texturesON[i], rects[i], new Recti(0, 0, xSize, ySize), (Recti)null, (List<IrrlichtLime.Video.Color>)null, true);
                else
                    Engine.device.VideoDriver.Draw2DImage(texturesOFF[i], rects[i], new Recti(0, 0, xSize, ySize), (Recti)null, (List<IrrlichtLime.Video.Color>)null, true);
            }
        }

        public void Load()
        {
            for (int i = 0; i < texts.Count; i++)
            {
                // Row i starts i times ySize plus spacing below position: with position (100, 50),
                // ySize 40 and spacing 10, row 1 spans y 100 to 140.
                rects.Add(new Recti(position.X, position.Y + spacing * i + ySize * i, position.X + xSize, position.Y + spacing * i + ySize * (i + 1)));
                texturesON.Add(Utility.RenderText(texts[i], rects[i].Width, rects[i].Height, font, selectedBrush, System.Drawing.StringAlignment.Near));
                texturesOFF.Add(Utility.RenderText(texts[i], rects[i].Width, rects[i].Height, font, unselectedBrush, System.Drawing.StringAlignment.Near));
            }

            active = true;
            Engine.device.OnEvent += device_OnEvent;
        }

        private bool device_OnEvent(Event evnt)
        {
            if (active && evnt.Type == EventType.Key && evnt.Key.PressedDown && !pressed)
            {
                // Clamping stops at the first and last row instead of wrapping around; Return
                // raises OnSelect, with its sound, only when a handler is attached.
                if (evnt.Key.Key == KeyCode.Up) selectedIndex = Utility.Clamp(selectedIndex - 1, 0, texturesON.Count - 1);
                else if (evnt.Key.Key == KeyCode.Down) selectedIndex = Utility.Clamp(selectedIndex + 1, 0, texturesON.Count - 1);
                else if (evnt.Key.Key == KeyCode.Return) if (OnSelect != null) { Engine.soundEngine.Play2D("data\\sounds\\click2.wav"); OnSelect(this, new EventArgs()); }

                if (lastIndex != selectedIndex) { Engine.soundEngine.Play2D("data\\sounds\\click.wav"); lastIndex = selectedIndex; }

                pressed = true;
            }
            else if (active && evnt.Type == EventType.Key && !evnt.Key.PressedDown)
                pressed = false;
            else if (active && evnt.Type == EventType.Mouse)
                for (int i = 0; i < rects.Count; i++)
                    if (rects[i].IsPointInside(new Vector2Di(evnt.Mouse.X, evnt.Mouse.Y)))
                    {
                        // A left click raises OnSelect without changing selectedIndex, so the
                        // selection it reports is the row last hovered; any other mouse event over
                        // a row selects that row.
                        if (evnt.Mouse.Type == MouseEventType.LeftDown) { Engine.soundEngine.Play2D("data\\sounds\\click2.wav"); if (OnSelect != null) OnSelect(this, new EventArgs()); }
                        else { selectedIndex = i; if (lastIndex != selectedIndex) { Engine.soundEngine.Play2D("data\\sounds\\click.wav"); lastIndex = selectedIndex; } }
                    }

            // Returning false leaves the event unhandled, so other device handlers still receive
            // it.
            return false;
        }

        /// <summary>
        /// Frees both texture sets and the rects and detaches the input handler, so a later Load
        /// builds the rows afresh from texts.
        /// </summary>
        public void Delete()
        {
            for (int i = 0; i < texturesON.Count; i++) Engine.device.VideoDriver.RemoveTexture(texturesON[i]);
            texturesON.Clear();

            for (int i = 0; i < texturesOFF.Count; i++) Engine.device.VideoDriver.RemoveTexture(texturesOFF[i]);
            texturesOFF.Clear();
            rects.Clear();

            active = false;
            Engine.device.OnEvent -= device_OnEvent;
        }
    }
}
