// Plain stand-in for the irrKlang sound engine: there is no sound device here, so it keeps the
// values it is given and produces no audio.
namespace IrrKlang
{
    /// <summary>
    /// The sound device. Play2D hands out a sound that keeps its settings.
    /// </summary>
    public class ISoundEngine
    {
        public float SoundVolume { get; set; }

        public ISoundEngine()
        {
            SoundVolume = 1.0f;
        }

        public ISound Play2D(string file)
        {
            return Play2D(file, false, false);
        }

        public ISound Play2D(string file, bool looped, bool startPaused)
        {
            return new ISound { Paused = startPaused };
        }

        public void Update()
        {
        }

        public void Dispose()
        {
        }
    }
}
