/*
 * Renders a string once, at construction, into a texture of the given size using a solid brush of
 * the given colour. Draw blits the whole texture at position with alpha, and Delete frees the
 * texture, after which Draw must not be called.
 */
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using System.Drawing;

namespace Iso
{
    public class UIText
    {
        public Texture texture;
        public Vector2Di position;

        public UIText(string text, Font font, System.Drawing.Color color, Vector2Di position, Dimension2Di size)
        {
            // The brush is disposed right after rendering because the text is already baked into
            // the texture.
            using (SolidBrush brush = new SolidBrush(color))
                texture = Utility.RenderText(text, size.Width, size.Height, font, brush, System.Drawing.StringAlignment.Near);
            this.position = position;
        }

        public void Draw()
        {
            Engine.device.VideoDriver.Draw2DImage(texture, position, new Recti(0, 0, texture.Size.Width, texture.Size.Height), null, IrrlichtLime.Video.Color.OpaqueWhite, true);
        }

        public void Delete()
        {
            Engine.device.VideoDriver.RemoveTexture(texture);
        }
    }
}
