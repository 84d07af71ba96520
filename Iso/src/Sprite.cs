/*
 * Plays frame animations from a sprite sheet, described by a text file beside the PNG of the same
 * name under data/spritesheets. The text file gives the time per frame, the grid's column and row
 * counts, and named frame ranges. AnimatedSprite puts the sheet on a flat quad in the 3D scene and
 * selects the frame by a texture matrix. AnimatedSprite2D blits the frame's pixel rectangle onto
 * the screen. Both pick the frame from the time elapsed since SetAnimation, and both mark
 * isFinished once a range has run past its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using IrrlichtLime.Scene;
using LuaInterface;

namespace Iso
{
    /// <summary>
    /// Flat textured quad in the scene whose visible cell of the sheet is chosen every Update. A
    /// looping range sets isFinished after its first full cycle and then leaves it set.
    /// </summary>
    public class AnimatedSprite
    {
        public String name;
        public int sheetWidth;
        public int sheetHeight;
        public uint timePerFrame;
        public Dictionary<String, SpriteAnimationInfo> animations;
        public bool isFinished;
        public MeshSceneNode sceneNode;
        public bool animated;
        public bool facingCamera;

        /// <summary>
        /// Stays null until SetAnimation is called; Update then shows the frame held in lastI.
        /// </summary>
        private SpriteAnimationInfo currentAnimation = null;
        private Vector2Df zero;
        private uint startTime;

        /// <summary>
        /// Frame shown when no animation is advancing: cell 0 before any animation, or the end
        /// frame of a one-shot that has finished.
        /// </summary>
        private uint lastI;

        public AnimatedSprite(String name, Dimension2Df size, Vector3Df position, float rotation, bool facingCamera)
        {
            this.name = name;
            this.facingCamera = facingCamera;
            LoadInfoTXT("data/spritesheets/" + name + ".txt");

            // Half the width on each side of the node's origin, so the quad's bottom edge is
            // centred on position and it rises size.Height upward.
            float width = size.Width / 2;
            

            MeshBuffer mb = MeshBuffer.Create(VertexType.Standard, IndexType._32Bit);
            // Bottom corners take V 1 and top corners V 0 so the image is upright. The two
            // triangles 1,0,2 and 1,2,3 cover the rectangle.
            mb.Append(new Vertex3D[] {new Vertex3D(new Vector3Df(-width,0,0), new Vector3Df(0,0,0), Color.OpaqueWhite, new Vector2Df(0,1)),
                                      new Vertex3D(new Vector3Df(width,0,0), new Vector3Df(0,0,0), Color.OpaqueWhite, new Vector2Df(1,1)),
                                      new Vertex3D(new Vector3Df(-width,size.Height,0), new Vector3Df(0,0,0), Color.OpaqueWhite, new Vector2Df(0,0)),
                                      new Vertex3D(new Vector3Df(width,size.Height,0), new Vector3Df(0,0,0), Color.OpaqueWhite, new Vector2Df(1,0))},
                             new uint[] {1,0,2, 1,2,3});

            mb.RecalculateBoundingBox();
            Mesh m = Mesh.Create();
            m.AddMeshBuffer(mb);
            // Irrlicht objects are reference counted: the mesh keeps the buffer and the scene node
            // keeps the mesh, so these Drop calls release only the references taken when they were
            // created.
            mb.Drop();
            m.RecalculateBoundingBox();

            sceneNode = Engine.device.SceneManager.AddMeshSceneNode(m, null, -1, position);
            m.Drop();
            sceneNode.SetMaterialTexture(0, Engine.device.VideoDriver.GetTexture("data/spritesheets/"+name+".png"));
            sceneNode.SetMaterialFlag(MaterialFlag.Lighting, false);
            // Alpha-tested transparency: transparent pixels of the sheet are discarded rather than
            // blended.
            sceneNode.SetMaterialType(MaterialType.TransparentAlphaChannelRef);

            // Without filtering the sheet's pixels stay sharp. With back-face culling off the quad
            // is visible from both sides, which it needs when rotated away from the camera.
            sceneNode.SetMaterialFlag(MaterialFlag.BilinearFilter, false);
            sceneNode.SetMaterialFlag(MaterialFlag.BackFaceCulling, false);

            sceneNode.Rotation = new Vector3Df(0, rotation, 0);

            sceneNode.AutomaticCulling = CullingType.Off;

            zero = new Vector2Df(0, 0);

            isFinished = false;
        }

        private void LoadInfoTXT(String filename)
        {
            if(System.IO.File.Exists(filename))
            {
                String[] contents = Utility.GetFileLines(filename);

                timePerFrame = UInt32.Parse(contents[0]);

                sheetWidth = Int32.Parse(contents[1]);
                sheetHeight = Int32.Parse(contents[2]);

                animations = new Dictionary<string, SpriteAnimationInfo>();

                for(int i = 3; i < contents.Length; i++)
                {
                    String[] split = contents[i].Split(' ');

                    String animName = split[0];
                    int begin = Int32.Parse(split[1]);
                    int end = Int32.Parse(split[2]);
                    // Boolean.Parse accepts "true" or "false" in any letter case and throws on
                    // anything else. A line with fewer than four fields or a non-numeric frame
                    // also throws.
                    bool loop = Boolean.Parse(split[3]);

                    // Dictionary.Add throws if two lines use the same animation name.
                    animations.Add(animName, new SpriteAnimationInfo(begin, end, loop));
                }

                animated = true;
            }
            else
                animated = false;
        }

        public void SetAnimation(String name)
        {
            isFinished = false;
            currentAnimation = animations[name];
            // Frame timing is measured from this moment in the timer's real time in milliseconds,
            // so every call restarts the range at its begin frame, even for the same name.
            startTime = Engine.device.Timer.RealTime;
        }

        public void Update()
        {
            // Keeps only the yaw from the direction to the camera, so the quad turns about the
            // vertical axis to face it without tilting.
            if (facingCamera)
            {
                Vector3Df direction = Engine.camera.Position - sceneNode.Position;

                direction = direction.HorizontalAngle;
                direction.Z = 0;
                direction.X = 0;

                sceneNode.Rotation = direction;
            }

            if (animated)
            {
                if (currentAnimation != null && (currentAnimation.loop || !isFinished))
                {
                    uint currentTime = Engine.device.Timer.RealTime - startTime;
                    // Example: timePerFrame 100, begin 4, end 7 and 250 ms elapsed give 250 / 100
                    // + 4 = frame 6; at 450 ms the index is 8, past the end.
                    uint i = (currentTime / timePerFrame) + (uint)currentAnimation.begin;
                    lastI = i;

                    if (i > currentAnimation.end)
                    {
                        // A looping range wraps to begin, restarts its timer and sets isFinished,
                        // which the field characters read as the cue to switch to a queued
                        // animation.
                        if (currentAnimation.loop)
                        {
                            i = (uint)currentAnimation.begin;
                            isFinished = true;
                            startTime = Engine.device.Timer.RealTime;
                        }
                        else
                        {
                            // A one-shot stays on its last frame once it has finished.
                            lastI = i = (uint)currentAnimation.end;
                            isFinished = true;
                        }
                    }
                    else
                    {
                        // Only one-shots clear the flag here, so a looping range keeps isFinished
                        // true after its first cycle.
                        if (!currentAnimation.loop)
                            isFinished = false;
                    }

                    // Cells are numbered row by row: column is i modulo sheetWidth, row is i
                    // divided by sheetWidth. With a 4 x 2 sheet and frame 6 that is column 2, row
                    // 1, so the texture is offset by (0.5, 0.5) and scaled by (0.25, 0.5).
                    float posx = i % sheetWidth;
                    float posy = i / sheetWidth;

                    sceneNode.GetMaterial(0).SetTextureMatrix(0, Matrix.Identity.BuildTextureTransform(0, zero, new Vector2Df(posx / sheetWidth, posy / sheetHeight), new Vector2Df(1f / sheetWidth, 1f / sheetHeight)));
                }
                else
                {
                    // Re-applies the held frame each call without advancing time.
                    float posx = lastI % sheetWidth;
                    float posy = lastI / sheetWidth;

                    sceneNode.GetMaterial(0).SetTextureMatrix(0, Matrix.Identity.BuildTextureTransform(0, zero, new Vector2Df(posx / sheetWidth, posy / sheetHeight), new Vector2Df(1f / sheetWidth, 1f / sheetHeight)));
                }
            }
        }

        public void Remove()
        {
            sceneNode.Remove();
        }
    }

    /// <summary>
    /// Screen-space counterpart of AnimatedSprite. Draw both advances the animation and blits the
    /// current cell into rect, so it must run every frame for the animation to move.
    /// </summary>
    public class AnimatedSprite2D
    {
        public String name;
        public int sheetWidth;
        public int sheetHeight;
        public uint timePerFrame;
        public Dictionary<String, SpriteAnimationInfo> animations;
        public bool isFinished;
        public bool animated;

        public Recti rect;

        private SpriteAnimationInfo currentAnimation = null;
        private uint startTime;

        private uint lastI;

        Texture tex;

        int width;
        int height;

        public AnimatedSprite2D(String name, Recti rect)
        {
            this.name = name;

            this.rect = rect;

            // Loaded before LoadInfoTXT, which needs the texture's size to work out the cell size.
            tex = Engine.device.VideoDriver.GetTexture("data/spritesheets/" + name + ".png");    

            LoadInfoTXT("data/spritesheets/" + name + ".txt");

            isFinished = false;
        }

        private void LoadInfoTXT(String filename)
        {
            if(System.IO.File.Exists(filename))
            {
                String[] contents = Utility.GetFileLines(filename);

                timePerFrame = UInt32.Parse(contents[0]);

                sheetWidth = Int32.Parse(contents[1]);
                sheetHeight = Int32.Parse(contents[2]);

                animations = new Dictionary<string, SpriteAnimationInfo>();

                for(int i = 3; i < contents.Length; i++)
                {
                    String[] split = contents[i].Split(' ');

                    String animName = split[0];
                    int begin = Int32.Parse(split[1]);
                    int end = Int32.Parse(split[2]);
                    bool loop = Boolean.Parse(split[3]);

                    animations.Add(animName, new SpriteAnimationInfo(begin, end, loop));
                }

                animated = true;

                // Pixel size of one cell: a 256 x 128 sheet with 4 columns and 2 rows gives 64 x
                // 64 cells.
                width = tex.Size.Width / sheetWidth;
                height = tex.Size.Height / sheetHeight;
            }
            else
                animated = false;
        }

        public void SetAnimation(String name)
        {
            isFinished = false;
            currentAnimation = animations[name];
            startTime = Engine.device.Timer.RealTime;
        }

        /// <summary>
        /// Uses the same frame selection as AnimatedSprite.Update. Without an info file the whole
        /// texture is stretched into rect.
        /// </summary>
        public void Draw()
        {
            if (animated)
            {
                if (currentAnimation != null && (currentAnimation.loop || !isFinished))
                {
                    uint currentTime = Engine.device.Timer.RealTime - startTime;
                    uint i = (currentTime / timePerFrame) + (uint)currentAnimation.begin;
                    lastI = i;

                    if (i > currentAnimation.end)
                    {
                        if (currentAnimation.loop)
                        {
                            i = (uint)currentAnimation.begin;
                            isFinished = true;
                            startTime = Engine.device.Timer.RealTime;
                        }
                        else
                        {
                            // A one-shot stays on its last frame once it has finished.
                            lastI = i = (uint)currentAnimation.end;
                            isFinished = true;
                        }
                    }
                    else
                    {
                        if (!currentAnimation.loop)
                            isFinished = false;
                    }

                    // With 64 x 64 cells, 4 columns and frame 6 the source rectangle runs from
                    // (128, 64) to (192, 128). The final true argument makes the draw use the
                    // texture's alpha channel.
                    int posx = (int)(i % sheetWidth) * width;
                    int posy = (int)(i / sheetWidth) * height;

                    Engine.device.VideoDriver.Draw2DImage(tex, rect, new Recti(posx, posy, posx + width, posy + height), null, null, true);
                }
                else
                {
                    int posx = (int)(lastI % sheetWidth) * width;
                    int posy = (int)(lastI / sheetWidth) * height;

                    Engine.device.VideoDriver.Draw2DImage(tex, rect, new Recti(posx, posy, posx + width, posy + height), null, null, true);
                }
            }
            else
                Engine.device.VideoDriver.Draw2DImage(tex, rect, new Recti(0, 0, tex.Size.Width, tex.Size.Height), null, null, true);
        }

        public void Remove()
        {
            // Looks the texture up again by its path and removes it from the video driver's
            // texture cache.
            Engine.device.VideoDriver.RemoveTexture(Engine.device.VideoDriver.GetTexture("data/spritesheets/" + name + ".png"));
        }
    }

    /// <summary>
    /// One named range of sheet cells, with begin and end both inclusive and counted row by row,
    /// plus whether it repeats.
    /// </summary>
    public class SpriteAnimationInfo
    {
        public int begin;
        public int end;

        public bool loop;

        public SpriteAnimationInfo(int begin, int end, bool loop)
        {
            this.begin = begin;
            this.end = end;
            this.loop = loop;
        }
    }
}
