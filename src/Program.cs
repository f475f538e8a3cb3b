/*
 * Builds a borderless WPF desktop client for a learning workbench. It signs in through a browser
 * pairing flow, loads a homework library from a web API, and renders dashboard, account, download
 * and question-reader pages. Every page is built in code by Reset, which replaces the whole window
 * content and the shared status, progress, actions and output fields, so later writes to those
 * fields always reach the newest page. Network actions go through Work, which serialises them with
 * the busy flag, shows progress, and turns 401 and 426 responses into the login or forced-update
 * screen. A five-minute timer polls the Windows release manifest, and while the server's minimum
 * version exceeds this client's, the forced flag keeps every page behind the update screen until a
 * later poll clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Windows.Automation;
using Microsoft.Win32;

/// <summary>
/// The one window holds all UI state. Fields such as status, progress, nav, actions, output and
/// pageScroll point at the elements of whichever page Reset built last.
/// </summary>
internal sealed class XenonWindow : Window {
    /// <summary>
    /// Brushes are parsed once, when the type is initialised, and every page reuses them.
    /// </summary>
    private static readonly Brush White = Brushes.White;
    private static readonly Brush Ink = Paint("#1d1d1f");
    private static readonly Brush Gray = Paint("#f5f5f7");
    private static readonly Brush Line = Paint("#e8e8ed");
    private static readonly Brush Muted = Paint("#6e6e73");
    private static readonly Brush Blue = Paint("#0071e3");
    private static readonly Brush Glass = Paint("#e5eaee");
    private static readonly Brush Black = Brushes.Black;
    private static readonly Brush Green = Paint("#24823d");
    private static readonly Brush LightBlue = Paint("#2997ff");
    /// <summary>
    /// Serves both as each tab button's width and as the step for the sliding selection pill, so
    /// tab i sits at i × 82. Changing only one of the two misaligns the highlight.
    /// </summary>
    private const double TabWidth = 82;
    private static Brush Paint(string hex) {
        return (Brush)new BrushConverter().ConvertFrom(hex);
    }
    /// <summary>
    /// Session token restored from Client at startup. Null means signed out, and the Loaded handler
    /// then shows the login screen.
    /// </summary>
    private string token;
    /// <summary>
    /// Set only inside Work. While it is true, Button clicks are dropped and further Work calls
    /// return at once.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True while the server's minimum version is above Client.Version. Work, Login, Dashboard and
    /// the async loaders check it so that no page replaces the update screen.
    /// </summary>
    private bool forced;
    /// <summary>
    /// Keeps CheckUpdates from running twice at once when the timer, Loaded and the manual check
    /// overlap.
    /// </summary>
    private bool polling;
    /// <summary>
    /// Latest Windows release record. MarkUpdate, Required and the Windows download card all read
    /// it.
    /// </summary>
    private Dictionary<string, object> latest;
    private Dictionary<string, object> announcement;
    private TextBlock status;
    private ProgressBar progress;
    private StackPanel nav;
    private StackPanel actions;
    private Border frame;
    private Border navShell;
    private Border navSelection;
    private Button maximize;
    private Button downloadNav;
    /// <summary>
    /// Stays -1 until the first Navigation call, so the first page places the selection pill
    /// without animating it.
    /// </summary>
    private int activeNavigationIndex = -1;
    private Grid output;
    /// <summary>
    /// Both start empty so concatenation and Length checks work before LoadLibrary runs. An empty
    /// binding means no external account is linked.
    /// </summary>
    private string username = "", binding = "";
    private Dictionary<string, object> profile;
    private List<Assignment> assignments = new List<Assignment>();
    /// <summary>
    /// Cancellation source for the live browser sign-in poll. Cancelling it ends the WaitForSignIn
    /// loop that received it.
    /// </summary>
    private CancellationTokenSource signIn;
    private MediaElement player;
    /// <summary>
    /// Identifies the audio loaded in player, so a second click on the same link pauses or resumes
    /// instead of reloading.
    /// </summary>
    private string playingPath;
    private readonly DispatcherTimer timer;
    private bool audioPaused;
    private ScrollViewer pageScroll;
    /// <summary>
    /// Null until LoadDownloadManifests fills it. Downloads uses the null check to decide whether
    /// to fetch.
    /// </summary>
    private Dictionary<string, object> androidRelease;
    /// <summary>
    /// Wallet strip from the most recent Dashboard build, used as the scroll target after a redeem.
    /// </summary>
    private FrameworkElement walletPanel;

    public XenonWindow() {
        Title = "Xenon 氙维网";
        Width = 1120; Height = 800; MinWidth = 650; MinHeight = 570;
        Background = White; FontFamily = new FontFamily("Segoe UI Variable Text, Microsoft YaHei UI");
        FontSize = 15; UseLayoutRounding = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        // A chrome with no glass and custom caption buttons replaces the system frame. The 46-unit
        // caption height makes the top of the title bar draggable.
        WindowChrome.SetWindowChrome(this, new WindowChrome {
            CaptionHeight = 46, ResizeBorderThickness = new Thickness(7),
            GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(14),
            UseAeroCaptionButtons = false
        });
        // The theme must be merged before the first Reset. TitleBar and Button look up styles such
        // as CaptionButton and PillButton through StyleFor, which casts Resources[name] to Style.
        using (var themeStream = typeof(XenonWindow).Assembly.GetManifestResourceStream("Xenon.WindowTheme.xaml"))
            Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(themeStream));
        // Maximising changes the frame padding, border and corners, so every state change reruns
        // UpdateFrame.
        StateChanged += delegate { UpdateFrame(); };
        token = Client.Restore();
        // Created here but only started on Loaded, after which it calls CheckUpdates every five
        // minutes.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        timer.Tick += async delegate { await CheckUpdates(); };
        // With no token, the handler shows login and checks the version. With a stored token, it
        // shows the home tab strip and runs the version check and the library load together; Work
        // renders Home once the library arrives.
        Loaded += async delegate {
            timer.Start();
            if (token == null) { Login(); await CheckUpdates(); }
            else {
                Reset("学习工作台", "正在读取作业", false);
                Navigation("首页");
                await Task.WhenAll(
                    CheckUpdates(),
                    Work("正在读取作业…", async delegate { await LoadLibrary(); Home(); })
                );
            }
        };
        // Closing stops polling, cancels any sign-in wait and releases the media player.
        Closed += delegate { timer.Stop(); StopSignIn(); StopAudio(); };
        // Placeholder screen shown until the Loaded handler replaces it.
        Reset("学习工作台", "正在检查客户端版本");
    }

    /// <summary>
    /// WPF needs its UI thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main() {
        new Application().Run(new XenonWindow());
    }

    /// <summary>
    /// Every block wraps and carries a 7-unit bottom margin. Callers that need tight layout
    /// overwrite Margin afterwards.
    /// </summary>
    private static TextBlock Text(string message, int size, Brush color, bool bold = false) {
        return new TextBlock {
            Text = message, FontSize = size, Foreground = color,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 7)
        };
    }

    /// <summary>
    /// Clicks are dropped while busy, so a second press during a request does nothing rather than
    /// queuing. primary selects the PrimaryButton style; otherwise PillButton is used.
    /// </summary>
    private Button Button(string name, Action click, bool primary = false) {
        var button = new Button { Content = name, Margin = new Thickness(0, 0, 8, 8), Style = StyleFor(primary ? "PrimaryButton" : "PillButton") };
        button.Click += delegate { if (!busy) click(); };
        // The "Pill" template part and the rendered size exist only after loading, and the size
        // can change later, so both events reapply the radius.
        button.Loaded += delegate { RoundButton(button); };
        button.SizeChanged += delegate { RoundButton(button); };
        return button;
    }

    /// <summary>
    /// Sets the template's "Pill" border radius to half the shorter side, so a 40×120 button gets
    /// radius 20. Buttons not yet measured, or without that template part, are left alone.
    /// </summary>
    private static void RoundButton(Button button) {
        var pill = button.Template?.FindName("Pill", button) as Border;
        if (pill != null && button.ActualHeight > 0) {
            pill.CornerRadius = new CornerRadius(Math.Min(button.ActualHeight, button.ActualWidth) / 2);
        }
    }

    private Style StyleFor(string name) {
        return (Style)Resources[name];
    }

    /// <summary>
    /// Draws a circle of the given diameter in Ink with the mark text centred. Sizes above 40 use
    /// 22-point text; smaller ones use 13.
    /// </summary>
    private Border BrandMark(int size) {
        var symbol = Text("Xe", size > 40 ? 22 : 13, White, true);
        symbol.Margin = new Thickness(0);
        symbol.HorizontalAlignment = HorizontalAlignment.Center;
        symbol.VerticalAlignment = VerticalAlignment.Center;
        return new Border {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = Ink,
            Child = symbol,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// The label doubles as tooltip and automation name. close selects the CloseButton style
    /// instead of CaptionButton.
    /// </summary>
    private Button CaptionButton(string glyph, string label, Action click, bool close = false) {
        var button = new Button {
            Content = glyph, ToolTip = label,
            Style = StyleFor(close ? "CloseButton" : "CaptionButton")
        };
        AutomationProperties.SetName(button, label);
        button.Click += delegate { click(); };
        return button;
    }

    /// <summary>
    /// Builds the 53-unit bar with the brand docked left and the window controls docked right, over
    /// a bottom hairline.
    /// </summary>
    private Border TitleBar() {
        var bar = new DockPanel {
            LastChildFill = false, Height = 53, Margin = new Thickness(16, 0, 10, 0)
        };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(BrandMark(27));
        var label = Text("Xenon", 15, Ink, true);
        label.Margin = new Thickness(9, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(label);
        bar.Children.Add(brand);

        var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        controls.Children.Add(CaptionButton("\uE921", "最小化", () => SystemCommands.MinimizeWindow(this)));
        // Kept in a field because UpdateFrame swaps this button's glyph and label when the window
        // state changes.
        maximize = CaptionButton("\uE922", "最大化", () => {
            if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
            else SystemCommands.MaximizeWindow(this);
        });
        controls.Children.Add(maximize);
        controls.Children.Add(CaptionButton("\uE8BB", "关闭", () => SystemCommands.CloseWindow(this), true));
        // Elements inside the chrome caption area do not receive the mouse unless marked hit-test
        // visible, so without this the buttons could not be clicked.
        WindowChrome.SetIsHitTestVisibleInChrome(controls, true);
        DockPanel.SetDock(controls, Dock.Right);
        bar.Children.Add(controls);
        return new Border { Background = White, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = bar };
    }

    /// <summary>
    /// Returns until Reset has built frame and the title bar. When maximised, it pads by the system
    /// resize border thickness and drops the border and corners. Otherwise it uses a 1-unit border
    /// with 14-unit corners, matching the chrome's corner radius.
    /// </summary>
    private void UpdateFrame() {
        if (frame == null || maximize == null) return;
        bool maximized = WindowState == WindowState.Maximized;
        frame.Padding = maximized ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);
        frame.BorderThickness = maximized ? new Thickness(0) : new Thickness(1);
        frame.CornerRadius = new CornerRadius(maximized ? 0 : 14);
        maximize.Content = maximized ? "\uE923" : "\uE922";
        maximize.ToolTip = maximized ? "还原" : "最大化";
        // Keeps the automation name in step with the tooltip.
        AutomationProperties.SetName(maximize, (string)maximize.ToolTip);
    }

    /// <summary>
    /// Discards the current page: stops audio, forgets the old scroller and download tab, and
    /// builds a new frame, title bar, hidden tab strip, header and empty output grid. Because
    /// status and progress are replaced, any status text written after a Reset appears on the new
    /// page. The progress bar starts visible if Work is in flight, which keeps the spinner up when
    /// a page is rebuilt mid-request.
    /// </summary>
    private void Reset(string title, string subtitle, bool isForm = false) {
        StopAudio();
        pageScroll = null;
        downloadNav = null;
        var rootLayout = new DockPanel();
        frame = new Border { Background = White, BorderBrush = Line, Child = rootLayout };
        var titleBar = TitleBar();
        DockPanel.SetDock(titleBar, Dock.Top);
        rootLayout.Children.Add(titleBar);
        nav = new StackPanel { Orientation = Orientation.Horizontal };
        var navigationLayout = new Grid();
        // Sits under the tab buttons in the same grid cell. It is not hit-test visible, so clicks
        // pass through to the buttons, and Navigation sets its X translation.
        navSelection = new Border {
            Width = TabWidth, Height = 48, CornerRadius = new CornerRadius(24),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Background = White, IsHitTestVisible = false
        };
        navigationLayout.Children.Add(navSelection);
        navigationLayout.Children.Add(nav);
        // Collapsed until Navigation shows it, so the login, pairing and update screens have no
        // tabs.
        navShell = new Border {
            Background = Glass, CornerRadius = new CornerRadius(30), Padding = new Thickness(5),
            BorderThickness = new Thickness(1), BorderBrush = White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(12, 18, 12, 0),
            Child = navigationLayout,
            Visibility = Visibility.Collapsed,
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 19, ShadowDepth = 4, Opacity = .10 }
        };
        DockPanel.SetDock(navShell, Dock.Top);
        rootLayout.Children.Add(navShell);
        // The top margin is 6 with no title, 48 for centred forms and 27 otherwise.
        var screen = new Grid {
            Margin = new Thickness(32, string.IsNullOrEmpty(title) ? 6 : isForm ? 48 : 27, 32, 0),
            MaxWidth = 1136
        };
        screen.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        screen.RowDefinitions.Add(new RowDefinition());
        rootLayout.Children.Add(screen);
        actions = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        screen.Children.Add(actions);
        if (isForm) {
            var brand = BrandMark(66); brand.HorizontalAlignment = HorizontalAlignment.Center; brand.Margin = new Thickness(0, 0, 0, 26);
            actions.Children.Add(brand);
        }
        var heading = Text(title, isForm ? 42 : 44, Ink, true); heading.MaxHeight = 112; heading.TextTrimming = TextTrimming.CharacterEllipsis;
        var paragraph = Text(subtitle, 15, Muted);
        if (isForm) { heading.TextAlignment = TextAlignment.Center; paragraph.TextAlignment = TextAlignment.Center; }
        if (!string.IsNullOrEmpty(title)) actions.Children.Add(heading);
        if (!string.IsNullOrEmpty(subtitle)) actions.Children.Add(paragraph);
        status = Text("", 13, Muted);
        progress = new ProgressBar {
            Height = 4, IsIndeterminate = true,
            Visibility = busy ? Visibility.Visible : Visibility.Collapsed,
            Foreground = Blue, Margin = new Thickness(0, 0, 0, 8)
        };
        if (isForm) { status.TextAlignment = TextAlignment.Center; progress.MaxWidth = 360; progress.HorizontalAlignment = HorizontalAlignment.Center; progress.Width = 360; }
        actions.Children.Add(status);
        actions.Children.Add(progress);
        // Row 1 takes the remaining height below the header stack, and each page builder adds its
        // content here.
        output = new Grid(); Grid.SetRow(output, 1); screen.Children.Add(output);
        // The frame is new, so the current maximised state has to be applied to it again.
        Content = frame; UpdateFrame();
        Enter(screen);
    }

    /// <summary>
    /// Fades in from 0.55 opacity while sliding up 9 units over 360 ms. It is skipped when the
    /// system turns client-area animation off.
    /// </summary>
    private static void Enter(FrameworkElement element) {
        if (!SystemParameters.ClientAreaAnimation) return;
        var move = new TranslateTransform(); element.RenderTransform = move;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var time = new Duration(TimeSpan.FromMilliseconds(360));
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(.55, 1, time) { EasingFunction = ease });
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(9, 0, time) { EasingFunction = ease });
    }

    /// <summary>
    /// Reuses Button so tabs also ignore clicks while busy, then overrides style, margin and width.
    /// The tab whose label equals active gets ActiveNavigationButton.
    /// </summary>
    private Button NavItem(string label, string active, Action call) {
        var button = Button(label, call);
        button.Style = StyleFor(label == active ? "ActiveNavigationButton" : "NavigationButton");
        button.Margin = new Thickness(0);
        button.Width = TabWidth;
        nav.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Must follow Reset, since it appends four buttons to the fresh nav panel. It also
    /// re-evaluates the update dot, because downloadNav is now a new button.
    /// </summary>
    private void Navigation(string active) {
        navShell.Visibility = Visibility.Visible;
        NavItem("首页", active, Home); NavItem("学习库", active, Library); NavItem("账户", active, Account);
        downloadNav = NavItem("下载", active, Downloads);
        MarkUpdate();
        var previousIndex = activeNavigationIndex;
        // The index follows the tab order. Moving from 首页 (0) to 账户 (2) animates the pill's X from
        // 0 to 164 over 340 ms.
        activeNavigationIndex = Array.IndexOf(new[] { "首页", "学习库", "账户", "下载" }, active);
        var start = activeNavigationIndex * TabWidth;
        var move = new TranslateTransform(start, 0);
        navSelection.RenderTransform = move;
        // The animation runs only when an earlier tab was recorded and it differs; otherwise the
        // pill just appears at its new position.
        if (previousIndex >= 0 && previousIndex != activeNavigationIndex && SystemParameters.ClientAreaAnimation) {
            move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(previousIndex * TabWidth, start, TimeSpan.FromMilliseconds(340)) {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }
    }

    /// <summary>
    /// The Download tab gets a dot when the server's latest "code" is above this client's version.
    /// The tooltip changes with it.
    /// </summary>
    private void MarkUpdate() {
        // Pages without a tab strip have no download button to mark.
        if (downloadNav == null) return;
        bool available = Client.Number(latest, "code") > Client.Version;
        downloadNav.Content = available ? "下载 ·" : "下载";
        downloadNav.ToolTip = available ? "有新版本" : "下载";
    }

    /// <summary>
    /// Adds a left-aligned primary button to the header stack, under status and progress.
    /// </summary>
    private void Toolbar(string text, Action click) {
        var command = Button(text, click, true); command.HorizontalAlignment = HorizontalAlignment.Left;
        actions.Children.Add(command);
    }

    /// <summary>
    /// The one entry point for network actions. It returns at once if another action is running or
    /// an update is forced; otherwise it shows progressText and the spinner until run finishes. A
    /// 401 while signed in clears the stored token and shows login, and a 426 sets forced and shows
    /// the update screen.
    /// </summary>
    private async Task Work(string progressText, Func<Task> run) {
        if (busy || forced) return;
        busy = true; status.Text = progressText; progress.Visibility = Visibility.Visible;
        bool requiresUpdate = false;
        try {
            await run();
        } catch (ApiError error) {
            if (error.Status == 401 && token != null) {
                Client.Forget(); token = null; Login();
            }
            if (error.Status == 426) {
                forced = true; Required(); requiresUpdate = true;
            }
            // Written after Login or Required have rebuilt the page, so the message appears on
            // that new screen.
            status.Text = error.Message;
        } catch (Exception error) {
            status.Text = error.Message;
        } finally {
            busy = false; progress.Visibility = Visibility.Collapsed;
        }
        // Runs only after finally has cleared busy, because CheckUpdates may call Work to reload,
        // and Work refuses to start while busy.
        if (requiresUpdate) await CheckUpdates();
    }

    /// <summary>
    /// Shows the update screen instead while forced. Any pending sign-in wait is cancelled before
    /// the login page is built, which is how the pairing screen's cancel button stops polling.
    /// </summary>
    private void Login() {
        if (forced) { Required(); return; }
        StopSignIn();
        Reset("登录 workbench.example", "使用你的氙维网账户继续。", true);
        var form = new StackPanel { Width = 350, HorizontalAlignment = HorizontalAlignment.Center };
        // Runs through Work so the pairing request shows progress and its errors land in status.
        var login = Button("在浏览器中登录", async delegate { await Work("正在打开安全登录…", StartSignIn); }, true);
        login.IsDefault = true;
        login.Margin = new Thickness(0, 22, 0, 18);
        login.MinHeight = 48;
        form.Children.Add(login);
        var links = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        links.Children.Add(Rule(6, 13));
        // Client.Open receives server-relative paths here.
        links.Children.Add(Link("创建账户 ›", () => Client.Open("/register")));
        links.Children.Add(Link("忘记密码？", () => Client.Open("/forgot-password")));
        form.Children.Add(links);
        output.Children.Add(form);
    }

    /// <summary>
    /// Requests a pairing session and checks each field's shape before use. The path must be the
    /// fixed verify prefix plus 32 URL-safe characters, the code six digits, and the device code 43
    /// URL-safe characters. Anything else throws an ApiError, which Work shows in status.
    /// </summary>
    private async Task StartSignIn() {
        var request = await Client.Send("POST", "/api/client/windows-auth");
        // A version poll may have switched to the update screen while the request was in flight,
        // so the response is dropped.
        if (forced) return;
        var path = Client.Text(request, "verification_url");
        var code = Client.Text(request, "pairing_code");
        var deviceCode = Client.Text(request, "device_code");
        if (!Regex.IsMatch(path, @"^/client/windows/verify/[A-Za-z0-9_-]{32}$") ||
            !Regex.IsMatch(code, "^[0-9]{6}$") || !Regex.IsMatch(deviceCode, "^[A-Za-z0-9_-]{43}$"))
            throw new ApiError(0, "无法读取安全登录请求，请重试。");
        // Any earlier wait is cancelled before a new source is made, so only one poll loop is
        // live.
        StopSignIn();
        signIn = new CancellationTokenSource();
        Reset("在浏览器中验证", "确认识别码一致，完成验证后客户端会自动登录。", true);
        var form = new StackPanel { Width = 370, HorizontalAlignment = HorizontalAlignment.Center };
        // Shown with a space after the third digit, so 482913 appears as "482 913".
        var pairingCode = Text(code.Insert(3, " "), 41, Blue, true);
        pairingCode.FontFamily = new FontFamily("Consolas");
        pairingCode.TextAlignment = TextAlignment.Center;
        pairingCode.Margin = new Thickness(0, 17, 0, 24);
        form.Children.Add(pairingCode);
        form.Children.Add(Button("重新打开验证页面", () => Client.Open(path), true));
        form.Children.Add(Button("取消", Login));
        output.Children.Add(form);
        // Polling starts before the browser opens. WaitForSignIn is async void, so it runs on its
        // own and reports only through the UI.
        WaitForSignIn(deviceCode, signIn);
        Client.Open(path);
    }

    /// <summary>
    /// Clears the field before cancelling, so the cancelled loop's finally sees a different source
    /// and leaves the field alone. Disposal happens in that finally, not here.
    /// </summary>
    private void StopSignIn() {
        var waiting = signIn; signIn = null;
        if (waiting != null) waiting.Cancel();
    }

    /// <summary>
    /// Polls the token endpoint every five seconds for at most 60 rounds, about five minutes, then
    /// returns to login with a timeout message. Cancellation ends the delay with
    /// OperationCanceledException, which is swallowed so a user-started cancel shows nothing.
    /// </summary>
    private async void WaitForSignIn(string deviceCode, CancellationTokenSource waiting) {
        bool requiresUpdate = false;
        try {
            for (var round = 0; round < 60; round++) {
                await Task.Delay(TimeSpan.FromSeconds(5), waiting.Token);
                var response = await Client.Send("POST", "/api/client/windows-auth/token", null,
                    Client.Map("device_code", deviceCode));
                // The request takes no cancellation token, so a cancel or forced update that
                // happened while it was in flight is checked here and the response dropped.
                if (waiting.IsCancellationRequested || forced) return;
                // A pending reply means the browser approval has not happened yet, so the loop
                // waits another round.
                if (Equals(Client.Get(response, "pending"), true)) continue;
                var received = Client.Text(response, "token");
                // The token must be "xdev_" followed by 43 URL-safe characters before it is saved
                // and used.
                if (!Regex.IsMatch(received, "^xdev_[A-Za-z0-9_-]{43}$"))
                    throw new ApiError(0, "登录响应无效，请重试。");
                Client.Save(received); token = received;
                await Work("正在读取学习工作台…", async delegate {
                    await LoadLibrary(); Home();
                });
                return;
            }
            Login(); status.Text = "验证已超时，请重新发起登录。";
        } catch (OperationCanceledException) {
        } catch (ApiError error) {
            // Errors that arrive after cancellation are ignored, because the user has already left
            // the pairing screen.
            if (!waiting.IsCancellationRequested) {
                if (error.Status == 426) { forced = true; Required(); requiresUpdate = true; }
                else { Login(); status.Text = error.Message; }
            }
        } catch (Exception) {
            // Non-API exceptions return to login with a generic failure message, unless the wait
            // was cancelled.
            if (!waiting.IsCancellationRequested) { Login(); status.Text = "无法保存登录状态，请重试。"; }
        } finally {
            // Clears the field only if no newer sign-in has replaced it. The source is disposed on
            // every path out of the loop.
            if (signIn == waiting) signIn = null;
            waiting.Dispose();
        }
        if (requiresUpdate) await CheckUpdates();
    }

    /// <summary>
    /// Fetches the library and replaces username, binding, profile and assignments from one
    /// response. Rows are collected in a new list and swapped in at the end, so an exception while
    /// parsing leaves the previous list in place. Items that are not dictionaries are skipped.
    /// </summary>
    private async Task LoadLibrary() {
        var data = await Client.Send("GET", "/api/client/library", token);
        if (forced) return;
        username = Client.Text(data, "username");
        binding = Client.Text(data, "binding");
        profile = Client.Get(data, "profile") as Dictionary<string, object>;
        var fetched = new List<Assignment>();
        foreach (var item in Client.Items(Client.Get(data, "items"))) {
            var row = item as Dictionary<string, object>;
            if (row != null) {
                // starts_at is taken as Unix seconds. Only positive values up to 253402300799 are
                // converted; 0 or a larger value leaves StartsAt null.
                long startedAt = Convert.ToInt64(Client.Get(row, "starts_at"));
                var created = Client.Text(row, "created_at");
                fetched.Add(new Assignment {
                    Id = Client.Number(row, "id"), Title = Client.Text(row, "title"),
                    Status = Client.Text(row, "ets_list_status"), StartsAt = startedAt > 0 && startedAt <= 253402300799 ? DateTimeOffset.FromUnixTimeSeconds(startedAt) : (DateTimeOffset?)null,
                    SyncedDate = created.Length >= 10 ? created.Substring(0, 10) : ""
                });
            }
        }
        // Newest start first, and nulls sort last because a null nullable compares lowest. Equal
        // start times fall back to the higher Id.
        assignments = fetched.OrderByDescending(item => item.StartsAt).ThenByDescending(item => item.Id).ToList();
    }

    /// <summary>
    /// Creates the page's vertical scroller and records it in pageScroll, which JumpTo and
    /// LoadDownloadManifests use to tell whether this page is still shown. Horizontal scrolling is
    /// disabled so content wraps to the width.
    /// </summary>
    private StackPanel ScrollingPage() {
        var page = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        pageScroll = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        output.Children.Add(pageScroll);
        return page;
    }

    /// <summary>
    /// With a binding, the button asks the server to sync, reloads the library and rebuilds through
    /// refresh. The count is written afterwards so it shows on the rebuilt page. Without a binding,
    /// the button opens the connection form instead.
    /// </summary>
    private Button SyncButton(Action refresh) {
        if (binding.Length != 0)
            return Button("同步云端作业", async delegate { await Work("正在同步作业…", async delegate {
                var result = await Client.Send("POST", "/api/client/library/sync", token);
                await LoadLibrary(); refresh();
                // Adds a partial-update notice when unavailable_statuses has any entries.
                status.Text = "已同步 " + Client.Number(result, "count") + " 份作业" + (Client.Items(Client.Get(result, "unavailable_statuses")).Cast<object>().Any() ? " · 部分分类暂未更新" : "");
            });}, true);
        return Button("连接 ETS100", Connect, true);
    }

    /// <summary>
    /// Rows open on left mouse-up or on Enter. recent picks the RecentAssignmentContent template
    /// instead of AssignmentContent.
    /// </summary>
    private ListBox AssignmentList(bool recent) {
        var list = new ListBox {
            Background = White, BorderThickness = new Thickness(0), Padding = new Thickness(7),
            ItemContainerStyle = StyleFor("StudyRow"),
            ItemTemplate = (DataTemplate)Resources[recent ? "RecentAssignmentContent" : "AssignmentContent"]
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Registered with handledEventsToo so it still fires when an inner element has already
        // handled the mouse-up.
        list.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(async (sender, e) => {
            // The clicked element is mapped back to its row. The placeholder row and clicks
            // outside rows carry no Assignment, so nothing opens.
            var row = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListBoxItem;
            var selected = row == null ? null : row.Content as Assignment;
            if (selected != null) await OpenHomework(selected.Id, false);
        }), true);
        list.KeyDown += async (sender, e) => {
            var selected = list.SelectedItem as Assignment;
            if (e.Key == Key.Return && selected != null) { e.Handled = true; await OpenHomework(selected.Id, false); }
        };
        return list;
    }

    /// <summary>
    /// parse false fetches the stored questions with GET; parse true POSTs to request a fresh
    /// parse. Either response goes through Study.Append into Reader, together with the homework id.
    /// </summary>
    private Task OpenHomework(int id, bool parse) {
        return Work(parse ? "正在解析题目资源…" : "正在打开作业…", async delegate {
            var response = await Client.Send(parse ? "POST" : "GET", "/api/client/homework/" + id, token);
            if (forced) return;
            var result = new List<Question>();
            Study.Append(response, result, true, 0);
            Reader(Client.Text(response, "title"), result, id);
        });
    }

    /// <summary>
    /// Offers only .json and .zip files; a cancelled dialog imports nothing.
    /// </summary>
    private void Pick() {
        var picker = new OpenFileDialog { Filter = "题目文件 (*.json;*.zip)|*.json;*.zip", CheckFileExists = true };
        if (picker.ShowDialog() == true) Import(picker.FileName);
    }

    /// <summary>
    /// Parses on a thread-pool thread through Task.Run so the UI stays responsive. The result is
    /// shown with id 0, which Reader treats as a local import.
    /// </summary>
    private async void Import(string path) {
        await Work("正在读取文件…", async delegate {
            var result = await Task.Run(() => Study.Import(path));
            if (!forced) Reader(Path.GetFileName(path), result, 0);
        });
    }

    /// <summary>
    /// Clicking the audio that is already loaded toggles pause and resume. A different path stops
    /// the old player and adds a hidden 1×1 MediaElement to host, played manually and closed on
    /// unload.
    /// </summary>
    private void PlayAudio(string path, Panel host) {
        if (player != null && playingPath == path) {
            if (audioPaused) player.Play(); else player.Pause();
            audioPaused = !audioPaused;
            status.Text = audioPaused ? "原声已暂停" : "正在播放原声";
            return;
        }
        StopAudio();
        player = new MediaElement {
            LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close,
            Width = 1, Height = 1, Opacity = 0, Source = Client.Address(path)
        };
        playingPath = path;
        // Each handler compares against the captured player, so events from a player that was
        // since stopped or replaced cannot change the newer one's status.
        var opened = player;
        player.MediaOpened += delegate {
            if (player == opened) status.Text = "正在播放原声";
        };
        player.MediaEnded += delegate {
            if (player == opened) { StopAudio(); status.Text = ""; }
        };
        player.MediaFailed += delegate {
            if (player == opened) { StopAudio(); status.Text = "原声无法播放，请稍后重试。"; }
        };
        host.Children.Add(player);
        player.Play();
        status.Text = "正在加载原声…";
    }

    /// <summary>
    /// Nulls player before closing it, so the handlers above treat it as stale. It then detaches
    /// the element from its panel and resets the pause state. Reset calls this, so leaving a page
    /// always ends playback.
    /// </summary>
    private void StopAudio() {
        if (player == null) return;
        var stopped = player;
        player = null;
        stopped.Close();
        if (stopped.Parent is Panel panel) panel.Children.Remove(stopped);
        playingPath = null;
        audioPaused = false;
    }

    /// <summary>
    /// Fetches the Windows release manifest, refreshes the update dot and the announcement, and
    /// recomputes forced. manual means the request came from the Downloads link: the page is
    /// rebuilt and the result reported, and only manual runs report errors. Automatic runs mention
    /// a new version only when busy is false.
    /// </summary>
    private async Task CheckUpdates(bool manual = false) {
        if (polling) return;
        polling = true;
        try {
            var response = await Client.Send("GET", "/api/client/releases/windows");
            latest = Client.Get(response, "latest") as Dictionary<string, object>;
            MarkUpdate();
            announcement = Client.Get(response, "announcement") as Dictionary<string, object>;
            // Remembers the previous state so the client can recover once the server lowers its
            // minimum.
            var wasForced = forced;
            // A "minimum" above this client's version forces the update screen.
            forced = Client.Number(response, "minimum") > Client.Version;
            // Entering forced shows the update screen and skips the rest, including any manual
            // report.
            if (forced) { Required(); return; }
            // Leaving forced restores the normal view: login without a token, otherwise a library
            // reload and Home.
            if (wasForced) {
                if (token == null) Login(); else await Work("正在读取作业…", async delegate {
                    await LoadLibrary(); Home();
                });
            }
            if (manual) { Downloads(); status.Text = Client.Number(latest, "code") > Client.Version ? "可以下载新版本" : "当前为最新版本"; }
            else if (!busy && Client.Number(latest, "code") > Client.Version) status.Text = "有新版本，可在「下载」中查看";
        } catch (Exception) {
            if (manual) status.Text = "无法获取更新，请稍后重试";
        } finally { polling = false; }
    }

    /// <summary>
    /// Cancels sign-in and shows the update notice with no tabs. The status line shows the release
    /// notes, and the button opens the release URL, or "/download" when that URL is empty.
    /// </summary>
    private void Required() {
        StopSignIn();
        Reset("请更新 Xenon", "当前版本已停止使用。安装新版后继续。", false);
        status.Text = Client.Text(latest, "notes");
        Toolbar("下载最新版", delegate { Client.Open(Client.Text(latest, "url").Length > 0 ? Client.Text(latest, "url") : "/download"); });
    }

    private TextBlock Center(string value, int size, Brush color, bool bold = false) {
        var block = Text(value, size, color, bold);
        block.TextAlignment = TextAlignment.Center;
        return block;
    }

    private Border Rule(int top = 0, int bottom = 0) {
        return new Border { Height = 1, Background = Line, Margin = new Thickness(0, top, 0, bottom) };
    }

    /// <summary>
    /// A text-styled Button, so it too ignores clicks while busy. onDark switches to the light blue
    /// used on black panels.
    /// </summary>
    private Button Link(string label, Action action, bool onDark = false) {
        var button = Button(label, action); button.Style = StyleFor("TextActionButton");
        button.Margin = new Thickness(0); button.HorizontalAlignment = HorizontalAlignment.Left;
        if (onDark) button.Foreground = LightBlue;
        return button;
    }

    /// <summary>
    /// Builds a centred header block: optional mark, product line, title and subtitle. For sizes of
    /// 60 or more, the heading follows the stack width as max(42, min(size, width × 0.074)). With
    /// size 80, a width of 800 gives 59.2 and a width of 400 gives 42.
    /// </summary>
    private StackPanel Intro(string title, string subtitle, string product, int size, int top, int bottom, bool showMark = false) {
        var stack = new StackPanel { Margin = new Thickness(0, top, 0, bottom) };
        if (showMark) {
            var mark = BrandMark(54);
            mark.CornerRadius = new CornerRadius(15);
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.Margin = new Thickness(0, 0, 0, 17);
            stack.Children.Add(mark);
        }
        if (!string.IsNullOrEmpty(product)) stack.Children.Add(Center(product, 21, Ink, true));
        var heading = Center(title, size, Ink, true); heading.Margin = new Thickness(0, 3, 0, 13);
        stack.Children.Add(heading);
        if (!string.IsNullOrEmpty(subtitle)) stack.Children.Add(Center(subtitle, 20, Muted));
        if (size >= 60) stack.SizeChanged += delegate(object sender, SizeChangedEventArgs e) { heading.FontSize = Math.Max(42, Math.Min(size, e.NewSize.Width * .074)); };
        return stack;
    }

    /// <summary>
    /// Lays items side by side with star widths, equal unless weights are given. When breakpoint is
    /// positive and the width drops below it, the items are restacked as auto-height rows. Each
    /// item's Margin is overwritten, so spacing around the whole group must be set on the returned
    /// grid.
    /// </summary>
    private Grid Columns(FrameworkElement[] items, int gap, int breakpoint, double[] weights = null) {
        var grid = new Grid();
        foreach (var item in items) grid.Children.Add(item);
        bool? stacked = null;
        var arrange = new Action<bool>(delegate(bool vertical) {
            // stacked records the current layout, so resizes that do not cross the breakpoint skip
            // the rebuild.
            if (vertical == stacked) return; stacked = vertical;
            grid.ColumnDefinitions.Clear(); grid.RowDefinitions.Clear();
            for (int index = 0; index < items.Length; index++) {
                if (vertical) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                else grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights == null ? 1 : weights[index], GridUnitType.Star) });
                Grid.SetColumn(items[index], vertical ? 0 : index); Grid.SetRow(items[index], vertical ? index : 0);
                // The gap goes to the right of each item, or below it when stacked, except the
                // last. Three items with gap 12 get right margins 12, 12 and 0.
                items[index].Margin = new Thickness(0, 0, !vertical && index < items.Length - 1 ? gap : 0, vertical && index < items.Length - 1 ? gap : 0);
            }
        });
        arrange(false);
        if (breakpoint > 0) grid.SizeChanged += delegate(object sender, SizeChangedEventArgs e) { arrange(e.NewSize.Width < breakpoint); };
        return grid;
    }

    /// <summary>
    /// The accessory is docked right and added first, so the title fills the remaining width.
    /// </summary>
    private DockPanel SectionTitle(string title, FrameworkElement accessory = null) {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        if (accessory != null) {
            accessory.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(accessory, Dock.Right);
            row.Children.Add(accessory);
        }
        var label = Text(title, 38, Ink, true); label.Margin = new Thickness(0);
        row.Children.Add(label);
        return row;
    }

    /// <summary>
    /// Deferred to Loaded priority so the new page has been laid out first. It gives up if another
    /// page has replaced the scroller or the target is no longer inside it. The offset is the
    /// target's top relative to the scroller's content.
    /// </summary>
    private void JumpTo(FrameworkElement target) {
        var scroll = pageScroll;
        if (scroll == null || target == null) return;
        scroll.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
            (Action)delegate {
                if (pageScroll != scroll || !target.IsDescendantOf(scroll)) return;
                scroll.UpdateLayout();
                scroll.ScrollToVerticalOffset(target.TranslatePoint(new Point(0, 0), scroll.Content as UIElement).Y);
            });
    }

    /// <summary>
    /// Card-style button whose content is a title and subtitle panel. The automation name is set
    /// explicitly because the content is not text.
    /// </summary>
    private FrameworkElement Shortcut(string title, string subtitle, Action action) {
        var content = new StackPanel();
        content.Children.Add(Text(title, 16, Ink, true));
        var detail = Text(subtitle, 13, Muted); detail.Margin = new Thickness(0);
        content.Children.Add(detail);
        var button = Button(title, action); button.Content = content; button.Style = StyleFor("ShortcutButton");
        AutomationProperties.SetName(button, title);
        return button;
    }

    private void Home() {
        Dashboard("首页");
    }

    private void Library() {
        Dashboard("学习库");
    }

    private void Connect() {
        Dashboard("云端绑定", true);
    }

    /// <summary>
    /// The home, library and connection views are one long page. destination chooses the
    /// highlighted tab and where to scroll: "云端绑定" highlights the account tab. editConnection shows
    /// the connection form even when an account is already bound.
    /// </summary>
    private void Dashboard(string destination, bool editConnection = false) {
        if (forced) { Required(); return; }
        Reset("", "");
        Navigation(destination == "学习库" ? "学习库" : destination == "云端绑定" ? "账户" : "首页");
        var page = ScrollingPage();
        page.Children.Add(Intro("今天，学点什么？", "你好，" + username + "。你的云端学习内容都在这里。", "Xenon Learning", 80, 59, 98));
        var recent = RecentSection();
        var lib = LibrarySection();
        // The sections are built before the shortcuts so the shortcut actions can capture them as
        // JumpTo targets.
        var connection = ConnectionSection(editConnection);
        var shortcuts = Columns(new[] {
            Shortcut("最近作业", "过去 7 天 ›", () => JumpTo(recent)),
            Shortcut("ETS100 连接", binding.Length > 0 ? "已绑定 ›" : "连接账户 ›", () => JumpTo(connection)),
            Shortcut("客户端下载", "Android 与 Windows ›", Downloads)
        }, 12, 620);
        shortcuts.MaxWidth = 1024;
        shortcuts.Margin = new Thickness(0, 0, 0, 42);
        page.Children.Add(shortcuts);
        // The announcement banner appears only when the last update check returned one.
        if (announcement != null) {
            var note = Text(Client.Text(announcement, "title") + "  " + Client.Text(announcement, "content"), 14, Ink, false);
            page.Children.Add(new Border { Background = Gray, CornerRadius = new CornerRadius(12), Padding = new Thickness(17), Margin = new Thickness(0, 0, 0, 22), Child = note });
        }
        recent.Margin = new Thickness(0, 0, 0, 53); page.Children.Add(recent);
        connection.Margin = new Thickness(0, 0, 0, 72); page.Children.Add(connection);
        lib.Margin = new Thickness(0, 0, 0, 58); page.Children.Add(lib);
        page.Children.Add(WalletStrip());
        page.Children.Add(Footer());
        // The jump is queued after every section is added. A later JumpTo queued on the same page,
        // such as the wallet redeem's, runs after this one and wins.
        if (destination == "学习库") JumpTo(lib); else if (destination == "云端绑定") JumpTo(connection);
    }

    private Border HomeworkFrame(ListBox list) {
        return new Border {
            Background = White, BorderBrush = Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18), Padding = new Thickness(1), Child = list
        };
    }

    /// <summary>
    /// A ListBox refuses direct Items while ItemsSource is set, and setting ItemsSource needs Items
    /// to be empty. So a leftover placeholder is cleared first, then the rows are bound. With no
    /// rows, the list is unbound and a disabled placeholder holding the empty message is added.
    /// </summary>
    private void FillAssignments(ListBox box, List<Assignment> rows, string empty) {
        if (box.ItemsSource == null) box.Items.Clear();
        box.ItemsSource = rows.Count > 0 ? rows : null;
        if (rows.Count == 0) {
            box.Items.Clear();
            var message = Text(empty, 12, Muted); message.Margin = new Thickness(5, 3, 0, 3);
            box.Items.Add(new ListBoxItem { Content = message, IsEnabled = false });
        }
    }

    /// <summary>
    /// Shows only assignments for which Assignment.Recent is true at the current UTC time, in a
    /// list capped at 420 units high.
    /// </summary>
    private StackPanel RecentSection() {
        var board = new StackPanel();
        var all = Link("查看全部 ›", Library);
        board.Children.Add(SectionTitle("最近作业", all));
        var list = AssignmentList(true);
        list.MaxHeight = 420;
        var now = DateTimeOffset.UtcNow;
        FillAssignments(list, assignments.Where(item => item.Recent(now)).ToList(), "过去 7 天暂无作业");
        board.Children.Add(HomeworkFrame(list));
        return board;
    }

    /// <summary>
    /// Builds three columns (all, completed, incomplete) that update refills on every keystroke in
    /// the search box. Each column's count label shows its row count after filtering.
    /// </summary>
    private StackPanel LibrarySection() {
        var board = new StackPanel();
        board.Children.Add(SectionTitle("作业列表", Text(assignments.Count + " 份云端作业", 14, Muted)));
        var search = new TextBox { Style = StyleFor("InputControl"), MaxLength = 120, Width = 248, Margin = new Thickness(0, 0, 12, 10) };
        AutomationProperties.SetName(search, "搜索作业");
        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 7) };
        var searchLabel = Text("搜索作业", 13, Muted);
        searchLabel.VerticalAlignment = VerticalAlignment.Center;
        searchLabel.Margin = new Thickness(0, 0, 9, 10);
        toolbar.Children.Add(searchLabel);
        toolbar.Children.Add(search);
        toolbar.Children.Add(Link("导入本地文件 ›", Pick));
        board.Children.Add(toolbar);
        var headings = new[] { "全部", "已完成", "未完成" };
        var lists = new ListBox[3];
        var counts = new TextBlock[3];
        var columns = new FrameworkElement[3];
        for (int index = 0; index < headings.Length; index++) {
            lists[index] = AssignmentList(false); lists[index].MaxHeight = 540;
            var titleRow = new DockPanel {
                Background = Gray, Margin = new Thickness(0, 0, 0, 1), LastChildFill = true
            };
            // Keeps the gray title row drawn above the list below it.
            titleRow.SetValue(Panel.ZIndexProperty, 1);
            var count = Text("", 12, Muted);
            count.Margin = new Thickness(7, 15, 16, 15);
            DockPanel.SetDock(count, Dock.Right);
            titleRow.Children.Add(count);
            var label = Text(headings[index], 16, Ink, true);
            label.Margin = new Thickness(16, 14, 7, 14);
            titleRow.Children.Add(label);
            var cell = new StackPanel();
            cell.Children.Add(titleRow); cell.Children.Add(lists[index]);
            columns[index] = new Border {
                Background = White, CornerRadius = new CornerRadius(18), BorderBrush = Line, BorderThickness = new Thickness(1), Padding = new Thickness(1), Child = cell
            };
            // Clips the column to a rounded rectangle of its current size, so the square title row
            // and list do not paint over the 18-unit corners. The clip is rebuilt on every size
            // change.
            FrameworkElement clipped = columns[index];
            clipped.SizeChanged += delegate(object sender, SizeChangedEventArgs e) {
                clipped.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 18, 18);
            };
            counts[index] = count;
        }
        board.Children.Add(Columns(columns, 15, 620));
        // The search is a case-insensitive substring match of the trimmed text against Title. An
        // empty search matches every assignment.
        Action update = delegate {
            var needle = search.Text.Trim();
            var visible = assignments.Where(item => item.Title.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            // Status "2" counts as completed, and "1" or "3" as incomplete. Any other status
            // appears only in the all column.
            var groups = new[] { visible, visible.Where(row => row.Status == "2").ToList(), visible.Where(row => row.Status == "1" || row.Status == "3").ToList() };
            for (int index = 0; index < groups.Length; index++) { counts[index].Text = groups[index].Count.ToString(); FillAssignments(lists[index], groups[index], index == 0 ? "暂无作业" : "暂无" + headings[index] + "作业"); }
        };
        search.TextChanged += delegate { update(); };
        update();
        return board;
    }

    /// <summary>
    /// The dark left panel describes the binding state and, when bound, adds sync, reconnect and
    /// unbind actions. The right panel shows the form when editing or unbound, and the decorative
    /// orbit otherwise. Below 770 units wide the two panels stack.
    /// </summary>
    private StackPanel ConnectionSection(bool edit) {
        bool active = binding.Length > 0;
        var board = new StackPanel();
        board.Children.Add(SectionTitle("云端连接", Text(active ? "ETS100 已连接" : "连接你自己的 ETS100 账户", 14, Muted)));
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(Text("ETS100 CLOUD", 12, Paint("#86868b"), true));
        var title = Text(active ? "已连接。\n随时同步。" : "一步连接。\n不碰本地文件。", 44, White, true); title.Margin = new Thickness(0, 20, 0, 17);
        left.Children.Add(title);
        left.Children.Add(Text(active ? binding + " · 登录令牌已加密保存" : "密码仅用于当次认证，不会保存到氙维网。", 17, Paint("#a1a1a6")));
        if (active) {
            var actions = new WrapPanel { Margin = new Thickness(0, 25, 0, 0) };
            var sync = SyncButton(() => Dashboard("云端绑定")); sync.Style = StyleFor("LightActionButton"); actions.Children.Add(sync);
            actions.Children.Add(Link("重新连接 ›", Connect, true));
            var unbind = Link("解除绑定 ›", async delegate {
                await Work("正在解除绑定…", async delegate {
                    // The confirmation dialog runs inside Work, so busy stays set while it is open
                    // and other buttons are ignored. Declining returns before any request.
                    if (MessageBox.Show(this, "确定解除 ETS100 绑定？", "云端连接", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                    await Client.Send("DELETE", "/api/client/ets", token);
                    // Rebuilds only if a poll has not switched to the update screen meanwhile.
                    await LoadLibrary(); if (!forced) Dashboard("云端绑定");
                });
            }, true); unbind.Margin = new Thickness(12, 0, 0, 0); actions.Children.Add(unbind);
            left.Children.Add(actions);
        }
        var leftPanel = new Border { Background = Black, Padding = new Thickness(42, 54, 42, 54), MinHeight = 415, Child = left };
        var rightPanel = new Border { Background = Gray, MinHeight = 360, Padding = new Thickness(38), Child = edit || !active ? (FrameworkElement)ConnectionForm() : ConnectionOrbit() };
        board.Children.Add(Columns(new FrameworkElement[] { leftPanel, rightPanel }, 0, 770));
        return board;
    }

    /// <summary>
    /// Two concentric rings, 278 and 190 units across, around the mark and an online label.
    /// </summary>
    private Grid ConnectionOrbit() {
        var orbit = new Grid { Width = 278, Height = 278, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        orbit.Children.Add(new Border { CornerRadius = new CornerRadius(139), BorderBrush = Paint("#d2d2d7"), BorderThickness = new Thickness(1) });
        orbit.Children.Add(new Border { Width = 190, Height = 190, CornerRadius = new CornerRadius(95), BorderBrush = Paint("#bcbcc1"), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(Center("Xe", 58, Ink, true)); content.Children.Add(Center("在线", 13, Green, true));
        orbit.Children.Add(content); return orbit;
    }

    /// <summary>
    /// An empty phone number after trimming, or an empty password, throws ApiError before any
    /// request, so Work shows the message. On success the library reloads and the dashboard
    /// rebuilds at the connection section.
    /// </summary>
    private StackPanel ConnectionForm() {
        var form = new StackPanel { MaxWidth = 390, VerticalAlignment = VerticalAlignment.Center };
        var phone = new TextBox { Style = StyleFor("InputControl"), MaxLength = 24 };
        var password = new PasswordBox { Style = StyleFor("InputControl"), MaxLength = 256 };
        Field(form, "ETS100 手机号", phone);
        Field(form, "ETS100 密码", password);
        var submit = Button("连接 ETS100", async delegate {
            await Work("正在连接 ETS100…", async delegate {
                if (phone.Text.Trim().Length == 0 || password.Password.Length == 0)
                    throw new ApiError(0, "请填写 ETS100 手机号和密码。");
                await Client.Send("POST", "/api/client/ets", token, Client.Map("phone", phone.Text.Trim(), "password", password.Password));
                await LoadLibrary(); if (!forced) Dashboard("云端绑定");
            });
        }, true);
        submit.MinHeight = 48; submit.Margin = new Thickness(0, 2, 0, 14); form.Children.Add(submit);
        form.Children.Add(Center("密码仅用于本次验证。", 12, Muted));
        return form;
    }

    /// <summary>
    /// Puts the label above the input and reuses it as the input's automation name.
    /// </summary>
    private void Field(StackPanel form, string label, Control input) {
        AutomationProperties.SetName(input, label);
        input.Margin = new Thickness(0, 0, 0, 16);
        form.Children.Add(Text(label, 12, Muted));
        form.Children.Add(input);
    }

    /// <summary>
    /// The balance is balance_half_cents divided by 200, shown with three decimals, so 2470
    /// displays as "¥12.350". Redeeming trims the code and requires it to be non-blank.
    /// </summary>
    private FrameworkElement WalletStrip() {
        var balance = new StackPanel();
        balance.Children.Add(Text("钱包余额", 12, Muted));
        balance.Children.Add(Text("¥" + ((decimal)Client.Number(profile, "balance_half_cents") / 200).ToString("0.000"), 20, Ink, true));
        var redeem = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
        var code = new TextBox { Style = StyleFor("InputControl"), MinWidth = 90, MaxLength = 128 };
        AutomationProperties.SetName(code, "输入兑换码");
        var byCode = Button("兑换", async delegate { await Work("正在兑换…", async delegate {
            if (string.IsNullOrWhiteSpace(code.Text)) throw new ApiError(0, "请输入兑换码。");
            await Client.Send("POST", "/api/client/wallet/redeem", token, Client.Map("code", code.Text.Trim())); await LoadLibrary();
            // Dashboard builds a new WalletStrip, which updates walletPanel before JumpTo reads
            // it. This jump is queued after the library jump, so the wallet is where the page
            // lands. The status set after the rebuild shows on the new page.
            if (!forced) { Dashboard("学习库"); JumpTo(walletPanel); status.Text = "余额已到账"; }
        }); }, true);
        byCode.Margin = new Thickness(8, 0, 0, 0); DockPanel.SetDock(byCode, Dock.Right); redeem.Children.Add(byCode);
        redeem.Children.Add(code);
        var account = new StackPanel();
        account.Children.Add(Text("账户", 12, Muted));
        account.Children.Add(Text(username, 20, Ink, true));
        account.Children.Add(Link("账户安全 ›", Account));
        walletPanel = new Border {
            Background = Gray, Padding = new Thickness(35, 26, 35, 26),
            Child = Columns(new FrameworkElement[] { balance, redeem, account }, 24, 550, new[] { 1.0, 1.4, 1.0 })
        };
        return walletPanel;
    }

    private StackPanel Footer() {
        var panel = new StackPanel { Margin = new Thickness(0, 64, 0, 30) };
        panel.Children.Add(Rule(0, 16));
        panel.Children.Add(Text("仅用于本人已获授权内容的学习复习与错题核对。请遵守 ETS100 平台规则并尊重内容版权。", 11, Muted));
        panel.Children.Add(Text("本项目基于 Fuck-ets100 构建。", 11, Muted));
        return panel;
    }

    /// <summary>
    /// Shows the account page with the role uppercased after the username. The admin link appears
    /// only for the roles "admin" and "owner". Logging out deletes the server session, then drops
    /// the token, assignments and profile and shows login.
    /// </summary>
    private void Account() {
        Reset("", "");
        Navigation("账户");
        var page = ScrollingPage();
        var role = Client.Text(profile, "role");
        var intro = Intro("账户安全", username + (role.Length > 0 ? " · " + role.ToUpperInvariant() : ""), "Xenon Account", 54, 51, 55);
        intro.MaxWidth = 980;
        page.Children.Add(intro);
        var workspace = new StackPanel { MaxWidth = 932 };
        workspace.Children.Add(Rule(0, 50));
        var menu = new StackPanel();
        var securityLabel = new Border { CornerRadius = new CornerRadius(8), Background = Gray, Padding = new Thickness(12, 8, 12, 5), Child = Text("登录与安全", 14, Ink, true) };
        menu.Children.Add(securityLabel);
        var email = Link("绑定邮箱", () => Client.Open("/account/email")); email.Foreground = Ink; email.Margin = new Thickness(8, 3, 0, 0); menu.Children.Add(email);
        var account = Link("云端绑定", Connect); account.Foreground = Ink; account.Margin = new Thickness(8, 3, 0, 0); menu.Children.Add(account);
        if (new[] { "admin", "owner" }.Contains(role)) menu.Children.Add(Link("管理后台 ›", () => Client.Open("/admin")));
        menu.Children.Add(Link("退出账户", async delegate { await Work("正在退出…", async delegate {
            await Client.Send("DELETE", "/api/client/session", token); Client.Forget(); token = null; assignments.Clear(); profile = null; Login();
        }); }));
        var panel = new StackPanel();
        panel.Children.Add(Text("更改密码", 30, Ink, true));
        var detail = Text("密码更新后，管理后台的身份确认会自动重置。", 14, Muted);
        detail.Margin = new Thickness(0, 0, 0, 26); panel.Children.Add(detail);
        var current = new PasswordBox { Style = StyleFor("InputControl"), MaxLength = 256 };
        var next = new PasswordBox { Style = StyleFor("InputControl"), MaxLength = 128 };
        var confirm = new PasswordBox { Style = StyleFor("InputControl"), MaxLength = 128 };
        Field(panel, "当前密码", current);
        Field(panel, "新密码", next);
        Field(panel, "确认新密码", confirm);
        var change = Button("更新密码", async delegate { await Work("正在更新密码…", async delegate {
            // The current password must be non-empty and the new one 6 to 128 ASCII letters or
            // digits, and the confirmation must match. All of this is checked before any request
            // is sent.
            if (current.Password.Length == 0 || !Regex.IsMatch(next.Password, "^[A-Za-z0-9]{6,128}$"))
                throw new ApiError(0, "请填写当前密码，新密码需为 6–128 位数字或英文字母。");
            if (next.Password != confirm.Password) throw new ApiError(0, "两次输入的新密码不一致。");
            await Client.Send("POST", "/api/client/account/password", token, Client.Map(
                "current_password", current.Password,
                "new_password", next.Password,
                "confirm_password", confirm.Password
            ));
            // After a successful change the local session is dropped. The status text written next
            // appears on the login page.
            Client.Forget(); token = null; assignments.Clear(); profile = null; Login();
            status.Text = "密码已更新，请重新登录。";
        }); }, true);
        change.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(change);
        workspace.Children.Add(Columns(new FrameworkElement[] { menu, panel }, 65, 570, new[] { 1.0, 2.16 }));
        page.Children.Add(workspace);
        page.Children.Add(Footer());
    }

    /// <summary>
    /// Two download cards that stack below 600 units wide, plus a manual update check. The
    /// manifests are fetched only while the Android release is unknown.
    /// </summary>
    private void Downloads() {
        Reset("", "");
        Navigation("下载");
        var page = ScrollingPage();
        page.Children.Add(Intro("下载 Xenon。", "原生工作台，支持云端作业和本地文件导入。", "", 100, 66, 29, true));
        var layout = Columns(new FrameworkElement[] {
            DownloadCard("Android", "Android 8.0 及以上 · APK", androidRelease),
            DownloadCard("Windows", "Windows 10 / 11 · 便携版", latest)
        }, 12, 600);
        page.Children.Add(layout);
        var check = Link("检查 Windows 更新 ›", async delegate { await CheckUpdates(true); });
        check.Margin = new Thickness(0, 10, 0, 0);
        page.Children.Add(check);
        page.Children.Add(Footer());
        // The current scroller is passed so the loader can tell whether the user has moved to
        // another page.
        if (androidRelease == null) LoadDownloadManifests(pageScroll);
    }

    /// <summary>
    /// Fetches the Android manifest, and the Windows one when no Windows release is known yet.
    /// Downloads is re-rendered only if this page is still shown, no update is forced, and an
    /// Android release was found; that last condition also stops the second Downloads call from
    /// fetching again. On ApiError the message is shown only if the page is still current.
    /// </summary>
    private async void LoadDownloadManifests(ScrollViewer screen) {
        try {
            var android = await Client.Send("GET", "/api/client/releases/android");
            androidRelease = Client.Get(android, "latest") as Dictionary<string, object>;
            if (latest == null) {
                var windows = await Client.Send("GET", "/api/client/releases/windows");
                latest = Client.Get(windows, "latest") as Dictionary<string, object>;
            }
            if (!forced && pageScroll == screen && androidRelease != null) Downloads();
        } catch (ApiError) {
            if (pageScroll == screen) status.Text = "无法读取下载信息。";
        }
    }

    /// <summary>
    /// The button opens the release URL, or "/download" when it is empty. Version, notes and
    /// checksum appear only when a release record exists.
    /// </summary>
    private Border DownloadCard(string name, string subtitle, Dictionary<string, object> release) {
        var panel = new StackPanel();
        panel.Children.Add(Text(name, 28, Ink, true));
        var caption = Text(subtitle, 15, Muted); caption.Margin = new Thickness(0, 0, 0, 17); panel.Children.Add(caption);
        var download = Button("下载 " + name + " 版", delegate {
            var address = Client.Text(release, "url");
            Client.Open(address.Length == 0 ? "/download" : address);
        }, true);
        download.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(download);
        if (release != null) {
            // Size is given in MiB with invariant culture, so 52428800 bytes shows as "50.00 MiB"
            // with a dot separator.
            panel.Children.Add(Text("版本 " + Client.Text(release, "name") + " · " + (Client.Number(release, "size") / 1048576.0).ToString("0.00", CultureInfo.InvariantCulture) + " MiB", 13, Muted));
            var notes = Client.Text(release, "notes");
            if (notes.Length > 0) panel.Children.Add(Text(notes, 14, Muted));
            var hash = Text(Client.Text(release, "sha256"), 12, Muted); hash.FontFamily = new FontFamily("Consolas");
            panel.Children.Add(new Expander { Header = "SHA-256 校验值", Content = hash, Margin = new Thickness(0, 7, 0, 0) });
        }
        return new Border { Background = Gray, CornerRadius = new CornerRadius(24), Padding = new Thickness(26), Child = panel };
    }

    /// <summary>
    /// Shows a question sheet with a table of contents. id above 0 is a cloud homework and offers
    /// parse or reparse and, once there are questions, a share link; id 0 is a local file and
    /// offers opening another. With no questions, only a prompt to start parsing is shown.
    /// </summary>
    private void Reader(string title, List<Question> entries, int id) {
        Reset("", "");
        Navigation("学习库");
        var page = ScrollingPage();
        var back = Link("‹ 返回学习库", Library); back.HorizontalAlignment = HorizontalAlignment.Center;
        back.Margin = new Thickness(0, 33, 0, 18); page.Children.Add(back);
        // Groups by the anonymous key of category, part and caption, keeping the order of first
        // appearance. The header counts these groups, prefixed with the sync date when the id
        // matches a loaded assignment.
        var groups = entries.GroupBy(question => new { question.Category, question.Part, question.Caption }).ToList();
        var count = groups.Count + " 个题型";
        var synced = assignments.FirstOrDefault(item => item.Id == id);
        if (synced != null && !string.IsNullOrEmpty(synced.SyncedDate)) count = "同步于 " + synced.SyncedDate + " · " + count;
        page.Children.Add(Intro(title, count, id == 0 ? "本地导入" : "ETS100 云端解析", 66, 0, 15));
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 42) };
        if (id > 0) {
            actions.Children.Add(Button(entries.Count == 0 ? "开始解析" : "重新解析", async delegate { await OpenHomework(id, true); }, true));
            if (entries.Count > 0) actions.Children.Add(Link("分享链接 ›", async delegate {
                await Work("正在生成分享链接…", async delegate {
                    var response = await Client.Send("POST", "/api/client/homework/" + id + "/share", token);
                    var address = Client.Address(Client.Text(response, "path"));
                    if (address == null) throw new ApiError(0, "无法生成分享链接。");
                    // The absolute URI goes to the clipboard. A null address throws an ApiError
                    // for Work to show instead.
                    Clipboard.SetText(address.AbsoluteUri);
                    status.Text = "分享链接已复制，有效期 7 天";
                });
            }));
        }
        else actions.Children.Add(Button("打开其他文件", Pick, true));
        page.Children.Add(actions);
        if (entries.Count == 0) {
            var empty = Intro("准备好后，开始解析。", "氙维网会从 ETS100 云端获取这份作业。", "", 32, 0, 0, true);
            page.Children.Add(new Border { Background = Gray, Padding = new Thickness(25, 58, 25, 54), Child = empty });
            page.Children.Add(Footer());
        } else {
            var index = new StackPanel();
            index.Children.Add(Rule(0, 16));
            index.Children.Add(Text("试卷目录", 13, Ink, true));
            var sheet = new StackPanel();
            var brand = new StackPanel { Orientation = Orientation.Horizontal };
            var logo = Center("Xe", 14, Ink, true); logo.Width = 22; logo.VerticalAlignment = VerticalAlignment.Center;
            brand.Children.Add(logo);
            var identity = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            identity.Children.Add(Text("workbench.example", 16, Ink, true));
            identity.Children.Add(Text("氙维网生成", 11, Muted)); brand.Children.Add(identity);
            sheet.Children.Add(brand); sheet.Children.Add(Rule(19, 18));
            // A chapter header is emitted whenever Category differs from the previous group's, so
            // non-adjacent groups of one category each get a header. An empty category gets none.
            string lastMajor = null;
            foreach (var group in groups) {
                if (lastMajor != group.Key.Category) {
                    lastMajor = group.Key.Category;
                    if (!string.IsNullOrEmpty(lastMajor)) {
                        var chapter = new DockPanel { Margin = new Thickness(0, 19, 0, 6) };
                        // "听力" gets the listening description, and every other category gets the
                        // speaking one.
                        var style = Text(lastMajor == "听力" ? "听取材料并选择正确答案" : "朗读与口语表达参考", 12, Muted);
                        style.VerticalAlignment = VerticalAlignment.Center;
                        DockPanel.SetDock(style, Dock.Right);
                        chapter.Children.Add(style);
                        chapter.Children.Add(Text(lastMajor, 29, Ink, true));
                        sheet.Children.Add(chapter); sheet.Children.Add(new Border { Height = 2, Background = Ink });
                        index.Children.Add(Text(lastMajor, 12, Muted));
                    }
                }
                var heading = Text(group.Key.Caption, 25, Ink, true); heading.Margin = new Thickness(0, 16, 0, 9);
                sheet.Children.Add(heading);
                if (!string.IsNullOrEmpty(group.Key.Part)) sheet.Children.Add(Text(group.Key.Part, 12, Blue, true));
                // Each contents entry jumps to its group heading. Trimming removes the leading
                // space when Part is empty.
                index.Children.Add(Link((group.Key.Part + " " + group.Key.Caption).Trim(), () => JumpTo(heading)));
                // Only the first question's Source is shown for the whole group.
                var source = group.First().Source;
                if (!string.IsNullOrEmpty(source)) sheet.Children.Add(Text(source, 14, Muted));
                foreach (var question in group) sheet.Children.Add(QuestionRow(question));
            }
            sheet.Children.Add(Rule(25, 12)); sheet.Children.Add(Text("workbench.example 氙维网生成", 11, Muted));
            var paper = new Border {
                Background = White, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(28),
                Padding = new Thickness(47, 33, 47, 32), Child = sheet
            };
            // The contents column and the sheet use a 1 : 4.1 split. Below 760 units they stack,
            // and the contents are hidden.
            Grid studyView = Columns(new FrameworkElement[] { index, paper }, 30, 760, new[] { 1.0, 4.1 });
            studyView.SizeChanged += delegate(object sender, SizeChangedEventArgs e) { index.Visibility = e.NewSize.Width < 760 ? Visibility.Collapsed : Visibility.Visible; };
            page.Children.Add(studyView);
            // Added to the action row once the sheet exists, so the long-image export has a
            // rendered element to capture.
            actions.Children.Add(Link("生成长图 ›", () => SaveSheetImage(paper)));
            page.Children.Add(Footer());
        }
    }

    /// <summary>
    /// Builds one question row: the number in a 34-unit left column, then prompt, images, audio
    /// links, options, answers and hint, each only when present. Images collapse if they fail to
    /// load.
    /// </summary>
    private Border QuestionRow(Question question) {
        var row = new DockPanel { Margin = new Thickness(0, 13, 0, 14) };
        var number = Text(question.Number, 13, Muted); number.Width = 34;
        DockPanel.SetDock(number, Dock.Left); row.Children.Add(number);
        var content = new StackPanel(); row.Children.Add(content);
        if (question.Prompt.Length > 0) content.Children.Add(Text(question.Prompt, 15, Ink));
        if (question.Images.Count > 0) {
            var gallery = new WrapPanel();
            foreach (var path in question.Images) {
                var image = new Image { MaxWidth = 228, MaxHeight = 165, Stretch = Stretch.Uniform, Margin = new Thickness(0, 5, 10, 8) };
                // The image source is created on first load, and a later reload keeps it.
                image.Loaded += delegate { if (image.Source == null) image.Source = new BitmapImage(Client.Address(path)); };
                image.ImageFailed += delegate { image.Visibility = Visibility.Collapsed; };
                gallery.Children.Add(image);
            }
            content.Children.Add(gallery);
        }
        for (int index = 0; index < question.Audio.Count; index++) {
            var path = question.Audio[index];
            // The first recording is labelled the original, and later ones are numbered from 1.
            // path is copied per iteration so each link plays its own file.
            content.Children.Add(Link(index == 0 ? "播放 / 暂停原题录音" : "播放 / 暂停问题录音 " + index, () => PlayAudio(path, content)));
        }
        foreach (var option in question.Options) content.Children.Add(Text(option, 14, Muted));
        for (int answer = 0; answer < question.Answers.Count; answer++) {
            var block = new StackPanel();
            // Speaking answers are labelled short, except that when there are exactly three
            // answers the third is labelled full. Other categories use a reference-answer label.
            var solution = question.Category == "口语"
                ? question.Answers.Count == 3 && answer == 2 ? "完整回答" : "简短回答"
                : "参考答案";
            block.Children.Add(Text(solution, 11, Green, true));
            block.Children.Add(Text(question.Answers[answer], 14, Ink, true));
            content.Children.Add(new Border { Background = Gray, Padding = new Thickness(16, 11, 16, 7), Margin = new Thickness(0, 2, 0, 6), Child = block });
        }
        if (question.Hint.Length > 0) content.Children.Add(Text(question.Hint, 13, Muted));
        return new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = row };
    }

    /// <summary>
    /// Does nothing if the dialog is cancelled or the sheet has no rendered size. Any exception
    /// while encoding or writing is reported as a path problem.
    /// </summary>
    private void SaveSheetImage(FrameworkElement paper) {
        var save = new SaveFileDialog { Filter = "PNG 图片 (*.png)|*.png", FileName = "Xenon 作业解析.png" };
        if (save.ShowDialog(this) != true || paper.ActualHeight <= 0 || paper.ActualWidth <= 0) return;
        try {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(RenderSheet(paper)));
            using (var output = File.Create(save.FileName)) encoder.Save(output);
            status.Text = "长图已保存。";
        } catch (Exception) {
            status.Text = "无法保存长图，请检查文件路径。";
        }
    }

    /// <summary>
    /// Renders the sheet into a bitmap small enough to encode, scaled down but never up.
    /// </summary>
    private static RenderTargetBitmap RenderSheet(FrameworkElement paper) {
        // The scale keeps height within 28000 pixels and the total within 15 million pixels. For
        // 900×40000: 28000/40000 = 0.7 and √(15e6/36e6) ≈ 0.645, giving 581×25820.
        double scale = Math.Min(1, Math.Min(28000 / paper.ActualHeight, Math.Sqrt(15000000 / (paper.ActualWidth * paper.ActualHeight))));
        int width = (int)Math.Ceiling(paper.ActualWidth * scale), height = (int)Math.Ceiling(paper.ActualHeight * scale);
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen()) {
            // A VisualBrush stretched over the scaled rectangle draws the whole element into the
            // smaller 96-DPI bitmap.
            context.DrawRectangle(new VisualBrush(paper) { Stretch = Stretch.Fill }, null, new Rect(0, 0, width, height));
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing); return bitmap;
    }

}
