/*
 * OnLoad's only step is to register the Lua functions defined in CustomLua.
 */
using Iso;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;
using Timed;

namespace MYSPlugin
{
    public static class Main
    {
        public static void OnLoad()
        {
            CustomLua.Register();
        }
    }
}
