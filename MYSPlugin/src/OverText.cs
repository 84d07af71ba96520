/*
 * Shows a short text string as a textured quad in the 3D scene. The quad starts offsetY above a
 * given point and slides down to it over duration, then removes itself. Load renders the text to a
 * texture, builds a two-triangle quad and adds it as a node turned to the scene's spriteRotation.
 * It then schedules a lerp that moves the node and a one-shot step that unloads it and removes its
 * plugins entry. That removal only works if name matches the key the plugin was added under.
 */
using System.Collections.Generic;
using System.Linq;

using Iso;
using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;
using Timed;

namespace MYSPlugin
{
    public class OverText : ICustomPlugin
    {
        /// <summary>
        /// The 160×80-pixel text texture is stretched over a quad 12 units wide and 11 units high.
        /// </summary>
        const int texwidth = 160;
        const int texheight = 80;

        const string font = "Helvetica";
        const int fontSize = 30;

        System.Drawing.Color color = System.Drawing.Color.Red;

        const float width = 12.0f;
        const float height = 11.0f;

        const float offsetY = 10.0f;

        const uint duration = 2000;

        public string name;
        public string value;
        public Vector3Df position;
        public Vector3Df originalPosition;
        public MeshSceneNode sceneNode;

        public OverText(string name, string value, Vector3Df position)
        {
            this.name = name;
            this.value = value;

            originalPosition = position;
            // The node starts above the target; for example a position of (100,0,50) starts it at
            // (100,10,50).
            this.position = position + new Vector3Df(0,offsetY,0);
        }

        public void Load()
        {
            Texture textTexture = Utility.RenderText(value, texwidth, texheight, new System.Drawing.Font(font, fontSize), new System.Drawing.SolidBrush(color), System.Drawing.StringAlignment.Center);

            float halfWidth = width / 2;
            MeshBuffer buffer = MeshBuffer.Create(VertexType.Standard, IndexType._32Bit);
            // Vertices run bottom-left, bottom-right, top-left, top-right. The quad is centred on
            // the node's X with its bottom edge at the origin, and V=0 at the top keeps the text
            // upright. Indices 1,0,2 and 1,2,3 form the two triangles.
            buffer.Append(new Vertex3D[]
				{
					new Vertex3D(new Vector3Df(-halfWidth, 0,0), new Vector3Df(0,0,0), Color.OpaqueWhite, new Vector2Df(0,1)),
					new Vertex3D(new Vector3Df(halfWidth, 0,0), new Vector3Df(0,0,0), Color.OpaqueWhite, new Vector2Df(1,1)),
					new Vertex3D(new Vector3Df(-halfWidth, height,0), new Vector3Df(0,0,0), Color.OpaqueWhite, new Vector2Df(0,0)),
					new Vertex3D(new Vector3Df(halfWidth, height,0), new Vector3Df(0,0,0), Color.OpaqueWhite, new Vector2Df(1,0)),
				},
            new uint[]
				{
					1, 0, 2,
					1, 2, 3,
				});
            buffer.RecalculateBoundingBox();

            Mesh mesh = Mesh.Create();
            mesh.AddMeshBuffer(buffer);
            buffer.Drop();
            mesh.RecalculateBoundingBox();

            sceneNode = Engine.device.SceneManager.AddMeshSceneNode(mesh,null,-1,position);
            mesh.Drop();

            sceneNode.SetMaterialTexture(0, textTexture);
            // Lighting is off so the text shows at its own colour. The alpha-ref material hides
            // the texture's transparent background, and with culling off the quad can be seen from
            // both sides.
            sceneNode.SetMaterialFlag(MaterialFlag.Lighting, false);
            sceneNode.SetMaterialType(MaterialType.TransparentAlphaChannelRef);
            sceneNode.SetMaterialFlag(MaterialFlag.BackFaceCulling, false);
            sceneNode.Rotation = new Vector3Df(0, ((Scene)Engine.currentScene).spriteRotation, 0);

            Engine.timeline.operations.Add(new LerpOperation(Engine.currentTime, Engine.currentTime + duration, (object s, LerpEventArgs args) =>
            {
                // The fraction runs from 0 at begin to 1 at end; for example, 1000 of 2000 elapsed
                // gives 0.5.
                sceneNode.Position = Utility.Lerp(position, originalPosition, (float)(args.current - args.begin) / (args.end - args.begin));
            }));

            // Scheduled 10 time units after the lerp's end, so the final lerp step runs before the
            // node is removed.
            Engine.timeline.operations.Add(new TimedOperation(Engine.currentTime+duration+10, (object s, TimedEventArgs args) =>
            {
                // Removing the entry frees its OT key for reuse by CustomLua.OverText.
                Unload();
                ((Scene)Engine.currentScene).plugins.Remove(name);
            }));
        }

        public void Unload()
        {
            // The texture is taken back from the material because only the node is stored.
            Engine.device.VideoDriver.RemoveTexture(sceneNode.GetMaterial(0).GetTexture(0));
            sceneNode.Remove();
        }
        public void OnEvent(Event evnt)
        {
        }
        public void OnUpdate()
        {
        }
        public void OnDraw()
        {
        }

        public PluginDrawOrder GetDrawOrder()
        {
            return PluginDrawOrder.Off;
        }
    }
}
