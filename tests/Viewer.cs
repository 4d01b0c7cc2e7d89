using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VEIW32.Tests
{
    /// <summary>FormMain as the program starts it, with its keys pressed as Windows Forms raises them.</summary>
    internal class Viewer : FormMain
    {
        public Viewer(string path) : base(path, false)
        {
            Show();
        }

        public Panel Panel { get { return Controls.OfType<Panel>().First(); } }

        public void Hold(Keys key) { OnKeyDown(new KeyEventArgs(key)); }
        public void Release(Keys key) { OnKeyUp(new KeyEventArgs(key)); }
        public void Press(Keys key) { Hold(key); Release(key); }

        /// <summary>Holds the key while the render loop runs for a while.</summary>
        public void HoldAWhile(Keys key)
        {
            Hold(key);
            Pump(() => false, 300);
            Release(key);
        }

        public T Private<T>(string field)
        {
            return (T)typeof(FormMain).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }

        public bool Renders()
        {
            return Pump(() => System.Text.RegularExpressions.Regex.IsMatch(Text, @"\[[1-9][0-9]* FPS\]"));
        }

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        public static bool Pump(Func<bool> until, int milliseconds = 10000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!until())
            {
                if (clock.ElapsedMilliseconds > milliseconds)
                    return false;
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>Closes the form and waits until its render loop, if any, has ended.</summary>
        public void CloseAndWait()
        {
            if (TexEditor != null && !TexEditor.IsDisposed)
                TexEditor.Close();
            Close();
            Pump(() => IsDisposed);
        }
    }

    /// <summary>A folder of files the test writes, removed with it.</summary>
    internal sealed class Folder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "veiw32-" + Guid.NewGuid().ToString("N"));

        public Folder() { Directory.CreateDirectory(Path); }

        public string Image(string name, int width, int height, Color color)
        {
            string file = File(name);
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(color);
                bitmap.Save(file, ImageFormat.Png);
            }
            return file;
        }

        public string Text(string name, string contents)
        {
            System.IO.File.WriteAllText(File(name), contents);
            return File(name);
        }

        public string Model(string name) { return Text(name, "v 0 0 0\nv 1 0 0\nf 1 2 1\n"); }

        public string File(string name) { return System.IO.Path.Combine(Path, name); }

        public void Dispose() { Directory.Delete(Path, true); }
    }
}
