/*
 * Runs FormMain end to end through Viewer, which shows the form and calls its key handlers
 * directly, and Folder, which writes each test's input files into a fresh temp folder. xunit
 * builds a new ViewerTests for every test and disposes it afterwards, so every test starts through
 * Start: teardown can then close each form and wait for its render loop before the folder is
 * deleted. Tests read the form's state through its non-private members, or through private fields
 * by name with Viewer.Private. Model and DDS tests wait on Renders first, so a scene exists before
 * any key is pressed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IrrlichtLime.Scene;
using Xunit;

namespace VEIW32.Tests
{
    public class ViewerTests : IDisposable
    {
        private readonly Folder folder = new Folder();
        private readonly List<Viewer> viewers = new List<Viewer>();

        /// <summary>
        /// Registering the viewer here means it is still closed in Dispose when an assertion fails
        /// partway through the test.
        /// </summary>
        private Viewer Start(string path)
        {
            Viewer viewer = new Viewer(path);
            viewers.Add(viewer);
            return viewer;
        }

        /// <summary>
        /// CloseAndWait's Pump gives up after ten seconds, so a form that never disposes slows
        /// teardown but does not hang it.
        /// </summary>
        public void Dispose()
        {
            foreach (Viewer viewer in viewers)
                viewer.CloseAndWait();
            folder.Dispose();
        }

        [Fact]
        public void StartWithoutAFileOrOnAMissingModelOpensNothing()
        {
            // An empty path is what Program.Main passes when it gets no argument.
            Viewer none = Start("");
            Assert.Equal("NO FILE! - VEIW32, Alpha", none.Text);
            // With nothing open, the image and folder keys do nothing.
            none.Press(Keys.D);
            none.Press(Keys.Right);
            Viewer missing = Start(folder.File("none.obj"));
            Assert.Equal("NO FILE! - VEIW32, Alpha", missing.Text);
            // A null smgr shows that no scene was created for the missing model.
            Assert.Null(missing.smgr);
        }

        [Fact]
        public void StartOnAnImageShowsItAtItsSize()
        {
            Viewer viewer = Start(folder.Image("a.png", 120, 80, Color.Red));
            Assert.Equal("A.PNG - VEIW32, Alpha", viewer.Text);
            Assert.Equal(new Size(120, 80), viewer.PBox.Image.Size);
            Assert.Equal(new Size(120, 80), viewer.PBox.Size);
            // The picture box and the client area both take the image's own pixel size.
            Assert.Equal(new Size(120, 80), viewer.ClientSize);
        }
    

        [Fact]
        public void OOpensTheFileChosenInTheDialog()
        {
            Viewer viewer = Start("");
            string file = folder.Image("o.png", 30, 20, Color.Red);
            // Mono's dialog makes thumbnails of the folder's images in the background; a click
            // before they are done deadlocks it, so the chooser waits a second first.
            int ticks = 0;
            // Press(Keys.O) does not return until the dialog closes, so this timer, run by the
            // dialog's modal message loop, has to choose the file.
            Timer chooser = new Timer { Interval = 100 };
            chooser.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Open");
                if (dialog == null || ++ticks < 10)
                    return;
                chooser.Stop();
                // The path goes into the first combo box whose text is empty.
                dialog.Controls.OfType<ComboBox>().First(box => box.Text == "").Text = file;
                dialog.Controls.OfType<Button>().First(button => button.Text == "Open").PerformClick();
            };
            chooser.Start();
            viewer.Press(Keys.O);
            // The chooser is disposed only after Press returns, by which point the dialog has
            // closed.
            chooser.Dispose();
            Assert.Equal("O.PNG - VEIW32, Alpha", viewer.Text);
        }

        [Fact]
        public void ATallImageIsFittedToThePanel()
        {
            // An image as tall as the screen cannot fit the panel, so it is scaled to the panel's
            // height. With a 600-pixel panel and a 1080-pixel screen the width is 40 * 600 / 1080
            // = 22.2, rounded to 22.
            int tall = Screen.PrimaryScreen.Bounds.Height;
            Viewer viewer = Start(folder.Image("tall.png", 40, tall, Color.Blue));
            Assert.Equal(new Size((int)Math.Round(viewer.Panel.Height * 40f / tall), viewer.Panel.Height), viewer.PBox.Size);
        }

        [Fact]
        public void ImageKeysMoveAndSizeThePicture()
        {
            Viewer viewer = Start(folder.Image("a.png", 120, 80, Color.Red));
            viewer.Press(Keys.D);
            // D shifts the picture 16 pixels right, and Space puts it back at the origin.
            Assert.Equal(new Point(16, 0), viewer.PBox.Location);
            viewer.Press(Keys.Space);
            Assert.Equal(new Point(0, 0), viewer.PBox.Location);
            viewer.Press(Keys.K);
            // K doubles the size and L halves it. A single Q key-down adds 32 to each side (120 +
            // 32 = 152, 80 + 32 = 112). G restores the image size, and H fits the picture to the
            // panel.
            Assert.Equal(new Size(240, 160), viewer.PBox.Size);
            viewer.Press(Keys.L);
            Assert.Equal(new Size(120, 80), viewer.PBox.Size);
            viewer.Hold(Keys.Q);
            Assert.Equal(new Size(152, 112), viewer.PBox.Size);
            viewer.Press(Keys.G);
            Assert.Equal(new Size(120, 80), viewer.PBox.Size);
            viewer.Press(Keys.H);
            Assert.Equal(viewer.Panel.Size, viewer.PBox.Size);
        }

        [Fact]
        public void VAndCTurnTheImageAQuarter()
        {
            string file = folder.File("turn.png");
            using (Bitmap bitmap = new Bitmap(120, 80))
            {
                // A single red pixel at the top-left corner shows which way each turn goes.
                bitmap.SetPixel(0, 0, Color.Red);
                bitmap.Save(file);
            }
            Viewer viewer = Start(file);
            viewer.Press(Keys.V);
            Assert.Equal(new Size(80, 120), viewer.PBox.Image.Size);
            Assert.Equal(new Size(80, 120), viewer.PBox.Size);
            // After V the red pixel is at the top-right, so V turns the image clockwise.
            Assert.Equal(Color.Red.ToArgb(), ((Bitmap)viewer.PBox.Image).GetPixel(79, 0).ToArgb());
            viewer.Press(Keys.C);
            // Two presses of C take the top-right pixel to the bottom-left corner, (0, 119). A
            // half turn keeps the 80 x 120 size.
            viewer.Press(Keys.C);
            Assert.Equal(new Size(80, 120), viewer.PBox.Size);
            Assert.Equal(Color.Red.ToArgb(), ((Bitmap)viewer.PBox.Image).GetPixel(0, 119).ToArgb());
        }

        [Fact]
        public void ATgaOpensWithItsPixelsInPlace()
        {
            // 3 x 2, 24 bits, rows stored bottom first; the top-left pixel is red, the rest grey.
            List<byte> tga = new List<byte> { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 3, 0, 2, 0, 24, 0 };
            for (int i = 0; i < 6; i++)
                tga.AddRange(i == 3 ? new byte[] { 0, 0, 255 } : new byte[] { 128, 128, 128 });
            string file = folder.File("a.tga");
            File.WriteAllBytes(file, tga.ToArray());
            Bitmap image = (Bitmap)Start(file).PBox.Image;
            Assert.Equal(new Size(3, 2), image.Size);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), image.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(128, 128, 128).ToArgb(), image.GetPixel(0, 1).ToArgb());
        }

        [Fact]
        public void AnXmlFileOpensAsATree()
        {
            Viewer viewer = Start(folder.Text("a.xml", "<root><item name=\"one\">hello</item></root>"));
            TreeView tree = Assert.IsType<TreeView>(viewer.Panel.Controls[0]);
            TreeNode root = Assert.Single(tree.Nodes.Cast<TreeNode>());
            Assert.Equal("root", root.Text);
            TreeNode item = Assert.Single(root.Nodes.Cast<TreeNode>());
            Assert.Equal("item", item.Text);
            // Attribute nodes come before text nodes, because XmlTreeViewBuilder adds attributes
            // first.
            Assert.Equal(new[] { "name = one", "hello" }, item.Nodes.Cast<TreeNode>().Select(n => n.Text));
            // ExpandAll in GetTreeView is what expands the item node.
            Assert.True(item.IsExpanded);
            Assert.Equal("A.XML - VEIW32, Alpha", viewer.Text);
        }

        [Fact]
        public void AModelRendersAndTheKeysMoveIt()
        {
            Viewer viewer = Start(folder.Model("m.obj"));
            Assert.True(viewer.Renders(), viewer.Text);
            // The title puts the frame rate between the file name and the program name.
            Assert.Matches(@"^M\.OBJ \[\d+ FPS\] - VEIW32, Alpha$", viewer.Text);
            SceneNode model = viewer.Private<SceneNode>("cube");
            viewer.HoldAWhile(Keys.E);
            // Holding E moves the camera back along Z, beyond -100 within about 300 ms of the
            // loop.
            Assert.True(viewer.cam.Position.Z < -100);
            viewer.HoldAWhile(Keys.R);
            Assert.True(model.Position.Y > 0);
            viewer.HoldAWhile(Keys.D);
            Assert.True(model.Rotation.Y < 0);
            viewer.Hold(Keys.Space);
            // While Space is held the loop brings the rotation back to zero, and Pump allows up to
            // ten seconds for that.
            Assert.True(Viewer.Pump(() => model.Rotation.Y == 0));
            viewer.Release(Keys.Space);
        }

        [Fact]
        public void TAndYSwitchWireframeAndLightingOnAModel()
        {
            Viewer viewer = Start(folder.Model("m.obj"));
            Assert.True(viewer.Renders());
            viewer.Press(Keys.T);
            Assert.True(viewer.Private<bool>("WireFrame"));
            viewer.Press(Keys.T);
            Assert.False(viewer.Private<bool>("WireFrame"));
            viewer.Press(Keys.Y);
            Assert.False(viewer.Lighting);
            viewer.Press(Keys.Y);
            Assert.True(viewer.Lighting);
            // An XML file opened next has no model for Y to light.
            Drop(viewer, "OnDragDrop", new DataObject(DataFormats.FileDrop, new[] { folder.Text("a.xml", "<root/>") }));
            viewer.Press(Keys.Y);
            // Lighting stays true because nothing was toggled.
            Assert.True(viewer.Lighting);
        }

        [Fact]
        public void IShowsTheImageInThePanoramaAndBack()
        {
            Viewer viewer = Start(folder.Image("a.png", 120, 80, Color.Red));
            viewer.Press(Keys.I);
            Assert.True(viewer.Renders());
            Assert.True(viewer.Equirectangular);
            viewer.HoldAWhile(Keys.D);
            Assert.True(viewer.cam.Rotation.Y > 0);
            viewer.Press(Keys.I);
            Assert.False(viewer.Equirectangular);
            Assert.Equal(new Size(120, 80), viewer.PBox.Image.Size);
            Assert.Same(viewer.PBox, viewer.Panel.Controls[0]);
        }

        [Fact]
        public void ADdsFileIsShownOnAFlatPanel()
        {
            // The file holds only a four-byte tag. VideoDriver.GetTexture here checks only that
            // the file exists.
            Viewer viewer = Start(folder.Text("a.dds", "DDS "));
            Assert.True(viewer.Renders(), viewer.Text);
            Assert.StartsWith("A.DDS [", viewer.Text);
            SceneNode panel = viewer.Private<SceneNode>("cube");
            // The flat panel sits 12 units to the left of the origin. For this panel E stretches
            // it along Z and D moves it along Z.
            Assert.Equal(-12, panel.Position.X);
            viewer.HoldAWhile(Keys.E);
            Assert.True(panel.Scale.Z > 1);
            viewer.HoldAWhile(Keys.D);
            Assert.True(panel.Position.Z > 0);
        }

        [Fact]
        public void TheTextureEditorAddsLayersThatUApplies()
        {
            Viewer viewer = Start(folder.Model("m.obj"));
            Assert.True(viewer.Renders());
            viewer.Press(Keys.Z);
            Assert.True(viewer.TexEditor.Visible);
            viewer.Press(Keys.Insert);
            // Insert adds the layer at key 1 with an empty path. Since Items[1] is checked below,
            // a layer at key 0 must already be listed.
            Assert.Equal("", viewer.Textures[1]);
            string texture = folder.Image("t.png", 8, 8, Color.Green);
            // AddLayer with an existing index replaces that layer's path and relists the layers.
            viewer.TexEditor.AddLayer(1, texture);
            Assert.Equal(texture, viewer.Textures[1]);
            Assert.Equal("1: " + texture, viewer.TexEditor.listLayers.Items[1]);
            viewer.Press(Keys.U);
            viewer.Press(Keys.Z);
            // A second Z closes the editor, and the closed form is disposed.
            Assert.True(viewer.TexEditor.IsDisposed);
        }

        [Fact]
        public void RightAndLeftGoThroughTheFolderAndWrap()
        {
            folder.Image("a.png", 20, 20, Color.Red);
            folder.Image("b.bmp", 20, 20, Color.Blue);
            folder.Model("c.obj");
            folder.Text("sheet.xlsx", "not viewable");
            // The xlsx file is written but left out of the expected list, so the viewer must skip
            // it. The test expects the viewer to order files as Directory.GetFiles does.
            string[] files = Directory.GetFiles(folder.Path).Where(file => !file.EndsWith(".xlsx")).ToArray();
            // Started on a name in the current folder, as `VEIW32.exe a.png` is.
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder.Path;
            // A bare file name resolves against the current directory, which is restored once the
            // first key has been handled. FPath is then compared with full paths.
            Viewer viewer = Start(Path.GetFileName(files[0]));
            // With three files, Left from index 0 wraps to 2. Right then goes 2 → 0 → 1, and two
            // more presses go 1 → 2 → 0.
            viewer.Press(Keys.Left);
            Environment.CurrentDirectory = current;
            Assert.Equal(files[2], viewer.FPath);
            viewer.Press(Keys.Right);
            Assert.Equal(files[0], viewer.FPath);
            viewer.Press(Keys.Right);
            Assert.Equal(files[1], viewer.FPath);
            Assert.Equal(Path.GetFileName(files[1]).ToUpper(), viewer.FileTitleBar);
            viewer.Press(Keys.Right);
            viewer.Press(Keys.Right);
            Assert.Equal(files[0], viewer.FPath);
        }

        [Fact]
        public void ADroppedFileOpens()
        {
            Viewer viewer = Start("");
            // Two files are dropped, and only the first one is expected to open.
            DataObject data = new DataObject(DataFormats.FileDrop, new[] { folder.Image("a.png", 30, 20, Color.Red), folder.Image("b.png", 50, 20, Color.Red) });
            Assert.Equal(DragDropEffects.Copy, Drop(viewer, "OnDragEnter", data));
            Drop(viewer, "OnDragDrop", data);
            Assert.Equal("A.PNG - VEIW32, Alpha", viewer.Text);
        }

        [Fact]
        public void AfterSpaceOnAnImageAModelOpenedNextTurns()
        {
            Viewer viewer = Start(folder.Image("a.png", 30, 20, Color.Red));
            viewer.Press(Keys.Space);
            // The model still turns with D, so the state Space set for the image does not block
            // the model opened next.
            Drop(viewer, "OnDragDrop", new DataObject(DataFormats.FileDrop, new[] { folder.Model("m.obj") }));
            Assert.True(viewer.Renders());
            viewer.HoldAWhile(Keys.D);
            Assert.True(viewer.Private<SceneNode>("cube").Rotation.Y < 0);
        }

        /// <summary>
        /// OnDragEnter and OnDragDrop are protected members of Control, so reflection invokes them
        /// on the panel. The handler sets the Effect it accepts, and that is read back from the
        /// same arguments, which start at None.
        /// </summary>
        private static DragDropEffects Drop(Viewer viewer, string raise, DataObject data)
        {
            DragEventArgs drag = new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
            typeof(Control).GetMethod(raise, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(viewer.Panel, new object[] { drag });
            return drag.Effect;
        }

        [Fact]
        public void ClosingWhileAModelRendersEndsTheLoopFirst()
        {
            Viewer viewer = Start(folder.Model("m.obj"));
            Assert.True(viewer.Renders());
            viewer.Close();
            // Close does not dispose the form straight away while the model renders. The form is
            // disposed only once the pumped messages let the render loop end.
            Assert.False(viewer.IsDisposed);
            Assert.True(Viewer.Pump(() => viewer.IsDisposed));
            Viewer image = Start(folder.Image("a.png", 30, 20, Color.Red));
            // Escape also closes the form, and it is disposed after pumping.
            image.Press(Keys.Escape);
            Assert.True(Viewer.Pump(() => image.IsDisposed));
        }

    }
}
