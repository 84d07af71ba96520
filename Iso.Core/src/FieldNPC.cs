/*
 * Ties an AnimatedSprite to Lua. Each Update advances the sprite and switches to an animation
 * queued by Animate once the current one reports isFinished. It then calls the Lua update function
 * with the sprite, and calls the Lua action function when Return is pressed near the sprite. An
 * empty function name disables that hook.
 */
using IrrlichtLime.Core;
using Iso.Common;

namespace Iso.Core
{
	public class FieldNPC
	{
		public AnimatedSprite sprite;
        public string updateFunction;
        public string actionButtonFunction;
        string lastAnimName;
        /// <summary>
        /// Queued by Animate; null at start and reset to "" once applied.
        /// </summary>
        string nextAnimName;

        bool buttonPressed = false;

        public float distanceTrigger = 7f;

		public FieldNPC(AnimatedSprite sprite, string updateFunction, string actionButtonFunction)
		{
			this.sprite = sprite;
            this.updateFunction = updateFunction;
            this.actionButtonFunction = actionButtonFunction;
			
			// The sheet's .txt file must define "NS", or SetAnimation throws.
			sprite.SetAnimation("NS");
		}

		public void Update(Vector3Df pos)
		{
            sprite.Update();

            // A queued animation waits for the current one to finish; the inequality skips a name
            // that is already the last applied.
            if (sprite.isFinished && lastAnimName != nextAnimName && nextAnimName != "")
            {
                lastAnimName = nextAnimName;
                nextAnimName = "";
                sprite.SetAnimation(lastAnimName);
            }

            if(updateFunction != "")
                Engine.lua.GetFunction(updateFunction).Call(sprite);

            if(actionButtonFunction != "")
            {
                Vector3Df spritePos = sprite.sceneNode.Position;
                if (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Return))
                {
                    // The zone is a cube reaching distanceTrigger along each axis, with exclusive
                    // bounds: at the default 7, an offset of 6.9 triggers and 7 does not.
                    if (pos.X < spritePos.X + distanceTrigger && pos.X > spritePos.X - distanceTrigger && pos.Y < spritePos.Y + distanceTrigger && pos.Y > spritePos.Y - distanceTrigger && pos.Z < spritePos.Z + distanceTrigger && pos.Z > spritePos.Z - distanceTrigger)
                    {
                        if(!buttonPressed)
                        {
                            Engine.lua.GetFunction(actionButtonFunction).Call(sprite);
                        }
                    }
                    // Set even when out of range, so the action fires only on the frame Return
                    // goes down inside the zone, not while it is held or when walking in with it
                    // held.
                    buttonPressed = true;
                }
                else
                    buttonPressed = false;
            }
		}

		public void Animate(string animName)
		{
            nextAnimName = animName;
		}

		public void Remove()
		{
			sprite.Remove();
		}
	}
}
