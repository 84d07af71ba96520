// Plain stand-in for an irrKlang sound: it keeps its settings and produces no audio.
namespace IrrKlang
{
    public class ISound
    {
        public float PlaybackSpeed { get; set; }
        public float Volume { get; set; }
        public float Pan { get; set; }
        public bool Paused { get; set; }

        public ISound()
        {
            PlaybackSpeed = 1.0f;
            Volume = 1.0f;
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
        }
    }
}
