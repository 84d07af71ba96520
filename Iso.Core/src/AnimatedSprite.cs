/*
 * Draws sprite-sheet animations in two ways: as a textured quad in the 3D scene (AnimatedSprite)
 * or as a 2D image drawn on screen (AnimatedSprite2D). Each reads a matching .txt file that gives
 * the frame time, the grid's columns and rows, and named frame ranges, and stores the ranges as
 * SpriteAnimationInfo entries; without that file the sprite is static. SetAnimation picks a range
 * and records the start time. The per-frame Update or Draw then derives the current frame from
 * elapsed real time and selects that grid cell, through a texture matrix or a source rectangle.
 * isFinished reports a completed one-shot or a wrapped loop.
 */
using System;
using System.Collections.Generic;
using IrrlichtLime;
using IrrlichtLime.Scene;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using Iso.Common;

namespace Iso.Core
{
    /// <summary>
    /// The quad shows the whole sheet until Update sets a texture matrix that narrows it to one
    /// cell.
    /// </summary>
    public class AnimatedSprite
    {
        public string name;
        public int sheetWidth;
        public int sheetHeight;
        /// <summary>
        /// Milliseconds each frame is shown; it is compared against differences of Timer.RealTime
        /// and must be nonzero once an animation runs.
        /// </summary>
        public uint timePerFrame;
        public Dictionary<string, SpriteAnimationInfo> animations;
        public bool isFinished;
        /// <summary>
        /// Null until SetAnimation; while null, Update only redraws lastI.
        /// </summary>
        SpriteAnimationInfo currentAnimation;
        public MeshSceneNode sceneNode;
        public bool animated;
        public bool facingCamera;

        /// <summary>
        /// Rotation centre passed to BuildTextureTransform, which is unused because the rotation is
        /// zero.
        /// </summary>
        Vector2Df zero;

        uint startTime;
        /// <summary>
        /// Frame index computed most recently; it is redrawn while no animation is advancing and
        /// stays 0 before any has run.
        /// </summary>
        uint lastI;

        /// <summary>
        /// The quad spans size.Width centred on its origin and rises size.Height upward, so
        /// position is the sprite's bottom centre; rotation is the yaw in degrees.
        /// </summary>
        public AnimatedSprite(string name, Dimension2Df size, Vector3Df position, float rotation, bool facingCamera = false)
        {
            this.name = name;
            this.facingCamera = facingCamera;
            // Sets animated and the grid size; Update divides by sheetWidth and sheetHeight, so a
            // file with zero columns or rows cannot be animated.
            LoadInfoTXT(Engine.baseData + @"spritesheets/" + name + ".txt");

            float halfWidth = size.Width / 2f;

            MeshBuffer buffer = MeshBuffer.Create(VertexType.Standard, IndexType._32Bit);

            // Bottom vertices get v = 1 and top ones v = 0 so the image stands upright; triangles
            // 1-0-2 and 1-2-3 cover the rectangle.
            buffer.Append(new Vertex3D[]
            {
                new Vertex3D(new Vector3Df(-halfWidth, 0f, 0f), new Vector3Df(0f, 0f, 0f), Color.OpaqueWhite, new Vector2Df(0f, 1f)),
				new Vertex3D(new Vector3Df(halfWidth, 0f, 0f), new Vector3Df(0f, 0f, 0f), Color.OpaqueWhite, new Vector2Df(1f, 1f)),
				new Vertex3D(new Vector3Df(-halfWidth, size.Height, 0f), new Vector3Df(0f, 0f, 0f), Color.OpaqueWhite, new Vector2Df(0f, 0f)),
				new Vertex3D(new Vector3Df(halfWidth, size.Height, 0f), new Vector3Df(0f, 0f, 0f), Color.OpaqueWhite, new Vector2Df(1f, 0f))
            }, new uint[]
            {
                1, 0, 2, 1, 2, 3
            });

            buffer.RecalculateBoundingBox();

            Mesh spriteMesh = Mesh.Create();
            spriteMesh.AddMeshBuffer(buffer);
            // The mesh now holds the buffer, so this reference is released; the mesh is dropped in
            // turn once the scene node holds it.
            buffer.Drop();
            spriteMesh.RecalculateBoundingBox();

            sceneNode = Engine.device.SceneManager.AddMeshSceneNode(spriteMesh, null, -1, position);
            spriteMesh.Drop();
            sceneNode.SetMaterialTexture(0, Engine.device.VideoDriver.GetTexture(Engine.baseData + @"spritesheets/" + name + ".png"));
            sceneNode.SetMaterialFlag(MaterialFlag.Lighting, false);
            // Alpha-tested transparency cuts out the sheet's background, and with bilinear
            // filtering off texels are not blended.
            sceneNode.SetMaterialType(MaterialType.TransparentAlphaChannelRef);
            sceneNode.SetMaterialFlag(MaterialFlag.BilinearFilter, false);
            // With culling off, the flat quad stays visible from behind.
            sceneNode.SetMaterialFlag(MaterialFlag.BackFaceCulling, false);
            sceneNode.Rotation = new Vector3Df(0f, rotation, 0f);
            // The node is never skipped by bounding-box culling.
            sceneNode.AutomaticCulling = CullingType.Off;
            zero = new Vector2Df(0f, 0f);
            isFinished = false;
        }

        void LoadInfoTXT(string filename)
        {
            if(System.IO.File.Exists(filename))
            {
                string[] lines = Utility.GetFileLines(filename);

                timePerFrame = uint.Parse(lines[0]);
                sheetWidth = int.Parse(lines[1]);
                sheetHeight = int.Parse(lines[2]);
                animations = new Dictionary<string, SpriteAnimationInfo>();
                for (int i = 3; i < lines.Length; i++)
                {
                    string[] animInfo = lines[i].Split(' ');
                    string animName = animInfo[0];
                    int animBegin = int.Parse(animInfo[1]);
                    int animEnd = int.Parse(animInfo[2]);
                    bool animLoop = bool.Parse(animInfo[3]);
                    animations.Add(animName, new SpriteAnimationInfo(animBegin, animEnd, animLoop));
                }
                animated = true;
            }
            else
                animated = false;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name, and restarts timing even when the same
        /// animation is already playing.
        /// </summary>
        public void SetAnimation(string name)
        {
            isFinished = false;
            currentAnimation = animations[name];
            startTime = Engine.device.Timer.RealTime;
        }

        public void Update()
        {
            if(facingCamera)
            {
                // HorizontalAngle turns the direction to the camera into pitch and yaw; keeping
                // only Y turns the quad about the vertical axis without tilting it.
                Vector3Df dir = Engine.camera.Position - sceneNode.Position;
                dir = dir.HorizontalAngle;
                dir.Z = 0f;
                dir.X = 0f;
                sceneNode.Rotation = dir;
            }

            if(animated)
            {
                // A non-looping animation advances until it has finished; after that its last
                // frame, kept in lastI, is redrawn.
                if (currentAnimation != null && (currentAnimation.loop || !isFinished))
                {
                    // Trace with timePerFrame 100, begin 4, end 7: elapsed 450 gives i = 8 > end,
                    // so a loop restarts at 4 with a fresh start time and a one-shot holds at 7.
                    uint elapsed = Engine.device.Timer.RealTime - startTime;
                    uint i = elapsed / timePerFrame + (uint)currentAnimation.begin;

                    lastI = i;

                    if (i > currentAnimation.end)
                    {
                        if (currentAnimation.loop)
                        {
                            i = (uint)currentAnimation.begin;
                            // For a loop this flags one completed cycle; nothing in Update clears
                            // it again before SetAnimation, and FieldNPC uses it to switch to a
                            // queued animation.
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

                    // Frames run row by row: with sheetWidth 4, frame 6 is column 2, row 1.
                    float column = i % (uint)sheetWidth;
                    float row = i / (uint)sheetWidth;

                    // The matrix scales UVs down to one cell and offsets them to it: with 4
                    // columns and 2 rows, column 1 row 1 gives offset (0.25, 0.5) and scale (0.25,
                    // 0.5). column and row are floats, so the divisions are fractional.
                    sceneNode.GetMaterial(0).SetTextureMatrix(0, Matrix.Identity.BuildTextureTransform(0f, zero,
                          new Vector2Df(column / sheetWidth, row / sheetHeight),
                          new Vector2Df(1f / sheetWidth, 1f / sheetHeight)));
                }
                else
                {
                    // Reached for a finished one-shot or when no animation has been set.
                    float column = lastI % (uint)sheetWidth;
                    float row = lastI / (uint)sheetWidth;

                    sceneNode.GetMaterial(0).SetTextureMatrix(0, Matrix.Identity.BuildTextureTransform(0f, zero,
                           new Vector2Df(column / sheetWidth, row / sheetHeight),
                           new Vector2Df(1f / sheetWidth, 1f / sheetHeight)));
                }
            }
        }

        public void Remove()
        {
            // Takes the node out of the scene manager.
            sceneNode.Remove();
        }
    }

    /// <summary>
    /// Screen-space counterpart that owns no scene node: Draw blits the current cell into rect each
    /// time it is called.
    /// </summary>
    public class AnimatedSprite2D
    {
        public string name;
        public int sheetWidth;
        public int sheetHeight;
        public uint timePerFrame;
        public Dictionary<string, SpriteAnimationInfo> animations;
        public bool isFinished;
        SpriteAnimationInfo currentAnimation;
        public bool animated;
        /// <summary>
        /// Destination on screen; the cell is scaled to fill it.
        /// </summary>
        public Recti rect;

        uint startTime;
        uint lastI;

        /// <summary>
        /// Pixel size of one cell, derived from the texture size.
        /// </summary>
        int width, height;

        Texture tex;

        public AnimatedSprite2D(string name, Recti rect)
        {
            this.name = name;
            this.rect = rect;

            // Loaded before LoadInfoTXT because that method divides the texture size by the grid
            // counts.
            tex = Engine.device.VideoDriver.GetTexture(Engine.baseData + @"spritesheets/" + name + ".png");

            LoadInfoTXT(Engine.baseData + @"spritesheets/" + name + ".txt");

            isFinished = false;
        }

        void LoadInfoTXT(string filename)
        {
            if (System.IO.File.Exists(filename))
            {
                string[] lines = Utility.GetFileLines(filename);

                timePerFrame = uint.Parse(lines[0]);
                sheetWidth = int.Parse(lines[1]);
                sheetHeight = int.Parse(lines[2]);
                animations = new Dictionary<string, SpriteAnimationInfo>();
                for (int i = 3; i < lines.Length; i++)
                {
                    string[] animInfo = lines[i].Split(' ');
                    string animName = animInfo[0];
                    int animBegin = int.Parse(animInfo[1]);
                    int animEnd = int.Parse(animInfo[2]);
                    bool animLoop = bool.Parse(animInfo[3]);
                    animations.Add(animName, new SpriteAnimationInfo(animBegin, animEnd, animLoop));
                }
                animated = true;

                // Integer division: a 256-pixel sheet with 3 columns gives cells 85 wide, and the
                // leftover pixel column is never drawn.
                width = tex.Size.Width / sheetWidth;
                height = tex.Size.Height / sheetHeight;
            }
            else
                animated = false;
        }

        public void SetAnimation(string name)
        {
            isFinished = false;
            currentAnimation = animations[name];
            startTime = Engine.device.Timer.RealTime;
        }

        /// <summary>
        /// Uses the same frame timing as AnimatedSprite.Update, so it must be called every frame
        /// for the animation to advance.
        /// </summary>
        public void Draw()
        {
            if (animated)
            {
                if (currentAnimation != null && (currentAnimation.loop || !isFinished))
                {
                    uint elapsed = Engine.device.Timer.RealTime - startTime;
                    uint i = elapsed / timePerFrame + (uint)currentAnimation.begin;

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

                    int column = (int)(i % (uint)sheetWidth);
                    int row = (int)(i / (uint)sheetWidth);

                    // Source rectangle in texture pixels: cells 64 by 32 and frame 5 on a 4-column
                    // sheet give column 1, row 1, and the rectangle (64,32)-(128,64).
                    int x = column * width;
                    int y = row * height;

                    // The final true draws using the texture's alpha channel.
                    Engine.device.VideoDriver.Draw2DImage(tex, rect, new Recti(x, y, x + width, y + height), null, null, true);
                }
                else
                {
                    int column = (int)(lastI % (uint)sheetWidth);
                    int row = (int)(lastI / (uint)sheetWidth);

                    int x = column * width;
                    int y = row * height;

                    Engine.device.VideoDriver.Draw2DImage(tex, rect, new Recti(x, y, x + width, y + height), null, null, true);
                }
            }
            else
            {
                // Without a .txt file, the whole texture is drawn into rect.
                Engine.device.VideoDriver.Draw2DImage(tex, rect, new Recti(0, 0, tex.Size.Width, tex.Size.Height), null, null, true);
            }
        }

        public void Remove()
        {
            // Fetches the texture again by its path and removes it from the video driver.
            Engine.device.VideoDriver.RemoveTexture(Engine.device.VideoDriver.GetTexture(Engine.baseData + @"spritesheets/" + name + ".png"));
        }
    }

    /// <summary>
    /// Inclusive frame range, counted row by row across the sheet, plus whether it wraps.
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
