/*
 * Tests the whole app over HTTP. A static host on a free loopback port serves under /cynevan/, and
 * each request posts JSON with Text and Url encrypted by GeneralEncryptionHelper. The tests then
 * drive the shared pad window directly: they draw, press OK or Cancel and read its text. The host
 * starts once for the class and is never stopped, and each test uses its own URL to name the
 * capture it asks about.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyneVan;
using Nancy.Hosting.Self;
using Newtonsoft.Json;
using Xunit;

public class JobTests
{
    private const string NotCapturing = "Warning: Not currently capturing signature for this item";
    private static readonly string BaseUrl = "http://localhost:" + FreePort() + "/cynevan/";
    /// <summary>
    /// Static fields initialise in textual order, so BaseUrl must come first; otherwise new Uri
    /// would get null and throw.
    /// </summary>
    private static readonly NancyHost Host = new NancyHost(new Bootstrapper(), new Uri(BaseUrl));

    static JobTests()
    {
        Host.Start();
    }

    /// <summary>
    /// Port 0 makes the OS choose a free port, and the listener stops at once so the port is free
    /// for the host or callback.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Post(string route, string url, bool encrypt = true)
    {
        var client = new WebClient();
        client.Headers[HttpRequestHeader.ContentType] = "application/json";
        // The text is always encrypted. With encrypt false the URL goes raw, so the reply can be
        // compared with the error Decrypt raises for it.
        var text = GeneralEncryptionHelper.Encrypt("Sign for " + url);
        return client.UploadString(BaseUrl + route, JsonConvert.SerializeObject(new { Text = text, Url = encrypt ? GeneralEncryptionHelper.Encrypt(url) : url }));
    }

    private static SignaturePad CaptureShown(string route, string url)
    {
        Assert.Equal("OK", Post(route, url));
        var pad = SignaturePad.Open();
        // The server shows the prompt on the pad, so this polls until the decrypted "Sign for"
        // text appears.
        WaitFor(() => pad.DisplayedText == "Sign for " + url);
        return pad;
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Checks up to 100 times at 100 ms, about ten seconds, then asserts once more, so a
        // condition never met fails the test.
        for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    [Fact]
    public void MonitorAnswersOkWithCorsHeaders()
    {
        var client = new WebClient();
        Assert.Equal("OK", client.DownloadString(BaseUrl + "Monitor"));
        Assert.Equal("*", client.ResponseHeaders["Access-Control-Allow-Origin"]);
        Assert.Equal("POST,GET", client.ResponseHeaders["Access-Control-Allow-Methods"]);
        Assert.Equal("Accept, Origin, Content-type", client.ResponseHeaders["Access-Control-Allow-Headers"]);
    }

    [Fact]
    public void SignedCaptureAnswersTheJpegAndPostsItToTheCallback()
    {
        var callbackUrl = "http://localhost:" + FreePort() + "/signed/";
        var callback = new HttpListener();
        callback.Prefixes.Add(callbackUrl);
        callback.Start();
        var received = callback.BeginGetContext(null, null);

        var pad = CaptureShown("Capture/30", callbackUrl);
        // Before a key is pressed GetIsCompleted answers OK; after OK it answers the data URL.
        Assert.Equal("OK", Post("GetIsCompleted", callbackUrl));
        // One stroke from (20, 100) to (300, 100), so pixel (160, 100) lies on the black line and
        // (160, 30) is background.
        pad.Draw(new Point(20, 100), true);
        pad.Draw(new Point(300, 100), false);
        pad.Press(true);

        var image = Post("GetIsCompleted", callbackUrl);
        Assert.StartsWith("data:image/jpeg;base64,", image);
        // Substring(23) skips the 23-character prefix "data:image/jpeg;base64,".
        using (var jpeg = new Bitmap(new MemoryStream(Convert.FromBase64String(image.Substring(23)))))
        {
            // JPEG is lossy, so red thresholds are checked rather than exact colours.
            Assert.True(jpeg.GetPixel(160, 100).R < 160);
            Assert.True(jpeg.GetPixel(160, 30).R > 220);
        }
        Assert.True(received.AsyncWaitHandle.WaitOne(10000));
        var context = callback.EndGetContext(received);
        var body = new StreamReader(context.Request.InputStream).ReadToEnd();
        context.Response.StatusCode = 202;
        context.Response.Close();
        // The callback body is a JSON string that decrypts to the same data URL the route
        // answered.
        Assert.Equal(image, GeneralEncryptionHelper.Decrypt(JsonConvert.DeserializeObject<string>(body)));
    }

    [Fact]
    public void CancelOnThePadAnswersCancelled()
    {
        var url = "http://localhost/pad-cancel";
        CaptureShown("Capture/30", url).Press(false);
        Assert.Equal("Warning: Signature capture was cancelled", Post("GetIsCompleted", url));
    }

    [Fact]
    public void CancelRouteStopsTheCapture()
    {
        var url = "http://localhost/route-cancel";
        var pad = CaptureShown("Capture/30", url);
        Assert.Equal("OK", Post("Cancel", url));
        Assert.Equal("Signature capture cancelled", pad.DisplayedText);
        Assert.Equal(NotCapturing, Post("GetIsCompleted", url));
    }

    [Fact]
    public void CaptureTimesOut()
    {
        var url = "http://localhost/timeout";
        var pad = CaptureShown("Capture/1", url);
        WaitFor(() => pad.DisplayedText == "Signature capture timed out");
        Assert.Equal(NotCapturing, Post("GetIsCompleted", url));
        // A Capture/2 for another URL comes between the two captures of this URL. Sleeping 2.5 s
        // after the Capture/30 checks that the earlier capture's timeout does not end the newer
        // capture.
        CaptureShown("Capture/2", url + "1");
        CaptureShown("Capture/30", url);
        Thread.Sleep(2500);
        Assert.Equal("OK", Post("GetIsCompleted", url));
    }

    [Fact]
    public void UrlErrorsAreAnsweredAsText()
    {
        var url = "http://localhost/never-captured";
        // The expected reply is the message Decrypt throws for the raw URL, so both routes must
        // answer it as text.
        var message = Assert.ThrowsAny<Exception>(() => GeneralEncryptionHelper.Decrypt(url)).Message;
        Assert.Equal(message, Post("GetIsCompleted", url, false));
        Assert.Equal(message, Post("Capture/30", url, false));
    }
}
