/*
 * Test scene that renders a voxel grid on the CPU. Load replaces the shared camera with an
 * orthographic one at the origin looking along +Z, then fills a 10 by 10 by 10 grid in which each
 * cell gets a random colour or, about half the time, fully transparent black to mark it empty.
 * Each Draw walks every viewport pixel (x, y) through the grid column at the same indices and
 * writes the colour of the first non-empty voxel along z. It then copies the pixels into a fresh
 * texture and draws that texture over the scene manager's output. Update and Unload do nothing.
 */
using IrrlichtLime.Scene;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using System.Runtime.InteropServices;

namespace Iso
{
    class VoxelTest : IScene
    {
        Color[][][] voxels;

        public virtual void Load()
        {
            // Removes any camera left by an earlier scene so that repeated loads do not pile up
            // cameras.
            if (Engine.camera != null)
            {
                Engine.camera.RemoveAnimators();
                Engine.camera.RemoveChildren();
                Engine.camera.Remove();
            }

            Engine.camera = Engine.device.SceneManager.AddCameraSceneNode();
            // The orthographic view volume is 90 units wide and tall, with near and far planes at
            // 0.01 and 1000000.
            Engine.camera.SetProjectionMatrix(Matrix.Identity.BuildProjectionMatrixOrthoLH(90f, 90f, 0.01f, 1000000f), true);
            Engine.camera.Position = new Vector3Df(0, 0, 0);
            Engine.camera.Target = new Vector3Df(0, 0, 1);

            voxels = new Color[10][][];

            for (int x = 0; x < 10; x++)
            {
                voxels[x] = new Color[10][];
                for (int y = 0; y < 10; y++)
                {
                    voxels[x][y] = new Color[10];
                    for (int z = 0; z < 10; z++)
                    {
                        if (Engine.device.Randomizer.GetFloat() > 0.5f)
                            voxels[x][y][z] = new Color((byte)Engine.device.Randomizer.GetInt(), (byte)Engine.device.Randomizer.GetInt(), (byte)Engine.device.Randomizer.GetInt());
                        else
                            voxels[x][y][z] = new Color(0, 0, 0, 0);
                    }
                }
            }
        }

        public virtual void Unload()
        {

        }

        public virtual void Update()
        {
            
        }

        public virtual void Draw()
        {
            // This scene opens and closes the driver frame itself.
            Engine.device.VideoDriver.BeginScene();

            int sx = Engine.device.VideoDriver.ViewPort.Width;
            int sy = Engine.device.VideoDriver.ViewPort.Height;

            // One ARGB value per viewport pixel in row-major order, so on an 800-wide viewport
            // pixel (3, 2) is index 1603; pixels outside the 10 by 10 grid stay 0.
            int[] screenbits = new int[sx * sy];

            for (int x = 0; x < sx; x++)
            {
                for (int y = 0; y < sy; y++)
                {
                    // The bounds check limits z to the grid depth. break stops at the first
                    // non-empty voxel along z, so the nearest one is written.
                    for (int z = 0; z < 50; z++)
                    {
                        // Indices past the grid skip the lookup, so only pixels with x and y below
                        // 10 can receive a colour.
                        if (x < voxels.Length && y < voxels[0].Length && z < voxels[0][0].Length)
                        {
                            if (voxels[x][y][z] != new Color(0, 0, 0, 0))
                            {
                                screenbits[y * sx + x] = (int)voxels[x][y][z].ARGB;
                                break;
                            }
                        }
                    }
                }
            }

            Texture bits = Engine.device.VideoDriver.AddTexture(new Dimension2Di(sx, sy), "screenVoxel", ColorFormat.A8R8G8B8);
            // When Lock fails, the copy is skipped and the texture is still drawn and removed.
            if (bits.Painter.Lock(TextureLockMode.WriteOnly))
            {
                System.Runtime.InteropServices.Marshal.Copy(screenbits, 0, bits.Painter.MipMapLevelData, screenbits.Length);
                bits.Painter.Unlock();
            }

            Engine.device.SceneManager.DrawAll();

            // A new texture is made every frame, so it is removed once drawn over the frame.
            Engine.device.VideoDriver.Draw2DImage(bits, new Vector2Di(0, 0));
            Engine.device.VideoDriver.RemoveTexture(bits);

            Engine.device.VideoDriver.EndScene();
        }
    }
}
