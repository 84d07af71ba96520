// Plain stand-in for the IrrlichtLime 3D engine: the device is a Windows Forms window whose key
// and mouse input is raised as OnEvent, with the timer, cursor and random numbers.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using IrrlichtLime.Core;
using IrrlichtLime.Scene;
using IrrlichtLime.Video;

namespace IrrlichtLime
{
    public enum EventType { Mouse, Key }

    public enum MouseEventType { LeftDown, RightDown, MiddleDown, LeftUp, RightUp, MiddleUp, Move, Wheel }

    /// <summary>
    /// Windows virtual-key codes, so a Windows Forms key code casts straight to one.
    /// </summary>
    public enum KeyCode
    {
        LButton = 0x01, RButton = 0x02, Cancel = 0x03, MButton = 0x04, Back = 0x08, Tab = 0x09, Clear = 0x0C,
        Return = 0x0D, Shift = 0x10, Control = 0x11, Menu = 0x12, Pause = 0x13, Capital = 0x14,
        Escape = 0x1B, Space = 0x20, PageUp = 0x21, PageDown = 0x22, End = 0x23, Home = 0x24,
        Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28, Select = 0x29, Print = 0x2A, Snapshot = 0x2C,
        Insert = 0x2D, Delete = 0x2E, Help = 0x2F,
        Key0 = 0x30, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
        KeyA = 0x41, KeyB, KeyC, KeyD, KeyE, KeyF, KeyG, KeyH, KeyI, KeyJ, KeyK, KeyL, KeyM,
        KeyN, KeyO, KeyP, KeyQ, KeyR, KeyS, KeyT, KeyU, KeyV, KeyW, KeyX, KeyY, KeyZ,
        Numpad0 = 0x60, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        Multiply = 0x6A, Add, Separator, Subtract, Decimal, Divide,
        F1 = 0x70, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        NumLock = 0x90, Scroll = 0x91, LShift = 0xA0, RShift, LControl, RControl, LMenu, RMenu,
        Plus = 0xBB, Comma, Minus, Period
    }

    public class Event
    {
        public class KeyEvent
        {
            public KeyCode Key { get; internal set; }
            public bool PressedDown { get; internal set; }
        }

        public class MouseEvent
        {
            public int X { get; internal set; }
            public int Y { get; internal set; }
            public MouseEventType Type { get; internal set; }
        }

        public EventType Type { get; private set; }
        public KeyEvent Key { get; private set; }
        public MouseEvent Mouse { get; private set; }

        internal Event(KeyCode key, bool pressedDown)
        {
            Type = EventType.Key;
            Key = new KeyEvent { Key = key, PressedDown = pressedDown };
        }

        internal Event(MouseEventType type, int x, int y)
        {
            Type = EventType.Mouse;
            Mouse = new MouseEvent { Type = type, X = x, Y = y };
        }
    }

    public class IrrlichtCreationParameters
    {
        public Dimension2Di WindowSize { get; set; } = new Dimension2Di(800, 600);
        public DriverType DriverType { get; set; }
        public byte AntiAliasing { get; set; }
        public bool Fullscreen { get; set; }
        public int BitsPerPixel { get; set; }
    }

    /// <summary>
    /// Milliseconds since the device started. RealTime is the live clock; Time is the frame's
    /// time, which each IrrlichtDevice.Run sets from the clock and which holds still until the next.
    /// </summary>
    public class Timer
    {
        Stopwatch clock = Stopwatch.StartNew();

        public uint Time { get; internal set; }
        /// <summary>
        /// This counts from device start, unlike Irrlicht's real time, which reads the system
        /// clock.
        /// </summary>
        public uint RealTime { get { return (uint)clock.ElapsedMilliseconds; } }
    }

    /// <summary>
    /// Position is where the mouse last was in the window.
    /// </summary>
    public class CursorControl
    {
        bool visible = true;

        public Vector2Di Position { get; internal set; } = new Vector2Di(0, 0);

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (value != visible)
                {
                    if (value) Cursor.Show(); else Cursor.Hide();
                    visible = value;
                }
            }
        }
    }

    public class Randomizer
    {
        Random random = new Random();

        public int GetInt() { return random.Next(); }
        public float GetFloat() { return (float)random.NextDouble(); }
    }

    public class IrrlichtDevice
    {
        public delegate bool EventHandler(Event evnt);

        /// <summary>
        /// Raised for every key and mouse event of the window, to each handler in turn until one
        /// returns true.
        /// </summary>
        public event EventHandler OnEvent;

        Window window;
        bool closed;

        IrrlichtDevice(IrrlichtCreationParameters parameters)
        {
            window = new Window(this) { ClientSize = new Size(parameters.WindowSize.Width, parameters.WindowSize.Height) };
            // Fullscreen here only maximizes a borderless window, and DriverType, AntiAliasing and
            // BitsPerPixel are never read. Irrlicht instead switches the display mode and picks
            // the renderer, multisampling and colour depth from them.
            if (parameters.Fullscreen)
            {
                window.FormBorderStyle = FormBorderStyle.None;
                window.WindowState = FormWindowState.Maximized;
            }
            window.FormClosed += delegate { closed = true; };
            Timer = new Timer();
            CursorControl = new CursorControl();
            Randomizer = new Randomizer();
            VideoDriver = new VideoDriver(this);
            SceneManager = new SceneManager(this);
            window.Show();
        }

        public static IrrlichtDevice CreateDevice(IrrlichtCreationParameters parameters)
        {
            return new IrrlichtDevice(parameters);
        }

        public VideoDriver VideoDriver { get; private set; }
        public SceneManager SceneManager { get; private set; }
        public Timer Timer { get; private set; }
        public CursorControl CursorControl { get; private set; }
        public Randomizer Randomizer { get; private set; }

        internal Size ClientSize { get { return window.ClientSize; } }

        /// <summary>
        /// Starts the next frame: sets Timer.Time and handles the window's pending messages; false
        /// once the window is closed.
        /// </summary>
        public bool Run()
        {
            Timer.Time = Timer.RealTime;
            Application.DoEvents();
            return !closed;
        }

        public void Close()
        {
            closed = true;
            window.Close();
        }

        /// <summary>
        /// This closes and disposes the window at once, unlike Irrlicht, where drop only lowers a
        /// reference count and deletes the device when the count reaches zero.
        /// </summary>
        public void Drop()
        {
            Close();
            window.Dispose();
        }

        public void SetWindowCaption(string text)
        {
            window.Text = text;
        }

        internal void Show(Bitmap frame)
        {
            if (closed)
                return;
            using (Graphics g = window.CreateGraphics())
                g.DrawImageUnscaled(frame, 0, 0);
        }

        internal void Raise(Event e)
        {
            if (e.Type == EventType.Mouse)
                CursorControl.Position = new Vector2Di(e.Mouse.X, e.Mouse.Y);
            if (OnEvent != null)
                foreach (EventHandler handler in OnEvent.GetInvocationList())
                    if (handler(e))
                        break;
        }

        /// <summary>
        /// The device's window: it shows the last frame and hands its input to the device.
        /// </summary>
        class Window : Form
        {
            IrrlichtDevice device;

            public Window(IrrlichtDevice device)
            {
                this.device = device;
                FormBorderStyle = FormBorderStyle.FixedSingle;
                MaximizeBox = false;
            }

            protected override bool IsInputKey(Keys keyData) { return true; }

            protected override void OnKeyDown(KeyEventArgs e) { device.Raise(new Event((KeyCode)e.KeyCode, true)); }
            protected override void OnKeyUp(KeyEventArgs e) { device.Raise(new Event((KeyCode)e.KeyCode, false)); }
            protected override void OnMouseMove(MouseEventArgs e) { device.Raise(new Event(MouseEventType.Move, e.X, e.Y)); }
            /// <summary>
            /// The wheel event carries only the pointer position, not the wheel direction that
            /// Irrlicht reports with it.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e) { device.Raise(new Event(MouseEventType.Wheel, e.X, e.Y)); }
            protected override void OnMouseDown(MouseEventArgs e) { device.Raise(new Event(Button(e, MouseEventType.LeftDown), e.X, e.Y)); }
            protected override void OnMouseUp(MouseEventArgs e) { device.Raise(new Event(Button(e, MouseEventType.LeftUp), e.X, e.Y)); }

            static MouseEventType Button(MouseEventArgs e, MouseEventType left)
            {
                return left + (e.Button == MouseButtons.Right ? 1 : e.Button == MouseButtons.Middle ? 2 : 0);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.DrawImageUnscaled(device.VideoDriver.Front, 0, 0);
            }
        }
    }
}
