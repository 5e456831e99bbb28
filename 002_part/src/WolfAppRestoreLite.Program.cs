/*
 * Runs in one of three modes chosen by the arguments. Exactly "--check-webview" reports through
 * the exit code whether a WebView2 runtime is found. Exactly one helper flag reads all of standard
 * input, transforms it in Helper and writes the bytes to standard output. Otherwise a named mutex
 * keeps one window per session, and a LiteWindow runs until it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Program
{
    /// <summary>
    /// Raised so JSON payloads up to 33554432 characters deserialize.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer
    {
        MaxJsonLength = 33554432
    };

    /// <summary>
    /// Returns null both when the key is missing and when its value is not a string.
    /// </summary>
    internal static string TextValue(Dictionary<string, object> row, string name)
    {
        object value;
        return row.TryGetValue(name, out value) ? value as string : null;
    }

    /// <summary>
    /// A missing key yields an empty array, and a present value is copied into a new array.
    /// </summary>
    internal static object[] Items(Dictionary<string, object> row, string name)
    {
        object value;
        return !row.TryGetValue(name, out value)
            ? new object[0]
            : ((System.Collections.IEnumerable)value).Cast<object>().ToArray();
    }

    /// <summary>
    /// Holds the WPF code of --normalize-image on its own, so Helper runs where WPF is missing.
    /// Returns the PNG bytes, or null for an empty or oversized image.
    /// </summary>
    private static byte[] NormalizeImage(MemoryStream output)
    {
        // CopyTo leaves the position at the end, so it is rewound before decoding.
        // Only the first frame is used.
        output.Position = 0;
        var frame = BitmapDecoder.Create(
            output,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.None).Frames[0];
        var maxSide = Math.Max(frame.PixelWidth, frame.PixelHeight);
        // Rejects empty images and those over 64,000,000 pixels. The product is taken
        // as long so it cannot overflow int, so 8001 x 8000 = 64,008,000 fails.
        if (maxSide <= 0 || (long)frame.PixelWidth * frame.PixelHeight > 64000000L) return null;
        BitmapSource source = frame;
        // Scales uniformly so the longer side becomes 1920, so 3840 x 2160 gives scale
        // 0.5 and 1920 x 1080. Smaller images are only re-encoded as PNG.
        if (maxSide > 1920)
        {
            var scale = 1920.0 / maxSide;
            source = new TransformedBitmap(
                frame,
                new System.Windows.Media.ScaleTransform(scale, scale));
        }
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using (var normalized = new MemoryStream())
        {
            encoder.Save(normalized);
            return normalized.ToArray();
        }
    }

    private static int Helper(string flag)
    {
        // Any failure in decoding, deserializing, the dialog or data protection returns exit code
        // 1, and output is written only after all work succeeds.
        try
        {
            using (var output = new MemoryStream())
            {
                // All input is buffered first, because the decoder needs a seekable stream and the
                // other modes need the whole payload.
                Console.OpenStandardInput().CopyTo(output);
                byte[] result;
                if (flag == "--normalize-image")
                {
                    result = NormalizeImage(output);
                    if (result == null) return 1;
                }
                else if (flag == "--confirm-close")
                {
                    var request = Json.Deserialize<Dictionary<string, object>>(
                        Encoding.UTF8.GetString(output.ToArray()));
                    // Any answer but No allows the close, and missing fields show as empty text.
                    var allowed = MessageBox.Show(
                        TextValue(request, "message") + "\n\n" + TextValue(request, "detail"),
                        TextValue(request, "title"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button1) != DialogResult.No;
                    result = Encoding.ASCII.GetBytes(allowed ? "0" : "1");
                }
                else
                {
                    // Only --protect or --unprotect can reach here, since Main passes just the
                    // four listed flags. CurrentUser scope ties the data to the same Windows user.
                    var payload = output.ToArray();
                    result = flag == "--protect"
                        ? System.Security.Cryptography.ProtectedData.Protect(
                            payload,
                            null,
                            System.Security.Cryptography.DataProtectionScope.CurrentUser)
                        : System.Security.Cryptography.ProtectedData.Unprotect(
                            payload,
                            null,
                            System.Security.Cryptography.DataProtectionScope.CurrentUser);
                }
                Console.OpenStandardOutput().Write(result, 0, result.Length);
                return 0;
            }
        }
        catch
        {
            return 1;
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--check-webview")
        {
            try
            {
                // Returns 16 when no runtime version is reported or none is found, and 17 for any
                // other error.
                return string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null)) ? 16 : 0;
            }
            catch (WebView2RuntimeNotFoundException)
            {
                return 16;
            }
            catch
            {
                return 17;
            }
        }
        if (args.Length == 1 &&
            new[] { "--protect", "--unprotect", "--normalize-image", "--confirm-close" }.Contains(args[0]))
            return Helper(args[0]);
        var selfCheck = args.Any(a => a.StartsWith("--self-check", StringComparison.Ordinal));
        // Arguments that only start with --self-check still set selfCheck, but only exact forms
        // such as --self-check-ui or --show-guide reach the window.
        var extra = args.Where(a => Regex.IsMatch(a, "^--(self-check(-[a-z]+)?|show-guide)$")).ToArray();
        bool firstInstance;
        // Self-check runs use a separate name so they can coexist with a normal window. The mutex
        // is held until the window closes.
        using (var singleton = new Mutex(true, "Local\\WolfAppRestoreLitePreview" + (selfCheck ? "-check" : ""), out firstInstance))
        {
            if (!firstInstance)
            {
                MessageBox.Show("Wolf App Restore Lite уже открыта.");
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var window = new LiteWindow(extra, selfCheck))
            {
                Application.Run(window);
                // The process exits with whatever code the window set.
                return window.ExitCode;
            }
        }
    }
}
