/*
 * Serves HTTP routes that start, poll and cancel a signature capture, one at a time, on a shared
 * background worker. Request fields arrive encrypted and are decrypted first, and the decrypted
 * callback URL ties a poll or cancel to the current capture. The worker creates a Signature and
 * checks it every 100 ms until it completes, times out or is cancelled. On success the completion
 * handler posts the encrypted image to the callback URL, while the static Signature property stays
 * shared between request threads and the worker.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;

namespace CyneVan
{
    public class Web : NancyModule
    {
        /// <summary>
        /// The capture in progress, or null; the worker and the Cancel route replace or clear it
        /// while polling requests read it.
        /// </summary>
        public static Signature Signature { get; set; }
        private static BackgroundWorker _bgWorker = new BackgroundWorker();
        private static bool IsFirstStart = true;

        public Web()
        {
            // Handlers are attached on the first construction only; otherwise each new module
            // instance would add another subscription, and each subscribed handler would run per
            // capture.
            if (IsFirstStart)
            {
                _bgWorker.DoWork += Signature_Capture;
                _bgWorker.RunWorkerCompleted += Signature_Capture_Completed;
                _bgWorker.WorkerSupportsCancellation = true;
                IsFirstStart = false;
            }

            Get["/Monitor"] = _ => "OK";

            Post["/GetIsCompleted"] = parameters =>
            {
                var capture = this.Bind<CaptureViewModel>();
                try
                {
                    var url = GeneralEncryptionHelper.Decrypt(capture.Url);
                    var signature = Signature;
                    if (signature == null || signature.CallbackUrl != url) return "Warning: Not currently capturing signature for this item";

                    // Returns the Base64 image after a successful capture, a cancel warning after
                    // an unsuccessful one, and "OK" while the capture is still running.
                    if (signature != null && signature.CallbackUrl == url && signature.Completed)
                    {
                        if (signature.CompletedOk)
                        {
                            return signature.ImageBase64;
                        }

                        return "Warning: Signature capture was cancelled";
                    }
                    else
                        return "OK";
                }
                catch (Exception ex)
                {
                    // Failures such as bad Base64 or failed decryption come back as the exception
                    // message in a normal response body.
                    return ex.Message;
                }
            };

            Post["Cancel"] = parameters =>
            {
                var capture = this.Bind<CaptureViewModel>();
                try
                {
                    var url = GeneralEncryptionHelper.Decrypt(capture.Url);
                    if (Signature != null && Signature.CallbackUrl == url)
                    {
                        Signature.NotReadyText = "Signature capture cancelled";
                        Signature.Dispose();
                        Signature = null;
                    }
                    return "OK";
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            };

            Post["/Capture/{timeoutSeconds}"] = parameters =>
            {
                var capture = this.Bind<CaptureViewModel>();
                try
                {
                    if (_bgWorker != null)
                    {
                        // The previous run sees CancellationPending at its next 100 ms check; if
                        // it is still busy after the sleep, RunWorkerAsync throws
                        // InvalidOperationException and its message is returned.
                        _bgWorker.CancelAsync();
                        Thread.Sleep(500); //give it half a second to finish reading from the signature device before running again...
                    }
                    var text = GeneralEncryptionHelper.Decrypt(capture.Text);
                    var url = GeneralEncryptionHelper.Decrypt(capture.Url);

                    // Signature_Capture reads this anonymous object back through dynamic, so the
                    // property names here must match the ones used there.
                    _bgWorker.RunWorkerAsync(new { text, timeoutSeconds = parameters.timeoutSeconds, callbackUrl = url });

                    return "OK";
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            };
        }

        public class CaptureViewModel
        {
            public string Text { get; set; }
            public string Url { get; set; }
        }

        private void Signature_Capture(object sender, DoWorkEventArgs e)
        {
            dynamic props = e.Argument;
            if (Signature != null)
            {
                Signature.Dispose();
                Signature = null;
            }

            Signature = new Signature(props.text, props.callbackUrl); 

            var timer = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // Stops when the Cancel route has cleared Signature, cancellation is requested, or
                // the time is up; for example with timeoutSeconds 30 the loop ends after just over
                // 30 s, and e.Cancel makes the completion handler skip posting.
                if (Signature == null || _bgWorker.CancellationPending || timer.Elapsed.TotalSeconds > props.timeoutSeconds)
                {
                    timer.Stop();
                    e.Cancel = true;
                    if (Signature != null)
                    {
                        Signature.NotReadyText = "Signature capture timed out";
                        Signature.Dispose();
                        Signature = null;
                    }
                    return;
                }

                // Signature is left set after completion so GetIsCompleted can still return its
                // image.
                if (Signature != null && Signature.Completed)
                {
                    e.Result = new SignatureResult()
                    {
                        CallbackUrl = props.callbackUrl,
                        ImageBase64 = Signature.ImageBase64
                    };
                    timer.Stop();
                    return;  
                }
                Thread.Sleep(100);
            }        
        }

        public class SignatureResult
        {
            public string CallbackUrl { get; set; }
            public string ImageBase64 { get; set; }
        }

        private void Signature_Capture_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // Posts only when the run was neither cancelled nor faulted and the image carries a
            // JPEG data URI prefix; the post's result is not used.
            if (!e.Cancelled && e.Error == null && e.Result != null)
            {
                var sigResult = e.Result as SignatureResult;
                if (sigResult != null && sigResult.ImageBase64 != null)
                {
                    if (sigResult.ImageBase64.StartsWith("data:image/jpeg;base64,")) PostSignatureToCytaNix(sigResult.CallbackUrl, sigResult.ImageBase64);
                }
            }
        }

        /// <summary>
        /// Returns true only when the server answers 202 Accepted; a blank argument, any other
        /// status, or any exception gives false.
        /// </summary>
        private bool PostSignatureToCytaNix(string url, string imageBase64)
        {
            if (string.IsNullOrWhiteSpace(url)
                || string.IsNullOrWhiteSpace(imageBase64))
            {
                return false;
            }

            var request = (HttpWebRequest)WebRequest.Create(url);
            var encryptedImageBase64 = GeneralEncryptionHelper.Encrypt(imageBase64);
            // The encrypted string is serialized as a quoted JSON string literal; ASCII covers it
            // because Base64 and the quotes are ASCII, and ContentLength is set from these bytes.
            var data = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(encryptedImageBase64));

            request.Method = "POST";
            request.ContentType = "application/json; charset=UTF-8";
            request.ContentLength = data.Length;

            try
            {
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var responseStreamReader = new StreamReader(response.GetResponseStream()))
                {
                    // The body is read and discarded; only the status code decides the result.
                    responseStreamReader.ReadToEnd();
                    return response.StatusCode == HttpStatusCode.Accepted;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

    }
}
