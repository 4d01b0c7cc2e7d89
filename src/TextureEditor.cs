using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace VEIW32
{
    /// <summary>
    /// Lists the main form's texture layers, a row a layer ("index: path"). Insert on the main form
    /// adds a layer; a double-click on a row chooses that layer's file. U on the main form applies
    /// them to the model.
    /// </summary>
    public class TextureEditor : Form
    {
        internal FormMain MainForm;

        public TextureEditor(FormMain mainForm)
        {
            InitializeComponent();
            this.MainForm = mainForm;
            this.Text = "Textures - " + mainForm.VeiwName;
            ListLayers();
        }

        /// <summary>
        /// Sets the layer's texture path. Index -1 means one past the highest layer.
        /// </summary>
        public void AddLayer(int index, string path)
        {
            if (index == -1)
                index = MainForm.Textures.Keys.Max() + 1;
            MainForm.Textures[index] = path;
            ListLayers();
        }

        private void ListLayers()
        {
            listLayers.Items.Clear();
            foreach (KeyValuePair<int, string> Tex in MainForm.Textures)
            {
                listLayers.Items.Add(Tex.Key + ": " + Tex.Value);
            }
        }

        private void listLayers_DoubleClick(object sender, EventArgs e)
        {
            if (listLayers.SelectedIndex < 0)
                return;
            int index = MainForm.Textures.Keys.ElementAt(listLayers.SelectedIndex);
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Images (*.PNG, *.BMP, *.TIF, *.TIFF, *.JPG, *.JPEG, *.TGA, *.DDS)|*.PNG; *.BMP; *.TIF; *.TIFF; *.JPG; *.JPEG; *.TGA; *.DDS";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                AddLayer(index, dialog.FileName);
            }
        }

        #region Design

        private void InitializeComponent()
        {
            this.listLayers = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // listLayers
            // 
            this.listLayers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listLayers.Name = "listLayers";
            this.listLayers.TabIndex = 0;
            this.listLayers.DoubleClick += new System.EventHandler(this.listLayers_DoubleClick);
            // 
            // TextureEditor
            // 
            this.ClientSize = new System.Drawing.Size(320, 160);
            this.Controls.Add(this.listLayers);
            this.Name = "TextureEditor";
            this.ResumeLayout(false);
        }

        internal ListBox listLayers;
        #endregion
    }
}
