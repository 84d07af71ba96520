/*
 * Contract the main loop drives: Load when switched in, Update and Draw each frame, Unload when
 * replaced or at exit.
 */
namespace Iso
{
    public interface IScene
    {
        void Load();
        void Unload();
        void Update();
        void Draw();
    }
}
