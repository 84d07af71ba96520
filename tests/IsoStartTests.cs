/*
 * Runs the engine end to end from a temporary game folder. One test calls the non-public static
 * Main with a field name. The other loads a scene type found by reflection and checks the screen
 * against its voxel data.
 */
using System;
using System.Reflection;
using Xunit;

namespace IsoTests
{
    public class IsoStartTests
    {
        [Fact]
        public void MainReadsConfigRunsTheNamedFieldAndExitsOnEndGame()
        {
            using (var folder = new GameFolder())
            {
                folder.Write("config.cfg", "320x200\n0\nfalse\n");
                folder.Field("start", @"
                    SetTitle('started')
                    local lines = StringArray(2)
                    lines[0] = tostring(Capture().Size.Width)
                    lines[1] = tostring(Capture().Size.Height)
                    WriteFile('size.txt', lines)
                    EndGame()");

                // Main is non-public, so it is reached by reflection. It returns once the script
                // calls EndGame, and by then size.txt holds the 320 by 200 capture size read from
                // the config.
                typeof(Iso.Engine).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "start" } });

                Assert.Equal("320\n200\n", folder.Read("size.txt").Replace("\r", ""));
                // Once the game ends, no scene is left loaded.
                Assert.Null(Iso.Engine.currentScene);
            }
        }

        [Fact]
        public void VoxelTestDrawsTheNearestVoxelOfEachColumn()
        {
            using (var game = new IsoGame())
            {
                Type voxelTest = typeof(Iso.Engine).Assembly.GetType("Iso.VoxelTest");
                Iso.Engine.LoadScene((Iso.IScene)Activator.CreateInstance(voxelTest));
                game.Frame();

                var voxels = (IrrlichtLime.Video.Color[][][])voxelTest.GetField("voxels", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Iso.Engine.currentScene);
                for (int x = 0; x < 10; x++)
                    for (int y = 0; y < 10; y++)
                    {
                        // The first voxel with non-zero alpha in a column is the colour the test
                        // expects on screen. A column with no such voxel must show black.
                        var nearest = Array.Find(voxels[x][y], c => c.Alpha != 0);
                        var pixel = IsoGame.Pixel(x, y);
                        Assert.Equal(nearest == null ? System.Drawing.Color.Black.ToArgb() : (int)nearest.ARGB, pixel.ToArgb());
                    }
            }
        }
    }
}
