using Iso;

using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using IrrlichtLime.Scene;

using AForge.Video.FFMPEG;

using LuaInterface;

namespace MYSPlugin
{
    /// <summary>
    /// Plays a video as a scene by scheduling one timed draw per frame on the engine timeline.
    /// </summary>
    public class VideoPlayer : IScene
    {
        VideoFileReader reader;

        string filename;

        string onEnd;

        public VideoPlayer(string filename, string onEnd)
        {
            this.filename = filename;

            this.onEnd = onEnd;
        }

        public void Load()
        {
            reader = new VideoFileReader();
            reader.Open(filename);

            for (int i = 0; i < reader.FrameCount; ++i)
            {
                // The frame interval uses integer ms, so at 30 fps it is 33 ms and playback runs a
                // little fast. Frames are read in the order they fire.
                Engine.timeline.operations.Add(new Timed.TimedOperation((uint)(Engine.currentTime + i * (1000 / (uint)reader.FrameRate)), (object sender, Timed.TimedEventArgs args) =>
                {
                    // Each callback draws a whole scene of its own, outside the engine's normal
                    // draw; the frame's bitmap and texture are freed once it is shown.
                    Engine.device.VideoDriver.BeginScene();
                    System.Drawing.Bitmap bitmap = reader.ReadVideoFrame();
                    Texture frame = Utility.BitmapToTexture(bitmap);
                    bitmap.Dispose();
                    Engine.device.VideoDriver.Draw2DImage(frame, Engine.device.VideoDriver.ViewPort, new Recti(0, 0, frame.Size.Width, frame.Size.Height));
                    Engine.device.VideoDriver.EndScene();
                    Engine.device.VideoDriver.RemoveTexture(frame);
                }));
            }

            // Fires after the last frame's slot and closes the reader. The onEnd callback runs only
            // if Lua finds the function.
            Engine.timeline.operations.Add(new Timed.TimedOperation(Engine.currentTime + (uint)reader.FrameCount * (1000/(uint)reader.FrameRate), (object sender, Timed.TimedEventArgs args) =>
            {
                reader.Close();
                var end = Engine.lua.GetFunction(onEnd);
                if (end != null)
                    end.Call();
            }));
        }

        public void Unload()
        {
        }
        public void Update()
        {
        }
        public void Draw()
        {
        }
    }
}
