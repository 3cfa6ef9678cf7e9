/*
 * Drives MainForm end to end. Each test writes a fresh PNG under a unique temp name, opens the
 * window on it, feeds mouse and key events straight into the protected handlers, and checks
 * sampled colours, canvas size, zoom and the window title. Dispose closes the form, if one was
 * opened, and deletes the file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace IxvoNix.Tests
{
    /// <summary>
    /// The window as Program creates it, behind the install check: a 40 x 30 image whose pixel
    /// (x, y) is (5x, 5y, 100), so a sampled colour tells which pixel lies under a point.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), "ixvonix-test-" + Guid.NewGuid().ToString("N") + ".png");
        private MainForm _form;
        private CanvasPanel _canvas;

        public MainFormTests()
        {
            using (var bmp = new Bitmap(40, 30))
            {
                for (int y = 0; y < 30; y++)
                    for (int x = 0; x < 40; x++)
                        bmp.SetPixel(x, y, Color.FromArgb(5 * x, 5 * y, 100));
                bmp.Save(_path, ImageFormat.Png);
            }
        }

        public void Dispose()
        {
            if (_form != null) _form.Dispose();
            File.Delete(_path);
        }

        private void Open(string path)
        {
            // Show then DoEvents lets queued window messages run, so the docked canvas is laid out
            // before Centre and sampling use its size; Single fails unless exactly one CanvasPanel
            // was added.
            _form = new MainForm(path);
            _form.Show();
            Application.DoEvents();
            _canvas = _form.Controls.OfType<CanvasPanel>().Single();
        }

        private static void Raise(Control target, string method, EventArgs e)
        {
            // Finds the non-public Control method whose one parameter is exactly e's runtime type
            // and invokes it on target, which dispatches to the override in CanvasPanel or
            // MainForm.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)
                .Invoke(target, new object[] { e });
        }

        private void Drag(MouseButtons button, Point from, Point to)
        {
            Raise(_canvas, "OnMouseDown", new MouseEventArgs(button, 1, from.X, from.Y, 0));
            Raise(_canvas, "OnMouseMove", new MouseEventArgs(button, 0, to.X, to.Y, 0));
            Raise(_canvas, "OnMouseUp", new MouseEventArgs(button, 1, to.X, to.Y, 0));
        }

        private Point Centre
        {
            get { return new Point(_canvas.ClientSize.Width / 2, _canvas.ClientSize.Height / 2); }
        }

        private Color Sample(Point pt)
        {
            Color c;
            Assert.True(_canvas.TrySampleColor(pt, out c));
            return c;
        }

        [Fact]
        public void OpenedImageIsShown()
        {
            Open(_path);
            // (100, 75, 100) is pixel (20, 15), the image centre, so at zoom 1 the canvas sits
            // centred in the panel.
            Assert.Equal(Color.FromArgb(100, 75, 100), Sample(Centre));
            Assert.Equal(40, _canvas.CanvasWidth);
        }

        [Fact]
        public void LeftDragMovesLayerAndUncoversChecker()
        {
            Open(_path);
            Point c = Centre;
            Drag(MouseButtons.Left, c, new Point(c.X + 10, c.Y + 5));
            // After a (10, 5) left drag, pixel (20, 15) follows the pointer and c shows pixel (10,
            // 10) = (50, 50, 100); the canvas's top-left corner, c - (20, 15), is now uncovered,
            // so it samples alpha 0.
            Assert.Equal(Color.FromArgb(100, 75, 100), Sample(new Point(c.X + 10, c.Y + 5)));
            Assert.Equal(Color.FromArgb(50, 50, 100), Sample(c));
            Assert.Equal(0, Sample(new Point(c.X - 20, c.Y - 15)).A);
        }

        [Fact]
        public void EyedropperPutsColourInTitle()
        {
            Open(_path);
            Raise(_form, "OnKeyDown", new KeyEventArgs(Keys.I));
            Raise(_canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, Centre.X, Centre.Y, 0));
            // The centre colour (100, 75, 100) appears as #644B64 in the title, and one pick ends
            // pick mode.
            Assert.EndsWith(" - #644B64", _form.Text);
            Assert.False(_canvas.ColorPickMode);
        }

        [Fact]
        public void WheelZoomsAndCtrlZeroResets()
        {
            Open(_path);
            Raise(_canvas, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, Centre.X, Centre.Y, 120));
            // A delta of 120 is one notch: zoom 1.1, shown rounded as 110 %.
            Assert.Equal(1.1f, _canvas.ViewZoom, 3);
            Assert.Contains(" - 110 %", _form.Text);
            Raise(_form, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.D0));
            Assert.Equal(1f, _canvas.ViewZoom);
            Assert.Contains(" - 100 %", _form.Text);
        }

        [Fact]
        public void RightDragPansTheView()
        {
            Open(_path);
            Point c = Centre;
            Drag(MouseButtons.Right, c, new Point(c.X + 30, c.Y + 20));
            Assert.Equal(Color.FromArgb(100, 75, 100), Sample(new Point(c.X + 30, c.Y + 20)));
            // Right drag moves the view, not the layer: pixel (20, 15) lands at c + (30, 20), so c
            // + (10, 5) shows pixel (0, 0).
            Assert.Equal(Color.FromArgb(0, 0, 100), Sample(new Point(c.X + 10, c.Y + 5)));
        }

        [Fact]
        public void UnreadableFileLeavesEmptyCanvasAndLogsError()
        {
            File.WriteAllText(_path, "pas une image");
            string[] lines;
            using (Ui.CloseBoxes())
            {
                lines = Ui.LogLinesAfter(() => Open(_path));
            }
            Color c;
            Assert.False(_canvas.TrySampleColor(Centre, out c));
            // The load fails before the canvas size is set, so the canvas keeps its starting width
            // of 500 and has no preview to sample.
            Assert.Equal(500, _canvas.CanvasWidth);
            Assert.Contains(lines, l => l.Contains("[ERROR]") && l.Contains(_path));
        }

        [Fact]
        public void WheelNotchOutUndoesNotchInWithinClamp()
        {
            using (var canvas = new CanvasPanel())
            {
                Raise(canvas, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
                Raise(canvas, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
                Assert.InRange(canvas.ViewZoom, 0.999f, 1.001f);
                // Forty notches at 1.1 would reach about 45, so the exact 8 shows the upper clamp;
                // from 8, about 46 outward notches pass 0.1, so sixty hit the lower clamp.
                for (int i = 0; i < 40; i++) Raise(canvas, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
                Assert.Equal(8f, canvas.ViewZoom);
                for (int i = 0; i < 60; i++) Raise(canvas, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
                Assert.Equal(0.1f, canvas.ViewZoom);
            }
        }
    }
}
