/*
 * A viewer that opens one file and shows it in a docked panel in one of three ways, chosen by its
 * extension: pictures in a picture box the user can drag and resize, XML as a tree, and meshes,
 * panoramas and DDS files as an Irrlicht scene. Open chooses the view; NewPBoxContent builds the
 * picture box, and initializeIrrlichtDevice starts a BackgroundWorker whose DoWork creates the
 * device in the panel's window and runs the render loop. Key handlers set boolean flags that the
 * loop reads on every frame. Other scene edits from the UI thread go through the SceneChanges
 * queue, which the loop drains between frames. The arrow keys step to the next or previous
 * viewable file in the same folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.ExceptionServices;

using IrrlichtLime;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using IrrlichtLime.Scene;
using System.ComponentModel;
using System.Threading;
using System.IO;
using Paloma;
using System.Xml;
using Color = IrrlichtLime.Video.Color;
using Image = System.Drawing.Image;
namespace VEIW32
{
    public class FormMain : Form
    {

        #region VARIABLES

        internal string VeiwName = "VEIW32, Alpha";
        /// <summary>
        /// Creation parameters for the Irrlicht device, plus an optional clear color. When
        /// BackColor is null, the render loop clears only depth and stencil, not color.
        /// </summary>
        private class DeviceSettings : IrrlichtCreationParameters
        {
            public Color? BackColor = new Color(212, 208, 200);

            public DeviceSettings(IntPtr windowID, DriverType driverType, byte antiAliasing, Color? backColor, bool vSync)
            {
                this.WindowID = windowID;
                this.DriverType = driverType;
                this.AntiAliasing = 16;
                this.BackColor = backColor;
                this.VSync = vSync;
            }
        }

        /// <summary>
        /// Driver, scene manager and camera are set again on the render thread for each new device.
        /// Only code running on that thread should use them.
        /// </summary>
        internal VideoDriver drv;
        internal SceneManager smgr;
        internal CameraSceneNode cam;
        /// <summary>
        /// The single node on view: the loaded model, the SPHERE.X mesh for a panorama, or a
        /// flattened cube for a DDS file.
        /// </summary>
        private SceneNode cube;

        /// <summary>
        /// Scene changes asked for on the UI thread. The render loop runs them between frames, so
        /// only its thread touches the scene, and none runs once its device is dropped.
        /// </summary>
        private ConcurrentQueue<Action> SceneChanges = new ConcurrentQueue<Action>();

        /// <summary>
        /// Set when closing is put off until the worker stops. RunWorkerCompleted then calls Close
        /// again, and this time the close goes through.
        /// </summary>
        private bool userWantExit;

        /// <summary>
        /// Handle of panel1, taken in the constructor; the device renders into this window.
        /// </summary>
        internal IntPtr phWND = IntPtr.Zero;

        /// <summary>
        /// Mesh that DoWork loads when Equirectangular is false. Open sets it before starting the
        /// device.
        /// </summary>
        internal string ModelPath = "test.x";

        /// <summary>
        /// Held-key flags: KeyDown sets them and KeyUp clears them. The render loop checks them
        /// once per frame, so a held key keeps moving the node or camera on every frame until it is
        /// released.
        /// </summary>
        internal bool RotateRight;
        internal bool RotateLeft;
        internal bool RotateUp;
        internal bool RotateDown;
        internal bool ResetRotation;

        /// <summary>
        /// In the model view these move the camera along Z and the node along Y. In the DDS view
        /// they change the panel's scale instead.
        /// </summary>
        internal bool CamNearer;
        internal bool CamFarther;
        internal bool ModelUp;
        internal bool ModelDown;

        /// <summary>
        /// When true, DoWork puts the FPath picture on a sphere, or on a cube for DDS files, and
        /// places the camera at the origin. Key input then turns the camera instead of the node.
        /// </summary>
        internal bool Equirectangular;

        /// <summary>
        /// Created and shown by the Z key, and closed by it again; TextureEditing records which
        /// state it is in.
        /// </summary>
        internal TextureEditor TexEditor;
        internal bool TextureEditing;
        bool WireFrame = false;

        internal string FileTitleBar = "";

        /// <summary>
        /// Material layer index mapped to texture file. UpdateTextures puts each file into the
        /// layer of the same index; layer 0 starts as WHITE.BMP next to the executable.
        /// </summary>
        internal Dictionary<int, string> Textures = new Dictionary<int, string>() { { 0, Path.GetDirectoryName(Application.ExecutablePath) + "\\WHITE.BMP" } };

        internal bool Lighting = true;

        /// <summary>
        /// True while the picture box is on view. Only then do the key handlers move or resize
        /// PBox.
        /// </summary>
        internal bool IsImage = true;

        internal PictureBox PBox;

        /// <summary>
        /// Drag and zoom state for the picture box. MouseDownLocation is in PBox client
        /// coordinates.
        /// </summary>
        bool MouseDN;
        bool MouseZoomDN;
        Point MouseDownLocation;

        internal string FilePath = "";

        /// <summary>
        /// True while an Irrlicht scene shows a model or panorama. It gates the Z, Y and U keys and
        /// panel mouse rotation.
        /// </summary>
        private bool Is3D;
        internal string FPath = "";

        /// <summary>
        /// Degrees turned by the V and C keys. It is used only to decide when to swap the box's
        /// width and height.
        /// </summary>
        internal short ImageRotation = 0;

        /// <summary>
        /// True while a DDS file is on view. In that case DoWork builds a thin panel, and the
        /// movement keys scale and shift it instead of rotating.
        /// </summary>
        internal bool DDSFile = false;
        internal string DDSFileLand = Path.GetDirectoryName(Application.ExecutablePath) + "\\DDSFILE.BMP";

        #endregion

        /// <summary>
        /// Fits an image taller than the panel to the panel's height while keeping its aspect. For
        /// example, a 4000×3000 image in a 600-high panel gives a ratio of 1.333 and a box of
        /// 800×600. A shorter image keeps its natural size, unless IgnoreSize asks for double the
        /// height-fitted size.
        /// </summary>
        private void ResizePBoxToAspect(bool IgnoreSize = false)
        {
            if (PBox.Image.Size.Height > panel1.Size.Height)
            {
                float nratio = (float)PBox.Image.Size.Width / PBox.Image.Size.Height;
                float nsize = panel1.Height * nratio;
                // Should the width not convert, the catch maximizes the form and fills the panel.
                try
                {
                    PBox.Size = new Size(Convert.ToInt32(nsize), panel1.Height);
                }
                catch
                {
                    WindowState = FormWindowState.Maximized;
                    PBox.Size = panel1.Size;
                }
            }
            else
            {
                if(IgnoreSize)
                {
                    // With IgnoreSize, even a small image is stretched to twice the panel height.
                    // For example, a 400×200 image in a 300-high panel gives a ratio of 2, so the
                    // box becomes 1200×600.
                    float zratio = (float)PBox.Image.Size.Width / PBox.Image.Size.Height;
                    float zsize = panel1.Height * zratio;
                    PBox.Size = new Size(Convert.ToInt32(zsize) * 2, panel1.Height * 2);
                }
                else
                {
                    PBox.Size = PBox.Image.Size;
                }
            }
        }

        /// <summary>
        /// Releasing the left button ends a drag; releasing the right button ends a zoom.
        /// </summary>
        private void PBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                MouseDN = false;
            }
            else if (e.Button == MouseButtons.Right)
            {
                MouseZoomDN = false;
            }
        }

        /// <summary>
        /// During a drag, e.X and e.Y are relative to the box. Shifting the box by their change
        /// since the press keeps the grabbed pixel under the cursor.
        /// </summary>
        private void PBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (MouseDN)
            {
                PictureBox pictureBox = (PictureBox)sender;
                pictureBox.Left = e.X + pictureBox.Left - MouseDownLocation.X;
                pictureBox.Top = e.Y + pictureBox.Top - MouseDownLocation.Y;
            }
            if (MouseZoomDN)
            {
                // Both dimensions grow with the horizontal mouse position only: half the image
                // size plus twice e.X. For example, an 800×600 image at x=100 gives 500+... that
                // is, 400+200 by 300+200, so 600×500. Zoom mode keeps the image's own aspect
                // inside the box.
                PBox.Size = new Size((PBox.Image.Size.Width / 2) + (e.X * 2), (PBox.Image.Size.Height / 2) + (e.X * 2));
            }
        }

        /// <summary>
        /// Either button records where it was pressed. MouseMove uses this as the drag anchor.
        /// </summary>
        private void PBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                MouseDN = true;
                MouseDownLocation = e.Location;
            }
            else if (e.Button == MouseButtons.Right)
            {
                MouseZoomDN = true;
                MouseDownLocation = e.Location;
            }
        }

        private void FormMain_MouseMove(object sender, MouseEventArgs e)
        {
            
        }

        /// <summary>
        /// While zoom is held (the X key or a right press) in a 3D view, this queues a rotation for
        /// the render thread. The angles come from MouseDownLocation, the last press on the picture
        /// box, not from this event's position.
        /// </summary>
        private void panel1_MouseMove(object sender, MouseEventArgs e)
        {
            if (MouseZoomDN & Is3D == true)
            {
                SceneChanges.Enqueue(() => cube.Rotation = new Vector3Df(MouseDownLocation.X, MouseDownLocation.Y, 0));
            }
        }

        /// <summary>
        /// The window handle is read before Open, because the device is created from phWND. Open
        /// then sets the view flags from the file's extension, so both start false, and the title
        /// reads "NO FILE!" until a view sets it.
        /// </summary>
        public FormMain(string Path, bool IsImage)
        {
            InitializeComponent();
            phWND = this.panel1.Handle;
            this.KeyPreview = true;
            this.Text = "NO FILE! - " + this.VeiwName;
            this.IsImage = false;
            this.Is3D = false;
            Open(Path);
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            
        }

        private void panel1_Paint(object sender, PaintEventArgs e)
        {
        }

        /// <summary>
        /// While the worker runs, the close is cancelled and the worker is asked to stop. The loop
        /// then closes the device and drops it, and RunWorkerCompleted closes the form now that
        /// IsBusy is false.
        /// </summary>
        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (backgroundRendering.IsBusy)
            {
                backgroundRendering.CancelAsync();
                e.Cancel = true;
                userWantExit = true;
            }
        }

        /// <summary>
        /// The filter lists the same extensions that Open and GoToFile know. The O key also calls
        /// this, passing null arguments.
        /// </summary>
        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Images and 3D objects (*.3DS, *.SMF, *.B3D, *.CSM, *.DAE, *.XML, *.DMF, *.X, *.MDL, *.IRRMESH, *.LWO, *.OBJ, *.MS3D, *.MY3D, *.OCT, *.MESH, *.LMTS, *.BSP, *.MD2, *.MD3, *.PLY, *.STL, *.PNG, *.BMP, *.TIF, *.TIFF, *.DIB, *.JPG, *.JPEG, *.TGA, *.TARGA, *.DDS)|*.3DS; *.SMF; *.B3D; *.CSM; *.DAE; *.XML; *.DMF; *.X; *.MDL; *.IRRMESH; *.LWO; *.OBJ; *.MS3D; *.MY3D; *.OCT; *.MESH; *.LMTS; *.BSP; *.MD2; *.MD3; *.PLY; *.STL; *.PNG; *.BMP; *.TIF; *.TIFF; *.DIB; *.JPG; *.JPEG; *.TGA; *.TARGA; *.DDS";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                Open(dialog.FileName);
            }
        }

        /// <summary>
        /// Only asks the worker to stop and returns at once. The loop closes the device on its next
        /// frame, and initializeIrrlichtDevice is what waits for the worker to finish.
        /// </summary>
        private void CloseDevice()
        {
            backgroundRendering.CancelAsync();
        }

        /// <summary>
        /// Clears the panel, then picks a view from the extension: image types and DDS go to
        /// NewPBoxContent, XML goes to a TreeView, and anything else is treated as a mesh. An empty
        /// filename has an empty extension, so it takes the mesh branch and, since no such file
        /// exists, leaves the panel empty.
        /// </summary>
        private void Open(string filename = "")
        {
            this.panel1.Controls.Clear();
            DDSFile = false;
            this.FPath = filename;
            this.Equirectangular = false;
            this.FileTitleBar = Path.GetFileName(filename.ToUpper());
            // Contains matches parts of the extension, so ".TIFF" already matches "TIF". For
            // example, ".OBJ" matches none of these and is loaded as a mesh.
            if (!Path.GetExtension(filename).ToUpper().Contains("PNG") & !Path.GetExtension(filename).ToUpper().Contains("BMP") & !Path.GetExtension(filename).ToUpper().Contains("TIF") & !Path.GetExtension(filename).ToUpper().Contains("TIFF") & !Path.GetExtension(filename).ToUpper().Contains("JPG") & !Path.GetExtension(filename).ToUpper().Contains("JPEG") & !Path.GetExtension(filename).ToUpper().Contains("DIB") & !Path.GetExtension(filename).ToUpper().Contains("TGA") & !Path.GetExtension(filename).ToUpper().Contains("TARGA") & !Path.GetExtension(filename).ToUpper().Contains("DDS") & !Path.GetExtension(filename).ToUpper().Contains("XML"))
            {
                CloseDevice();
                // A missing model stops the device and leaves the panel empty, and the title is
                // left as it was.
                if (File.Exists(filename))
                {
                    IsImage = false;
                    Is3D = true;
                    this.ModelPath = filename;
                    // ModelPath and Is3D are set before the device starts, because DoWork reads
                    // them on the worker thread.
                    initializeIrrlichtDevice();
                }
            }
            else
            {

                // XML is shown as a tree that fills the panel. A parse error shows a message and
                // leaves the tree empty.
                if (Path.GetExtension(filename).ToUpper().Contains("XML"))
                {
                    this.panel1.Controls.Clear();
                    CloseDevice();
                    this.Is3D = false;
                    this.IsImage = false;
                    if (!File.Exists(filename))
                        return;

                    TreeView tree = new TreeView();
                    string contents = File.ReadAllText(filename);
                    this.panel1.Controls.Add(tree);

                    tree.Dock = DockStyle.Fill;
                    
                    this.Text = this.FileTitleBar + " - " + this.VeiwName;
                    XmlDocument doc = new XmlDocument();

                    try
                    {
                        doc.LoadXml(contents);
                    }
                    catch (XmlException ex)
                    {
                        MessageBox.Show("'" + this.FPath.ToUpper() + "' cannot be loaded.\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    XmlTreeViewBuilder build = new XmlTreeViewBuilder(doc, tree);
                    build.GetTreeView();


                }
                else
                {
                    // Images reach this branch, and so do TGA and DDS files. NewPBoxContent sends
                    // DDS files on to the 3D view.
                    this.panel1.Controls.Clear();
                    CloseDevice();

                    this.Is3D = false;

                    this.IsImage = true;

                    NewPBoxContent(filename);
                }
            }
        }

        private void FormMain_Scroll(object sender, ScrollEventArgs e)
        {

        }

        /// <summary>
        /// Only the first of several dropped files is opened.
        /// </summary>
        private void panel1_DragDrop(object sender, DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop, false);
            this.Open(files[0]);
        }

        /// <summary>
        /// The drop only goes through when an effect other than None is set here, so only file
        /// drops are accepted.
        /// </summary>
        private void panel1_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }

        #region Design

        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The menu strip is hidden, so files are opened with the O key or by
        /// dropping them. This backgroundRendering is replaced by a new worker each time
        /// initializeIrrlichtDevice runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.imageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.keyboardHelpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panel1 = new System.Windows.Forms.Panel();
            this.backgroundRendering = new System.ComponentModel.BackgroundWorker();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.imageToolStripMenuItem,
            this.keyboardHelpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(485, 24);
            this.menuStrip1.TabIndex = 1;
            this.menuStrip1.Text = "menuStrip1";
            this.menuStrip1.Visible = false;
            // 
            // imageToolStripMenuItem
            // 
            this.imageToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem});
            this.imageToolStripMenuItem.Name = "imageToolStripMenuItem";
            this.imageToolStripMenuItem.Size = new System.Drawing.Size(45, 20);
            this.imageToolStripMenuItem.Text = "Open";
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(127, 22);
            this.openToolStripMenuItem.Text = "Open [^O]";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // keyboardHelpToolStripMenuItem
            // 
            this.keyboardHelpToolStripMenuItem.Name = "keyboardHelpToolStripMenuItem";
            this.keyboardHelpToolStripMenuItem.Size = new System.Drawing.Size(88, 20);
            this.keyboardHelpToolStripMenuItem.Text = "Keyboard help";
            // 
            // panel1
            // 
            this.panel1.AllowDrop = true;
            this.panel1.BackColor = System.Drawing.Color.Black;
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(485, 324);
            this.panel1.TabIndex = 2;
            this.panel1.DragDrop += new System.Windows.Forms.DragEventHandler(this.panel1_DragDrop);
            this.panel1.DragEnter += new System.Windows.Forms.DragEventHandler(this.panel1_DragEnter);
            this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
            this.panel1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.panel1_MouseMove);
            // 
            // backgroundRendering
            // 
            this.backgroundRendering.WorkerReportsProgress = true;
            this.backgroundRendering.WorkerSupportsCancellation = true;
            this.backgroundRendering.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundRendering_DoWork);
            this.backgroundRendering.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundRendering_ProgressChanged);
            this.backgroundRendering.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundRendering_RunWorkerCompleted);
            // 
            // FormMain
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(485, 324);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.menuStrip1);
            this.KeyPreview = true;
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "FormMain";
            this.Text = "VEIW32";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.Scroll += new System.Windows.Forms.ScrollEventHandler(this.FormMain_Scroll);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyDown);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyUp);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormMain_MouseMove);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private MenuStrip menuStrip1;
        private ToolStripMenuItem imageToolStripMenuItem;
        private Panel panel1;
        private BackgroundWorker backgroundRendering;
        private ToolStripMenuItem openToolStripMenuItem;
        private ToolStripMenuItem keyboardHelpToolStripMenuItem;
        #endregion

        /// <summary>
        /// Loads each Textures entry through the driver into the material layer of the same index
        /// on the node. It uses drv and cube, so it runs on the render thread: directly from
        /// DoWork, or through SceneChanges when U is pressed.
        /// </summary>
        private void UpdateTextures()
        {
            foreach (KeyValuePair<int, string> Tex in Textures)
            {
                cube.SetMaterialTexture(Tex.Key, drv.GetTexture(Tex.Value));
            }
        }

        /// <summary>
        /// Starts the device the same way as for a model. DoWork reads Equirectangular and DDSFile
        /// to build the panorama or DDS scene instead.
        /// </summary>
        private void OpenEqui()
        {
            initializeIrrlichtDevice();
        }

        /// <summary>
        /// Stops any running worker and then starts a new one. IsBusy only clears once the worker's
        /// completion is delivered on this UI thread, which is why the wait loop pumps messages
        /// with DoEvents.
        /// </summary>
        private void initializeIrrlichtDevice(object sender = null, EventArgs e = null)
        {
            try
            {
                if (backgroundRendering.IsBusy)
                {
                    backgroundRendering.CancelAsync();
                    while (backgroundRendering.IsBusy)
                        Application.DoEvents();
                }
            }
            catch
            {
            }
            this.WindowState = FormWindowState.Maximized;
            this.panel1.Invalidate();
            // The device draws into the panel with Direct3D9, clearing to opaque black with vsync
            // off.
            var settings = new DeviceSettings(this.phWND, DriverType.Direct3D9, 0, new Color(0xFF000000), false);
            // A new worker and a new queue for each device. Changes queued for the old scene are
            // thrown away and never reach the new one.
            backgroundRendering = new BackgroundWorker();
            SceneChanges = new ConcurrentQueue<Action>();
            backgroundRendering.WorkerReportsProgress = true;
            backgroundRendering.WorkerSupportsCancellation = true;
            backgroundRendering.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundRendering_DoWork);
            backgroundRendering.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundRendering_ProgressChanged);
            backgroundRendering.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundRendering_RunWorkerCompleted);
            this.backgroundRendering.RunWorkerAsync(settings);
        }

        /// <summary>
        /// The attribute lets the AccessViolationException handler below catch faults raised in
        /// native mesh loading.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void backgroundRendering_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            var settings = e.Argument as DeviceSettings;

            // An exception thrown here ends up in e.Error in RunWorkerCompleted, which shows it in
            // a message box.
            var device = IrrlichtDevice.CreateDevice(settings);
            if (device == null)
                throw new Exception("Failed to create Irrlicht device.");

            this.drv = device.VideoDriver;
            this.smgr = device.SceneManager;
            this.cam = this.smgr.AddCameraSceneNode();
            // In the model view, the camera sits 100 units back on -Z and looks at the origin. In
            // a panorama, it sits at the origin and looks toward -X; with rotation binding on,
            // setting its Rotation turns the view.
            if(!Equirectangular)
                this.cam.Position = new Vector3Df(0, 0, -100);
            else
                this.cam.Position = new Vector3Df(0,0,0);
            this.cam.Target = new Vector3Df(Equirectangular ? -1 : 0, 0, 0);
            if (Equirectangular == true)
                cam.TargetAndRotationBinding = true;
            if (!Equirectangular)
            {
                // The light is a child of the camera, so it moves and turns along with it.
                this.smgr.AddLightSceneNode(cam, new Vector3Df(-50, 10, 10), new Colorf(190, 190, 190), 190);
            }
            if (!Equirectangular)
            {
                try
                {
                    // If native loading fails, this shows a message, drops the device and returns.
                    // The worker then ends normally, so e.Error stays null.
                    this.cube = this.smgr.AddMeshSceneNode(smgr.GetMesh(ModelPath));
                }
                catch (AccessViolationException ex)
                {
                    MessageBox.Show("'" + this.FPath.ToUpper() + "' cannot be loaded, AccessViolationException.\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    device.Drop();
                    return;
                }
            }
            else
            {
                // Panoramas use SPHERE.X next to the executable; a DDS file gets a plain cube.
                if (Equirectangular & DDSFile == false)
                {
                    this.cube = this.smgr.AddMeshSceneNode(smgr.GetMesh(Path.GetDirectoryName(Application.ExecutablePath) + "\\SPHERE.X"));
                }
                else
                {
                    this.cube = this.smgr.AddCubeSceneNode();
                }
            }
            try
            {
                this.cube.Scale = new Vector3Df(1f);
            }
            catch { }
             
            // Models take their layers from Textures; panoramas get the FPath texture further
            // down.
            if (!Equirectangular)
            {
                UpdateTextures();
            }

            // Models follow the Lighting toggle. A panorama or DDS panel is always unlit, so its
            // picture shows as stored.
            if (!Equirectangular)
            {
                this.cube.SetMaterialFlag(MaterialFlag.Lighting, Lighting);
            }
            else
            {
                this.cube.SetMaterialFlag(MaterialFlag.Lighting, false);
            }
            this.cube.SetMaterialFlag(MaterialFlag.AntiAliasing, true);
            this.cube.SetMaterialFlag(MaterialFlag.GouraudShading, true);
            this.cube.SetMaterialFlag(MaterialFlag.TrilinearFilter, true);
            // The sphere is scaled by 100 with the Y axis mirrored, then turned 180° about X. The
            // camera starts with no rotation.
            if (Equirectangular & DDSFile == false)
            {
                this.cube.Scale = new Vector3Df(100, -100, 100);
                this.cube.Rotation = new Vector3Df(180, 0, 0);
                this.cam.Rotation = new Vector3Df(0f);
            }
            else if (DDSFile == true)
            {
                // The cube moves 12 units along -X, straight in front of the camera, and is
                // flattened to a thickness of .001 on X. This makes a thin panel that faces the
                // view.
                this.cube.Position = new Vector3Df(-12, 0, 0);
                this.cube.Scale = new Vector3Df(.001f, 1, 1);
            }

            // The frame budget is 1000 / 50 = 20 ms. A frame that finishes early yields the thread
            // once rather than sleeping for the rest of the budget.
            int lastFPS = -1;
            int targetFPS = 50;
            int frameBudget = 1000 / targetFPS;

            // The opened file itself becomes the texture, loaded by the driver; for DDS files this
            // is the only way the picture is shown.
            if (Equirectangular)
            {
                this.cube.SetMaterialTexture(0, drv.GetTexture(FPath));
            }

            while (device.Run())
            {
                Action change;
                // Queued UI changes are applied before drawing, so they show in this frame and
                // only this thread touches the scene.
                while (SceneChanges.TryDequeue(out change))
                    change();
                long now = device.Timer.Time;
                if (!settings.BackColor.HasValue)
                    drv.BeginScene(ClearBufferFlag.Depth | ClearBufferFlag.Stencil);
                else
                    drv.BeginScene(ClearBufferFlag.Color | ClearBufferFlag.Depth | ClearBufferFlag.Stencil, settings.BackColor.Value);
                smgr.DrawAll();
                device.GUIEnvironment.DrawAll();
                drv.EndScene();

                // Tick advances the device timer, so the time read next includes the drawing just
                // done.
                device.Timer.Tick();

                long then = device.Timer.Time;

                long elapsed = (then - now);

                if (elapsed < frameBudget)
                    device.Yield();

                // Progress is only reported when the FPS value changes, which keeps the UI thread
                // from being flooded. ProgressChanged writes the value into the title.
                int fps = drv.FPS;
                if (lastFPS != fps)
                {
                    worker.ReportProgress(fps, drv.Name);
                    lastFPS = fps;
                }
                // Closing the device makes the next Run return false. This frame's key handling
                // still runs, and then the loop leaves and drops the device.
                if (worker.CancellationPending)
                {
                    device.Close();
                }

                // DDS view: Q and E change the Z scale, and R and F the Y scale, by .04 per frame.
                // D and A move the panel along Z, and W and S along Y, by .1 per frame. For
                // example, holding E for 25 frames adds 1.0 to the Z scale.
                if (DDSFile & CamFarther == true)
                {
                    cube.Scale = new Vector3Df(cube.Scale.X, cube.Scale.Y, cube.Scale.Z + .04f);
                }
                if (DDSFile & CamNearer == true)
                {
                    cube.Scale = new Vector3Df(cube.Scale.X, cube.Scale.Y, cube.Scale.Z - .04f);
                }
                if (DDSFile & ModelUp == true)
                {
                    cube.Scale = new Vector3Df(cube.Scale.X, cube.Scale.Y + .04f, cube.Scale.Z);
                }
                if (DDSFile & ModelDown == true)
                {
                    cube.Scale = new Vector3Df(cube.Scale.X, cube.Scale.Y - .04f, cube.Scale.Z);
                }
                if (DDSFile & RotateRight == true)
                {
                    cube.Position = new Vector3Df(cube.Position.X, cube.Position.Y, cube.Position.Z + .1f);
                }
                if (DDSFile & RotateLeft == true)
                {
                    cube.Position = new Vector3Df(cube.Position.X, cube.Position.Y, cube.Position.Z - .1f);
                }
                if (DDSFile & RotateUp == true)
                {
                    cube.Position = new Vector3Df(cube.Position.X, cube.Position.Y + .1f, cube.Position.Z);
                }
                if (DDSFile & RotateDown == true)
                {
                    cube.Position = new Vector3Df(cube.Position.X, cube.Position.Y - .1f, cube.Position.Z);
                }
                // Model view: the node turns .3° per frame. Panorama: the camera turns 1° per
                // frame, in the opposite sense for D and A. For example, D lowers the node's Y
                // angle but raises the camera's.
                if (!DDSFile)
                {
                    if (RotateRight == true)
                    {
                        if (!Equirectangular)
                            cube.Rotation = new Vector3Df(cube.Rotation.X, cube.Rotation.Y - .3f, cube.Rotation.Z);
                        else
                            cam.Rotation = new Vector3Df(cam.Rotation.X, cam.Rotation.Y + 1, cam.Rotation.Z);
                    }
                    if (RotateLeft == true)
                    {
                        if (!Equirectangular)
                            cube.Rotation = new Vector3Df(cube.Rotation.X, cube.Rotation.Y + .3f, cube.Rotation.Z);
                        else
                            cam.Rotation = new Vector3Df(cam.Rotation.X, cam.Rotation.Y - 1, cam.Rotation.Z);
                    }
                    if (RotateUp == true)
                    {
                        if (!Equirectangular)
                            cube.Rotation = new Vector3Df(cube.Rotation.X + .3f, cube.Rotation.Y, cube.Rotation.Z);
                        else
                        {
                            // Pitch stops at ±89. For example, from -88 one more step gives -89,
                            // and after that the test fails, so the view never goes over the pole.
                            if (cam.Rotation.X > -89f)
                                cam.Rotation = new Vector3Df(cam.Rotation.X - 1, cam.Rotation.Y, cam.Rotation.Z);
                        }
                    }
                    if (RotateDown == true)
                    {
                        if (!Equirectangular)
                            cube.Rotation = new Vector3Df(cube.Rotation.X - .3f, cube.Rotation.Y, cube.Rotation.Z);
                        else
                        {
                            if (cam.Rotation.X < 89f)
                                cam.Rotation = new Vector3Df(cam.Rotation.X + 1, cam.Rotation.Y, cam.Rotation.Z);
                        }
                    }
                    // Space puts the node or camera back to zero rotation for as long as it is
                    // held.
                    if (ResetRotation == true)
                    {
                        if (!Equirectangular)
                            cube.Rotation = new Vector3Df(0f);
                        else
                            cam.Rotation = new Vector3Df(0f);
                    }
                    // The camera moves 1 unit per frame along Z from its start at -100, and the
                    // node moves .1 per frame along Y. Neither happens in a panorama.
                    if (CamNearer == true & !Equirectangular)
                    {
                        cam.Position = new Vector3Df(cam.Position.X, cam.Position.Y, cam.Position.Z + 1);
                    }
                    if (CamFarther == true & !Equirectangular)
                    {
                        cam.Position = new Vector3Df(cam.Position.X, cam.Position.Y, cam.Position.Z - 1);
                    }
                    if (ModelUp == true & !Equirectangular)
                    {
                        cube.Position = new Vector3Df(cube.Position.X, cube.Position.Y + .1f, cube.Position.Z);
                    }
                    if (ModelDown == true & !Equirectangular)
                    {
                        cube.Position = new Vector3Df(cube.Position.X, cube.Position.Y - .1f, cube.Position.Z);
                    }
                }
            }

            device.Drop();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (backgroundRendering.IsBusy)
            {
                backgroundRendering.CancelAsync();
                e.Cancel = true;
                userWantExit = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread. The progress value is the frame rate, so the title reads, for
        /// example, "TEST.X [60 FPS] - VEIW32, Alpha".
        /// </summary>
        private void backgroundRendering_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

            int fps = e.ProgressPercentage;

            this.Text = this.FileTitleBar + " [" + fps + " FPS] - " + this.VeiwName;
        }

        /// <summary>
        /// Runs after every worker ends, including when the device is replaced. It shows any
        /// exception from DoWork and finishes a close that was put off.
        /// </summary>
        private void backgroundRendering_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                MessageBox.Show(e.Error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            if (userWantExit)
                this.Close();
        }


        /// <summary>
        /// KeyPreview sends keys here before the panel's controls. Keys that are held set flags for
        /// the render loop, and in the image view they also move the box 16 px or resize it by 32
        /// px on each KeyDown, so auto-repeat keeps a held key moving the image.
        /// </summary>
        private void FormMain_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.D)
            {
                RotateRight = true;
                if (IsImage)
                {
                    this.PBox.Location = new Point(this.PBox.Location.X + 16, this.PBox.Location.Y);
                }
            }
            if (e.KeyCode == Keys.A)
            {
                RotateLeft = true;
                if (IsImage)
                {
                    this.PBox.Location = new Point(this.PBox.Location.X - 16, this.PBox.Location.Y);
                }
            }
            if (e.KeyCode == Keys.W)
            {
                RotateUp = true;
                if (IsImage)
                {
                    this.PBox.Location = new Point(this.PBox.Location.X, this.PBox.Location.Y - 16);
                }
            }
            if (e.KeyCode == Keys.S)
            {
                RotateDown = true;
                if (IsImage)
                {
                    this.PBox.Location = new Point(this.PBox.Location.X, this.PBox.Location.Y + 16);
                }
            }

            if (e.KeyCode == Keys.Q)
            {
                if (IsImage)
                {
                    this.PBox.Size = this.PBox.Size + new Size(32, 32);
                }
                CamNearer = true;
            }
            if (e.KeyCode == Keys.E)
            {
                if (IsImage)
                {
                    this.PBox.Size = this.PBox.Size + new Size(-32, -32);
                }
                CamFarther = true;
            }
            // R, F, Space, X and Insert are exclusive of one another. The D/A/W/S/Q/E checks above
            // and the O and Escape checks below run for any key.
            if (e.KeyCode == Keys.R)
            {
                ModelUp = true;
            }
            else if (e.KeyCode == Keys.F)
            {
                ModelDown = true;
            }
            else if (e.KeyCode == Keys.Space)
            {
                ResetRotation = true;
                if (IsImage)
                {
                    this.PBox.Location = new Point(0);
                }
            }
            else if (e.KeyCode == Keys.X)
            {
                    // X holds zoom from the keyboard. In a 3D view, panel mouse moves then rotate
                    // the node.
                    MouseZoomDN = true;
            }
            else if(e.KeyCode == Keys.Insert)
            {
                // Insert only acts while a texture editor exists. The arguments are passed through
                // to it unchanged.
                if (this.TexEditor != null)
                    this.TexEditor.AddLayer(-1, "");
            }
                if (e.KeyCode == Keys.O)
                {
                    this.openToolStripMenuItem_Click(null, null);
                }
                if (e.KeyCode == Keys.Escape)
                {
                    Application.Exit();
                }
        }

        /// <summary>
        /// Clears the held-key flags. All one-shot actions also happen here, on release, so
        /// auto-repeat does not repeat them.
        /// </summary>
        private void FormMain_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.D)
            {
                RotateRight = false;
            }
            if (e.KeyCode == Keys.A)
            {
                RotateLeft = false;
            }
            if (e.KeyCode == Keys.W)
            {
                RotateUp = false;
            }
            if (e.KeyCode == Keys.S)
            {
                RotateDown = false;
            }
            if (e.KeyCode == Keys.Q)
            {
                CamNearer = false;
            }
            if (e.KeyCode == Keys.E)
            {
                CamFarther = false;
            }
            if (e.KeyCode == Keys.R)
            {
                ModelUp = false;
            }
            else if (e.KeyCode == Keys.F)
            {
                ModelDown = false;
            }
            else if (e.KeyCode == Keys.Space)
            {
                ResetRotation = false;
            }
            else if (e.KeyCode == Keys.T)
            {
                // WireFrame is flipped on the UI thread, and the queued lambdas read it later on
                // the render thread. Two quick presses can therefore both apply the same final
                // value.
                if (WireFrame)
                    WireFrame = false;
                else
                    WireFrame = true;
                if (!IsImage) SceneChanges.Enqueue(() =>
                {
                    // Lighting is only switched when it is on, so an unlit model stays unlit after
                    // wireframe is turned off. The panorama and DDS panel stay unlit.
                    if(Lighting & !Equirectangular)
                    cube.SetMaterialFlag(MaterialFlag.Lighting, !WireFrame);
                    cube.SetMaterialFlag(MaterialFlag.AntiAliasing, !WireFrame);
                    cube.SetMaterialFlag(MaterialFlag.GouraudShading, !WireFrame);
                    cube.SetMaterialFlag(MaterialFlag.TrilinearFilter, !WireFrame);
                    cube.SetMaterialFlag(MaterialFlag.Wireframe, WireFrame);
                });
                // The panorama and DDS panel keep their picture as texture.
                if (TextureEditing == false & IsImage == false & Equirectangular == false) SceneChanges.Enqueue(() =>
                {
                    if (WireFrame)
                    {
                        cube.SetMaterialTexture(0, drv.GetTexture(Path.GetDirectoryName(Application.ExecutablePath) + "\\green.bmp"));
                    }
                    else
                    {
                        cube.SetMaterialTexture(0, drv.GetTexture(Path.GetDirectoryName(Application.ExecutablePath) + "\\WHITE.BMP"));
                    }
                });
                }
            else if (e.KeyCode == Keys.Z)
            {
                // Only a model view opens the texture editor. A second press closes it.
                if (Is3D == true && Equirectangular == false)
                {
                    if (TextureEditing == false)
                    {
                        TexEditor = new TextureEditor(this);
                        TexEditor.Show();
                        TextureEditing = true;
                    }
                    else
                    {
                        TexEditor.Close();
                        TextureEditing = false;
                    }
                }
            }
            else if(e.KeyCode == Keys.G)
            {
                // G shows the natural size, H fits the panel exactly, and J makes the box twice
                // the panel's size, all without keeping the aspect.
                if (IsImage)
                    this.PBox.Size = PBox.Image.Size;
            }
            else if(e.KeyCode == Keys.H)
            {
                if (IsImage)
                    this.PBox.Size = panel1.Size;
            }
            else if (e.KeyCode == Keys.J)
            {
                if (IsImage)
                    this.PBox.Size = new Size(panel1.Width * 2, panel1.Height * 2);
            }
            else if (e.KeyCode == Keys.K)
            {
                // K doubles the box, for example from 300×200 to 600×400.
                if (IsImage)
                    this.PBox.Size = new Size(PBox.Size.Width * 2, PBox.Size.Height * 2);
            }
            else if (e.KeyCode == Keys.L)
            {
                // Integer halving drops odd pixels, so 301×201 becomes 150×100.
                if (IsImage)
                    this.PBox.Size = new Size(PBox.Size.Width / 2, PBox.Size.Height / 2);
            }
            else if (e.KeyCode == Keys.X)
            {
                MouseZoomDN = false;
            }
            else if(e.KeyCode == Keys.Y)
            {
                // The Lighting field is flipped here, and the material change is queued so it runs
                // on the render thread.
                if (Is3D == true)
                {
                    this.Lighting = !this.Lighting;
                    SceneChanges.Enqueue(() => cube.SetMaterialFlag(MaterialFlag.Lighting,this.Lighting));
                }
            }
            else if(e.KeyCode == Keys.I)
            {
                // Turning the panorama on restarts the device with FPath as the sphere's texture.
                // Turning it off reopens FPath the normal way. CloseDevice only asks the worker to
                // stop; the wait for it happens when the next device starts.
                this.Equirectangular = !this.Equirectangular;
                if (this.Equirectangular == true)
                {
                    try
                    {
                        CloseDevice();
                    }
                    catch { }
                    this.panel1.Controls.Clear();
                    this.IsImage = false;
                    this.Is3D = true;
                    this.OpenEqui();
                
            }
            else
            {
                    CloseDevice();
                    this.Equirectangular = false;
                    this.Is3D = false;
                    this.Open(this.FPath);
            }

            }
            else if(e.KeyCode == Keys.U)
            {
                // Applies the current Textures map to the model again, on the render thread.
                if (Is3D == true && Equirectangular == false)
                {
                    SceneChanges.Enqueue(UpdateTextures);
                }
            }
            else if (e.KeyCode == Keys.V)
            {
                if (IsImage == true)
                {
                    // Rotate90FlipNone turns the bitmap clockwise. C below turns it the other way.
                    PBox.Image.RotateFlip(RotateFlipType.Rotate90FlipNone);

                    // Each press swaps the box's width and height exactly once. With V, the value
                    // runs 90, 180, 270, 360, and then 360 resets to 0 before 90 is added. With C,
                    // it runs 270, 540, then resets to 0 and gives 270 again. Every value reached
                    // falls under one of the two swap tests.
                    if (ImageRotation > 350)
                    {
                        ImageRotation = 0;
                    }
                    ImageRotation += 90;
                    
                    if (ImageRotation == 90 || ImageRotation == 270)
                    {
                         PBox.Size = new Size(PBox.Height, PBox.Width);
                    }
                    if (ImageRotation == 180 || ImageRotation > 350)
                    {
                        PBox.Size = new Size(PBox.Height, PBox.Width);
                    }
                    PBox.Refresh();
                }
            }
            else if (e.KeyCode == Keys.C)
            {
                if (IsImage == true)
                {
                    PBox.Image.RotateFlip(RotateFlipType.Rotate270FlipNone);

                    if (ImageRotation > 350)
                    {
                        ImageRotation = 0;
                    }
                    ImageRotation += 270;
                    
                    if (ImageRotation == 90 || ImageRotation == 270)
                    {
                        PBox.Size = new Size(PBox.Height, PBox.Width);
                    }
                    if (ImageRotation == 180 || ImageRotation > 350)
                    {
                        PBox.Size = new Size(PBox.Height, PBox.Width);
                    }
                    PBox.Refresh();
                }
            }
            // The arrow keys are checked apart from the chain above, so each release steps exactly
            // one file.
            if (e.KeyCode == Keys.Right)
            {
                GoToFile(+1);
            }
            if (e.KeyCode == Keys.Left)
            {
                GoToFile(-1);
            }
        }

        /// <summary>
        /// Step is +1 or -1 and wraps at both ends: Right on the last file opens the first, Left
        /// on the first opens the last. If the current file is not found, nothing opens. The order
        /// is whatever Directory.GetFiles returns.
        /// </summary>
        private void GoToFile(int Step)
        {
            // With no current file there is no folder to step through.
            if (!File.Exists(this.FPath))
                return;
            // GetFullPath lets a relative FPath still give its folder.
            string[] Files = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(this.FPath)));

            List<string> Viewable = new List<string>();
            foreach (string s in Files)
            {
                // The extension alone is compared, so a folder's name or a longer extension
                // such as .XLSX lets no other file in.
                string extension = Path.GetExtension(s).ToUpper();
                if (extension.Equals(".PNG") || extension.Equals(".BMP") || extension.Equals(".JPG") || extension.Equals(".JPEG") || extension.Equals(".TIF") || extension.Equals(".TIFF") || extension.Equals(".DIB") || extension.Equals(".3DS") || extension.Equals(".SMF") || extension.Equals(".B3D") || extension.Equals(".CSM") || extension.Equals(".DAE") || extension.Equals(".DMF") || extension.Equals(".X") || extension.Equals(".MDL") || extension.Equals(".IRRMESH") || extension.Equals(".LWO") || extension.Equals(".OBJ") || extension.Equals(".MS3D") || extension.Equals(".MY3D") || extension.Equals(".OCT") || extension.Equals(".MESH") || extension.Equals(".LMTS") || extension.Equals(".BSP") || extension.Equals(".MD2") || extension.Equals(".MD3") || extension.Equals(".PLY") || extension.Equals(".STL") || extension.Equals(".TGA") || extension.Equals(".TARGA") || extension.Equals(".DDS") || extension.Equals(".XML"))
                {
                    // Paths are kept as given, since they must name the file; the comparison with
                    // FileTitleBar below upper-cases them.
                    Viewable.Add(s);
                }
            }
            // The current file is found by its upper-cased name, which Open stores in
            // FileTitleBar. For example, with three files and the current one at index 0, a Step
            // of -1 opens index 2.
            for (int i = 0; i < Viewable.Count; i++)
            {
                if (Path.GetFileName(Viewable[i].ToUpper()) == this.FileTitleBar)
                {
                    if (Step < 0)
                    {
                        if (i + Step >= 0)
                        {
                            this.Open(Viewable[i + Step]);
                            return;
                        }
                        else
                        {
                            this.Open(Viewable[Viewable.Count - 1]);
                            return;
                        }
                    }
                    if (Step > 0)
                    {
                        if (i + Step < Viewable.Count)
                        {
                            this.Open(Viewable[i + Step]);
                            return;
                        }
                        else
                        {
                            this.Open(Viewable[0]);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the picture box with a new one wired for drag and zoom. It loads the picture
        /// (TGA through TargaImage, DDS through the 3D view), then sizes the window or the box to
        /// fit and sets the title.
        /// </summary>
        private void NewPBoxContent(string filename)
        {
            this.DDSFile = false;
            this.Is3D = false;
            // The previous picture and its bitmap are let go, which also unlocks its file.
            if (PBox != null)
            {
                if (PBox.Image != null)
                    PBox.Image.Dispose();
                PBox.Dispose();
            }
            PBox = new PictureBox();
            PBox.Anchor = AnchorStyles.None;
            PBox.MouseDown += new MouseEventHandler(this.PBox_MouseDown);
            PBox.MouseUp += new MouseEventHandler(this.PBox_MouseUp);
            PBox.MouseMove += new MouseEventHandler(this.PBox_MouseMove);
            PBox.SizeMode = PictureBoxSizeMode.Zoom;

            this.panel1.Controls.Add(PBox);

            Rectangle screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;


            if (File.Exists(filename))
            {
                if (filename.ToUpper().Contains(".TGA") || filename.ToUpper().Contains(".TARGA"))
                {
                    PBox.Image = TargaImage.LoadTargaImage(filename);
                }
                else if (filename.ToUpper().Contains(".DDS"))
                {
                    // NOIMG.PNG stands in as the box's image, so the sizing below still has a
                    // picture. The file itself is shown by the device as a flat panel; the panel
                    // is cleared, so the box is no longer on view.
                    PBox.Image = Image.FromFile(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "NOIMG.PNG"));
                    Equirectangular = true;
                    DDSFile = true;
                    try
                    {
                        CloseDevice();
                    }
                    catch { }

                    this.panel1.Controls.Clear();
                    this.IsImage = false;
                    this.Is3D = true;
                    // DDSFile and Equirectangular are set before the device starts, because DoWork
                    // reads them to build the flattened cube.
                    this.OpenEqui();
                }
                else
                {
                    PBox.Image = Image.FromFile(filename);
                }
            }
            // A missing file leaves the view empty, as a missing model does.
            if (PBox.Image == null)
            {
                this.IsImage = false;
                return;
            }

            // An image shorter than the screen minus 120 px sets the window's client area to its
            // own size. For example, 800×600 on a 1080-high screen: 600 < 960, so the client area
            // becomes 800×600. Taller images are fitted by ResizePBoxToAspect.
            if (PBox.Image.Height < screen.Height - 120)
            {
                this.ClientSize = PBox.Image.Size;
                PBox.Location = new Point(0);
                PBox.Size = PBox.Image.Size;
            }
            else
            {
                ResizePBoxToAspect();
            }
            // The title is set only after loading succeeds; a missing file leaves the earlier
            // title in place.
            this.FileTitleBar = Path.GetFileName(filename.ToUpper());
            this.Text = this.FileTitleBar + " - " + this.VeiwName;
            panel1.Refresh();
            PBox.Refresh();
        }
    }
}
