/*
 * Contract for a plugin: load, unload, event, update and draw hooks, plus its draw order.
 */
using IrrlichtLime;

namespace Iso
{
    public interface ICustomPlugin
    {
        void Load();
        void Unload();
        void OnEvent(Event evnt);
        void OnUpdate();
        void OnDraw();

        PluginDrawOrder GetDrawOrder();
    }
}
