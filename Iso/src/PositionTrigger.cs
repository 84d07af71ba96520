/*
 * Fires a named Lua function, passing the tested position, when that position lies inside a cube
 * centred on position with edge length size. The type selects the behaviour: type 1 calls the
 * function on every Check made inside and returns 1; type 2 does the same but returns 2; type 0
 * calls it only on entry and then returns 0 until the position leaves. Any other type never calls
 * the function.
 */
using IrrlichtLime.Core;

namespace Iso
{
    public class PositionTrigger
    {
        public Vector3Df position;
        public float size;
        public string function;
        public int type;

        /// <summary>
        /// Remembers that a type 0 trigger has fired; it is cleared only by a Check made outside
        /// the cube.
        /// </summary>
        bool enter = false;

        public PositionTrigger(Vector3Df position, float size, string function, int type)
        {
            this.position = position; this.size = size; this.function = function; this.type = type;
        }

        public int Check(Vector3Df pos)
        {
            float halfSize = size / 2;

            // The bounds are strict, so with size 4 at the origin a point must lie strictly
            // between -2 and 2 on every axis; a point exactly on a face counts as outside.
            if (pos.X < position.X + halfSize && pos.X > position.X - halfSize && pos.Y < position.Y + halfSize && pos.Y > position.Y - halfSize && pos.Z < position.Z + halfSize && pos.Z > position.Z - halfSize)
            {
                if (type == 1)
                {
                    Engine.lua.GetFunction(function).Call(new object[] { pos });
                    return 1;
                }
                else if (type == 0 && !enter)
                {
                    Engine.lua.GetFunction(function).Call(new object[] { pos });
                    enter = true;
                    return 1;
                }
                else if (type == 2)
                {
                    Engine.lua.GetFunction(function).Call(new object[] { pos });
                    return 2;
                }
                else
                    return 0;
            }
            else
            {
                enter = false;
                return 0;
            }
        }
    }
}
