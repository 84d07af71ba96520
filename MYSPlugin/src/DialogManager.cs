/*
 * Queues dialogs and draws only the one at the head. Pressing Return removes the head, which runs
 * its onClose, and shows the next one. The pressed flag makes each press count once: holding
 * Return dismisses a single dialog until the key is released.
 */
using System.Collections.Generic;

using Iso;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;

namespace MYSPlugin
{
    public class DialogManager : ICustomPlugin
    {
        public Queue<Dialog> dialogQueue;
        private bool pressed;

        public DialogManager()
        {
            dialogQueue = new Queue<Dialog>();

            pressed = false;
        }

        public void Add(string title, Texture image, string text, string onClose)
        {
            // Every dialog added this way gets the same box, from (50,550) to (974,768).
            dialogQueue.Enqueue(new Dialog(new Recti(50, 550, 974, 768), text, title, image, onClose));
        }

        public void Add(Dialog dialog)
        {
            dialogQueue.Enqueue(dialog);
        }

        public void Load()
        {
            
        }
        public void Unload()
        {
        }
        public void OnEvent(Event evnt)
        {
        }
        public void OnUpdate()
        {
            if (Keyboard.IsKeyDown(IrrlichtLime.KeyCode.Return))
            {
                // Removes only on the first frame the key is down; pressed stays true while it is
                // held.
                if (dialogQueue.Count != 0 && !pressed)
                    dialogQueue.Dequeue().Remove();
                pressed = true;
            }
            else
                pressed = false;
        }
        public void OnDraw() 
        {
            if (dialogQueue.Count != 0)
                dialogQueue.Peek().Draw();
        }

        public PluginDrawOrder GetDrawOrder()
        {
            return PluginDrawOrder.AfterUI;
        }
    }
}
