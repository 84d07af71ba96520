/*
 * Tracks held keys by listening to Irrlicht key events and storing each key's last pressed state
 * in a shared dictionary. Register must be called before IsKeyDown can report anything, and Reset
 * forgets every key.
 */
using System;
using System.Collections.Generic;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using IrrlichtLime.Scene;

namespace Iso.Common
{
    public static class Keyboard
    {
        public static Dictionary<KeyCode, bool> KeyIsDown = new Dictionary<KeyCode, bool>();

        public static void Register(IrrlichtDevice device)
        {
            device.OnEvent += device_OnKeyEvent;
        }

        static bool device_OnKeyEvent(Event e)
        {
            if (e.Type == EventType.Key)
            {
                if (KeyIsDown.ContainsKey(e.Key.Key))
                {
                    KeyIsDown[e.Key.Key] = e.Key.PressedDown;
                }
                else
                {
                    KeyIsDown.Add(e.Key.Key, e.Key.PressedDown);
                }
            }
            // Returning false reports the event as unhandled, leaving it to the rest of the
            // device's event processing.
            return false;
        }

        /// <summary>
        /// Checks whether a key is down
        /// </summary>
        /// <param name="keyCode">The KeyCode to check against</param>
        /// <returns>True if key is down</returns>
        public static bool IsKeyDown(KeyCode keyCode)
        {
            // Keys not seen since the last Reset count as up.
            return (KeyIsDown.ContainsKey(keyCode) ? KeyIsDown[keyCode] : false);
        }

        public static void Reset()
        {
            KeyIsDown = new Dictionary<KeyCode, bool>();
        }

    }
}
