// Replacement for AForge.Video.FFMPEG's VideoFileReader: hands on to Debian's ffprobe (to learn the
// video's size, frame rate and frame count) and ffmpeg (to decode it to raw BGRA frames).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace AForge.Video.FFMPEG
{
    /// <summary>
    /// Reads the frames of a video file one after another.
    /// </summary>
    public class VideoFileReader
    {
        int width;
        int height;
        Process ffmpeg;
        Stream frames;

        public long FrameCount { get; private set; }
        public int FrameRate { get; private set; }

        public void Open(string file)
        {
            Close();
            if (!File.Exists(file))
                throw new FileNotFoundException("Video file not found.", file);

            var info = Probe("-show_entries stream=width,height,r_frame_rate,avg_frame_rate,nb_frames", file);
            if (!info.ContainsKey("width"))
                throw new IOException("ffprobe found no video stream in " + file);
            width = int.Parse(info["width"], CultureInfo.InvariantCulture);
            height = int.Parse(info["height"], CultureInfo.InvariantCulture);
            // The average rate, or the stream's base rate where the file gives no average ("0/0").
            string[] rate = (info["avg_frame_rate"].StartsWith("0") ? info["r_frame_rate"] : info["avg_frame_rate"]).Split('/');
            double den = rate.Length > 1 ? double.Parse(rate[1], CultureInfo.InvariantCulture) : 1;
            FrameRate = den == 0 ? 0 : (int)Math.Round(double.Parse(rate[0], CultureInfo.InvariantCulture) / den);

            long count;
            if (!long.TryParse(info["nb_frames"], NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
            {
                // The container does not say (as with some WebM or MKV files): count by decoding.
                long.TryParse(Probe("-count_frames -show_entries stream=nb_read_frames", file)["nb_read_frames"], NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
            }
            FrameCount = count;

            ffmpeg = Start("ffmpeg", "-nostdin -v error -i " + Quote(file) + " -f rawvideo -pix_fmt bgra -vsync passthrough -");
            frames = ffmpeg.StandardOutput.BaseStream;
        }

        /// <summary>
        /// The next frame, or null after the last one.
        /// </summary>
        public Bitmap ReadVideoFrame()
        {
            if (frames == null)
                throw new IOException("No video file is open.");

            byte[] data = new byte[width * height * 4];
            int read = 0;
            while (read < data.Length)
            {
                int n = frames.Read(data, read, data.Length - read);
                if (n <= 0)
                    return null;
                read += n;
            }

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; ++y)
                Marshal.Copy(data, y * width * 4, bits.Scan0 + y * bits.Stride, width * 4);
            bitmap.UnlockBits(bits);
            return bitmap;
        }

        public void Close()
        {
            if (ffmpeg != null)
            {
                if (!ffmpeg.HasExited)
                    ffmpeg.Kill();
                ffmpeg.Dispose();
                ffmpeg = null;
                frames = null;
            }
        }

        // Mono splits the argument line as a shell would: inside double quotes a backslash escapes
        // a backslash or a quote.
        static string Quote(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        static Process Start(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        /// <summary>
        /// The key=value lines that ffprobe prints about the first video stream.
        /// </summary>
        static Dictionary<string, string> Probe(string entries, string file)
        {
            var values = new Dictionary<string, string>();
            using (Process process = Start("ffprobe", "-v error -select_streams v:0 " + entries + " -of default=noprint_wrappers=1 " + Quote(file)))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !values.ContainsKey(line.Substring(0, eq)))
                        values[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
                process.WaitForExit();
            }
            return values;
        }
    }
}
