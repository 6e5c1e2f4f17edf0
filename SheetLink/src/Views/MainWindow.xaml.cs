/*
 * Hosts a WebView2 browser that fills the window and connects it to PanelSession. The constructor
 * builds the control, and OnLoaded creates a WebView2 environment with its own profile folder,
 * maps the add-in's Web folder to a virtual https host and opens its index page. Messages from the
 * page go to PanelSession.HandleInbound, with PostJson passed as the reply channel. PostJson can
 * be called from any thread and drops messages until setup has finished or once the window has
 * closed.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SheetLink.Core;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace SheetLink.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Host name under which the Web folder beside the add-in assembly is served, so the page loads
    /// from an https origin rather than from file paths.
    /// </summary>
    private const string VirtualHost = "sheetlink.local";
    private bool _initialized;
    private bool _closed;
    /// <summary>
    /// Set only after navigation has started. PostJson and OnActivated check it so that nothing
    /// touches CoreWebView2 before it exists or after setup has failed.
    /// </summary>
    private bool _webReady;
    private WebView2? _webView;

    public MainWindow()
    {
        InitializeComponent();
        Title = "SheetLink " + CoreInfo.Version;
        CreateWebView();
        Loaded += OnLoaded;
        Activated += OnActivated;
        Closed += OnClosed;
    }

    private void CreateWebView()
    {
        _webView = new WebView2();
        var grid = new Grid();
        grid.Children.Add(_webView);
        Content = grid;
        Diag.Write("WebView2 控件已创建：" + _webView.GetType().Assembly.Location);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Makes setup run only once, even if Loaded is raised again.
        if (_initialized) return;
        _initialized = true;

        try
        {
            var addinDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SheetLink",
                "WebView2");
            Directory.CreateDirectory(userDataFolder);

            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await _webView!.EnsureCoreWebView2Async(environment);
            // The window can be closed during either await, and stopping here avoids configuring a
            // control whose window is gone.
            if (_closed) return;

            var webRoot = Path.Combine(addinDir, "Web");
            if (!Directory.Exists(webRoot))
            {
                throw new DirectoryNotFoundException("找不到前端资源目录：" + webRoot);
            }

            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                VirtualHost,
                webRoot,
                CoreWebView2HostResourceAccessKind.Allow);
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            // The tick count gives every launch a distinct URL, so a cached copy of the page is
            // not reused.
            _webView.CoreWebView2.Navigate($"https://{VirtualHost}/index.html?v={DateTime.Now.Ticks}");
            _webReady = true;
            Diag.Write("WebView2 初始化成功，Web 根目录：" + webRoot);
        }
        catch (Exception ex)
        {
            Diag.WriteException("WebView2 初始化失败", ex);
            MessageBox.Show(
                "WebView2 初始化失败：\n\n" + ex.Message + "\n\n完整信息已写入：\n" + Diag.LogPath,
                "SheetLink",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OnActivated(object? sender, EventArgs e)
    {
        if (_webReady)
        {
            _webView?.Focus();
        }
    }

    private void OnClosed(object? sender, EventArgs e) => _closed = true;

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        PanelSession.HandleInbound(e.WebMessageAsJson, PostJson);
    }

    public void PostJson(string json)
    {
        if (_closed || Dispatcher.HasShutdownStarted) return;
        if (!Dispatcher.CheckAccess())
        {
            // Posts itself again onto the UI thread, where the closed and ready checks run once
            // more before sending.
            Dispatcher.BeginInvoke(new Action(() => PostJson(json)));
            return;
        }

        if (!_webReady || _webView?.CoreWebView2 == null) return;
        _webView.CoreWebView2.PostWebMessageAsJson(json);
    }
}
