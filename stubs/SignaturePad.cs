// Stand-in for the USB signature pad: a window on its own thread that shows text, takes a mouse-drawn signature, OK or Cancel.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CyneVan
{
    public class SignaturePad : Form
    {
        private static SignaturePad _pad;
        private readonly Label _text = new Label { Dock = DockStyle.Top, Height = 40 };
        private readonly List<List<Point>> _strokes = new List<List<Point>>();
        public event Action<bool> KeyPressed;

        private SignaturePad()
        {
            ClientSize = new Size(400, 240);
            BackColor = Color.White;
            var ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
            var cancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom };
            ok.Click += (sender, e) => Press(true);
            cancel.Click += (sender, e) => Press(false);
            Controls.AddRange(new Control[] { ok, cancel, _text });
            MouseDown += (sender, e) => Draw(e.Location, true);
            MouseMove += (sender, e) => { if (e.Button == MouseButtons.Left) Draw(e.Location, false); };
            Paint += (sender, e) => DrawStrokes(e.Graphics);
        }

        public static SignaturePad Open()
        {
            lock (typeof(SignaturePad))
            {
                if (_pad == null) new Thread(() => Application.Run(_pad = new SignaturePad())) { IsBackground = true }.Start();
                while (_pad == null || !_pad.IsHandleCreated) Thread.Sleep(10);
                return _pad;
            }
        }

        public string DisplayedText => OnPad(() => _text.Text);

        public void Display(string text) => OnPad(() => { _text.Text = text; _strokes.Clear(); Invalidate(); return 0; });

        public void Draw(Point point, bool newStroke) => OnPad(() =>
        {
            if (newStroke || _strokes.Count == 0) _strokes.Add(new List<Point>());
            _strokes[_strokes.Count - 1].Add(point);
            Invalidate();
            return 0;
        });

        public void Press(bool ok) => OnPad(() => { KeyPressed?.Invoke(ok); return 0; });

        public void DrawStrokes(Graphics graphics) => _strokes.FindAll(stroke => stroke.Count > 1).ForEach(stroke => graphics.DrawLines(Pens.Black, stroke.ToArray()));

        private T OnPad<T>(Func<T> action) => (T)Invoke(action);
    }
}
