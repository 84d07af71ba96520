/*
 * Tracks which keys are currently held by listening to Irrlicht device events. Register hooks the
 * handler, each key event writes its pressed state into a shared static dictionary, IsKeyDown
 * reads that dictionary and treats unseen keys as up, and Reset forgets every key.
 */
using System;
using System.Collections.Generic;
using IrrlichtLime;

namespace Iso
{
    public static class Keyboard
    {
        public static Dictionary<KeyCode, bool> KeyIsDown = new Dictionary<KeyCode, bool>();

        /// <summary>
        /// Registers keymap.
        /// </summary>
        public static void Register(IrrlichtDevice device)
        {
            device.OnEvent += new IrrlichtDevice.EventHandler(device_OnKeyEvent);
        }

        /// <summary>
        /// Retrieves key status changes.
        /// </summary>
        private static bool device_OnKeyEvent(Event e)
        {
            if (e.Type == EventType.Key)
            {
                if (Keyboard.KeyIsDown.ContainsKey(e.Key.Key))
                    Keyboard.KeyIsDown[e.Key.Key] = e.Key.PressedDown;
                else
                    Keyboard.KeyIsDown.Add(e.Key.Key, e.Key.PressedDown);
            }
            // Returning false leaves the event unconsumed, so other handlers on the device still
            // receive it.
            return false;
        }

        /// <summary>
        /// Returns key down status.
        /// </summary>
        public static bool IsKeyDown(KeyCode keyCode)
        {
            return Keyboard.KeyIsDown.ContainsKey(keyCode) ? Keyboard.KeyIsDown[keyCode] : false;
        }

        /// <summary>
        /// Resets the state of all buttons.
        /// </summary>
        public static void Reset()
        {
            // Swapping in an empty dictionary makes every key read as up until a new key event
            // arrives, so a held key counts as one press.
            KeyIsDown = new Dictionary<KeyCode, bool>();
        }
    }
}
