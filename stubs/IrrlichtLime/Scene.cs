// Plain stand-in for the IrrlichtLime 3D engine: the scene keeps its nodes, camera, meshes and
// triangle selectors and picks points on them for real, but draws no 3D.
using System;
using System.Collections.Generic;
using IrrlichtLime.Core;
using IrrlichtLime.Video;

namespace IrrlichtLime.Video
{
    public class Vertex3D
    {
        public Vector3Df Position { get; set; }
        public Vector3Df Normal { get; set; }
        public Color Color { get; set; }
        public Vector2Df TCoords { get; set; }

        public Vertex3D(Vector3Df position, Vector3Df normal, Color color, Vector2Df tcoords)
        {
            Position = position; Normal = normal; Color = color; TCoords = tcoords;
        }
    }
}

namespace IrrlichtLime.Scene
{
    public enum CullingType { Off, Box, FrustumBox, FrustumSphere, OcclusionQuery }

    public class VertexBuffer
    {
        List<Vertex3D> vertices = new List<Vertex3D>();

        public static VertexBuffer Create() { return new VertexBuffer(); }
        public void Add(Vertex3D vertex) { vertices.Add(vertex); }
        public Vertex3D[] Vertices { get { return vertices.ToArray(); } }
        public void Drop() { }
    }

    public class MeshBuffer
    {
        internal List<Vertex3D> Vertices = new List<Vertex3D>();
        internal List<uint> Indices = new List<uint>();

        /// <summary>
        /// Both arguments are ignored and the buffer is always an untyped list of vertices and
        /// indices, unlike IrrlichtLime, which builds the buffer with the given vertex and index
        /// type.
        /// </summary>
        public static MeshBuffer Create(VertexType vertexType, IndexType indexType) { return new MeshBuffer(); }

        /// <summary>
        /// Adds the vertices and the triangles' indices, counted from the first added vertex.
        /// </summary>
        public void Append(Vertex3D[] vertices, uint[] indices)
        {
            uint first = (uint)Vertices.Count;
            Vertices.AddRange(vertices);
            foreach (uint i in indices)
                Indices.Add(first + i);
        }

        /// <summary>
        /// In this stub, nothing is computed here, unlike Irrlicht, which recomputes the buffer's
        /// bounding box from its vertices.
        /// </summary>
        public void RecalculateBoundingBox() { }
        /// <summary>
        /// Does nothing in this stub, unlike Irrlicht, where Drop lowers the reference count and
        /// frees the object at zero.
        /// </summary>
        public void Drop() { }
    }

    public class Mesh
    {
        internal List<MeshBuffer> Buffers = new List<MeshBuffer>();

        public static Mesh Create() { return new Mesh(); }
        public void AddMeshBuffer(MeshBuffer buffer) { Buffers.Add(buffer); }
        public void RecalculateBoundingBox() { }
        public void Drop() { }
    }

    public class SceneNode
    {
        internal SceneManager Manager;
        Vector3Df position = new Vector3Df(), rotation = new Vector3Df(), scale = new Vector3Df(1, 1, 1);
        Material material = new Material();

        public Vector3Df Position { get { return Copy(position); } set { position = Copy(value); } }
        /// <summary>
        /// Degrees about X, Y and Z.
        /// </summary>
        public Vector3Df Rotation { get { return Copy(rotation); } set { rotation = Copy(value); } }
        public Vector3Df Scale { get { return Copy(scale); } set { scale = Copy(value); } }
        public bool Visible { get; set; } = true;
        public CullingType AutomaticCulling { get; set; }

        internal Matrix AbsoluteTransformation { get { return Matrix.Transform(position, rotation, scale); } }

        /// <summary>
        /// The index is ignored and every node holds one material, unlike Irrlicht, which returns
        /// the material with that number.
        /// </summary>
        public Material GetMaterial(int num) { return material; }
        public void SetMaterialFlag(MaterialFlag flag, bool value) { material.Flags[flag] = value; }
        public void SetMaterialType(MaterialType type) { material.Type = type; }
        public void SetMaterialTexture(int layer, Texture texture) { material.Textures[layer] = texture; }

        public void Remove() { Manager.Nodes.Remove(this); }
        /// <summary>
        /// These two do nothing in this stub, unlike Irrlicht, which detaches the node's animators
        /// and child nodes.
        /// </summary>
        public void RemoveAnimators() { }
        public void RemoveChildren() { }

        static Vector3Df Copy(Vector3Df v) { return new Vector3Df(v.X, v.Y, v.Z); }
    }

    public class MeshSceneNode : SceneNode
    {
        public Mesh Mesh { get; internal set; }
    }

    /// <summary>
    /// Looks from Position at Target with +Y up; the projection starts as a perspective one.
    /// </summary>
    public class CameraSceneNode : SceneNode
    {
        Vector3Df target = new Vector3Df(0, 0, 100);
        Matrix projection = Matrix.Identity.BuildProjectionMatrixPerspectiveFovLH((float)Math.PI / 2.5f, 4f / 3f, 1, 3000);

        public Vector3Df Target { get { return new Vector3Df(target.X, target.Y, target.Z); } set { target = new Vector3Df(value.X, value.Y, value.Z); } }
        public Matrix ProjectionMatrix { get { return projection * new Matrix(); } }
        public Matrix ViewMatrix { get { return Matrix.LookAtLH(Position, target, new Vector3Df(0, 1, 0)); } }

        /// <summary>
        /// The isOrthogonal flag is ignored here, while Irrlicht records it on the camera.
        /// </summary>
        public void SetProjectionMatrix(Matrix projection, bool isOrthogonal) { this.projection = projection * new Matrix(); }
    }

    /// <summary>
    /// The triangles of a mesh, placed by the node's position, rotation and scale at the time
    /// they are asked for.
    /// </summary>
    public class TriangleSelector
    {
        Mesh mesh;
        internal SceneNode Node;

        internal TriangleSelector(Mesh mesh, SceneNode node) { this.mesh = mesh; Node = node; }

        public void Drop() { }

        internal IEnumerable<Triangle3Df> Triangles()
        {
            Matrix m = Node.AbsoluteTransformation;
            foreach (MeshBuffer b in mesh.Buffers)
                for (int i = 0; i + 2 < b.Indices.Count; i += 3)
                    yield return new Triangle3Df(m.TransformPoint(b.Vertices[(int)b.Indices[i]].Position),
                        m.TransformPoint(b.Vertices[(int)b.Indices[i + 1]].Position), m.TransformPoint(b.Vertices[(int)b.Indices[i + 2]].Position));
        }
    }

    public class SceneCollisionManager
    {
        SceneManager manager;

        internal SceneCollisionManager(SceneManager manager) { this.manager = manager; }

        /// <summary>
        /// The line through that pixel from the near to the far plane of the active camera.
        /// </summary>
        public Line3Df GetRayFromScreenCoordinates(Vector2Di pos)
        {
            CameraSceneNode camera = manager.ActiveCamera;
            Dimension2Di size = manager.Device.VideoDriver.ScreenSize;
            Matrix inverse = (camera.ProjectionMatrix * camera.ViewMatrix).Inverse();
            float x = 2f * pos.X / size.Width - 1, y = 1 - 2f * pos.Y / size.Height;
            return new Line3Df(inverse.TransformPoint(new Vector3Df(x, y, 0)), inverse.TransformPoint(new Vector3Df(x, y, 1)));
        }

        /// <summary>
        /// The nearest point where the ray meets one of the selector's triangles; false, with
        /// null outputs, when it meets none.
        /// </summary>
        public bool GetCollisionPoint(Line3Df ray, TriangleSelector selector, out Vector3Df collisionPoint, out Triangle3Df collisionTriangle, out SceneNode collisionNode)
        {
            collisionPoint = null; collisionTriangle = null; collisionNode = null;
            float nearest = float.MaxValue;
            foreach (Triangle3Df t in selector.Triangles())
            {
                float d = t.Intersect(ray);
                if (d >= 0 && d < nearest)
                {
                    nearest = d;
                    collisionPoint = ray.Start + (ray.End - ray.Start) * d;
                    collisionTriangle = t;
                    collisionNode = selector.Node;
                }
            }
            return collisionPoint != null;
        }
    }

    public class Attributes
    {
        Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetValue(string name, bool value) { values[name] = value; }
    }

    public class SceneManager
    {
        internal IrrlichtDevice Device;
        internal List<SceneNode> Nodes = new List<SceneNode>();
        internal Matrix World;

        internal SceneManager(IrrlichtDevice device)
        {
            Device = device;
            SceneCollisionManager = new SceneCollisionManager(this);
            Attributes = new Attributes();
        }

        public SceneCollisionManager SceneCollisionManager { get; private set; }
        public Attributes Attributes { get; private set; }
        public CameraSceneNode ActiveCamera { get; private set; }

        public CameraSceneNode AddCameraSceneNode()
        {
            ActiveCamera = Add(new CameraSceneNode(), null);
            return ActiveCamera;
        }

        public MeshSceneNode AddMeshSceneNode(Mesh mesh, SceneNode parent = null, int id = -1, Vector3Df position = null)
        {
            // Parent and id are dropped, so the node is never attached under a parent, unlike
            // Irrlicht, which places it in the parent's subtree.
            return Add(new MeshSceneNode { Mesh = mesh }, position);
        }

        /// <summary>
        /// A cube of that edge length centred on the node.
        /// </summary>
        public MeshSceneNode AddCubeSceneNode(float size, SceneNode parent, int id, Vector3Df position)
        {
            var b = new MeshBuffer();
            float h = size / 2;
            var corners = new Vertex3D[8];
            for (int i = 0; i < 8; i++)
                corners[i] = new Vertex3D(new Vector3Df((i & 1) == 0 ? -h : h, (i & 2) == 0 ? -h : h, (i & 4) == 0 ? -h : h), new Vector3Df(), Color.OpaqueWhite, new Vector2Df());
            // Normals and texture coordinates stay zero, unlike Irrlicht's cube, which gives each
            // face its own normals and texture coordinates.
            b.Append(corners, new uint[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
            var mesh = new Mesh();
            mesh.AddMeshBuffer(b);
            return AddMeshSceneNode(mesh, parent, id, position);
        }

        /// <summary>
        /// A flat grid of tiles on X-Z, centred on the origin, its texture repeated the given
        /// number of times across it.
        /// </summary>
        public Mesh AddHillPlaneMesh(string name, Dimension2Df tileSize, Dimension2Di tileCount, Material material = null, float hillHeight = 0,
            Dimension2Df countHills = null, Dimension2Df textureRepeatCount = null)
        {
            // The material, hill height and hill count are ignored, so the plane is always flat,
            // unlike Irrlicht, which raises hills.
            var repeat = textureRepeatCount ?? new Dimension2Df(1, 1);
            var b = new MeshBuffer();
            int w = tileCount.Width, d = tileCount.Height;
            for (int z = 0; z <= d; z++)
                for (int x = 0; x <= w; x++)
                    b.Vertices.Add(new Vertex3D(new Vector3Df((x - w / 2f) * tileSize.Width, 0, (z - d / 2f) * tileSize.Height), new Vector3Df(0, 1, 0),
                        Color.OpaqueWhite, new Vector2Df(repeat.Width * x / w, repeat.Height * (1 - (float)z / d))));
            for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++)
                {
                    uint i = (uint)(z * (w + 1) + x), up = i + (uint)w + 1;
                    b.Indices.AddRange(new[] { i, up, up + 1, i, up + 1, i + 1 });
                }
            var mesh = new Mesh();
            mesh.AddMeshBuffer(b);
            return mesh;
        }

        public TriangleSelector CreateTriangleSelector(Mesh mesh, SceneNode node) { return new TriangleSelector(mesh, node); }

        /// <summary>
        /// Draws no 3D; as a renderer does before drawing each visible node of a shader material,
        /// it raises the shader's OnSetConstants with that node as the world transform.
        /// </summary>
        public void DrawAll()
        {
            GPUProgrammingServices gpu = Device.VideoDriver.GPUProgrammingServices;
            foreach (SceneNode node in Nodes.ToArray())
                if (node.Visible && gpu.Materials.Contains(node.GetMaterial(0).Type))
                {
                    World = node.AbsoluteTransformation;
                    gpu.SetConstants();
                    World = null;
                }
        }

        T Add<T>(T node, Vector3Df position) where T : SceneNode
        {
            node.Manager = this;
            if (position != null)
                node.Position = position;
            Nodes.Add(node);
            return node;
        }
    }
}
