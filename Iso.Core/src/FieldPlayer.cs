/*
 * Runs the player each frame: Update advances the sprite, swaps in any animation queued through
 * Animate, and, only while playerControl is set, turns the arrow keys into one of eight headings
 * measured from orientation. For that heading it computes a step scaled by Engine.delta and speed,
 * shifts a test point by offset, and asks Collision whether the point is allowed against the
 * current scene's polygons. An allowed step moves the scene node and queues a walk animation
 * through updAnim; a blocked one queues a stand animation. Animate only records a name, and the
 * next Update applies it, so the two share lastAnimName and nextAnimName.
 */
using System;
using IrrlichtLime.Core;
using IrrlichtLime;
using Iso.Common;

namespace Iso.Core
{
	/// <summary>
	/// Player character moved by arrow keys relative to orientation, blocked by collision polygons,
	/// with walk or stand animations for eight directions.
	/// </summary>
	public class FieldPlayer
	{
		public AnimatedSprite sprite;
		/// <summary>
		/// Distance per unit of Engine.delta; the step length is speed times delta, so with speed
		/// 10 and delta 0.016 each frame moves 0.16.
		/// </summary>
		public float speed;
		/// <summary>
		/// Degrees added to each key's heading before the sine and cosine, so it rotates the whole
		/// control scheme; 0 makes Up move along +Z.
		/// </summary>
		public float orientation;
		/// <summary>
		/// While false, Update still advances the sprite and applies queued animations but reads no
		/// keys and queues nothing itself.
		/// </summary>
		public bool playerControl;
		/// <summary>
		/// Last facing chosen from the keys; it survives frames without input so updAnim can pick
		/// the matching stand animation.
		/// </summary>
		public PlayerAnimRot rotation;
		/// <summary>
		/// X and Z shift the collision test point toward the side being moved to; Y is the height
		/// written back on every accepted move.
		/// </summary>
		public Vector3Df offset;

        /// <summary>
        /// When false, Collision returns true for any point, so the player passes through all
        /// polygons.
        /// </summary>
        public bool colActive = true;

		/// <summary>
		/// Per-frame step, set from scratch in whichever key branch runs.
		/// </summary>
		float tempPosX;
		float tempPosZ;

        /// <summary>
        /// Starts empty, and an empty name ends with neither W nor S, so the first queued animation
        /// waits for the sprite to report isFinished.
        /// </summary>
        string lastAnimName;
        string nextAnimName;

		 /// <summary>
		 /// The constructor sets the sprite's animation directly instead of queueing it, so
		 /// lastAnimName does not record it.
		 /// </summary>
		 public FieldPlayer(AnimatedSprite sprite, float speed, Vector3Df offset, float orientation = 0f)
		{
			this.sprite = sprite;
			this.speed = speed;
			this.orientation = orientation;
            rotation = PlayerAnimRot.S;
            playerControl = false;
            lastAnimName = "";
            nextAnimName = "";
            this.offset = offset;
			
			sprite.SetAnimation("NS");
		}

		public void Update()
		{
            // Advancing the sprite first lets the isFinished test below see this frame's state.
            sprite.Update();

            // Walk ("W") and stand ("S") animations may be replaced at once; others wait until the
            // sprite reports isFinished.
            if (lastAnimName != nextAnimName && nextAnimName != "" && (sprite.isFinished || lastAnimName.EndsWith("W") || lastAnimName.EndsWith("S")))
            {
                lastAnimName = nextAnimName;
                nextAnimName = "";
                sprite.SetAnimation(lastAnimName);
            }

            if (playerControl)
            {
                Vector3Df pos;

                // Diagonal pairs are tested before single keys, so holding Up and Left takes this
                // branch and never the plain Up one; with Left, Right and Up all held, this first
                // branch wins.
                if (Keyboard.IsKeyDown(KeyCode.Left) && Keyboard.IsKeyDown(KeyCode.Up))
                {
                    rotation = Utility.GetRotation(orientation + 315f);

                    // Resetting before adding makes the += an assignment of this frame's step
                    // only.
                    tempPosX = 0f;
                    tempPosZ = 0f;
                    // Movement is time-scaled by Engine.delta. Up-left uses orientation - 45, the
                    // same heading as the +315 used for rotation.
                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation - 45f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation - 45f)) * Engine.delta * speed;

                    // The collision test point is shifted by offset so the player's edge, not its
                    // center, is tested; the shift sign differs per direction.
                    pos = sprite.sceneNode.Position + new Vector3Df(tempPosX - offset.X, 0f, tempPosZ - offset.Z);

                    // A blocked step leaves the position untouched but rotation has already
                    // turned, so the player faces the wall in the stand animation.
                    if (Collision(pos))
                    {
                        // Y is reset to offset.Y on each move, pinning the player to that height.
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                        updAnim(false);
                }
                else if (Keyboard.IsKeyDown(KeyCode.Right) && Keyboard.IsKeyDown(KeyCode.Up))
                {
                    // Worked heading: orientation 0 gives 45 degrees here, so with speed 10 and
                    // delta 0.016 both tempPosX and tempPosZ come to about 0.16 × 0.7071 = 0.113.
                    rotation = Utility.GetRotation(orientation + 45f);

                    tempPosX = 0f;
                    tempPosZ = 0f;
                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 45f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 45f)) * Engine.delta * speed;

                    // Headings that move right add offset.X and those that move left subtract it;
                    // every branch subtracts offset.Z.
                    pos = sprite.sceneNode.Position + new Vector3Df(tempPosX + offset.X, 0f, tempPosZ - offset.Z);

                    if (Collision(pos))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                        updAnim(false);
                }
                else if (Keyboard.IsKeyDown(KeyCode.Left) && Keyboard.IsKeyDown(KeyCode.Down))
                {
                    rotation = Utility.GetRotation(orientation + 225f);

                    tempPosX = 0f;
                    tempPosZ = 0f;
                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 225f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 225f)) * Engine.delta * speed;

                    pos = sprite.sceneNode.Position + new Vector3Df(tempPosX - offset.X, 0f, tempPosZ - offset.Z);

                    if (Collision(pos))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                        updAnim(false);
                }
                else if (Keyboard.IsKeyDown(KeyCode.Right) && Keyboard.IsKeyDown(KeyCode.Down))
                {
                    rotation = Utility.GetRotation(orientation + 135f);

                    tempPosX = 0f;
                    tempPosZ = 0f;
                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 135f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 135f)) * Engine.delta * speed;

                    pos = sprite.sceneNode.Position + new Vector3Df(tempPosX + offset.X, 0f, tempPosZ - offset.Z);

                    if (Collision(pos))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                        updAnim(false);
                }
                else if (Keyboard.IsKeyDown(KeyCode.Up))
                {
                    // Plain Up uses orientation itself as the heading, so the rotation band
                    // follows orientation directly.
                    rotation = Utility.GetRotation(orientation);

                    tempPosX = 0f;
                    tempPosZ = 0f;
                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation)) * Engine.delta * speed;

                    // Up and Down move straight ahead or back, so the test point gets no X shift.
                    pos = sprite.sceneNode.Position + new Vector3Df(tempPosX, 0f, tempPosZ - offset.Z);

                    if (Collision(pos))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                        updAnim(false);
                }
                else if (Keyboard.IsKeyDown(KeyCode.Left))
                {
                    rotation = Utility.GetRotation(orientation + 270f);

                    tempPosX = 0f;
                    tempPosZ = 0f;
                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 270f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 270f)) * Engine.delta * speed;
                    pos = sprite.sceneNode.Position + new Vector3Df(tempPosX - offset.X, 0f, tempPosZ - offset.Z);

                    if (Collision(pos))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                        updAnim(false);
                }
                else if (Keyboard.IsKeyDown(KeyCode.Right))
                {
                    rotation = Utility.GetRotation(orientation + 90f);

                    tempPosX = 0f;
                    tempPosZ = 0f;
                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 90f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 90f)) * Engine.delta * speed;
                    pos = sprite.sceneNode.Position + new Vector3Df(tempPosX + offset.X, 0f, tempPosZ - offset.Z);

                    if (Collision(pos))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                        updAnim(false);
                }
                else if (Keyboard.IsKeyDown(KeyCode.Down))
                {
                    rotation = Utility.GetRotation(orientation + 180f);

                    tempPosX = 0f;
                    tempPosZ = 0f;
                    tempPosX += (float)Math.Sin(Utility.ToRadians(orientation + 180f)) * Engine.delta * speed;
                    tempPosZ += (float)Math.Cos(Utility.ToRadians(orientation + 180f)) * Engine.delta * speed;
                    // Down subtracts offset.Z just as Up does, so the Z shift has the same sign
                    // whichever way the player moves.
                    pos = sprite.sceneNode.Position + new Vector3Df(tempPosX, 0f, tempPosZ - offset.Z);

                    if (Collision(pos))
                    {
                        sprite.sceneNode.Position = new Vector3Df(sprite.sceneNode.Position.X + tempPosX, offset.Y, sprite.sceneNode.Position.Z + tempPosZ);
                        updAnim(true);
                    }
                    else
                        updAnim(false);
                }
                else
                    updAnim(false);
            }
		}

        /// <summary>
        /// Maps facing to an animation name: direction plus "W" while moving, plus "S" when
        /// standing or blocked.
        /// </summary>
        private void updAnim(bool walk)
        {
            // Every walk name ends in W and every stand name in S, which lets Update replace them
            // at once; the N facing gives NW for walking and NS for standing.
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
		/// Calls made before the next Update overwrite each other, so only the last counts; a name
		/// equal to the running one or an empty string queues nothing.
		/// </summary>
		public void Animate(string animName)
		{
            nextAnimName = animName;
		}

		/// <summary>
		/// Delegates to the sprite; the player's fields are left as they are.
		/// </summary>
		public void Remove()
		{
			sprite.Remove();
		}

        /// <summary>
        /// True when movement is allowed: the point must be inside collisions and outside
        /// collisionsInverse, or colActive is false.
        /// </summary>
        public bool Collision(Vector3Df pos)
        {
            // Tests only X and Z, e.g. pos (3,0,4) is checked as (3,4). Each list is copied to an
            // array and treated as one polygon. An empty collisions list makes PointInPolygon
            // return false, so every step is blocked unless colActive is false. The cast throws if
            // the current scene is not a Scene.
            return !(Utility.PointInPolygon(((Scene)Engine.currentScene).collisionsInverse.ToArray(), new Vector2Df(pos.X, pos.Z)) || !Utility.PointInPolygon(((Scene)Engine.currentScene).collisions.ToArray(), new Vector2Df(pos.X, pos.Z))) || !colActive;
        }
	}
}
