/*
 * Draws a preview bitmap centred over a checkerboard, scaled by a view zoom and shifted by a pan.
 * It also turns mouse input into zoom, pan, layer drags and colour picks. OnPaint and
 * TrySampleColor compute the image origin the same way from client size, zoom and pan, so a click
 * maps to the pixel drawn under it. Left drags move nothing themselves: they raise LayerDragDelta
 * in canvas units for the owner to apply. Middle and right drags change the pan here. The panel
 * owns the bitmap given to SetPreview.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IxvoNix
{
    /// <summary>Zone de travail type Photoshop : damier derriere l'image, image centree, zoom a la molette.</summary>
    internal sealed class CanvasPanel : Panel
    {
        private Bitmap _preview;
        private float _viewZoom = 1f;
        private PointF _pan = PointF.Empty;
        private bool _panning;
        private bool _draggingLayer;
        private Point _lastMouse;

        /// <summary>
        /// Logical image size that the preview is stretched to; values below 1 are treated as 1,
        /// and setting them doesn't repaint.
        /// </summary>
        public int CanvasWidth { get; set; } = 500;
        public int CanvasHeight { get; set; } = 500;

        /// <summary>
        /// Raised when the zoom changes or the view is reset, but not when panning.
        /// </summary>
        public event EventHandler ViewChanged;

        public CanvasPanel()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(8, 9, 10);

            MouseDown += OnMouseDown;
            MouseMove += OnMouseMove;
            MouseUp += OnMouseUp;
            MouseWheel += OnMouseWheel;
            MouseLeave += (s, e) => EndDrag();
        }

        public float ViewZoom
        {
            get { return _viewZoom; }
            set
            {
                float v = value;
                if (v < 0.1f) v = 0.1f;
                if (v > 8f) v = 8f;
                // After clamping to the 0.1–8 range, changes under 0.001 are ignored, so scrolling
                // at a limit raises no ViewChanged.
                if (Math.Abs(_viewZoom - v) < 0.001f) return;
                _viewZoom = v;
                Invalidate();
                if (ViewChanged != null) ViewChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Takes ownership: the previous bitmap is disposed here, so a caller must not keep using a
        /// bitmap once it has been replaced.
        /// </summary>
        public void SetPreview(Bitmap bmp)
        {
            if (_preview != null)
            {
                _preview.Dispose();
                _preview = null;
            }
            _preview = bmp;
            Invalidate();
        }

        public event Action<float, float> LayerDragDelta;

        public bool ColorPickMode { get; set; }

        public event Action<Color> ColorPicked;

        public void ResetView()
        {
            _viewZoom = 1f;
            _pan = PointF.Empty;
            Invalidate();
            if (ViewChanged != null) ViewChanged(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.Clear(BackColor);

            int cw = CanvasWidth < 1 ? 1 : CanvasWidth;
            int ch = CanvasHeight < 1 ? 1 : CanvasHeight;
            float dw = cw * _viewZoom;
            float dh = ch * _viewZoom;

            // Centre the zoomed canvas, then shift it by the pan; e.g. a 800×600 client and a
            // 500×500 canvas at zoom 1.1 give 550×550 with origin (125, 25).
            float ox = (ClientSize.Width - dw) / 2f + _pan.X;
            float oy = (ClientSize.Height - dh) / 2f + _pan.Y;

            // Checker cells scale with zoom, 12 px at zoom 1 and 6 at 0.5, and DrawChecker raises
            // anything below 4 to 4.
            DrawChecker(g, ox, oy, dw, dh, 12f * _viewZoom);

            // bordure zone image
            using (Pen border = new Pen(Color.FromArgb(212, 175, 55), 1f))
            {
                // The frame sits one pixel outside the image area, so it never covers the image's
                // edge pixels.
                g.DrawRectangle(border, ox - 1, oy - 1, dw + 1, dh + 1);
            }

            if (_preview != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_preview, ox, oy, dw, dh);
            }
        }

        private static void DrawChecker(Graphics g, float x, float y, float w, float h, float cell)
        {
            if (cell < 4f) cell = 4f;
            using (SolidBrush light = new SolidBrush(Color.FromArgb(40, 42, 46)))
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(55, 58, 64)))
            {
                // The extra column and row cover a fractional remainder; e.g. w=550 and cell=13.2
                // give 43 columns, the 42nd is trimmed to 8.8 px and the 43rd is skipped.
                int cols = (int)Math.Ceiling(w / cell) + 1;
                int rows = (int)Math.Ceiling(h / cell) + 1;
                for (int yy = 0; yy < rows; yy++)
                {
                    for (int xx = 0; xx < cols; xx++)
                    {
                        float px = x + xx * cell;
                        float py = y + yy * cell;
                        float rw = Math.Min(cell, x + w - px);
                        float rh = Math.Min(cell, y + h - py);
                        if (rw <= 0 || rh <= 0) continue;
                        // The parity of column plus row alternates the two colours.
                        g.FillRectangle(((xx + yy) % 2 == 0) ? light : dark, px, py, rw, rh);
                    }
                }
            }
        }

        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            _lastMouse = e.Location;

            // Pick mode is one-shot: any left click clears it, even outside the image, where no
            // colour is reported.
            if (e.Button == MouseButtons.Left && ColorPickMode)
            {
                Color c;
                if (TrySampleColor(e.Location, out c) && ColorPicked != null)
                    ColorPicked(c);
                ColorPickMode = false;
                Cursor = Cursors.Default;
                return;
            }

            if (e.Button == MouseButtons.Left)
            {
                // Drag de la layer active
                _draggingLayer = true;
                // Capture keeps move events coming if the pointer leaves the control in mid-drag.
                Capture = true;
                Cursor = Cursors.SizeAll;
                return;
            }
            if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Right)
            {
                _panning = true;
                Capture = true;
                Cursor = Cursors.Hand;
            }
        }

        public bool TrySampleColor(Point clientPt, out Color color)
        {
            color = Color.Black;
            if (_preview == null) return false;
            int cw = CanvasWidth < 1 ? 1 : CanvasWidth;
            int ch = CanvasHeight < 1 ? 1 : CanvasHeight;
            float dw = cw * _viewZoom, dh = ch * _viewZoom;
            float ox = (ClientSize.Width - dw) / 2f + _pan.X;
            float oy = (ClientSize.Height - dh) / 2f + _pan.Y;
            if (clientPt.X < ox || clientPt.Y < oy || clientPt.X >= ox + dw || clientPt.Y >= oy + dh) return false;
            // OnPaint stretches the preview over the canvas, so the point is scaled to the bitmap,
            // which may differ from CanvasWidth×CanvasHeight; the bounds check catches rounding.
            int px = (int)((clientPt.X - ox) / _viewZoom * _preview.Width / cw);
            int py = (int)((clientPt.Y - oy) / _viewZoom * _preview.Height / ch);
            if (px < 0 || py < 0 || px >= _preview.Width || py >= _preview.Height) return false;
            color = _preview.GetPixel(px, py);
            return true;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_draggingLayer && e.Button == MouseButtons.Left)
            {
                // Screen deltas divided by zoom give canvas units; e.g. a 22 px move at zoom 2
                // reports 11.
                float z = _viewZoom < 0.01f ? 0.01f : _viewZoom;
                float dx = (e.X - _lastMouse.X) / z;
                float dy = (e.Y - _lastMouse.Y) / z;
                _lastMouse = e.Location;
                if ((Math.Abs(dx) > 0.001f || Math.Abs(dy) > 0.001f) && LayerDragDelta != null)
                    LayerDragDelta(dx, dy);
                return;
            }
            if (_panning)
            {
                // The pan is kept in screen pixels and not scaled by zoom, so the image follows
                // the pointer one to one.
                _pan = new PointF(
                    _pan.X + (e.X - _lastMouse.X),
                    _pan.Y + (e.Y - _lastMouse.Y));
                _lastMouse = e.Location;
                Invalidate();
            }
        }

        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            EndDrag();
        }

        /// <summary>
        /// Shared by mouse-up and mouse-leave, so leaving the control ends a layer drag or a pan.
        /// </summary>
        private void EndDrag()
        {
            _draggingLayer = false;
            _panning = false;
            Capture = false;
            Cursor = Cursors.Default;
        }

        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            // Each notch up multiplies by 1.1 and each notch down divides by 1.1, so zooming in
            // then out returns to the zoom before.
            ViewZoom = e.Delta > 0 ? _viewZoom * 1.1f : _viewZoom / 1.1f;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the owned preview along with the control.
            if (disposing && _preview != null)
            {
                _preview.Dispose();
                _preview = null;
            }
            base.Dispose(disposing);
        }
    }
}
