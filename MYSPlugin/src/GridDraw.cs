/*
 * Lays a grid plane over a field scene and gives a shader the point under the mouse. Load builds a
 * tiled plane mesh with an HLSL material and a triangle selector for it. Whenever the driver sets
 * shader constants, the handler casts a ray from the mouse onto that plane and passes the hit
 * point and a combined matrix to the shader. Unload unhooks the handler, drops the selector and
 * removes the node. The scene manager draws the node, so this plugin's own draw order is Off.
 */
using System.Collections.Generic;
using System.Linq;

using Iso;
using IrrlichtLime;
using IrrlichtLime.Scene;
using IrrlichtLime.Core;
using IrrlichtLime.Video;

namespace MYSPlugin
{
    public class GridDraw : ICustomPlugin
    {
        private int size;

        GPUProgrammingServices gpu;
        MaterialType gridMaterialType;
        TriangleSelector sel;
        MeshSceneNode node;

        public GridDraw(object parameter)
        {
            // The parameter must be a boxed double, or the unboxing throws; the fraction is
            // dropped, so 50.7 gives 50.
            size = (int)(double)parameter;
        }

        public void Load()
        {
            gpu = Engine.device.VideoDriver.GPUProgrammingServices;
            gpu.OnSetConstants += gpu_OnSetConstants;

            // Both shader stages come from one file; TransparentAlphaChannel is the base type that
            // the grid blends with.
            gridMaterialType = gpu.AddHighLevelShaderMaterialFromFiles("data/shaders/grid.hlsl", "vertexMain", VertexShaderType.VS_2_0, "data/shaders/grid.hlsl", "pixelMain", PixelShaderType.PS_2_0, MaterialType.TransparentAlphaChannel);

            // Assumes the current scene is a field Scene. With planeSize 1000 and size 50, the mesh
            // gets 20 by 20 tiles, and the texture repeats 20 times.
            float planeSize = ((Scene)Engine.currentScene).basePlane.Scale.X * 100;

            Mesh mesh = Engine.device.SceneManager.AddHillPlaneMesh("battleGrid", new Dimension2Df(size, size), new Dimension2Di((int)(planeSize / size), (int)(planeSize / size)), Material.Identity, 0, new Dimension2Df(0, 0), new Dimension2Df(planeSize / size, planeSize / size));
            node = Engine.device.SceneManager.AddMeshSceneNode(mesh);
            node.SetMaterialType(gridMaterialType);
            node.SetMaterialTexture(0, Engine.device.VideoDriver.GetTexture("data/spritesheets/battleui/grid.png"));
            // Lifted 0.1 above the ground so the grid sits just over the base plane.
            node.Position = new Vector3Df(0, 0.1f, 0);

            // The selector covers only the grid mesh, so the mouse ray in gpu_OnSetConstants can
            // hit nothing else.
            sel = Engine.device.SceneManager.CreateTriangleSelector(mesh, node);
        }

        void gpu_OnSetConstants(MaterialRendererServices services, int userData)
        {
            Vector3Df mousePos3D;
            Triangle3Df tri;
            SceneNode node;
            Engine.device.SceneManager.SceneCollisionManager.GetCollisionPoint(Engine.device.SceneManager.SceneCollisionManager.GetRayFromScreenCoordinates(LuaHook.GetMousePos()), sel, out mousePos3D, out tri, out node);

            // With no hit, a fixed point far out at (999, 0, 999) stands in for the mouse.
            if (mousePos3D == null)
                mousePos3D = new Vector3Df(999, 0, 999);

            // The point is raised one unit in Y before the shader gets it.
            mousePos3D += new Vector3Df(0, 1, 0);

            // Multiplies projection, view and world in that order; although it is sent as
            // xViewProjection, the product includes the world transform.
            Matrix vp = Engine.device.VideoDriver.GetTransform(TransformationState.Projection);
            vp *= Engine.device.VideoDriver.GetTransform(TransformationState.View);
            vp *= Engine.device.VideoDriver.GetTransform(TransformationState.World);

            services.SetVertexShaderConstant(services.GetVertexShaderConstantID("xViewProjection"), vp.ToArray());
            services.SetPixelShaderConstant(services.GetPixelShaderConstantID("xMousePos"), mousePos3D.ToArray());
        }

        public void Unload()
        {
            gpu.OnSetConstants -= gpu_OnSetConstants;
            // The selector is dropped before the node it was built on is removed.
            sel.Drop();
            node.Remove();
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
