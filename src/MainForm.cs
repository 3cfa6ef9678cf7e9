using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace IxvoNix
{
    /// <summary>
    /// Main window: hosts the canvas, holds the active layer and its offset, composes the preview
    /// and shows the file, the zoom and the last picked colour in the title.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly CanvasPanel _canvas;
        private Bitmap _layer;
        private PointF _layerOffset = PointF.Empty;
        private string _fileName;
        private string _pickedColor;

        public MainForm(string imagePath)
        {
            ClientSize = new Size(900, 700);
            KeyPreview = true;

            _canvas = new CanvasPanel { Dock = DockStyle.Fill };
            _canvas.LayerDragDelta += OnLayerDragDelta;
            _canvas.ColorPicked += OnColorPicked;
            _canvas.ViewChanged += (s, e) => UpdateTitle();
            Controls.Add(_canvas);

            if (imagePath != null) LoadImage(imagePath);
            UpdateTitle();
        }

        private void LoadImage(string path)
        {
            try
            {
                // The layer is a copy, so the file is not kept locked by GDI+.
                using (Image img = Image.FromFile(path))
                {
                    _layer = new Bitmap(img);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Ouverture impossible de " + path + " : " + ex.Message);
                MessageBox.Show(
                    "Impossible d'ouvrir l'image :\n" + path + "\n\n" + ex.Message,
                    "IxvoNix",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }
            _fileName = Path.GetFileName(path);
            _canvas.CanvasWidth = _layer.Width;
            _canvas.CanvasHeight = _layer.Height;
            ComposePreview();
        }

        /// <summary>
        /// Draws the layer at its offset on a new canvas-sized bitmap; the canvas takes ownership
        /// of it, so the layer itself is never handed over.
        /// </summary>
        private void ComposePreview()
        {
            Bitmap preview = new Bitmap(_canvas.CanvasWidth, _canvas.CanvasHeight, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(preview))
            {
                g.DrawImage(_layer, new Rectangle(Point.Round(_layerOffset), _layer.Size));
            }
            _canvas.SetPreview(preview);
        }

        private void OnLayerDragDelta(float dx, float dy)
        {
            if (_layer == null) return;
            _layerOffset = new PointF(_layerOffset.X + dx, _layerOffset.Y + dy);
            ComposePreview();
        }

        private void OnColorPicked(Color c)
        {
            _pickedColor = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
            AppLog.Info("Couleur prelevee : " + _pickedColor);
            UpdateTitle();
        }

        private void UpdateTitle()
        {
            Text = "IxvoNix"
                + (_fileName != null ? " - " + _fileName : "")
                + " - " + Math.Round(_canvas.ViewZoom * 100f) + " %"
                + (_pickedColor != null ? " - " + _pickedColor : "");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Under Mono wheel events reach only the focused control.
            _canvas.Focus();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyData == Keys.I)
            {
                _canvas.ColorPickMode = true;
                _canvas.Cursor = Cursors.Cross;
            }
            else if (e.KeyData == (Keys.Control | Keys.D0))
            {
                _canvas.ResetView();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _layer != null)
            {
                _layer.Dispose();
                _layer = null;
            }
            base.Dispose(disposing);
        }
    }
}
