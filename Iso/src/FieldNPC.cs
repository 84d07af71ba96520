/*
 * Drives a scripted non-player character each frame. Each Update advances the sprite, and once the
 * current animation reports finished it applies any animation that Animate queued. It then runs
 * the named Lua update function with the sprite, and fires the named Lua action function when
 * Return is pressed while the given position is near the sprite. Animate only queues a name, so
 * Update must keep being called for the change to show.
 */
using System;
using System.Collections.Generic;
using IrrlichtLime.Core;
using LuaInterface;

namespace Iso
{
    public class FieldNPC
    {
        public AnimatedSprite sprite;

        public String updateFunction;
        public String actionButtonFunction;

        private String lastAnimName;
        private String nextAnimName;

        private bool buttonPressed = false;

        /// <summary>
        /// Half-width of the open box around the sprite in which Return fires the action. With the
        /// default 7, a sprite at X 10 reacts to positions with X strictly between 3 and 17, and
        /// likewise on Y and Z.
        /// </summary>
        public float distanceTrigger = 7f;

        public FieldNPC(AnimatedSprite sprite, String updateFunction, String actionButtonFunction)
        {
            this.sprite = sprite;
            this.updateFunction = updateFunction;
            this.actionButtonFunction = actionButtonFunction;

            sprite.SetAnimation("NS");
        }

        public void Update(Vector3Df pos)
        {
            sprite.Update();

            if (sprite.isFinished && lastAnimName != nextAnimName && nextAnimName != "")
            {
                lastAnimName = nextAnimName;
                nextAnimName = "";

                sprite.SetAnimation(lastAnimName);
            }

            if (updateFunction != "")
            {
                LuaFunction update = Engine.lua.GetFunction(updateFunction);
                update.Call(sprite);
            }

            if (actionButtonFunction != "")
            {
                Vector3Df spritePos = sprite.sceneNode.Position;

                if (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Return))
                {
                    if (pos.X < spritePos.X + distanceTrigger && pos.X > spritePos.X - distanceTrigger && pos.Y < spritePos.Y + distanceTrigger && pos.Y > spritePos.Y - distanceTrigger && pos.Z < spritePos.Z + distanceTrigger && pos.Z > spritePos.Z - distanceTrigger && buttonPressed == false)
                    {
                        LuaFunction function = Engine.lua.GetFunction(actionButtonFunction);
                        function.Call(sprite);
                    }

                    // Set even when the position is out of range, so a held key fires the action
                    // at most once and must be released before it can fire again.
                    buttonPressed = true;
                }
                else
                    buttonPressed = false;
            }
        }

        public void Animate(String animName)
        {
            nextAnimName = animName;
        }

        public void Remove()
        {
            sprite.Remove();
        }
    }
}
