/*
 * Runs one signature capture on the shared pad. The constructor shows the prompt and listens for
 * the pad's keys. An OK press renders the strokes into a JPEG data URL. Dispose stops listening
 * and shows NotReadyText.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CyneVan
{
    public class Signature : IDisposable
    {
        /// <summary>
        /// Open keeps a single static pad, so every instance shares it and any undisposed instance
        /// still receives key presses.
        /// </summary>
        private readonly SignaturePad _pad = SignaturePad.Open();

        public Signature(string text, string callbackUrl)
        {
            CallbackUrl = callbackUrl;
            _pad.KeyPressed += Pad_KeyPressed;
            _pad.Display(text);
        }

        public string CallbackUrl { get; private set; }
        public bool Completed { get; private set; }
        public bool CompletedOk { get; private set; }
        public string ImageBase64 { get; private set; }
        public string NotReadyText { get; set; }

        /// <summary>
        /// Press raises this through the form's Invoke, so it runs on the pad's UI thread.
        /// Completed is set for either key, but CompletedOk and ImageBase64 are set only for OK.
        /// </summary>
        private void Pad_KeyPressed(bool ok)
        {
            if (ok)
            {
                using (var image = new Bitmap(_pad.ClientSize.Width, _pad.ClientSize.Height))
                using (var graphics = Graphics.FromImage(image))
                using (var jpeg = new MemoryStream())
                {
                    // A new Bitmap starts transparent and JPEG keeps no alpha, so the background
                    // would come out black without this clear; the test's white check at (160, 30)
                    // relies on it.
                    graphics.Clear(Color.White);
                    _pad.DrawStrokes(graphics);
                    image.Save(jpeg, ImageFormat.Jpeg);
                    ImageBase64 = "data:image/jpeg;base64," + Convert.ToBase64String(jpeg.ToArray());
                }
                CompletedOk = true;
            }
            Completed = true;
        }

        public void Dispose()
        {
            _pad.KeyPressed -= Pad_KeyPressed;
            _pad.Display(NotReadyText);
        }
    }
}
