/*
 * Wraps an AnimatedSprite2D placed at dest; Draw and Delete pass straight through to the sprite.
 */
using IrrlichtLime.Core;
using System.Collections.Generic;
using IrrlichtLime.Video;

namespace Iso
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
}
