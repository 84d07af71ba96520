/*
 * Declares what a plug-in provides: load, unload, event handling, per-frame update and draw, and a
 * draw order taken from PluginDrawOrder.
 */
using IrrlichtLime.Core;
using IrrlichtLime.Scene;

namespace Iso.Common
{
    public enum PluginDrawOrder
    {
        First,
        AfterBackground,
        AfterObjects,
        AfterUI,
        AfterFader,
        Off
    }

    public interface ICustomPlugin
    {
        void Load();
        void Unload();

        void OnEvent(IrrlichtLime.Event evnt);

        void OnUpdate();
        void OnDraw();

        PluginDrawOrder GetDrawOrder();        
    }
}
