/*
 * Draws a sprite that follows the cursor. Each Draw reads the cursor position and sets the
 * sprite's rectangle to width by height, with its top-left corner at the cursor.
 */
using System.Collections.Generic;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using IrrlichtLime.Scene;
using Iso.Common;

namespace Iso.Core
{
    public class MousePointer
    {
        public AnimatedSprite2D sprite;

        public int width;
        public int height;

        public MousePointer(string spriteName, int width, int height)
        {
            // This initial rect is overwritten on every Draw.
            sprite = new AnimatedSprite2D(spriteName, new Recti(0,0,1,1));
            this.width = width;
            this.height = height;
        }

        public void Draw()
        {
            Vector2Di pos = Engine.device.CursorControl.Position;
            sprite.rect = new Recti(pos.X, pos.Y, pos.X + width, pos.Y + height);
            sprite.Draw();
        }

        public void Delete()
        {
            sprite.Remove();
        }
    }
}
