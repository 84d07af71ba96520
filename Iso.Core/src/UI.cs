/*
 * Two screen overlay helpers. UISprite wraps an animated sprite placed at a fixed rectangle, and
 * UIText renders a string once into a texture and draws it at a fixed position. Each one's Delete
 * releases its sprite or texture.
 */
using System.Collections.Generic;
using System.Drawing;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using IrrlichtLime.Scene;
using Iso.Common;

namespace Iso.Core
{
    public class UISprite
    {
        public AnimatedSprite2D sprite;

        public Recti dest;
        public Recti source;

        public UISprite(string name, Recti dest)
        {
            sprite = new AnimatedSprite2D(name, dest);
            this.dest = dest;
        }

        public void Draw()
        {
            sprite.Draw();
        }

        public void Delete()
        {
            sprite.Remove();
        }
    }

    public class UIText
    {
        public Texture texture;
        public Vector2Di position;

        public UIText(string text, Font font, System.Drawing.Color color, Vector2Di position, Dimension2Di size)
        {
            // The brush is needed only while rendering, so it is disposed as soon as the texture
            // is made.
            using (SolidBrush brush = new SolidBrush(color))
                texture = Utility.RenderText(text, size.Width, size.Height, font, brush, StringAlignment.Near);
            this.position = position;
        }

        public void Draw()
        {
            // Draws the whole texture with alpha, using the texture's own size as the source rect.
            Engine.device.VideoDriver.Draw2DImage(texture, position, new Recti(0,0,texture.Size.Width, texture.Size.Height), null, IrrlichtLime.Video.Color.OpaqueWhite, true);
        }

        public void Delete()
        {
            Engine.device.VideoDriver.RemoveTexture(texture);
        }
    }
}
