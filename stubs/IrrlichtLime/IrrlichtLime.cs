// Stand-in for IrrlichtLime, the .NET wrapper of the Irrlicht 3D engine, which is built for Windows
// and Direct3D 9 and can't load here. It renders nothing: it keeps the scene's nodes and their
// transforms, counts frames and time, and holds only the members VEIW32's FormMain calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;

namespace IrrlichtLime
{
    public class IrrlichtCreationParameters
    {
        public IntPtr WindowID;
        public DriverType DriverType;
        public byte AntiAliasing;
        public bool VSync;
    }

    public class IrrlichtDevice
    {
        private bool closed;

        public VideoDriver VideoDriver { get; } = new VideoDriver();
        public SceneManager SceneManager { get; } = new SceneManager();
        public Timer Timer { get; } = new Timer();
        public GUIEnvironment GUIEnvironment { get; } = new GUIEnvironment();

        public static IrrlichtDevice CreateDevice(IrrlichtCreationParameters parameters)
        {
            return new IrrlichtDevice();
        }

        public bool Run() { return !closed; }
        public void Yield() { Thread.Sleep(1); }
        public void Close() { closed = true; }
        public void Drop() { closed = true; }
    }

    /// <summary>Time is in milliseconds from the device's creation, as of the last Tick.</summary>
    public class Timer
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();

        public uint Time { get; private set; }

        public void Tick() { Time = (uint)clock.ElapsedMilliseconds; }
    }

    public class GUIEnvironment
    {
        public void DrawAll() { }
    }
}

namespace IrrlichtLime.Core
{
    public struct Vector3Df
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public Vector3Df(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vector3Df(float all) : this(all, all, all) { }
    }
}

namespace IrrlichtLime.Video
{
    public enum DriverType { Direct3D9 }

    public enum MaterialFlag { Lighting, AntiAliasing, GouraudShading, TrilinearFilter, Wireframe }

    [Flags]
    public enum ClearBufferFlag { Color = 1, Depth = 2, Stencil = 4 }

    public struct Color
    {
        public uint ARGB;

        public Color(uint argb) { ARGB = argb; }
        public Color(int r, int g, int b) : this(0xFF000000u | (uint)r << 16 | (uint)g << 8 | (uint)b) { }
    }

    public struct Colorf
    {
        public float R, G, B;

        public Colorf(float r, float g, float b) { R = r; G = g; B = b; }
    }

    public class Texture
    {
        public string Name { get; }

        public Texture(string name) { Name = name; }
    }

    public class VideoDriver
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long second;
        private int frames;

        /// <summary>The number of frames ended in the last whole second.</summary>
        public int FPS { get; private set; }
        public string Name { get { return "Stand-in driver (draws nothing)"; } }

        /// <summary>Null where no file is at the path, as the engine gives for what it can't load.</summary>
        public Texture GetTexture(string path)
        {
            return File.Exists(path) ? new Texture(path) : null;
        }

        public void BeginScene(ClearBufferFlag flags) { }
        public void BeginScene(ClearBufferFlag flags, Color color) { }

        public void EndScene()
        {
            long now = clock.ElapsedMilliseconds / 1000;
            if (now != second)
            {
                FPS = now == second + 1 ? frames : 0;
                second = now;
                frames = 0;
            }
            frames++;
        }
    }
}

namespace IrrlichtLime.Scene
{
    public class Mesh
    {
        public string Name { get; }

        public Mesh(string name) { Name = name; }
    }

    public class SceneNode
    {
        public Vector3Df Position { get; set; }
        public Vector3Df Rotation { get; set; }
        public Vector3Df Scale { get; set; } = new Vector3Df(1);

        public void SetMaterialFlag(MaterialFlag flag, bool on) { }
        public void SetMaterialTexture(int layer, Texture texture) { }
    }

    public class CameraSceneNode : SceneNode
    {
        public Vector3Df Target { get; set; }
        public bool TargetAndRotationBinding { get; set; }
    }

    public class SceneManager
    {
        public CameraSceneNode AddCameraSceneNode() { return new CameraSceneNode(); }

        public SceneNode AddLightSceneNode(SceneNode parent, Vector3Df position, Colorf colour, float radius)
        {
            return new SceneNode { Position = position };
        }

        /// <summary>Null where no file is at the path; the file itself is not read.</summary>
        public Mesh GetMesh(string path)
        {
            return File.Exists(path) ? new Mesh(path) : null;
        }

        public SceneNode AddMeshSceneNode(Mesh mesh) { return mesh == null ? null : new SceneNode(); }
        public SceneNode AddCubeSceneNode() { return new SceneNode(); }
        public void DrawAll() { }
    }
}
