/*
 * Stand-in for Microsoft.Web.WebView2.Core, which needs Windows and the Edge runtime: only the
 * members that the program calls, handing the work to Debian's chromium over the DevTools protocol.
 * One headed Chromium per environment; each WebView2 control gets a window (a page target) of its
 * own, driven through a flat session on the browser's socket. Requests are intercepted with the
 * Fetch domain, messages pass through a Runtime binding, and events are raised on the UI thread.
 * PermissionRequested is never raised: the protocol does not report permission prompts.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2WebResourceContext { All }

public sealed class CoreWebView2Environment
{
    private static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    private readonly string userDataFolder;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    private readonly ConcurrentDictionary<string, CoreWebView2> views = new();
    private readonly SemaphoreSlim sending = new(1, 1);
    private Process? browser;
    private ClientWebSocket? socket;
    private int lastId;

    private CoreWebView2Environment(string userDataFolder) => this.userDataFolder = Path.GetFullPath(userDataFolder);

    /// <summary>
    /// The browserExecutableFolder argument is ignored: the chromium command is looked up on PATH.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        => Task.FromResult(new CoreWebView2Environment(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2")));

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        => new(content, statusCode, reasonPhrase, headers);

    public CoreWebView2PrintSettings CreatePrintSettings() => new();

    internal async Task<CoreWebView2> CreateViewAsync(Rectangle bounds, SynchronizationContext? ui)
    {
        string targetId;
        if (browser is null)
        {
            Directory.CreateDirectory(userDataFolder);
            var portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
            File.Delete(portFile);
            var arguments = $"--user-data-dir=\"{userDataFolder}\" --remote-debugging-port=0 --no-first-run --no-default-browser-check --disable-background-networking --disable-component-update --disable-sync --disable-quic" +
                (Environment.UserName == "root" ? " --no-sandbox" : "") + " --app=data:text/html,";
            browser = Process.Start(new ProcessStartInfo("chromium", arguments) { UseShellExecute = false });
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Close();
            string[] port = [];
            for (var waited = 0; port.Length < 2; waited += 100)
            {
                if (browser.HasExited || waited > 30_000) throw new IOException("Chromium did not start.");
                await Task.Delay(100);
                try { port = File.ReadAllLines(portFile); } catch (IOException) { }
            }
            socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port[0]}{port[1]}"), CancellationToken.None);
            _ = Task.Run(Receive);
            await Send("Target.setDiscoverTargets", new { discover = true });
            await Send("Browser.setDownloadBehavior", new { behavior = "default", eventsEnabled = true });
            for (targetId = ""; targetId == ""; await Task.Delay(100))
                targetId = (await Send("Target.getTargets")).GetProperty("targetInfos").EnumerateArray()
                    .Where(t => t.GetProperty("type").GetString() == "page").Select(t => t.GetProperty("targetId").GetString()!).FirstOrDefault() ?? "";
        }
        else targetId = (await Send("Target.createTarget", new { url = "about:blank", newWindow = true })).GetProperty("targetId").GetString()!;
        var sessionId = (await Send("Target.attachToTarget", new { targetId, flatten = true })).GetProperty("sessionId").GetString()!;
        var view = new CoreWebView2(this, targetId, sessionId, ui, views.IsEmpty);
        views[sessionId] = view;
        foreach (var method in new[] { "Page.enable", "Runtime.enable", "Inspector.enable" }) await Send(method, null, sessionId);
        await Send("Runtime.addBinding", new { name = CoreWebView2.Binding }, sessionId);
        await Send("Page.addScriptToEvaluateOnNewDocument", new { source = CoreWebView2.Shim }, sessionId);
        view.Place(bounds);
        return view;
    }

    internal async Task<JsonElement> Send(string method, object? parameters = null, string? sessionId = null)
    {
        var id = Interlocked.Increment(ref lastId);
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = reply;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { }, sessionId }, Options);
        await sending.WaitAsync().ConfigureAwait(false);
        try { await socket!.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { pending.TryRemove(id, out _); reply.TrySetException(ex); }
        finally { sending.Release(); }
        return await reply.Task.ConfigureAwait(false);
    }

    internal void Post(string method, object? parameters = null, string? sessionId = null)
        => Send(method, parameters, sessionId).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);

    private async Task Receive()
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (socket!.State == WebSocketState.Open)
            {
                var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                JsonElement m;
                using (var document = JsonDocument.Parse(message.ToArray())) m = document.RootElement.Clone();
                message.SetLength(0);
                if (m.TryGetProperty("id", out var id))
                {
                    if (!pending.TryRemove(id.GetInt32(), out var reply)) continue;
                    if (m.TryGetProperty("error", out var error)) reply.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
                    else reply.TrySetResult(m.GetProperty("result"));
                }
                else if (m.TryGetProperty("sessionId", out var session))
                { if (views.TryGetValue(session.GetString()!, out var view)) view.OnEvent(m.GetProperty("method").GetString()!, m.GetProperty("params")); }
                else
                {
                    var (method, p) = (m.GetProperty("method").GetString()!, m.GetProperty("params"));
                    var target = method switch
                    {
                        "Target.targetCreated" => p.GetProperty("targetInfo").TryGetProperty("openerId", out var opener) ? opener.GetString() : null,
                        "Browser.downloadWillBegin" => p.GetProperty("frameId").GetString(),
                        _ => null
                    };
                    views.Values.FirstOrDefault(v => v.TargetId == target)?.OnEvent(method, p);
                }
            }
        }
        catch (Exception) { }
        foreach (var reply in pending.Values) reply.TrySetException(new IOException("Chromium closed."));
        foreach (var view in views.Values) view.OnEvent("Inspector.targetCrashed", default);
    }

    internal void Remove(CoreWebView2 view)
    {
        views.TryRemove(view.SessionId, out _);
        if (!view.Main) { Post("Target.closeTarget", new { targetId = view.TargetId }); return; }
        views.Clear();
        Close();
    }

    private void Close()
    {
        if (browser is null || browser.HasExited) return;
        Post("Browser.close");
        if (!browser.WaitForExit(5000)) browser.Kill();
        browser.WaitForExit();
    }
}

public sealed class CoreWebView2
{
    internal const string Binding = "__webview2Post";
    internal const string Shim = "(()=>{const t=new EventTarget(),post=globalThis." + Binding + ";window.chrome=window.chrome||{};" +
        "window.chrome.webview={postMessage:v=>post(JSON.stringify([location.href,JSON.stringify(v)])),addEventListener:t.addEventListener.bind(t)," +
        "removeEventListener:t.removeEventListener.bind(t),__deliver:d=>t.dispatchEvent(new MessageEvent('message',{data:d}))};})()";
    private readonly SynchronizationContext? ui;
    private readonly List<string> filters = new();
    private readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
    private int documentStatus = 200;
    internal string TargetId { get; }
    internal string SessionId { get; }
    internal bool Main { get; }

    internal CoreWebView2(CoreWebView2Environment environment, string targetId, string sessionId, SynchronizationContext? ui, bool main)
    { Environment = environment; TargetId = targetId; SessionId = sessionId; this.ui = ui; Main = main; }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    /// <summary>
    /// Unlike WebView2, this stub ignores the accessKind argument. Any page in this view can load
    /// files from the mapped host, and no request for it is refused or limited by CORS because of
    /// its origin.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    { folders[hostName] = Path.GetFullPath(folderPath); Intercept(); }

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
    { filters.Add(uri); Intercept(); }

    private void Intercept() => Environment.Post("Fetch.enable",
        new { patterns = filters.Concat(folders.Keys.Select(h => "https://" + h + "/*")).Select(p => new { urlPattern = p }).ToArray() }, SessionId);

    private static bool Matches(string pattern, string url)
        => Regex.IsMatch(url, "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");

    /// <summary>
    /// Page.navigate is only posted, and any failure is dropped. So an invalid URI raises nothing
    /// here, while WebView2's Navigate throws ArgumentException for it.
    /// </summary>
    public void Navigate(string uri) => Environment.Post("Page.navigate", new { url = uri }, SessionId);

    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var result = (await Environment.Send("Runtime.evaluate", new
        {
            expression = "(()=>{const r=(0,eval)(" + JsonSerializer.Serialize(javaScript) + ");return r===undefined?null:JSON.stringify(r)})()",
            returnByValue = true
        }, SessionId)).GetProperty("result");
        return result.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "null";
    }

    /// <summary>
    /// The JSON is neither checked nor awaited. It is pasted into a Runtime.evaluate expression,
    /// and any failure is dropped, while WebView2 throws ArgumentException for invalid JSON.
    /// </summary>
    public void PostWebMessageAsJson(string webMessageAsJson)
        => Environment.Post("Runtime.evaluate", new { expression = "window.chrome.webview.__deliver(" + webMessageAsJson + ")" }, SessionId);

    public async Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings? printSettings = null)
    {
        var s = printSettings ?? new CoreWebView2PrintSettings();
        JsonElement result;
        try
        {
            result = await Environment.Send("Page.printToPDF", new
            {
                displayHeaderFooter = s.ShouldPrintHeaderAndFooter, printBackground = s.ShouldPrintBackgrounds, paperWidth = s.PageWidth, paperHeight = s.PageHeight,
                marginTop = s.MarginTop, marginBottom = s.MarginBottom, marginLeft = s.MarginLeft, marginRight = s.MarginRight
            }, SessionId);
        }
        catch (InvalidOperationException) { return false; }
        File.WriteAllBytes(resultFilePath, Convert.FromBase64String(result.GetProperty("data").GetString()!));
        return true;
    }

    internal async void Place(Rectangle bounds)
    {
        try
        {
            var window = await Environment.Send("Browser.getWindowForTarget", new { targetId = TargetId });
            await Environment.Send("Browser.setWindowBounds", new { windowId = window.GetProperty("windowId").GetInt32(), bounds = new { left = bounds.X, top = bounds.Y, width = bounds.Width, height = bounds.Height } });
        }
        catch (Exception) { }
    }

    internal void Close() => Environment.Remove(this);

    internal void OnEvent(string method, JsonElement p)
    {
        if (ui is null) Raise(method, p);
        else ui.Post(_ => Raise(method, p), null);
    }

    private void Raise(string method, JsonElement p)
    {
        switch (method)
        {
            case "Fetch.requestPaused": Request(p); break;
            case "Page.loadEventFired": NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = documentStatus < 400 }); break;
            // This is raised for a crashed page and, once the socket to Chromium closes, for every
            // view still in the environment. The args carry none of WebView2's failure details,
            // such as ProcessFailedKind.
            case "Inspector.targetCrashed": ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs()); break;
            case "Runtime.bindingCalled" when Settings.IsWebMessageEnabled && p.GetProperty("name").GetString() == Binding:
                using (var message = JsonDocument.Parse(p.GetProperty("payload").GetString()!))
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message.RootElement[0].GetString()!, message.RootElement[1].GetString()!));
                break;
            // Chromium has already opened the new window when this runs, so Handled closes it
            // afterwards, while WebView2 raises the event before any window exists. Only windows
            // whose opener is this view's page arrive here, and the args offer no NewWindow or
            // deferral.
            case "Target.targetCreated":
                var window = new CoreWebView2NewWindowRequestedEventArgs(p.GetProperty("targetInfo").GetProperty("url").GetString()!);
                NewWindowRequested?.Invoke(this, window);
                if (window.Handled) Environment.Post("Target.closeTarget", new { targetId = p.GetProperty("targetInfo").GetProperty("targetId").GetString() });
                break;
            // Chromium has already begun the download when this runs, and Cancel stops it through
            // Browser.cancelDownload. Only downloads whose frameId is this view's target id arrive
            // here, and the args lack WebView2's ResultFilePath and Handled.
            case "Browser.downloadWillBegin":
                var download = new CoreWebView2DownloadStartingEventArgs();
                DownloadStarting?.Invoke(this, download);
                if (download.Cancel) Environment.Post("Browser.cancelDownload", new { guid = p.GetProperty("guid").GetString() });
                break;
        }
    }

    private void Request(JsonElement p)
    {
        var requestId = p.GetProperty("requestId").GetString();
        var url = p.GetProperty("request").GetProperty("url").GetString()!;
        var document = p.GetProperty("resourceType").GetString() == "Document" && p.GetProperty("frameId").GetString() == TargetId;
        // NavigationStarting is raised only for document requests that Fetch pauses. That happens
        // only after Intercept has sent patterns, and only for URLs that match a filter or a
        // mapped https host, while WebView2 raises it for every top-level navigation.
        if (document)
        {
            var navigation = new CoreWebView2NavigationStartingEventArgs(url);
            NavigationStarting?.Invoke(this, navigation);
            if (navigation.Cancel) { documentStatus = 499; Environment.Post("Fetch.failRequest", new { requestId, errorReason = "Aborted" }, SessionId); return; }
        }
        CoreWebView2WebResourceResponse? response = null;
        if (filters.Any(f => Matches(f, url)))
        {
            var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(url));
            WebResourceRequested?.Invoke(this, args);
            response = args.Response;
        }
        response ??= FromFolder(new Uri(url));
        if (document) documentStatus = response?.StatusCode ?? 200;
        if (response is null) Environment.Post("Fetch.continueRequest", new { requestId }, SessionId);
        else Environment.Post("Fetch.fulfillRequest", new
        {
            requestId, responseCode = response.StatusCode, responsePhrase = response.ReasonPhrase == "" ? null : response.ReasonPhrase,
            responseHeaders = response.Headers.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries).Select(h => h.Split([':'], 2))
                .Select(h => new { name = h[0].Trim(), value = h.Length > 1 ? h[1].Trim() : "" }).ToArray(),
            body = Convert.ToBase64String(response.Body)
        }, SessionId);
    }

    private CoreWebView2WebResourceResponse? FromFolder(Uri uri)
    {
        if (uri.Scheme != "https" || !folders.TryGetValue(uri.Host, out var folder)) return null;
        var file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
        if (!file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            return new CoreWebView2WebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain");
        var type = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" => "text/html", ".js" => "text/javascript", ".css" => "text/css", ".pdf" => "application/pdf",
            ".json" => "application/json", ".png" => "image/png", ".svg" => "image/svg+xml", _ => "application/octet-stream"
        };
        return new CoreWebView2WebResourceResponse(File.OpenRead(file), 200, "OK", "Content-Type: " + type);
    }
}

/// <summary>
/// This stub reads only IsWebMessageEnabled. Changing the other settings has no effect here, unlike
/// WebView2, which applies them to the page.
/// </summary>
public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
}

public sealed class CoreWebView2PrintSettings
{
    public bool ShouldPrintBackgrounds { get; set; }
    public bool ShouldPrintHeaderAndFooter { get; set; } = true;
    public double PageWidth { get; set; } = 8.5;
    public double PageHeight { get; set; } = 11;
    public double MarginTop { get; set; } = 0.4;
    public double MarginBottom { get; set; } = 0.4;
    public double MarginLeft { get; set; } = 0.4;
    public double MarginRight { get; set; } = 0.4;
}

public sealed class CoreWebView2WebResourceResponse
{
    /// <summary>
    /// WebView2 reads the content stream when it serves the response. This stub instead copies the
    /// whole stream into Body and disposes it at once, inside CreateWebResourceResponse.
    /// </summary>
    internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
    {
        using var body = new MemoryStream();
        using (content) content?.CopyTo(body);
        Body = body.ToArray(); StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers;
    }
    internal byte[] Body { get; }
    public int StatusCode { get; }
    public string ReasonPhrase { get; }
    internal string Headers { get; }
}

public sealed class CoreWebView2WebResourceRequest(string uri) { public string Uri { get; } = uri; }
public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}
public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}
public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}
public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }
public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = webMessageAsJson;
}
