using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Core.Settings;
using Microsoft.Web.WebView2.Core;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>A printer-ready 1-bit image: <see cref="Width"/> × <see cref="Height"/> pixels,
/// each row packed eight pixels to a byte.</summary>
public sealed record ReceiptBitmap(int Width, int Height, byte[] Data);

/// <summary>The print test failed for a reason that has to be visible: the vendored bundle or the
/// system browser engine is missing, the page did not run, or the rasterizer answered nonsense.</summary>
public sealed class ReceiptDesignException(string Reason, string Detail) : Exception
{
    public string Reason { get; } = Reason;
}

/// <summary>
/// Renders the browser receipt to a bitmap with Microsoft Edge WebView2 and nothing else.
///
/// Test and print share this code path, which is the invariant that matters: the receipt is
/// whatever the page draws.
/// </summary>
public static class ReceiptDesign
{
    /// <summary>Not a real host: a virtual host name only resolves here, inside this one WebView2.</summary>
    private const string Host = "receipt.lorbenia";

    /// <summary>Directory holding receipt.js and its page; shipped next to the executable.</summary>
    public static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "receipt");

    /// <summary>
    /// -3 is Win32 HWND_MESSAGE, a message-only parent, so the controller never appears on screen.
    /// </summary>
    private static readonly IntPtr MessageOnly = new(-3);

    /// <summary>One WebView2 for as long as the till is open — creating one is what costs, and a
    /// clerk may test the design many times in a shift. A failed start is forgotten, so the next
    /// try re-reports the missing runtime instead of a permanently broken host.</summary>
    private static Task<CoreWebView2>? view;
    /// <summary>
    /// Kept static so the catch in Start can close a half-built controller.
    /// </summary>
    private static CoreWebView2Controller? controller;

    /// <summary>The bitmap for one designed receipt.</summary>
    public static Task<ReceiptBitmap> Render(JsonObject payload) =>
        // The WebView2 is created and used on the UI thread only.
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Every caller during startup awaits the same start, which runs once because all of
            // this stays on the UI thread.
            view ??= Start();
            CoreWebView2 web;
            try { web = await view; }
            catch { view = null; throw; } // a failed start is not remembered: next try reports the cause
            // The payload's JSON is inserted as a JavaScript literal. The doubled braces yield an
            // object holding only the three fields that are read back.
            var source = $"LorbeniaReceipt.raster({payload.ToJsonString()}).then(r => ({{ width: r.width, height: r.height, data: r.data }}))";
            var command = new JsonObject
            {
                ["expression"] = source,
                // Evaluate only settles after the returned promise is fulfilled.
                ["awaitPromise"] = true,
                ["returnByValue"] = true,
            }.ToJsonString();
            // The DevTools client returns the serialized Runtime.evaluate response.
            var response = JsonNode.Parse(await web.CallDevToolsProtocolMethodAsync("Runtime.evaluate", command));
            // Present when the script throws or its promise rejects.
            var exception = response?["exceptionDetails"];
            if (exception != null)
            {
                var reason = exception["exception"]?["description"]?.ToString()
                             ?? exception["text"]?.ToString() ?? "";
                throw new ReceiptDesignException("render", reason);
            }
            var value = response?["result"]?["value"];
            // A missing field becomes 0 and fails the size check below.
            var width = value?["width"]?.GetValue<int>() ?? 0;
            var height = value?["height"]?.GetValue<int>() ?? 0;
            var bytes = Convert.FromBase64String(value?["data"]?.GetValue<string>() ?? "");
            // Rows are rounded up to whole bytes. Width 576 gives 72 bytes per row, width 570 also
            // gives 72, so at height 100 both need 7200 bytes.
            if (width <= 0 || height <= 0 || bytes.Length != (width + 7) / 8 * height)
                throw new ReceiptDesignException("render", $"bad bitmap {width}x{height}");
            return new ReceiptBitmap(width, height, bytes);
        });

    private static async Task<CoreWebView2> Start()
    {
        try
        {
            // The receipt is its layout and its renderer together; without both there is no
            // bitmap and the client must say why rather than print something else.
            if (!File.Exists(Path.Combine(Folder, "receipt.js")))
                throw new ReceiptDesignException("bundle", "");
            // A missing runtime is checked up front with the SDK's own query, so the setup
            // problem is not reported as a page error.
            try { CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
            catch (WebView2RuntimeNotFoundException)
            { throw new ReceiptDesignException("runtime", ""); }

            // Created once per process, parented to a message-only window: it is never shown.
            var environment = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(LocalSettings.Directory, "webview2"), null);
            // Assigned before the steps that can still fail, so the catch has something to close.
            controller = await environment.CreateCoreWebView2ControllerAsync(MessageOnly);
            // The bounds give the page its viewport.
            controller.Bounds = new(0, 0, 640, 2400);
            var web = controller.CoreWebView2;
            web.Settings.AreDefaultContextMenusEnabled = false;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.IsScriptEnabled = true;
            web.Settings.IsWebMessageEnabled = false;
            // A dead renderer is forgotten, so the next print starts a new one.
            web.ProcessFailed += (_, _) => view = null;
            web.SetVirtualHostNameToFolderMapping(Host, Folder,
                CoreWebView2HostResourceAccessKind.DenyCors);
            // Any navigation away from the mapped receipt host is cancelled.
            web.NavigationStarting += (_, e) =>
            {
                // The trailing slash in the prefix keeps a longer host that merely starts with
                // this name from passing.
                if (!e.Uri.StartsWith($"https://{Host}/", StringComparison.Ordinal)) e.Cancel = true;
            };

            // Hooked before Navigate so completion cannot be missed. TrySetResult ignores later
            // navigations, including cancelled ones.
            var loaded = new TaskCompletionSource<bool>();
            web.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            web.Navigate($"https://{Host}/index.html");
            // False means navigation failed. After 20 seconds WaitAsync throws TimeoutException,
            // which the catch reports as "render".
            if (!await loaded.Task.WaitAsync(TimeSpan.FromSeconds(20)))
                throw new ReceiptDesignException("render", "page");

            // And the page really is the renderer, not an empty document that navigated away.
            var probe = JsonNode.Parse(await web.ExecuteScriptAsync(
                "typeof LorbeniaReceipt === 'object' && typeof LorbeniaReceipt.raster === 'function'"))?
                .GetValue<bool>();
            if (probe != true) throw new ReceiptDesignException("bundle", "");
            return web;
        }
        catch (Exception exception)
        {
            // Closing the half-built controller lets a retry start fresh.
            controller?.Close();
            controller = null;
            // Own exceptions keep their reason. Anything else is logged and wrapped.
            if (exception is ReceiptDesignException) throw;
            Log.Write("raster", exception.ToString());
            throw new ReceiptDesignException(
                exception is TimeoutException ? "render" : "runtime", exception.Message);
        }
    }
}
