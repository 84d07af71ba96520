/*
 * Tests a point against an axis-aligned cube centred on position, with side length size. When the
 * point is inside, it calls the Lua function named by function and passes it the point, and type
 * decides how often this happens.
 */
using Iso.Common;
using IrrlichtLime.Core;

namespace Iso.Core
{
    public class PositionTrigger
    {
        public Vector3Df position;
        public float size;
        public string function;
        public int type;

        /// <summary>
        /// Records whether a type 0 trigger has fired since the point last left the cube.
        /// </summary>
        bool enter = false;

        public PositionTrigger(Vector3Df position, float size, string function, int type)
        {
            this.position = position;
            this.size = size;
            this.function = function;
            this.type = type;
        }
        

        /// <summary>
        /// Bounds are strict, so with size 4 at the origin a point at X = 2 counts as outside. Type
        /// 1 calls every check and returns 1. Type 0 calls only on entry and returns 1 then. Type 2
        /// calls every check and returns 2. All other cases return 0.
        /// </summary>
        public int Check(Vector3Df pos)
        {
            float halfSize = size / 2;
            if (pos.X < position.X + halfSize && pos.X > position.X - halfSize &&
                pos.Y < position.Y + halfSize && pos.Y > position.Y - halfSize &&
                pos.Z < position.Z + halfSize && pos.Z > position.Z - halfSize)
            {
                if (type == 1)
                {
                    Engine.lua.GetFunction(function).Call(pos);
                    return 1;
                }
                else if (type == 0 && enter == false)
                {
                    Engine.lua.GetFunction(function).Call(pos);
                    enter = true;
                    return 1;
                }
                else if (type == 2)
                {
                    Engine.lua.GetFunction(function).Call(pos);
                    return 2;
                }
            }
            else
            {
                enter = false;
                return 0;
            }
            return 0;
        }
    }
}
