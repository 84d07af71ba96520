/*
 * Declares the four calls a scene provides: load, unload, update, draw.
 */
using IrrlichtLime.Core;

namespace Iso.Common
{
    public interface IScene
    {
        void Load();
        void Unload();

        void Update();
        void Draw();
    }
}
