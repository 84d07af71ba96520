/*
 * Moves a keyboard-controlled character across the current scene and picks its walking or standing
 * animation. Update first applies any animation queued through Animate, then, while playerControl
 * is set, reads the arrow keys as one of eight directions relative to orientation. It probes a
 * point offset from the sprite against the scene's collision polygons and moves the sprite only if
 * Collision allows that point. Every branch ends in updAnim, which queues a walk or stand
 * animation for the current facing. That queued name is applied on a later Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IrrlichtLime.Core;
using LuaInterface;

namespace Iso
{
    public class FieldPlayer
    {
        public AnimatedSprite sprite;
        public float speed;
        /// <summary>
        /// Base angle in degrees that every key direction is added to: Up moves along orientation
        /// itself, Right along orientation + 90, Down along + 180 and Left along + 270.
        /// </summary>
        public float orientation;
        public bool playerControl;
        /// <summary>
        /// Facing used only by updAnim to choose the animation name; it is recomputed from the
        /// movement angle whenever a direction key is held.
        /// </summary>
        public PlayerAnimRot rotation;
        /// <summary>
        /// X and Z shift the point sent to Collision, so the test is made ahead of the sprite's
        /// position rather than at it; Y is the height the sprite is placed at after each allowed
        /// move.
        /// </summary>
        public Vector3Df offset;

        /// <summary>
        /// Per-frame displacement; each direction branch resets both to zero before computing them.
        /// </summary>
        private float tempPosX;
        private float tempPosZ;

        private String lastAnimName;
        private String nextAnimName;

        /// <summary>
        /// When false, Collision lets every point through, which turns off polygon blocking.
        /// </summary>
        public bool colActive = true;

        public FieldPlayer(AnimatedSprite sprite, float speed, Vector3Df offset, float orientation = 0f)
        {
            this.sprite = sprite;
            this.speed = speed;
            this.orientation = orientation;

            this.rotation = PlayerAnimRot.S;

            // Starts false, so Update only plays animations until something outside this class
            // hands over control.
            this.playerControl = false;

            // lastAnimName starts empty even though the sprite is already playing "NS". An empty
            // name ends in neither "W" nor "S", so the first queued animation waits for the
            // sprite's isFinished.
            lastAnimName = "";
            nextAnimName = "";

            this.offset = offset;

            sprite.SetAnimation("NS");
        }

        public void Update()
        {
            sprite.Update();

            // The queued name replaces the current one as soon as the current one is a walk or
            // stand animation, whose names end in "W" or "S"; any other animation must report
            // finished first. The inequality stops a name that updAnim re-queues every frame from
            // restarting the running animation.
            if (lastAnimName != nextAnimName && nextAnimName != "" && (sprite.isFinished || lastAnimName.EndsWith("W") || lastAnimName.EndsWith("S")))
            {
                lastAnimName = nextAnimName;
                nextAnimName = "";

                sprite.SetAnimation(lastAnimName);
            }

            //Logic
            if (playerControl) 
            { 
                Vector3Df temp;

                // Diagonal combinations are tested before the single keys, so Left+Up wins over Up
                // alone; only the first matching branch runs each frame.
                if (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Left) && (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Up)))
                {
                    // The facing uses orientation + 315 while the movement below uses orientation
                    // - 45. Sine and cosine repeat every 360 degrees, so both describe the same
                    // direction.
                    rotation = Utility.GetRotation((orientation + 315f));

                    tempPosX = 0f;
                    tempPosZ = 0f;

                    // Step length is Engine.delta * speed split by sine into X and cosine into Z.
                    // For example, with orientation 0, speed 10 and delta 0.016, Up gives X 0 and
                    // Z 0.16, and Right (90 degrees) gives X 0.16 and Z about 0.
                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation - 45f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation - 45f)) * Engine.delta * speed;

                    // The probe subtracts offset.X for leftward directions and adds it for
                    // rightward ones. It always subtracts offset.Z. It does not move the sprite.
                    temp = sprite.sceneNode.Position + new Vector3Df(tempPosX - offset.X, 0, tempPosZ - offset.Z);

                    if (Collision(temp))
                    {
                        // Only the step is added, not the offset used for the probe, and Y is
                        // forced to offset.Y rather than kept.
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                    {
                        updAnim(false);
                    }
                }
                else if (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Right) && (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Up)))
                {
                    rotation = Utility.GetRotation((orientation + 45f));

                    tempPosX = 0f;
                    tempPosZ = 0f;

                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 45f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 45f)) * Engine.delta * speed;

                    temp = sprite.sceneNode.Position + new Vector3Df(tempPosX + offset.X, 0, tempPosZ - offset.Z);

                    if (Collision(temp))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                    {
                        updAnim(false);
                    }
                }
                else if (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Left) && (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Down)))
                {
                    rotation = Utility.GetRotation((orientation + 225f));

                    tempPosX = 0f;
                    tempPosZ = 0f;

                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 225f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 225f)) * Engine.delta * speed;

                    temp = sprite.sceneNode.Position + new Vector3Df(tempPosX - offset.X, 0, tempPosZ - offset.Z);

                    if (Collision(temp))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                    {
                        updAnim(false);
                    }
                }
                else if (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Right) && (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Down)))
                {
                    rotation = Utility.GetRotation((orientation + 135f));

                    tempPosX = 0f;
                    tempPosZ = 0f;

                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 135f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 135f)) * Engine.delta * speed;

                    temp = sprite.sceneNode.Position + new Vector3Df(tempPosX + offset.X, 0, tempPosZ - offset.Z);

                    if (Collision(temp))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                    {
                        updAnim(false);
                    }
                }
                else if (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Up))
                {
                    rotation = Utility.GetRotation((orientation));

                    tempPosX = 0f;
                    tempPosZ = 0f;

                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation)) * Engine.delta * speed;

                    // Straight up and down leave X unshifted, since neither side is leading.
                    temp = sprite.sceneNode.Position + new Vector3Df(tempPosX, 0, tempPosZ - offset.Z);

                    if (Collision(temp))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                    {
                        updAnim(false);
                    }
                }
                else if (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Left))
                {
                    rotation = Utility.GetRotation((orientation + 270f));

                    tempPosX = 0f;
                    tempPosZ = 0f;

                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 270f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 270f)) * Engine.delta * speed;

                    temp = sprite.sceneNode.Position + new Vector3Df(tempPosX - offset.X, 0, tempPosZ - offset.Z);

                    if (Collision(temp))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                    {
                        updAnim(false);
                    }
                }
                else if (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Right))
                {
                    rotation = Utility.GetRotation((orientation + 90f));

                    tempPosX = 0f;
                    tempPosZ = 0f;

                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 90f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 90f)) * Engine.delta * speed;

                    temp = sprite.sceneNode.Position + new Vector3Df(tempPosX + offset.X, 0, tempPosZ - offset.Z);

                    if (Collision(temp))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                    {
                        updAnim(false);
                    }
                }
                else if (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Down))
                {
                    rotation = Utility.GetRotation((orientation + 180f));

                    tempPosX = 0f;
                    tempPosZ = 0f;

                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 180f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 180f)) * Engine.delta * speed;

                    temp = sprite.sceneNode.Position + new Vector3Df(tempPosX, 0, tempPosZ - offset.Z);

                    if (Collision(temp))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                    {
                        updAnim(false);
                    }
                }
                else
                    updAnim(false);
            
            }
        }

        /// <summary>
        /// Turns the current facing into an animation name: the direction letters followed by "W"
        /// when walk is true or "S" when it is false. The name is only queued through Animate.
        /// Because "SW" means south walking here, southwest uses "SWW" and "SWS".
        /// </summary>
        private void updAnim(bool walk)
        {
            if (walk)
            {
                if (rotation == PlayerAnimRot.SE)
                    Animate("SEW");
                else if (rotation == PlayerAnimRot.NE)
                    Animate("NEW");
                else if (rotation == PlayerAnimRot.SW)
                    Animate("SWW");
                else if (rotation == PlayerAnimRot.NW)
                    Animate("NWW");
                else if (rotation == PlayerAnimRot.S)
                    Animate("SW");
                else if (rotation == PlayerAnimRot.N)
                    Animate("NW");
                else if (rotation == PlayerAnimRot.W)
                    Animate("WW");
                else if (rotation == PlayerAnimRot.E)
                    Animate("EW");
            }
            else
            {
                // Reached when no key is held or when Collision blocked the step, so a blocked
                // character shows the standing pose for its new facing.
                if (rotation == PlayerAnimRot.SE)
                    Animate("SES");
                else if (rotation == PlayerAnimRot.NE)
                    Animate("NES");
                else if (rotation == PlayerAnimRot.SW)
                    Animate("SWS");
                else if (rotation == PlayerAnimRot.NW)
                    Animate("NWS");
                else if (rotation == PlayerAnimRot.S)
                    Animate("SS");
                else if (rotation == PlayerAnimRot.N)
                    Animate("NS");
                else if (rotation == PlayerAnimRot.W)
                    Animate("WS");
                else if (rotation == PlayerAnimRot.E)
                    Animate("ES");
            }
        }

        /// <summary>
        /// Only records the name; Update switches the sprite to it once the condition there allows.
        /// </summary>
        public void Animate(String animName)
        {
            nextAnimName = animName;
        }

        public void Remove()
        {
            sprite.Remove();
        }

        /// <summary>
        /// Returns true when the character may stand at pos, tested on its X and Z only. With
        /// colActive set, that means the point lies inside the scene's collisions polygon and
        /// outside its collisionsInverse polygon. With colActive cleared, every path returns true.
        /// </summary>
        public bool Collision(Vector3Df pos)
        {
            // Points inside the inverse polygon are blocked, which lets that polygon mark holes
            // inside the walkable area.
            if (Utility.PointInPolygon(((Scene)Engine.currentScene).collisionsInverse.ToArray(), new Vector2Df(pos.X, pos.Z)))
                return !colActive;

            // Points outside the walkable polygon are blocked.
            if (!Utility.PointInPolygon(((Scene)Engine.currentScene).collisions.ToArray(), new Vector2Df(pos.X, pos.Z)))
                return !colActive;

            return true;
        }
    }
}
