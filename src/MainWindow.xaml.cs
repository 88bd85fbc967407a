/*
 * Main window of a proxy client that drives the panel account, the proxy kernel and the plugin
 * layer. The constructor clears a system proxy left pointing at this app's port and any orphaned
 * kernel processes, then builds the settings, subscription, plugin and kernel services under a
 * per-user data folder and wires the timers and tray events. OnLoaded registers the device and
 * loads panel meta in parallel, then tries auto-login; a successful login runs through
 * RunBusyAsync into RefreshAccountAsync and ShowMainPanel, which starts a 15-second refresh timer.
 * Connecting fetches an encrypted config for the selected plan, decrypts and hash-checks it, lets
 * plugins transform and extend it, writes it out, starts the kernel directly or through the TUN
 * bridge, and may switch on the system proxy. The shared flags _busy, _connected and _connecting
 * gate user actions, and DisconnectAsync undoes the proxy, kernel and config in a fixed order.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ClashClient.Models;
using ClashClient.Plugins;
using ClashClient.Services;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClashClient;

public partial class MainWindow : Window
{
    private const string AppName = "ClashClient";
    private const int ProxyPort = 7890;
    /// <summary>
    /// Panel error code that ConnectCoreAsync catches and hands to HandleQueueFull, so a full
    /// server becomes a timed retry rather than an error box.
    /// </summary>
    private const string QueueFullCode = "queue_full";
    /// <summary>
    /// Controller port of the kernel. The same value goes to MihomoService, the TUN bridge start
    /// call, Materialize and TrafficMeter, so all of them must agree on it.
    /// </summary>
    private const int ControllerPort = 9099;

    /// <summary>
    /// Per-user folder under LocalApplicationData; settings, plugins, subscriptions, logs and the
    /// optional diagnostic config dump all live beneath it.
    /// </summary>
    private readonly string _dataDirectory;
    /// <summary>
    /// Holds the plaintext config that ConfigEngine writes out before a start. Cleanup runs after
    /// every start attempt and PurgeRuntimeDirectory runs at load and at close, so it should be
    /// empty between connections.
    /// </summary>
    private readonly string _runtimeDirectory;
    /// <summary>
    /// Kernel working directory; GeoDataInstaller copies the routing rule databases here and it is
    /// handed to both the normal and the TUN kernel start paths.
    /// </summary>
    private readonly string _kernelDataDirectory;
    /// <summary>
    /// Device identity loaded in OnLoaded; its DeviceId goes to login, registration and config
    /// fetches, and its key decrypts the config envelope in ConnectCoreAsync.
    /// </summary>
    private readonly DeviceIdentity _device = new();
    private readonly ConfigEngine _configEngine;
    private readonly MihomoService _mihomo;
    /// <summary>
    /// Fires every 15 seconds to refresh the account silently and send a heartbeat when due.
    /// ShowMainPanel starts it, while logout, an HTTP 401 and closing stop it.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    private readonly AppSettings _settings;
    private readonly ErrorLogService _errorLog;
    private readonly TrayIcon _tray = new();
    /// <summary>
    /// Set by the tray exit command and by the self-update path so that OnClosing skips the
    /// hide-to-tray branch and really shuts down.
    /// </summary>
    private bool _reallyExit;
    /// <summary>
    /// True once _tray.Create has run; NotifyBuiltIn logs instead of showing a balloon while it is
    /// false, and SyncTrayIconWithSettings clears it when it disposes the icon.
    /// </summary>
    private bool _trayReady;
    private PluginProxySettings _pluginProxy = new PluginProxySettings();

    /// <summary>
    /// RegisterDeviceAsync skips the network when the device was confirmed less than this long ago.
    /// For example, registration during startup followed by a password login 30 seconds later
    /// reuses the first result instead of registering twice.
    /// </summary>
    private static readonly TimeSpan DeviceRegistrationFreshness = TimeSpan.FromMinutes(2);
    
    private string _securityNotice = string.Empty;
    private List<string> _proxyNames = new();
    private string _registerUrl = string.Empty;
    private EmailCodeSettings _emailCode = new();
    /// <summary>
    /// Wall-clock moment the last code was sent. The countdown derives the remaining time from it
    /// rather than from timer ticks.
    /// </summary>
    private DateTimeOffset _codeSentAt;
    /// <summary>
    /// Length of the current resend wait in seconds, taken from the server reply or from the site's
    /// email code settings.
    /// </summary>
    private int _codeResendSeconds = EmailCodeSettings.DefaultResendSeconds;
    /// <summary>
    /// Created lazily on the first send; it only repaints the button every 250 ms and stops itself
    /// once the wait has run out.
    /// </summary>
    private DispatcherTimer? _codeCountdownTimer;
    private enum AuthPane { Login, CodeLogin, Register }
    private string _contactQq = string.Empty;
    private string _contactQqGroup = string.Empty;
    private string _purchaseHint = string.Empty;
    private string _purchaseUrl = string.Empty;
    private string _downloadUrl = string.Empty;
    /// <summary>
    /// True while a self-update download or installer launch is in progress. It stops a second
    /// update from starting and keeps the mandatory update dialog from closing.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Raised while code rebuilds the node list or resets the mode radios, so
    /// OnNodeSelectionChanged neither saves nor reconnects for changes the user did not make.
    /// </summary>
    private bool _suppressSelectionEvents;
    /// <summary>
    /// Makes the missing logPersist message appear once per process, since every 15-second account
    /// refresh would otherwise repeat it.
    /// </summary>
    private bool _logPersistMissingNoted;
    /// <summary>
    /// Latest delay per node name. It outlives rebuilds of the drop-down and feeds BuildNodeOption,
    /// auto selection and the fastest-node log line.
    /// </summary>
    private readonly Dictionary<string, NodeDelayResult> _nodeDelays = new();
    /// <summary>
    /// Maps node name to its drop-down item; the auto row is stored under the empty name. Delay
    /// updates use it to recolour the right item.
    /// </summary>
    private readonly Dictionary<string, NodeOption> _nodeOptions = new();
    private string _inviteLink = string.Empty;
    /// <summary>
    /// Non-null exactly while a delay test runs; TestDelaysAsync treats a second click as a stop
    /// request and UpdateDelayControls relabels the button from it.
    /// </summary>
    private CancellationTokenSource? _delayCts;
    /// <summary>
    /// Upper bound on simultaneous delay probes in MeasureDelaysAsync; with 100 nodes, 48 run at
    /// once and the rest wait on the semaphore.
    /// </summary>
    private const int DelayConcurrency = 48;

    private const string DefaultNodeLabel = "自动选择（推荐）";
    /// <summary>
    /// Concrete node chosen by auto selection while the user's choice is auto. CurrentSelectedNode
    /// sends it in place of the empty pick, and an empty value leaves the choice to the server.
    /// </summary>
    private string _autoSelectedNode = string.Empty;
    /// <summary>
    /// Guards ReconnectForNodeChangeAsync against overlapping runs when selection changes arrive
    /// quickly.
    /// </summary>
    private bool _autoReconnecting;

    /// <summary>
    /// Time of the last log upload, handed to LogUploadPolicy so that panel upload requests are
    /// rate-limited.
    /// </summary>
    private DateTimeOffset _lastLogUploadAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Ensures the forced popup appears at most once per process, on top of the persisted
    /// _popupState rules.
    /// </summary>
    private bool _forcePopupShown;
    private ForcePopupState _popupState = new();
    /// <summary>
    /// Meta captured by LoadMetaAsync and consumed once by ShowPendingForcePopup after the login
    /// attempt; it is null when meta failed to load.
    /// </summary>
    private MetaData? _pendingPopupMeta;
    /// <summary>
    /// Site feature switches from meta; SetButtonsEnabled reads them so that re-enabling buttons
    /// after a busy phase does not unlock node or mode controls the site turned off.
    /// </summary>
    private FeatureFlags? _siteFeatures;
    /// <summary>
    /// True when meta required a mandatory update; the forced popup then stands down for this run.
    /// </summary>
    private bool _pendingPopupBlockedByUpdate;
    /// <summary>
    /// Set in OnClosing before the final disconnect, so a kernel exit seen during shutdown only
    /// removes the system proxy and shows nothing.
    /// </summary>
    private bool _shuttingDown;
    /// <summary>
    /// Default probe URL and timeout for node delay tests; LoadMetaAsync replaces either one when
    /// the panel supplies a non-empty URL or a positive timeout.
    /// </summary>
    private string _delayTestUrl = "http://www.gstatic.com/generate_204";
    private int _delayTimeoutMs = 8000;
    /// <summary>
    /// Panel-supplied speed ranking used by SelectNodeBuiltInAsync as a tie-break source; it stays
    /// Empty when meta lacks it or fails to load.
    /// </summary>
    private SpeedRank _speedRank = SpeedRank.Empty;

    private PanelClient? _panel;
    private string _serverUrl = string.Empty;
    private AccountInfo? _account;
    /// <summary>
    /// Id of the plan the user works with; empty means none chosen yet, and ResolveSelectedPlan
    /// then falls back to the first connectable plan.
    /// </summary>
    private string _selectedPlanId = string.Empty;
    /// <summary>
    /// True while RunBusyAsync runs an action; most handlers and RunBusyAsync itself return early
    /// while it is set, which keeps connect, disconnect and login from overlapping.
    /// </summary>
    private bool _busy;
    private const int BusyTimeoutSeconds = 60;
    private bool _connected;
    /// <summary>
    /// Time of the last heartbeat sent. It is reset to MinValue on disconnect and after a kernel
    /// crash so the next connection reports promptly.
    /// </summary>
    private DateTimeOffset _lastHeartbeatAt = DateTimeOffset.MinValue;
    /// <summary>
    /// True during RunConnectAsync so UpdateConnectVisual can show the connecting state, which is
    /// separate from connected and idle.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// Non-null while a queue retry is scheduled; RunConnectAsync keeps the toggle on in that case,
    /// and CancelQueueRetry clears it.
    /// </summary>
    private CancellationTokenSource? _queueRetryCts;
    /// <summary>
    /// True only after this window called SystemProxy.Enable. Every disable path checks it, so a
    /// proxy the user set up separately is left untouched.
    /// </summary>
    private bool _proxyWasEnabledByUs;
    /// <summary>
    /// True when the TUN kernel was started through TunBridge; StopTunKernelIfActiveAsync only
    /// calls TunBridge.TryStop in that case.
    /// </summary>
    private bool _tunKernelActive;
    private TrafficMeter? _trafficMeter;
    private SubscriptionStore? _subscriptionStore;
    private SubscriptionService? _subscriptionService;
    private string _pluginRoot = string.Empty;
    private PluginHost? _pluginHost;
    private PluginInstaller? _pluginInstaller;
    private PluginStateStore? _pluginState;
    /// <summary>
    /// Starts as a registry without a host so the field is never null; the constructor replaces it
    /// once the plugin host has or has not been built.
    /// </summary>
    private PluginRegistry _plugins = new PluginRegistry(null, App.Log);
    private PluginBroker? _pluginBroker;
    private PluginTaskScheduler? _pluginTasks;
    private DispatcherTimer? _trafficTimer;
    /// <summary>
    /// Only RunAutoTestAsync sets this; when true, ConnectCoreAsync writes the plaintext config to
    /// the data folder before Cleanup wipes the runtime copy.
    /// </summary>
    private bool _keepConfigForDiagnosis;
    /// <summary>
    /// Last known device status from registration, login or account refresh; ConnectCoreAsync
    /// refuses to connect unless it equals "active".
    /// </summary>
    private string _deviceStatus = string.Empty;
    /// <summary>
    /// Moment the panel last confirmed this device by read-back; compared against
    /// DeviceRegistrationFreshness.
    /// </summary>
    private DateTimeOffset _deviceConfirmedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Completed in OnLoaded's finally block whether startup succeeded or failed, and awaited by
    /// RunAutoTestAsync with a 30-second limit. RunContinuationsAsynchronously keeps those
    /// continuations from running inline inside OnLoaded.
    /// </summary>
    private readonly TaskCompletionSource _startupCompleted =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public MainWindow()
    {
        InitializeComponent();
        try
        {
            if (SystemProxy.IsEnabled())
            {
                var currentProxy = SystemProxy.GetProxyServer();
                if (currentProxy.Equals("127.0.0.1:" + ProxyPort.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    SystemProxy.Disable();
                    App.Log("启动清理：检测到上次运行留下的系统代理（指向本应用端口），已关闭");
                }
            }
            // Kills kernel processes left running from this install folder. Like the proxy check,
            // it runs before any service is built, and a failure here is only logged.
            var cleaned = MihomoOrphanCleanup.KillOrphans(AppContext.BaseDirectory);
            if (cleaned > 0) App.Log($"启动清理：已终止 {cleaned} 个残留的内核进程");
        }
        catch (Exception ex) { App.Log("启动清理失败：" + ex.Message); }
        _dataDirectory = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), AppName);
        _runtimeDirectory = Path.Combine(_dataDirectory, "runtime");
        _kernelDataDirectory = Path.Combine(_dataDirectory, "kernel");
        
        try
        {
            // The subscription store is built first so that a panel subscription can be added when
            // none exists and the build carries a panel URL. This keeps the panel entry counted in
            // the settings dialog.
            _subscriptionStore = new SubscriptionStore(_dataDirectory);
            _subscriptionService = new SubscriptionService(
                Path.Combine(_dataDirectory, "subscriptions.cache"));
            // 本站订阅：仓库里没有就补一条，设置里的订阅计数把它算在内。
            if (!_subscriptionStore.List().Any(e => e.IsPanel) && LoadServerUrl().Length > 0)
                _subscriptionStore.Add("本站订阅", SubscriptionKind.Panel, LoadServerUrl());
        }
        catch (Exception ex) { App.Log("订阅模块初始化失败：" + ex.Message); }

        _configEngine = new ConfigEngine(_runtimeDirectory, _kernelDataDirectory);
        Directory.CreateDirectory(_dataDirectory);
        Directory.CreateDirectory(_kernelDataDirectory);
        _pluginRoot = Path.Combine(_dataDirectory, "plugins");
        // Settings are loaded before the plugin section because ExternalPluginsDisabled decides
        // whether a PluginHost is built at all.
        _settings = AppSettings.Load(_dataDirectory);
        _pluginState = PluginStateStore.Load(_dataDirectory, App.Log);
        try
        {
            Directory.CreateDirectory(_pluginRoot);
            if (_settings.ExternalPluginsDisabled)
            {
                App.Log("外部插件已停用（设置里开关打开），只使用内置实现");
            }
            else
            {
                // The host receives the state store's IsEnabled as a filter only when the state
                // loaded; otherwise it gets null.
                _pluginHost = new PluginHost(_pluginRoot, App.Log,
                    _pluginState == null ? null : new Func<string, bool>(_pluginState.IsEnabled));
            }
            _pluginProxy = PluginProxySettings.Load(_dataDirectory, App.Log);
            _pluginInstaller = new PluginInstaller(_pluginRoot);
        }
        catch (Exception ex) { App.Log("插件模块初始化失败：" + ex.Message); }
        // The registry is built even when the host is null, so the built-in implementations
        // registered below are always present.
        _plugins = new PluginRegistry(_pluginHost, App.Log) { State = _pluginState };
        // Plugin calls back into the host go through the broker, which reads live state through
        // SnapshotForPlugins; CallHandler is only wired when a host exists.
        _pluginBroker = new PluginBroker(SnapshotForPlugins, App.Log);
        _plugins.HostSnapshotProvider = SnapshotForPlugins;
        if (_pluginHost != null)
        {
            _pluginHost.CallHandler = _pluginBroker.HandleAsync;
        }
        _pluginTasks = new PluginTaskScheduler(_plugins, App.Log);
        _pluginTasks.Start();
        // Registers built-in selector, speed tester, config transformer and notifier, each backed
        // by a method of this window, so the _plugins calls elsewhere always have an
        // implementation.
        _plugins.Register(new BuiltInNodeSelector(SelectNodeBuiltInAsync));
        _plugins.Register(new BuiltInSpeedTester(MeasureDelaysAsync));
        _plugins.Register(new BuiltInConfigTransformer((yaml, _) => MergeExternalSubscriptionsAsync(yaml)));
        _plugins.Register(new BuiltInNotifier(NotifyBuiltIn));
        _popupState = ForcePopupState.Load(_dataDirectory, _settings);
        _errorLog = new ErrorLogService(_dataDirectory);
        // A fresh controller secret each launch: 16 random bytes become 32 lowercase hex
        // characters. The same value goes to the materialized config and to TrafficMeter.
        _mihomo = new MihomoService(
            _dataDirectory,
            _kernelDataDirectory,
            ControllerPort,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
        // The exit event may come from another thread, so the handler is marshalled to the
        // dispatcher, and it only reacts when _connected is still true at the moment it runs
        // there.
        _mihomo.KernelExited += (_, exitCode) =>
        {
            _ = Dispatcher.InvokeAsync(async () =>
            {
                App.Log($"内核意外退出，退出码={exitCode?.ToString() ?? "未知"}");
                if (!_connected) return;
                await HandleKernelCrashAsync();
            });
        };

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // Account refresh and heartbeat run in sequence on each tick; both return early when the
        // panel is missing or not logged in.
        _refreshTimer.Tick += async (_, _) =>
        {
            await RefreshAccountAsync(silent: true);
            await SendHeartbeatIfDueAsync();
        };

        // Traffic polling starts at once; PollTrafficAsync returns immediately until a connection
        // has created a TrafficMeter.
        _trafficTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _trafficTimer.Tick += async (_, _) => await PollTrafficAsync();
        _trafficTimer.Start();
        // Tray callbacks are marshalled to the dispatcher before they touch the window.
        _tray.ShowRequested += () => _ = Dispatcher.InvokeAsync(RestoreFromTray);
        // The tray toggle mirrors the window switch: disconnect runs through RunBusyAsync, and
        // connect goes through ConnectAsync, which uses RunBusyAsync itself.
        _tray.ToggleConnectRequested += () => _ = Dispatcher.InvokeAsync(async () =>
        {
            if (_connected) await RunBusyAsync(DisconnectAsync, "正在断开…");
            else await ConnectAsync();
        });
        _tray.ExitRequested += () => _ = Dispatcher.InvokeAsync(ExitApplication);

        Loaded += OnLoaded;
        Closing += OnClosing;
        try
        {
            // Saved size is used only when both sides exceed 100, and it is clamped to the work
            // area so a size saved on a larger screen still fits.
            if (_settings.WindowWidth > 100 && _settings.WindowHeight > 100)
            {
                var screen = SystemParameters.WorkArea;
                Width = Math.Min(_settings.WindowWidth, screen.Width);
                Height = Math.Min(_settings.WindowHeight, screen.Height);
            }
            // Saved position is used only when it is set and the window would overlap the work
            // area. For example, left -500 with width 400 gives a right edge of -100, so the
            // default startup location is kept.
            if (_settings.WindowLeft > int.MinValue && _settings.WindowLeft + Width > 0 &&
                _settings.WindowLeft < SystemParameters.WorkArea.Width &&
                _settings.WindowTop + Height > 0 &&
                _settings.WindowTop < SystemParameters.WorkArea.Height)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = _settings.WindowLeft;
                Top = _settings.WindowTop;
            }
            if (_settings.WindowMaximized) WindowState = WindowState.Maximized;
        }
        catch (Exception ex) { App.Log("恢复窗口几何失败：" + ex.Message); }
    }

    /// <summary>
    /// Startup sequence after the window appears: clean up, prepare geo data and device identity,
    /// check the panel URL, then registration and meta, then auto-login and the pending popup. As
    /// async void, it records its own failures rather than letting them escape.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        App.Log("MainWindow.Loaded");
        try
        {
            // Clears any plaintext config left in the runtime folder before anything else can read
            // it.
            _configEngine.PurgeRuntimeDirectory();
            try
            {
                // A failed copy of the rule databases is only logged; ConnectCoreAsync later warns
                // when _mihomo reports the geo data missing.
                if (GeoDataInstaller.EnsureInstalled(_kernelDataDirectory))
                    App.Log("已复制路由规则库到 " + _kernelDataDirectory);
            }
            catch (Exception geoEx)
            {
                App.Log("复制路由规则库失败: " + geoEx);
            }
            App.Log("载入设备身份，数据目录=" + _dataDirectory);
            // The identity must exist before the plugin scan, registration and login, all of which
            // use DeviceId.
            _device.LoadOrCreate(_dataDirectory);
            // 扫描 plugins/ 放在后台线程跑：超时 5 秒，跑在 UI 线程会把窗口卡住。
            // 扫描结果不影响主界面启动。
            if (_pluginHost != null)
            {
                // The scan and the follow-up work run on a worker thread; subscriptions
                // contributed by plugins are imported only after the scan has found the plugins.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var discovered = await _pluginHost.ScanAsync(TimeSpan.FromSeconds(5));
                        App.Log($"插件扫描完成：{discovered}/{_pluginHost.Plugins.Count} 个已加载");
                        ImportPluginSubscriptions();
                        await CheckPluginUpdatesAsync();
                    }
                    catch (Exception ex) { App.Log("插件扫描失败：" + ex.Message); }
                });
            }
            App.Log($"设备已就绪 id={_device.DeviceId} dpapi={_device.DpapiProtected}");
            App.Log("设备密钥保护=" + (_device.DpapiProtected ? "DPAPI" : "本地加密（DPAPI 不可用）"));
            _serverUrl = LoadServerUrl();
            // The panel URL is fixed at build time, so without it nothing can work and the app
            // shuts down after the error.
            if (string.IsNullOrWhiteSpace(_serverUrl))
            {
                App.Log("构建里没有面板地址 —— 发布时漏了 -Panel 参数");
                ShowError("这个客户端没有配置服务器地址。请联系客服，重新获取安装包。");
                Application.Current.Shutdown();
                return;
            }
            App.Log("面板地址=" + _serverUrl + "（编译内置，用户不可更改）");
            _panel = new PanelClient(_serverUrl, AppVersion());
            // Fills the login fields and radio buttons from settings before any network call, so
            // the window looks right while startup continues.
            ApplySettingsToUi();
            var startupWatch = Stopwatch.StartNew();
            // Registration and meta run in parallel; both catch their own exceptions, so WhenAll
            // finishes even if one of them fails.
            await Task.WhenAll(
                RegisterDeviceAsync(),
                LoadMetaAsync()
            );
            App.Log($"启动信息就绪（设备注册 + meta）：{startupWatch.ElapsedMilliseconds}ms");
            // Auto-login runs after meta, so the email code and feature settings are already
            // applied to the login form.
            await TryAutoLoginAsync();
            ShowPendingForcePopup();
        }
        catch (Exception ex)
        {
            App.Log("OnLoaded 失败: " + ex);
            ShowError(ex.Message);
            _errorLog.Record("OnLoaded", ex);
        }
        finally
        {
            // Set in finally so RunAutoTestAsync never waits on a startup that threw.
            _startupCompleted.TrySetResult();
            App.Log("启动流程结束");
        }
    }

    /// <summary>
    /// Registers the device, then reads it back and records its status only when the panel returns
    /// it. Any failure is logged and swallowed, which leaves _deviceStatus as it was;
    /// ConnectCoreAsync then rejects a status other than active.
    /// </summary>
    private async Task RegisterDeviceAsync(bool force = false)
    {
        if (_panel == null) return;
        if (!force && DateTimeOffset.Now - _deviceConfirmedAt < DeviceRegistrationFreshness)
        {
            App.Log($"设备 {Math.Round((DateTimeOffset.Now - _deviceConfirmedAt).TotalSeconds)} 秒前刚确认过，跳过重复注册");
            return;
        }
        try
        {
            var res = await _panel.RegisterDeviceAsync(_device, Environment.MachineName + " (Windows)");
            // The read-back confirms the registration took effect; a missing device is turned into
            // an exception that the catch below logs.
            var current = await _panel.GetDeviceAsync(_device.DeviceId);
            if (!current.Found)
            {
                App.Log($"设备注册后回读失败：created={res.Created} confirmed={current.Found}");
                throw new InvalidOperationException("设备注册没有生效，请稍后重试。");
            }
            _deviceStatus = current.Status;
            _deviceConfirmedAt = DateTimeOffset.Now;
            App.Log($"设备注册完成 status={current.Status} created={res.Created} 已回读确认");
        }
        catch (Exception ex)
        {
            App.Log("设备注册未完成：" + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // 登录 / 注册
    // ------------------------------------------------------------------
    private void OnTabLoginClick(object sender, RoutedEventArgs e)
        => ShowAuthPane(AuthPane.Login);

    private void OnTabRegisterClick(object sender, RoutedEventArgs e)
        => ShowAuthPane(AuthPane.Register);

    private void OnTabCodeLoginClick(object sender, RoutedEventArgs e)
    {
        if (!_emailCode.Enabled)
        {
            ShowError("本站没有开启邮箱验证码。请用密码登录，或联系本站客服。");
            return;
        }
        ShowAuthPane(AuthPane.CodeLogin);
    }

    /// <summary>
    /// Shows exactly one of the three auth panes, bolds its tab and clears stale messages from the
    /// previous pane.
    /// </summary>
    private void ShowAuthPane(AuthPane pane)
    {
        LoginPane.Visibility = pane == AuthPane.Login ? Visibility.Visible : Visibility.Collapsed;
        CodeLoginPane.Visibility = pane == AuthPane.CodeLogin ? Visibility.Visible : Visibility.Collapsed;
        RegisterPane.Visibility = pane == AuthPane.Register ? Visibility.Visible : Visibility.Collapsed;
        TabLogin.FontWeight = pane == AuthPane.Login ? FontWeights.SemiBold : FontWeights.Normal;
        TabRegister.FontWeight = pane == AuthPane.Register ? FontWeights.SemiBold : FontWeights.Normal;
        TabCodeLogin.FontWeight = pane == AuthPane.CodeLogin ? FontWeights.SemiBold : FontWeights.Normal;
        ClearMessages();
    }

    /// <summary>
    /// Hides the code-login tab and reset link when the site has email codes off, sizes the code
    /// box to the site's code length, and falls back to the password pane.
    /// </summary>
    private void UpdateEmailCodeUi()
    {
        TabCodeLogin.Visibility = _emailCode.Enabled ? Visibility.Visible : Visibility.Collapsed;
        ForgotPasswordButton.Visibility = _emailCode.Enabled && _emailCode.ResetUrl.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        CodeInput.MaxLength = _emailCode.CodeLength;
        if (!_emailCode.Enabled) ShowAuthPane(AuthPane.Login);
    }

    /// <summary>
    /// Uses the meta register URL when the panel gave one; otherwise it builds one from the server
    /// URL with any trailing slash removed.
    /// </summary>
    private void OnOpenRegisterClick(object sender, RoutedEventArgs e)
    {
        var url = _registerUrl;
        if (url.Length == 0 && _serverUrl.Length > 0)
        {
            url = _serverUrl.TrimEnd('/') + "/user/register";
        }
        if (url.Length == 0)
        {
            ShowError("还没有连接服务器，无法打开注册页。请先重启程序。");
            return;
        }
        if (!TryOpenBrowser(url, out var reason))
        {
            ShowError("无法打开浏览器：" + reason + "。请手动访问：" + url);
            return;
        }
        ShowNotice("已用浏览器打开注册页面。注册完成后回到这里登录即可。");
    }

    /// <summary>
    /// UseShellExecute lets the shell open the URL in the default handler; the exception message is
    /// returned so callers can show the URL for manual entry.
    /// </summary>
    private static bool TryOpenBrowser(string url, out string error)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnLoginClick(sender, e);
    }

    private void OnCodeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnCodeLoginClick(sender, e);
    }

    /// <summary>
    /// Waits for the panel to accept the request, then starts the resend countdown with the
    /// server's ResendAfter when positive, or the site default otherwise.
    /// </summary>
    private async void OnSendCodeClick(object sender, RoutedEventArgs e)
    {
        if (_panel == null || _busy) return;
        var email = CodeEmailInput.Text.Trim();
        if (email.Length == 0) { ShowError("请填写邮箱。"); return; }
        await RunBusyAsync(async () =>
        {
            var sent = await _panel.RequestEmailCodeAsync(email);
            var wait = sent.ResendAfter > 0 ? sent.ResendAfter : _emailCode.ResendSeconds;
            StartCodeCountdown(wait);
            // 故意和「没注册」说一样的话：不能让输入邮箱变成探测账号。
            ShowNotice("如果这个邮箱已注册过，验证码已经发出。请查收，垃圾箱也看一下。");
        }, "发送中…");
    }

    /// <summary>
    /// Mirrors the password login: register the device, log in by code, apply log permission, save
    /// only the email, refresh the account and show the main panel.
    /// </summary>
    private async void OnCodeLoginClick(object sender, RoutedEventArgs e)
    {
        if (_panel == null || _busy) return;
        var email = CodeEmailInput.Text.Trim();
        var code = CodeInput.Text.Trim();
        if (email.Length == 0) { ShowError("请填写邮箱。"); return; }
        if (code.Length == 0) { ShowError("请填写验证码。"); return; }
        await RunBusyAsync(async () =>
        {
            await RegisterDeviceAsync();
            var login = await _panel.LoginByCodeAsync(email, code, _device.DeviceId);
            _deviceStatus = login.Device?.Status ?? _deviceStatus;
            ApplyLogAuthorization(login.Account?.LogPersist, "登录响应");
            // 验证码登录没有密码可存。
            PersistCredentials(email, string.Empty);
            CodeInput.Clear();
            await RefreshAccountAsync(silent: false);
            ShowMainPanel();
            _ = TryUploadErrorReportAsync();
        }, "登录中…");
    }

    // 倒计时按真实时间算，不靠「刚好 1 秒跑一圈」——系统一休眠计时就会歪。
    private void StartCodeCountdown(int seconds)
    {
        // Saving the start time and length here lets UpdateCodeCountdownUi work out the remaining
        // time against the clock on every repaint.
        _codeSentAt = DateTimeOffset.Now;
        _codeResendSeconds = seconds;
        _codeCountdownTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Removing the handler before adding it keeps repeat sends from attaching
        // OnCodeCountdownTick more than once to the shared timer.
        _codeCountdownTimer.Tick -= OnCodeCountdownTick;
        _codeCountdownTimer.Tick += OnCodeCountdownTick;
        UpdateCodeCountdownUi();
        _codeCountdownTimer.Start();
    }

    private void OnCodeCountdownTick(object? sender, EventArgs e) => UpdateCodeCountdownUi();

    /// <summary>
    /// The button unlocks only when the wait is over and no busy action runs; RunBusyAsync calls
    /// this at both ends so the button follows the busy state as well.
    /// </summary>
    private void UpdateCodeCountdownUi()
    {
        var remaining = EmailCodeCountdown.Remaining(_codeSentAt, _codeResendSeconds, DateTimeOffset.Now);
        SendCodeButton.Content = EmailCodeCountdown.ButtonLabel(remaining);
        SendCodeButton.IsEnabled = remaining <= 0 && !_busy;
        if (remaining <= 0) _codeCountdownTimer?.Stop();
    }

    private void OnForgotPasswordClick(object sender, RoutedEventArgs e)
    {
        var url = _emailCode.ResetUrl;
        if (url.Length == 0) { ShowError("本站不提供网页版找回密码，请联系客服。"); return; }
        if (!TryOpenBrowser(url, out var reason))
        {
            ShowError("无法打开浏览器：" + reason + "。请手动访问：" + url);
            return;
        }
        ShowNotice("已用浏览器打开找回密码页面。改完密码，回到这里用新密码登录。");
    }

    /// <summary>
    /// The checkbox change is written to settings at once, including clearing the stored email,
    /// password and auto-login when remembering is turned off.
    /// </summary>
    private void OnRememberAccountChanged(object sender, RoutedEventArgs e)
    {
        // 取消记住就把密码一起删掉——否则关掉复选框但密码还留着，再开记住又自动带出来，
        // 用户会觉得「我都取消了怎么还在」。
        var remember = RememberAccountCheck.IsChecked == true;
        _settings.RememberAccount = remember;
        if (!remember)
        {
            _settings.RememberedEmail = string.Empty;
            _settings.ProtectedPassword = string.Empty;
            _settings.AutoLogin = false;
            AutoLoginCheck.IsChecked = false;
        }
        UpdateRememberHint();
        SaveSettings();
    }

    /// <summary>
    /// Turning auto-login on forces remember-account on as well; turning it off leaves remembering
    /// as it is.
    /// </summary>
    private void OnAutoLoginChanged(object sender, RoutedEventArgs e)
    {
        var auto = AutoLoginCheck.IsChecked == true;
        _settings.AutoLogin = auto;
        // 自动登录需要记住账号，否则下次打开没有邮箱可填，自动登录永远不会成功。
        if (auto && RememberAccountCheck.IsChecked != true)
        {
            RememberAccountCheck.IsChecked = true;
            _settings.RememberAccount = true;
        }
        UpdateRememberHint();
        SaveSettings();
    }

    /// <summary>
    /// The hint is hidden when neither box is ticked; otherwise its text depends on whether a
    /// protected password is already stored.
    /// </summary>
    private void UpdateRememberHint()
    {
        var remember = RememberAccountCheck.IsChecked == true;
        var auto = AutoLoginCheck.IsChecked == true;
        if (!remember && !auto)
        {
            RememberHint.Visibility = Visibility.Collapsed;
            return;
        }
        RememberHint.Visibility = Visibility.Visible;
        RememberHint.Text = _settings.HasPassword
            ? "已保存在本机，只有当前 Windows 用户能读。"
            : "登录成功后会记住，只有当前 Windows 用户能读。";
    }

    // 登录成功后再落盘——登录时填错的密码不该被存下来。
    private void PersistCredentials(string email, string password)
    {
        // Stored credentials follow the checkbox at the moment of a successful login, not the
        // checkbox's history; auto-login is copied from its own box in both branches.
        if (RememberAccountCheck.IsChecked == true)
        {
            _settings.RememberAccount = true;
            _settings.RememberedEmail = email;
            if (!_settings.SetPassword(password))
            {
                // 不能安全保存就不存，只记邮箱——明文写进设置文件是不能接受的。
                ShowNotice("已记住邮箱。当前系统不支持安全保存密码，所以没有保存密码。");
            }
        }
        else
        {
            // 不记住就连上次的也清掉。
            _settings.RememberAccount = false;
            _settings.RememberedEmail = string.Empty;
            _settings.ProtectedPassword = string.Empty;
        }
        _settings.AutoLogin = AutoLoginCheck.IsChecked == true;
        SaveSettings();
        UpdateRememberHint();
    }

    private void SaveSettings()
    {
        try { _settings.Save(); }
        catch (Exception ex) { App.Log("保存设置失败：" + ex.Message); }
    }

    /// <summary>
    /// Copies the saved settings into the controls. Auto-login is switched off quietly when the
    /// stored password can no longer be recovered.
    /// </summary>
    private void ApplySettingsToUi()
    {
        EmailInput.Text = _settings.RememberAccount ? _settings.RememberedEmail : string.Empty;
        RememberAccountCheck.IsChecked = _settings.RememberAccount;
        AutoLoginCheck.IsChecked = _settings.AutoLogin;
        // 自动登录打开但解不出密码（换了机器、Windows 重装同用户名……）——静默关掉，
        // 别每次启动都弹一个永远登不进去的窗口。
        if (_settings.AutoLogin && !_settings.CanAutoLogin())
        {
            _settings.AutoLogin = false;
            AutoLoginCheck.IsChecked = false;
            if (_settings.RememberedEmail.Length > 0)
            {
                ShowNotice("上次记住的密码在本机已经解不开（可能换了 Windows 用户，或重装了系统）。请重新输入密码。");
            }
        }
        ModeRuleRadio.IsChecked = _settings.Mode == ProxyMode.Rule;
        ModeGlobalRadio.IsChecked = _settings.Mode == ProxyMode.Global;
        ConnSystemRadio.IsChecked = SelectedConnection == ConnectionMode.SystemProxy;
        ConnTunRadio.IsChecked = SelectedConnection == ConnectionMode.Tun;
        ConnDirectRadio.IsChecked = SelectedConnection == ConnectionMode.Direct;
        UpdateRememberHint();
        UpdateModeHint();
        UpdateConnectionHint();
    }

    /// <summary>
    /// Parsed from the stored string on each read, so UI code and SnapshotForPlugins always see the
    /// current setting.
    /// </summary>
    private ConnectionMode SelectedConnection => ConnectionModes.Parse(_settings.Connection);

    /// <summary>
    /// Any failure while probing the bridge counts as no TUN channel, which sends the connect
    /// planner to its fallback.
    /// </summary>
    private bool TunChannelAvailable()
    {
        try { return TunBridge.IsAvailable(); }
        catch (Exception ex)
        {
            App.Log("探测 TUN 通道失败：" + ex.Message);
            return false;
        }
    }

    // 自动登录：密码拿不出来或登录失败都回到手动登录。
    private async Task<bool> TryAutoLoginAsync()
    {
        // Returns false without touching the UI when auto-login is off or the saved email or
        // password is empty.
        if (!_settings.CanAutoLogin()) return false;
        var email = _settings.RememberedEmail;
        var password = _settings.GetPassword();
        if (email.Length == 0 || password.Length == 0) return false;
        App.Log("尝试自动登录 account=" + email);
        try
        {
            await LoginCoreAsync(email, password);
            // LoginCoreAsync 经 RunBusyAsync 自己报错、不抛出：没拿到令牌就是失败。
            if (_panel?.IsAuthenticated != true) throw new InvalidOperationException("登录没有成功");
            return true;
        }
        catch (Exception ex)
        {
            App.Log("自动登录失败：" + ex.Message);
            ShowError("自动登录失败：" + ex.Message + "。请手动登录，或检查密码是否已修改。");
            // Clearing the stored password after a failure keeps the next launch from retrying the
            // same rejected password.
            _settings.ProtectedPassword = string.Empty;
            SaveSettings();
            return false;
        }
    }

    // ------------------------------------------------------------------
    // 节点下拉框
    // ------------------------------------------------------------------
    private void RenderNodeCombo()
    {
        _suppressSelectionEvents = true;
        try
        {
            NodeCombo.Items.Clear();
            _nodeOptions.Clear();
            // 第一项始终是「自动选择」，value 为空串，面板连接时不指定节点
            var autoOption = BuildNodeOption(string.Empty, DefaultNodeLabel);
            NodeCombo.Items.Add(autoOption);
            _nodeOptions[autoOption.Name] = autoOption;

            foreach (var name in _proxyNames)
            {
                var option = BuildNodeOption(name, name);
                NodeCombo.Items.Add(option);
                _nodeOptions[name] = option;
            }

            // 恢复上次选择；记录里的节点不在列表中时保持自动选择，并清掉记录
            var selected = _settings.SelectedNode;
            // Index in the drop-down is one more than the index in _proxyNames because of the auto
            // row. With names A, B, C and B saved, the index is 2; a saved name that is missing
            // gives -1 + 1 = 0 and goes to the reset branch.
            var index = selected.Length == 0 ? 0 : _proxyNames.IndexOf(selected) + 1;
            if (index > 0 || selected.Length == 0)
            {
                NodeCombo.SelectedIndex = index;
            }
            else
            {
                NodeCombo.SelectedIndex = 0;
                _settings.SelectedNode = string.Empty;
                SaveSettings();
                ShowNotice("上次选择的节点已不在列表中，已恢复为自动选择。");
            }
        }
        finally
        {
            _suppressSelectionEvents = false;
        }

        SelectionHint.Text = _proxyNames.Count > 0 ? $"共 {_proxyNames.Count} 个节点" : string.Empty;
        UpdateDelayControls();
    }

    /// <summary>
    /// The auto row has no name and always shows an unknown delay; named rows reuse any cached
    /// measurement.
    /// </summary>
    private NodeOption BuildNodeOption(string name, string label)
    {
        var delay = name.Length == 0
            ? NodeDelayResult.Unknown
            : _nodeDelays.TryGetValue(name, out var cached) ? cached : NodeDelayResult.Unknown;
        return new NodeOption(name, label, delay, BrushForTier(delay.Tier));
    }

    private async void OnTestDelayClick(object sender, RoutedEventArgs e)
    {
        await TestDelaysAsync();
    }

    /// <summary>
    /// One entry point both starts and stops a test: when a test is running, the click only cancels
    /// it and the running call finishes the cleanup.
    /// </summary>
    private async Task TestDelaysAsync()
    {
        if (_delayCts != null)
        {
            _delayCts.Cancel();
            return;
        }
        if (!_connected || !_mihomo.IsRunning)
        {
            ShowNotice("连接后才能测速。");
            return;
        }
        if (_proxyNames.Count == 0)
        {
            ShowNotice("没有可测的节点，请先刷新节点列表。");
            return;
        }

        // 信息条目不是节点，测了只会浪费并发槽位。
        var testedNames = _proxyNames.Where(name => !IsInfoNodeName(name)).ToList();

        // Every named row is marked as testing before the run, so stale numbers from an earlier
        // run do not linger while new ones arrive.
        var cts = new CancellationTokenSource();
        _delayCts = cts;
        foreach (var name in testedNames) _nodeDelays[name] = NodeDelayResult.Testing;
        foreach (var option in _nodeOptions.Values)
        {
            if (option.Name.Length == 0) continue;
            option.SetDelay(NodeDelayResult.Testing, BrushForTier(NodeDelayTier.Muted));
        }
        UpdateDelayControls();

        var completed = 0;
        var okCount = 0;
        try
        {
            var received = new ConcurrentQueue<SpeedTestResult>();
            // Progress<T> runs its handler on the context captured here, so reports reach the
            // queue on the UI thread and may still be arriving when the test task completes.
            var progress = new Progress<SpeedTestResult>(received.Enqueue);
            var testing = _plugins.TestDelaysAsync(testedNames, progress, cts.Token);

            // Results are drained one at a time while the test runs; when the queue is empty, the
            // loop sleeps up to 50 ms or until the test finishes.
            while (!testing.IsCompleted || !received.IsEmpty)
            {
                if (received.TryDequeue(out var result))
                {
                    if (cts.IsCancellationRequested) break;
                    var delay = result.DelayMs >= 0
                        ? NodeDelayResult.FromMeasurement(result.DelayMs)
                        : NodeDelayResult.Unknown;
                    _nodeDelays[result.NodeName] = delay;
                    if (_nodeOptions.TryGetValue(result.NodeName, out var option))
                    {
                        option.SetDelay(delay, BrushForTier(delay.Tier));
                    }
                    completed++;
                    if (delay.State == NodeDelayState.Ok) okCount++;
                    DelayHint.Text = $"测速中… {completed}/{testedNames.Count}";
                    continue;
                }

                await Task.WhenAny(testing, Task.Delay(50)).ConfigureAwait(true);
            }

            // A cancelled test yields no final list. Otherwise the returned list fills in any node
            // still marked Testing whose report was not drained, and entries already resolved are
            // skipped so none is counted twice.
            IReadOnlyList<SpeedTestResult> results;
            try { results = await testing.ConfigureAwait(true); }
            catch (OperationCanceledException) { results = Array.Empty<SpeedTestResult>(); }
            foreach (var result in results)
            {
                if (_nodeDelays.TryGetValue(result.NodeName, out var dr) &&
                    dr.State != NodeDelayState.Testing)
                {
                    continue;
                }
                var delay = result.DelayMs >= 0
                    ? NodeDelayResult.FromMeasurement(result.DelayMs)
                    : NodeDelayResult.Unknown;
                _nodeDelays[result.NodeName] = delay;
                if (_nodeOptions.TryGetValue(result.NodeName, out var option))
                {
                    option.SetDelay(delay, BrushForTier(delay.Tier));
                }
                completed++;
                if (delay.State == NodeDelayState.Ok) okCount++;
                DelayHint.Text = $"测速中… {completed}/{testedNames.Count}";
            }

            if (cts.IsCancellationRequested)
            {
                DelayHint.Text = "已取消测速。";
                return;
            }

            // Zero usable nodes is reported separately from a partial result, and auto selection
            // is not run because it would have nothing to pick.
            if (okCount == 0)
            {
                DelayHint.Text = "全部超时，可能是线路问题，请稍后再试。";
                return;
            }

            DelayHint.Text = $"测速完成：{okCount}/{testedNames.Count} 个节点可用。";
            // The fastest entry is taken over the whole delay cache and is used only for the log
            // line.
            var fastest = _nodeDelays
                .Where(pair => pair.Value.State == NodeDelayState.Ok)
                .OrderBy(pair => pair.Value.Ms)
                .Select(pair => $"{pair.Key}={pair.Value.Ms}ms")
                .FirstOrDefault() ?? "（无）";
            App.Log($"测速完成：{okCount}/{testedNames.Count} 可用，最快 {fastest}");
            // Runs without awaiting; it only changes the hint and _autoSelectedNode, never the
            // live connection.
            _ = ApplyAutoSelectionAsync("测速完成");
        }
        finally
        {
            // The finally block releases the stop-button state even after cancellation or an
            // exception.
            _delayCts = null;
            UpdateDelayControls();
        }
    }

    private void UpdateDelayControls()
    {
        // The button stays enabled during a test so it can act as Stop, even if the connection
        // dropped meanwhile.
        var testing = _delayCts != null;
        var canTest = _connected && _mihomo.IsRunning && _proxyNames.Count > 0;
        TestDelayButton.IsEnabled = testing || canTest;
        TestDelayButton.Content = testing ? "停止" : "测速";
        if (!testing)
        {
            DelayHint.Text = !_connected
                ? "连接后才能测速。"
                : _proxyNames.Count == 0
                    ? "先点上面的「刷新节点」拿到节点列表，然后再测速。"
                    : "延迟是当前网络下的测试结果，仅供参考。换网络后请重测。";
        }
    }

    /// <summary>
    /// Cancels any running test and resets every row to unknown; called on disconnect and after a
    /// kernel crash because measurements through a stopped kernel are stale.
    /// </summary>
    private void ClearDelayState()
    {
        _delayCts?.Cancel();
        _delayCts = null;
        _nodeDelays.Clear();
        foreach (var option in _nodeOptions.Values)
        {
            option.SetDelay(NodeDelayResult.Unknown, BrushForTier(NodeDelayTier.Muted));
        }
        UpdateDelayControls();
    }

    /// <summary>
    /// Maps a delay tier to a theme brush by resource key; any tier not listed, including unknown
    /// and testing, uses the muted brush.
    /// </summary>
    private Brush BrushForTier(NodeDelayTier tier) => tier switch
    {
        NodeDelayTier.Good => (Brush)FindResource("SuccessBrush"),
        NodeDelayTier.Fair => (Brush)FindResource("WarnBrush"),
        NodeDelayTier.Bad => (Brush)FindResource("DangerBrush"),
        _ => (Brush)FindResource("MutedBrush")
    };

    /// <summary>
    /// An explicit user pick wins. Otherwise the auto-selected node is sent, and an empty result
    /// leaves the choice to the server.
    /// </summary>
    private string CurrentSelectedNode()
    {
        var picked = (NodeCombo.SelectedItem as NodeOption)?.Name ?? string.Empty;
        return picked.Length > 0 ? picked : _autoSelectedNode;
    }

    /// <summary>
    /// Saves each user change at once; while connected and not busy it reconnects in the
    /// background, otherwise the new choice waits for the next connect.
    /// </summary>
    private void OnNodeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionEvents) return;
        var picked = (NodeCombo.SelectedItem as NodeOption)?.Name ?? string.Empty;
        var changed = picked != _settings.SelectedNode;
        _settings.SelectedNode = picked;
        SaveSettings();
        if (changed && _connected && !_busy)
        {
            _ = ReconnectForNodeChangeAsync(picked);
        }
        else if (changed)
        {
            App.Log("节点已切换（未连接，下次连接生效）：" + DescribeNode(picked));
        }
    }

    private static string DescribeNode(string name) => name.Length == 0 ? "(自动选择)" : name;

    // 切换节点需要重建系统代理和 TUN 规则，简单可靠的做法是原地重连。
    // 失败时清掉旧状态：避免界面还显示「已连接」但底层已经断了。
    private async Task ReconnectForNodeChangeAsync(string picked)
    {
        // RunBusyAsync catches its own exceptions and shows them, so the catch here only sees
        // failures raised outside it.
        if (_autoReconnecting) return;
        _autoReconnecting = true;
        try
        {
            App.Log("节点已切换，自动重连：" + DescribeNode(picked));
            await RunBusyAsync(async () =>
            {
                await DisconnectAsync();
                await ConnectCoreAsync();
            }, "正在按新节点重连…");
        }
        catch (Exception ex)
        {
            App.Log("按新节点自动重连失败：" + ex.Message);
            ShowError("切换节点后重连失败：" + ex.Message + "。请再点一次连接重试。");
        }
        finally
        {
            _autoReconnecting = false;
        }
    }

    // 「自动选择」项没有名字、不能测速，所以要从真实节点里挑一个确定下来。
    private async Task ApplyAutoSelectionAsync(string reason)
    {
        // Auto selection runs only while the saved choice is auto and there are nodes to choose
        // from.
        if (_settings.SelectedNode.Length > 0) return;
        if (_proxyNames.Count == 0) return;

        // Entries carry only the name; the built-in selector works from names and cached delays,
        // so type, server and port are left empty.
        var entries = _proxyNames
            .Select(name => new NodeEntry(name, string.Empty, string.Empty, 0, new Dictionary<string, string>()))
            .ToList();
        var picked = await _plugins.SelectNodeAsync(entries);
        if (string.IsNullOrEmpty(picked))
        {
            App.Log($"自动选择：前 {NodeAutoSelect.ScanTopN} 个里没有可用节点，保持服务端默认");
            return;
        }

        // NodeAutoSelect.ShouldSwitch compares the new pick with the current one using cached
        // delays, so small differences need not replace a working node.
        if (!NodeAutoSelect.ShouldSwitch(_autoSelectedNode, picked, _nodeDelays))
        {
            App.Log($"自动选择（{reason}）：{picked} 不够快，继续用 {DescribeNode(_autoSelectedNode)}");
            return;
        }

        var previous = _autoSelectedNode;
        _autoSelectedNode = picked;
        // 只改提示文字，绝不动下拉框的选中项——那等于替客户做了「手动选择」。
        RefreshAutoSelectionHint(picked);
        App.Log($"自动选择（{reason}）：{DescribeNode(previous)} → {picked}（连接中不重连，下次连接生效）");
    }

    private Task<string?> SelectNodeBuiltInAsync(IReadOnlyList<NodeEntry> nodes, CancellationToken cancellationToken)
    {
        // Picks from the given names using cached delays, the top-N scan limit and the panel speed
        // ranking; an empty pick is returned as null so the registry treats it as no choice.
        var picked = NodeAutoSelect.Pick(
            nodes.Select(node => node.Name).ToList(),
            _nodeDelays,
            NodeAutoSelect.ScanTopN,
            _speedRank.Nodes,
            _speedRank.NodesMbps,
            _speedRank.CeilingMbps);
        return Task.FromResult(picked.Length == 0 ? null : picked)!;
    }

    // 排障专用：把当前内核配置原样落到数据目录。里面全是节点密码，所以必须靠环境变量显式打开，
    // 不能变成默认行为；文件名固定，下一次覆盖，绝不在数据目录里越堆越多。
    // 用法：在启动客户端前设置 CNCP_DUMP_CONFIG=1，然后看 %LOCALAPPDATA%\ClashClient\last-config.yaml。
    private void DumpConnectConfigForDiagnostics(string yaml)
    {
        try
        {
            // Only an environment value of exactly "1" enables the dump; any other value or an
            // unset variable returns quietly.
            if (Environment.GetEnvironmentVariable("CNCP_DUMP_CONFIG") != "1") return;
            var path = Path.Combine(_dataDirectory, "last-config.yaml");
            File.WriteAllText(path, yaml, new UTF8Encoding(false));
            App.Log("已写出排障配置：" + path + "（含明文节点密码，排障后请删除）");
        }
        catch (Exception ex) { App.Log("写出排障配置失败：" + ex.Message); }
    }

    /// <summary>
    /// Turns a plugin node entry into a subscription node for merging. Option keys are matched
    /// case-insensitively, servername and sni both set Sni with the later key winning, a blank
    /// network becomes "tcp", and other keys are dropped.
    /// </summary>
    private static SubscriptionNode ToSubscriptionNode(NodeEntry entry)
    {
        var node = new SubscriptionNode
        {
            Name = entry.Name,
            Type = entry.Type,
            Server = entry.Server,
            Port = entry.Port
        };
        foreach (var kv in entry.Options)
        {
            switch (kv.Key.ToLowerInvariant())
            {
                case "cipher": node.Cipher = kv.Value; break;
                case "password": node.Password = kv.Value; break;
                case "uuid": node.Uuid = kv.Value; break;
                case "network": node.Network = string.IsNullOrWhiteSpace(kv.Value) ? "tcp" : kv.Value; break;
                case "servername":
                case "sni": node.Sni = kv.Value; break;
                default: break;
            }
        }
        return node;
    }

    /// <summary>
    /// Plugin-facing notifier; before the tray icon exists it falls back to a log line.
    /// </summary>
    private void NotifyBuiltIn(string title, string body)
    {
        if (!_trayReady)
        {
            App.Log("通知（托盘未就绪）：" + title + " — " + body);
            return;
        }
        _tray.Notify(title, body);
    }

    // 通知不阻塞连接：托盘未就绪或插件崩了都不该影响主流程。
    private void NotifyInBackground(string title, string body)
    {
        // Runs on the thread pool and swallows failures, so a slow or failing plugin notifier
        // cannot hold up connect or disconnect.
        _ = Task.Run(async () =>
        {
            try { await _plugins.NotifyAsync(title, body); }
            catch (Exception ex) { App.Log("通知失败：" + ex.Message); }
        });
    }

    /// <summary>
    /// Cancellation turns into an unknown result instead of an exception; any other failure from
    /// the kernel call propagates to MeasureDelaysAsync.
    /// </summary>
    private async Task<NodeDelayResult> MeasuredDelayAsync(string name, CancellationToken cancellationToken)
    {
        try
        {
            var ms = await _mihomo.TestNodeDelayAsync(name, _delayTestUrl, _delayTimeoutMs, cancellationToken);
            return NodeDelayResult.FromMeasurement(ms);
        }
        catch (OperationCanceledException)
        {
            return NodeDelayResult.Unknown;
        }
    }

    /// <summary>
    /// Built-in speed tester: starts one task per node, caps concurrency with the semaphore, and
    /// reports results in completion order. A non-OK result is encoded as DelayMs -1 with the state
    /// name as its error text.
    /// </summary>
    private async Task<IReadOnlyList<SpeedTestResult>> MeasureDelaysAsync(
        IReadOnlyList<string> nodeNames,
        IProgress<SpeedTestResult> progress,
        CancellationToken cancellationToken)
    {
        var results = new List<SpeedTestResult>(nodeNames.Count);
        var throttler = new SemaphoreSlim(DelayConcurrency);

        try
        {
            var pending = nodeNames
                .Select(async name =>
                {
                    // Tasks still waiting here when cancellation arrives throw, and the loop below
                    // then stops at the first cancelled task it awaits, returning the results
                    // gathered so far.
                    await throttler.WaitAsync(cancellationToken);
                    try
                    {
                        return (Name: name, Delay: await MeasuredDelayAsync(name, cancellationToken));
                    }
                    finally
                    {
                        throttler.Release();
                    }
                })
                .ToList();

            while (pending.Count > 0)
            {
                // WhenAny plus Remove handles results in the order they finish rather than the
                // input order, so fast nodes show up first.
                var done = await Task.WhenAny(pending);
                pending.Remove(done);

                (string Name, NodeDelayResult Delay) completed;
                try { completed = await done; }
                catch (OperationCanceledException) { break; }

                results.Add(new SpeedTestResult(
                    completed.Name,
                    completed.Delay.State == NodeDelayState.Ok ? completed.Delay.Ms : -1,
                    completed.Delay.State == NodeDelayState.Ok ? null : completed.Delay.State.ToString()));
                progress?.Report(new SpeedTestResult(
                    completed.Name,
                    completed.Delay.State == NodeDelayState.Ok ? completed.Delay.Ms : -1,
                    completed.Delay.State == NodeDelayState.Ok ? null : completed.Delay.State.ToString()));
            }
        }
        finally
        {
            // The semaphore is disposed in finally whether the loop ran to completion or stopped
            // on cancellation.
            throttler.Dispose();
        }

        return results;
    }
    
    /// <summary>
    /// Names carrying the remaining-traffic or plan-expiry markers are information rows from the
    /// subscription, not real servers, so they are left out of delay tests.
    /// </summary>
    private static bool IsInfoNodeName(string name)
        => name.Contains("剩余流量：") || name.Contains("套餐到期：");

    // 自动选择只改「将采用」提示，绝不碰下拉框的选中项——后者代表用户主动选的节点。
    private void RefreshAutoSelectionHint(string picked)
    {
        // Does nothing when the pick is empty or the user chose a node; it rewrites only the hint
        // text, never the selection.
        if (picked.Length == 0 || _settings.SelectedNode.Length > 0) return;
        SelectionHint.Text = _proxyNames.Count > 0
            ? $"共 {_proxyNames.Count} 个节点 · 自动选择：{picked}（下次连接生效）"
            : SelectionHint.Text;
    }

    /// <summary>
    /// Fetches a config only to read its node names; empty node and mode arguments are passed,
    /// nothing is decrypted and the kernel is not started.
    /// </summary>
    private async void OnRefreshNodesClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _panel == null || !_panel.IsAuthenticated) return;
        await RunBusyAsync(async () =>
        {
            if (_selectedPlanId.Length == 0)
            {
                ShowError("还没有可用套餐，无法获取节点列表。");
                return;
            }
            // 只为拿到节点清单，内核不会启动。
            var envelope = await _panel.FetchConfigAsync(
                _device.DeviceId, _selectedPlanId, NewNonce(), string.Empty, string.Empty);
            _proxyNames = envelope.ProxyNames;
            if (_proxyNames.Count == 0)
            {
                ShowError("服务端没有返回节点列表。请确认套餐已生效。");
                return;
            }
            // Old delays are dropped because they belong to the previous node list.
            _nodeDelays.Clear();
            RenderNodeCombo();
            ShowNotice($"已刷新节点列表，共 {_proxyNames.Count} 个。");
        }, "刷新节点…");
    }

    /// <summary>
    /// The mode is sent with the next config fetch, so a change here takes effect on the next
    /// connect.
    /// </summary>
    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        _settings.Mode = ModeGlobalRadio.IsChecked == true ? ProxyMode.Global : ProxyMode.Rule;
        SaveSettings();
        UpdateModeHint();
    }

    // 通过已提权的守护进程启动 TUN 内核，客户端自己不提权。
    private async Task<MihomoStartInfo> StartTunKernelAsync()
    {
        // The bridge receives the already materialized config text and starts the kernel outside
        // this process; a null pid is turned into an exception with the bridge's reason, or a
        // generic message when it gave none.
        var pid = TunBridge.TryStart(
            _configEngine.ConfigText, _mihomo.KernelDataDirectory, ControllerPort, out var failure);
        if (pid == null)
            throw new InvalidOperationException(failure ?? "提权组件没能启动 TUN 内核。");
        App.Log("连接: TUN 内核已由提权组件启动 pid=" + pid);
        // 等 controller 口真的能应答，否则后面读节点、读版本全会落空。
        return await _mihomo.WaitForDetachedKernelAsync();
    }

    /// <summary>
    /// The flag is cleared before stopping, so a second call while TryStop runs does nothing;
    /// TryStop runs on the thread pool to keep the UI responsive.
    /// </summary>
    private async Task StopTunKernelIfActiveAsync()
    {
        if (!_tunKernelActive) return;
        _tunKernelActive = false;
        var stopped = await Task.Run(TunBridge.TryStop);
        App.Log("断开: 停止 TUN 内核 " + (stopped ? "成功" : "未确认"));
    }

    /// <summary>
    /// The connection mode is read when connecting, so a change made while connected only shows a
    /// notice.
    /// </summary>
    private void OnConnectionModeChanged(object sender, RoutedEventArgs e)
    {
        var mode = ConnTunRadio.IsChecked == true
            ? ConnectionMode.Tun
            : ConnDirectRadio.IsChecked == true ? ConnectionMode.Direct : ConnectionMode.SystemProxy;
        _settings.Connection = ConnectionModes.ToStorage(mode);
        SaveSettings();
        UpdateConnectionHint();
        if (ConnectToggle.IsChecked == true)
            ShowNotice("接管方式已改。断开再连接后生效。");
    }

    /// <summary>
    /// Adds a fallback note when TUN is chosen but the bridge is missing, matching
    /// ConnectionPlanner's fallback to the system proxy.
    /// </summary>
    private void UpdateConnectionHint()
    {
        var mode = SelectedConnection;
        ConnectionHint.Text = ConnectionModes.Hint(mode);
        ConnTunRadio.IsEnabled = true;
        if (mode == ConnectionMode.Tun && !TunChannelAvailable())
        {
            ConnectionHint.Text = ConnectionModes.Hint(mode) +
                " 这台机器还没装提权组件，连接时会先用系统代理。";
        }
    }

    /// <summary>
    /// Aligns the saved node and mode with what the panel actually applied. For example, with auto
    /// saved and _autoSelectedNode HK1, an applied HK1 keeps auto, while an applied JP2 saves JP2.
    /// </summary>
    private void SyncSelectionFromServer(ConfigEnvelope envelope)
    {
        var node = envelope.AppliedNode ?? string.Empty;
        // The panel's applied node overwrites the saved choice. An empty AppliedNode turns it back
        // to auto. With auto chosen, the panel echoing the auto pick back keeps the choice auto.
        if (node != _settings.SelectedNode && !(_settings.SelectedNode.Length == 0 && node == _autoSelectedNode))
        {
            App.Log($"节点选择已被服务端校准：{_settings.SelectedNode} → {node}");
            _settings.SelectedNode = node;
            SaveSettings();
        }
        var mode = envelope.AppliedMode ?? string.Empty;
        // An empty applied mode leaves the saved mode alone; "global" selects Global and any other
        // non-empty value selects Rule.
        if (mode.Length > 0)
        {
            var resolved = mode == "global" ? ProxyMode.Global : ProxyMode.Rule;
            if (resolved != _settings.Mode)
            {
                _settings.Mode = resolved;
                SaveSettings();
            }
        }
        // The radio buttons are reset under the suppression flag so the change reads as coming
        // from the server.
        _suppressSelectionEvents = true;
        try
        {
            ModeRuleRadio.IsChecked = _settings.Mode == ProxyMode.Rule;
            ModeGlobalRadio.IsChecked = _settings.Mode == ProxyMode.Global;
        }
        finally
        {
            _suppressSelectionEvents = false;
        }
        UpdateModeHint();
    }

    private void UpdateModeHint()
    {
        ModeHint.Text = _settings.Mode == ProxyMode.Global
            ? "全局模式：所有流量（含国内网站）都走代理。速度可能变慢，但能访问全部内容。"
            : "规则模式：按服务端下发的规则自动分流（国内直连）。";
    }

    /// <summary>
    /// 16 random bytes as 32 lowercase hex characters, used for node-list fetches; ConnectCoreAsync
    /// builds its own 48-character nonce.
    /// </summary>
    private static string NewNonce()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    }

    private void OnPurchaseClick(object sender, RoutedEventArgs e)
    {
        PurchaseGuideDialog.Show(this, _purchaseHint, _contactQq, _contactQqGroup);
    }

    private void OnPlansClick(object sender, RoutedEventArgs e)
    {
        var window = new PlansWindow(_panel, _purchaseUrl, _purchaseHint, _contactQq, _contactQqGroup)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Builds the settings dialog in code. Changes apply only on Save, and Cancel or closing the
    /// window discards them.
    /// </summary>
    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Window
        {
            Title = "设置",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = (Brush)FindResource("BgBrush")
        };

        var panel = new StackPanel { Margin = new Thickness(20) };

        panel.Children.Add(SectionLabel("关闭主窗口时"));
        var trayRadio = new RadioButton
        {
            Content = "隐藏到系统托盘，继续在后台运行（默认）",
            IsChecked = _settings.CloseBehavior == CloseBehavior.Tray,
            Margin = new Thickness(0, 6, 0, 0)
        };
        panel.Children.Add(trayRadio);
        var exitRadio = new RadioButton
        {
            Content = "直接退出程序",
            IsChecked = _settings.CloseBehavior == CloseBehavior.Exit,
            Margin = new Thickness(0, 6, 0, 0)
        };
        panel.Children.Add(exitRadio);
        panel.Children.Add(HintLabel("隐藏到托盘后，可从托盘图标重新打开窗口或退出程序。"));

        panel.Children.Add(SectionLabel("启动", 18));
        var startupCheck = new CheckBox
        {
            Content = "开机时自动启动",
            IsChecked = _settings.StartWithWindows,
            Margin = new Thickness(0, 6, 0, 0)
        };
        panel.Children.Add(startupCheck);
        // 用户手动删过系统里的自启项会出现漂移——这里把漂移显示出来，别让「以为开着其实没开」。
        if (StartupManager.IsStale(_settings.StartWithWindows))
            panel.Children.Add(HintLabel("注意：系统里的自启动项与设置不一致，保存后会重新写入。"));
        panel.Children.Add(HintLabel("开机自启会写入当前用户的启动项。要关闭，可在「任务管理器 → 启动」里操作。默认不开启。"));

        panel.Children.Add(SectionLabel("订阅", 18));
        var subscriptionsButton = new Button
        {
            Content = "管理订阅…",
            MinWidth = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
            Style = (Style)FindResource("GhostButton")
        };
        subscriptionsButton.Click += (_, _) => OpenSubscriptionsWindow(dialog);
        panel.Children.Add(subscriptionsButton);
        // A count of one is read as only the panel subscription, which the constructor adds when
        // it is missing.
        panel.Children.Add(HintLabel(_subscriptionStore == null
            ? "订阅功能不可用，请查看日志。"
            : _subscriptionStore.List().Count == 1
                ? "当前只有本站订阅。可以再添加外源 Clash 订阅。"
                : $"共 {_subscriptionStore.List().Count} 个订阅。外源节点会在连接时合并进节点列表。"));

        panel.Children.Add(SectionLabel("插件", 18));
        var pluginsButton = new Button
        {
            Content = "管理插件…",
            MinWidth = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
            Style = (Style)FindResource("GhostButton")
        };
        pluginsButton.Click += (_, _) => OpenPluginsWindow(dialog);
        panel.Children.Add(pluginsButton);
        panel.Children.Add(HintLabel(_pluginHost == null
            ? "插件功能不可用，请查看日志。"
            : _pluginHost.Plugins.Count == 0
                ? "还没有插件。可以从插件仓库安装，或手动放进插件目录。"
                : $"已加载 {_pluginHost.Plugins.Count} 个插件。"));

        // 诊断日志：客户平时不用管。只有要排查问题时，让客户点「打开日志文件夹」再把
        // 里面的文件发给技术人员就行——不要让客户转述报错文字，转述会漏掉真正有用的那几行。
        panel.Children.Add(SectionLabel("诊断日志", 18));
        var logStatus = DiagnosticLog.Current.Enabled
            ? "日志正在写入：" + DiagnosticLog.Current.Path
            : "面板还没有给这个账号打开日志文件，现在日志只留在内存里，不写文件。"
              + "需要排查问题时，请联系站长在后台打开，然后重新登录（或等约 15 秒）。";
        panel.Children.Add(HintLabel(logStatus));
        var logButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var openLogButton = new Button { Content = "打开日志文件夹", MinWidth = 130 };
        openLogButton.Click += (_, _) => OpenLogFolder();
        logButtons.Children.Add(openLogButton);
        var copyLogButton = new Button { Content = "复制日志路径", MinWidth = 120, Margin = new Thickness(10, 0, 0, 0) };
        copyLogButton.Click += (_, _) => CopyLogPath(copyLogButton);
        logButtons.Children.Add(copyLogButton);
        panel.Children.Add(logButtons);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        var cancel = new Button { Content = "取消", MinWidth = 84 };
        cancel.Click += (_, _) => dialog.Close();
        var save = new Button { Content = "保存", MinWidth = 84, Margin = new Thickness(10, 0, 0, 0), Style = (Style)FindResource("Primary") };
        // Writes the close behaviour and tries the autostart change. If StartupManager fails, the
        // setting takes the real system state and a warning appears only when that differs from
        // the user's wish.
        save.Click += (_, _) =>
        {
            _settings.CloseBehavior = exitRadio.IsChecked == true ? CloseBehavior.Exit : CloseBehavior.Tray;
            var wantStartup = startupCheck.IsChecked == true;
            if (StartupManager.SetEnabled(wantStartup))
            {
                _settings.StartWithWindows = wantStartup;
            }
            else
            {
                _settings.StartWithWindows = StartupManager.IsEnabled();
                if (_settings.StartWithWindows != wantStartup)
                {
                    MessageBox.Show(dialog, "无法" + (wantStartup ? "开启" : "关闭") + "开机自启。\n" +
                        "可能是安全软件拦住了写入启动项的操作。",
                        "设置未完全生效", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            SaveSettings();
            // Applies the close behaviour at once: tray mode creates or updates the icon, exit
            // mode disposes it.
            SyncTrayIconWithSettings();
            dialog.Close();
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        panel.Children.Add(buttons);

        dialog.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Opens the subscription manager modally; its callback only shows a notice, because merged
    /// sources are fetched at the next connect.
    /// </summary>
    private void OpenSubscriptionsWindow(Window owner)
    {
        if (_subscriptionStore == null || _subscriptionService == null)
        {
            ShowNotice("订阅功能不可用，请查看日志。");
            return;
        }
        var window = new SubscriptionsWindow(
            _subscriptionStore, _subscriptionService,
            () => ShowNotice("订阅已更新。点「刷新节点」后重新连接即可看到外源节点。"))
        {
            Owner = owner
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Runs from the background startup task and never throws: it returns early without a host,
    /// installer, auto-check setting or repo URL, and logs any failure.
    /// </summary>
    private async Task CheckPluginUpdatesAsync()
    {
        try
        {
            if (_pluginHost == null || _pluginInstaller == null || !_settings.PluginAutoCheckUpdates) return;
            var repoUrl = _settings.PluginRepoUrl;
            if (string.IsNullOrWhiteSpace(repoUrl)) return;
            var fetcher = new PluginFetcher(_pluginProxy, App.Log);
            var index = await _pluginInstaller.FetchIndexAsync(repoUrl, fetcher).ConfigureAwait(true);
            // Saves the fetch proxy settings after the index fetch.
            _pluginProxy.Save(_dataDirectory, App.Log);
            var updates = PluginUpdateChecker.Compare(_pluginHost, index);
            if (updates.Count == 0)
            {
                App.Log("插件更新检查：已是最新");
                return;
            }
            App.Log("插件更新检查：可更新 " + string.Join("、",
                updates.Select(u => $"{u.Id} {u.InstalledVersion}→{u.RepoVersion}")));
            NotifyInBackground("插件有更新", string.Join("、", updates.Select(u => u.Name)) + "  可在「插件」里更新");
        }
        catch (Exception ex)
        {
            App.Log("插件更新检查失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Adds subscriptions contributed by plugins to the store, skipping any entry already present
    /// for the same plugin id and URL. The id is compared case-sensitively and the URL
    /// case-insensitively, and the store is saved only when something was added.
    /// </summary>
    private void ImportPluginSubscriptions()
    {
        if (_subscriptionStore == null || _pluginHost == null) return;
        try
        {
            var subs = _plugins.GetExternalSubscriptions();
            if (subs.Count == 0) return;
            var existing = _subscriptionStore.List();
            var imported = 0;
            foreach (var item in subs)
            {
                if (existing.Any(entry => string.Equals(entry.ProvidedBy, item.PluginId, StringComparison.Ordinal)
                    && string.Equals(entry.Url, item.Url, StringComparison.OrdinalIgnoreCase)))
                    continue;
                _subscriptionStore.Add(new SubscriptionEntry { Name = item.Name, Kind = SubscriptionEntry.KindName(SubscriptionKind.Clash), Url = item.Url, Enabled = true, ProvidedBy = item.PluginId });
                imported++;
            }
            if (imported > 0)
            {
                _subscriptionStore.Save();
                App.Log($"插件订阅：导入 {imported} 个");
            }
        }
        catch (Exception ex) { App.Log("插件订阅导入失败：" + ex.Message); }
    }

    private void OpenPluginsWindow(Window owner)
    {
        // 「停用外部插件」只能在插件窗口里关掉，停用后宿主不建、窗口打不开：在这里给出重新启用的路。
        if (_pluginHost == null && _settings.ExternalPluginsDisabled)
        {
            if (MessageBox.Show(owner, "外部插件已停用。要重新启用吗？（重启客户端后生效）", "插件",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _settings.ExternalPluginsDisabled = false;
                SaveSettings();
            }
            return;
        }
        if (_pluginHost == null || _pluginInstaller == null)
        {
            ShowNotice("插件功能不可用，请查看日志。");
            return;
        }
        // 插件状态没有读到时，在这里补读一次。
        if (_pluginState == null)
        {
            _pluginState = PluginStateStore.Load(_dataDirectory, App.Log);
            _plugins.State = _pluginState;
        }
        var window = new PluginsWindow(
            _pluginHost, _pluginInstaller, _pluginRoot, _pluginProxy, _settings, _pluginState!,
            _dataDirectory,
            () => ShowNotice("插件列表已更新。重连后生效。"),
            SnapshotForPlugins)
        {
            Owner = owner
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Builds a fresh snapshot on each call so plugins and the broker see the current connection,
    /// node, mode and connection mode.
    /// </summary>
    private PluginHostSnapshot SnapshotForPlugins()
    {
        return new PluginHostSnapshot
        {
            HostVersion = BuildInfo.Version,
            Connected = _connected,
            SelectedNodeName = _settings.SelectedNode ?? string.Empty,
            Mode = _settings.Mode == ProxyMode.Global ? "global" : "rule",
            ConnectionMode = ConnectionModes.ToStorage(SelectedConnection)
        };
    }

    // 打开日志文件夹。必须先确保目录存在：文件可能还没被创建（账号没打开日志、或者还一次都没写过）
    // ——那就打开个空目录，别报错。
    private void OpenLogFolder()
    {
        // Without permission and without an existing file there is nothing to show, so only a
        // notice appears.
        var log = DiagnosticLog.Current;
        var hasFile = File.Exists(log.Path);
        if (!log.Enabled && !hasFile)
        {
            ShowNotice("面板还没有给这个账号打开日志文件，现在没有日志。请联系站长开通。");
            return;
        }
        try
        {
            if (log.Enabled) Directory.CreateDirectory(log.Directory);
            // With a file, Explorer opens its folder with the file selected; otherwise it opens
            // the log folder, which is created first when logging is enabled.
            var args = hasFile ? $"/select,\"{log.Path}\"" : $"\"{log.Directory}\"";
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = args, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.Log("打开日志文件夹失败：" + ex.Message);
            ShowNotice("打开日志文件夹失败：" + ex.Message + "。可以点「复制日志路径」，粘贴到资源管理器的地址栏里打开。");
        }
    }

    /// <summary>
    /// The button label doubles as feedback, so no notice box is needed inside the settings dialog.
    /// </summary>
    private void CopyLogPath(Button button)
    {
        var path = DiagnosticLog.Current.Path;
        try
        {
            Clipboard.SetText(path);
            button.Content = "已复制";
        }
        catch (Exception ex)
        {
            App.Log("复制日志路径失败：" + ex.Message);
            button.Content = "复制失败";
        }
    }

    /// <summary>
    /// Keeps the tray icon in line with the close behaviour: tray mode ensures an icon exists, exit
    /// mode removes it if one was created.
    /// </summary>
    private void SyncTrayIconWithSettings()
    {
        if (_settings.CloseBehavior == CloseBehavior.Tray)
        {
            EnsureTrayIcon();
            return;
        }
        if (_trayReady)
        {
            _tray.Dispose();
            _trayReady = false;
        }
    }

    private static TextBlock SectionLabel(string text, double topMargin = 0)
        => new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, topMargin, 0, 0) };

    private TextBlock HintLabel(string text)
        => new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            Foreground = (Brush)FindResource("MutedBrush"),
            Margin = new Thickness(0, 6, 0, 0)
        };

    // ------------------------------------------------------------------
    // 登录 / 账号
    // ------------------------------------------------------------------
    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        // Ignored while busy or before the panel exists; empty email or password is rejected
        // before any network call.
        if (_panel == null || _busy) return;
        var email = EmailInput.Text.Trim();
        var password = PasswordInput.Password;
        if (email.Length == 0 || password.Length == 0)
        {
            ShowError("请填写邮箱与密码。");
            return;
        }
        await LoginCoreAsync(email, password);
    }

    /// <summary>
    /// Shared by manual login and auto-login; errors are shown by RunBusyAsync instead of thrown,
    /// so callers detect failure through _panel.IsAuthenticated.
    /// </summary>
    private async Task LoginCoreAsync(string email, string password)
    {
        if (_panel == null) return;
        await RunBusyAsync(async () =>
        {
            var sw = Stopwatch.StartNew();
            var last = 0L;
            // A local helper that logs the total time and the time since the last mark; passing
            // the stopwatch and running total by ref lets it update the caller's variables.
            static void Mark(string step, ref Stopwatch sw, ref long last)
            {
                App.Log($"登录耗时：{step} 累计 {sw.ElapsedMilliseconds}ms（本步 {sw.ElapsedMilliseconds - last}ms）");
                last = sw.ElapsedMilliseconds;
            }
            await RegisterDeviceAsync();
            Mark("设备注册", ref sw, ref last);
            var login = await _panel.LoginAsync(email, password, _device.DeviceId);
            Mark("登录接口", ref sw, ref last);
            _deviceStatus = login.Device?.Status ?? _deviceStatus;
            ApplyLogAuthorization(login.Account?.LogPersist, "登录响应");
            // Credentials are stored only after the panel accepted them, and the password box is
            // cleared right after.
            PersistCredentials(email, password);
            PasswordInput.Clear();
            await RefreshAccountAsync(silent: false);
            Mark("账号信息", ref sw, ref last);
            ShowMainPanel();
            Mark("界面就绪", ref sw, ref last);
            // Any pending error report is sent in the background once authenticated; its failure
            // leaves the local copy for the next try.
            _ = TryUploadErrorReportAsync();
            App.Log($"登录耗时汇总：设备注册+登录接口+账号信息+界面就绪 共 {sw.ElapsedMilliseconds}ms");
        }, "登录中…");
    }

    // 只有面板明确给了 logPersist 时才应用。
    // 绝不能因为旧面板没返回 logPersist 就关掉落盘。
    private void ApplyLogAuthorization(bool? logPersist, string source)
    {
        // Reading Enabled before and after the apply lets the log mention only real changes.
        var wasEnabled = DiagnosticLog.Current.Enabled;
        var applied = LogAuthorization.Apply(DiagnosticLog.Current, logPersist,
            $"{source} logPersist={logPersist}");
        var isEnabled = DiagnosticLog.Current.Enabled;
        if (!applied)
        {
            // 每次刷新账号都会走到这里，同一面板的问题只报一次，否则日志里会被它刷屏。
            if (!_logPersistMissingNoted)
            {
                _logPersistMissingNoted = true;
                App.Log($"日志落盘授权：{source} 里没有 logPersist（老服务端），保持原状（当前落盘={isEnabled}）");
            }
            return;
        }
        if (wasEnabled != isEnabled)
            App.Log($"日志落盘授权已更新：{source} logPersist={logPersist} → 落盘={isEnabled}");

    }

    // 面板请求上传日志时，刷新会带 logUploadRequested=true；没开落盘时直接跳过。
    private Task MaybeUploadLogAsync(bool? uploadRequested)
    {
        // LogUploadPolicy decides from the request flag, logging permission and time since the
        // last upload; a request while logging is off is only logged.
        var requested = uploadRequested == true;
        var enabled = DiagnosticLog.Current.Enabled;
        var now = DateTimeOffset.Now;
        if (!LogUploadPolicy.ShouldUpload(requested, enabled, _lastLogUploadAt, now))
        {
            if (requested && !enabled)
                App.Log("面板请求上传日志，但本机当前没有在被授权记录日志（logPersist=false），跳过上传");
            return Task.CompletedTask;
        }
        // The time is recorded before the upload starts, so refreshes that arrive while it runs
        // are judged against this upload.
        _lastLogUploadAt = now;
        return UploadLogNowAsync();
    }

    private async Task UploadLogNowAsync()
    {
        try
        {
            // The panel reference is copied once so a concurrent change of the field cannot affect
            // this upload.
            var panel = _panel;
            if (panel == null) return;
            // Only the last 65536 units of the log are sent; an empty or blank tail skips the
            // upload.
            var content = DiagnosticLog.Current.ReadTail(65536);
            if (string.IsNullOrWhiteSpace(content))
            {
                App.Log("面板请求上传日志，但本机日志为空，未上传");
                return;
            }
            var result = await panel.UploadLogAsync(content);
            App.Log($"日志已上传到面板：{content.Length} 字符 → 服务端存 {result.SizeBytes} 字节");
        }
        catch (Exception ex)
        {
            App.Log("日志上传失败（不影响使用，站长可稍后再点一次）：" + ex.Message);
        }
    }

    /// <summary>
    /// Loads site meta and applies it: register and purchase links, email-code settings, delay test
    /// settings, speed ranking, download URL, window title, announcement, feature switches and the
    /// update check. A failure is logged and leaves the defaults in place.
    /// </summary>
    private async Task LoadMetaAsync()
    {
        if (_panel == null) return;
        try
        {
            var meta = await _panel.GetMetaAsync();
            _registerUrl = meta.RegisterUrl ?? string.Empty;
            _contactQq = meta.QqNumber ?? string.Empty;
            _contactQqGroup = meta.QqGroup ?? string.Empty;
            _purchaseHint = meta.PurchaseHint ?? string.Empty;
            _purchaseUrl = PurchaseRouting.Resolve(meta.PurchaseUrl, meta.Contact?.PurchaseUrl) ?? string.Empty;
            _emailCode = EmailCodeSettings.FromMeta(meta);
            UpdateEmailCodeUi();
            App.Log($"验证码登录 enabled={_emailCode.Enabled} " +
                    $"resend={_emailCode.ResendSeconds}s length={_emailCode.CodeLength}");

            // 延迟检测 URL/超时由面板下发，面板没配才用默认值。
            var testUrl = (meta.DelayTestUrl ?? string.Empty).Trim();
            if (testUrl.Length > 0) _delayTestUrl = testUrl;
            if (meta.DelayTestTimeoutMs > 0) _delayTimeoutMs = meta.DelayTestTimeoutMs;

            // 速率榜：面板下发的实测档位，供自动选择参考。
            _speedRank = SpeedRank.FromMeta(meta.SpeedRank,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (_speedRank.Available)
                App.Log($"速率榜已加载：档位={_speedRank.Slot} 节点={_speedRank.Nodes.Count} " +
                        $"上限={_speedRank.CeilingMbps}Mbps 榜首={_speedRank.Nodes[0]}");
            UpdateDelayControls();

            // The Windows-specific download link wins; the general download link is used only when
            // it is empty.
            _downloadUrl = (meta.WindowsDownloadUrl ?? string.Empty).Trim();
            if (_downloadUrl.Length == 0) _downloadUrl = (meta.DownloadUrl ?? string.Empty).Trim();

            // Title fallback: the client title, then the site name, then a fixed default; the same
            // text goes to the header and to the window caption.
            var clientTitle = (meta.ClientTitle ?? string.Empty).Trim();
            if (clientTitle.Length == 0) clientTitle = (meta.SiteName ?? string.Empty).Trim();
            if (clientTitle.Length == 0) clientTitle = "Clash 客户端";
            AppTitleText.Text = clientTitle;
            Title = clientTitle;

            var announcement = !string.IsNullOrWhiteSpace(meta.Announcement)
                ? meta.Announcement!
                : meta.SecurityNotice; // 兼容早期面板：它叫 securityNotice

            if (string.IsNullOrWhiteSpace(announcement))
            {
                AnnouncementCard.Visibility = Visibility.Collapsed;
            }
            else
            {
                MarkdownRenderer.Render(SecurityNoticeText, announcement);
                AnnouncementCard.Visibility = Visibility.Visible;
            }

            var features = meta.Features;
            _siteFeatures = features;
            // Feature switches disable controls here and are kept in _siteFeatures so
            // SetButtonsEnabled does not re-enable them later.
            if (features != null)
            {
                NodeCombo.IsEnabled = features.NodeSelection;
                RefreshNodesButton.IsEnabled = features.NodeSelection;
                ModeRuleRadio.IsEnabled = features.ModeSelection;
                ModeGlobalRadio.IsEnabled = features.ModeSelection;
                if (!features.NodeSelection)
                {
                    SelectionHint.Text = "本站未开启自选节点";
                }
            }

            if (_purchaseHint.Length > 0)
            {
                PurchaseHintText.Text = _purchaseHint;
                PurchaseHintText.Visibility = Visibility.Visible;
            }

            // A mandatory update opens its modal dialog inside this call; the result is stored so
            // the forced popup stands down for this run.
            var blockedByUpdate = CheckForUpdate(meta);
            _pendingPopupMeta = meta;
            _pendingPopupBlockedByUpdate = blockedByUpdate;

            App.Log($"meta 已加载 registerUrl={_registerUrl.Length > 0} qq={_contactQq.Length > 0} group={_contactQqGroup.Length > 0} " +
                    $"latest={meta.LatestVersion} forceUpdate={meta.ForceUpdate}");
        }
        catch (Exception ex)
        {
            App.Log("拉取 meta 失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Returns true only when the update is mandatory; an optional update shows the banner, and no
    /// update hides it.
    /// </summary>
    private bool CheckForUpdate(MetaData meta)
    {
        var decision = VersionCheck.Evaluate(
            BuildInfo.Version,
            meta.LatestVersion,
            meta.MinClient,
            meta.ForceUpdate,
            _downloadUrl,
            meta.ReleaseNotes);
        App.Log($"版本检测: 本机={BuildInfo.Version} 最新={decision.LatestVersion} " +
                $"可更新={decision.UpdateAvailable} 必须更新={decision.MustUpdate}");

        if (!decision.UpdateAvailable)
        {
            UpdateBar.Visibility = Visibility.Collapsed;
            return false;
        }

        if (decision.MustUpdate)
        {
            ShowMandatoryUpdateDialog(decision);
            return true;
        }

        UpdateBarText.Text = $"有新版本 {decision.LatestVersion}（当前 {BuildInfo.Version}）";
        UpdateBarNote.Text = string.IsNullOrWhiteSpace(decision.Notes) ? string.Empty : " · " + FirstLine(decision.Notes);
        UpdateBarButton.Visibility = decision.DownloadUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateBar.Visibility = Visibility.Visible;
        return false;
    }

    // 强制弹窗必须让路给更新。
    private void ShowPendingForcePopup()
    {
        // The meta is taken and cleared so the popup is considered only once per startup.
        var meta = _pendingPopupMeta;
        if (meta == null) return;
        _pendingPopupMeta = null;
        var blocked = _pendingPopupBlockedByUpdate;
        // 放到空闲时再弹：此刻还处在启动流程里，现在弹出来会卡住加载界面。
        _ = Dispatcher.InvokeAsync(() => MaybeShowForcePopup(meta, blocked), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Persisted popup rules decide by payload and current version; the details of a rejected
    /// active popup are logged to explain why it did not show.
    /// </summary>
    private void MaybeShowForcePopup(MetaData meta, bool blockedByUpdate)
    {
        if (_forcePopupShown) return;
        // 更新弹窗优先，本次不弹强制弹窗。
        if (blockedByUpdate)
        {
            App.Log("强制弹窗：需要强制更新，本次让路不弹");
            return;
        }
        var payload = meta.Popup;
        if (!_popupState.ShouldShow(payload, BuildInfo.Version))
        {
            if (payload != null)
                App.Log($"强制弹窗：本次不弹 active={payload.Active} mode={payload.ShowMode} " +
                        $"id={payload.Id} 弹过={_popupState.ShownEver} 上次版本={_popupState.LastVersion} " +
                        $"上次id={_popupState.LastId}");
            return;
        }
        // 先落盘再弹：用户若直接杀进程，也不该下次启动又弹一遍。
        _popupState.Remember(payload, BuildInfo.Version);
        _popupState.ApplyTo(_settings);
        SaveSettings();
        _forcePopupShown = true;

        // Markdown body is preferred, and HTML is used when the Markdown is blank.
        var body = !string.IsNullOrWhiteSpace(payload!.Markdown) ? payload.Markdown : payload.Html;
        try
        {
            var window = new ForcePopupWindow(payload.Title, body, payload.CloseDelaySeconds)
            {
                Owner = this
            };
            window.ShowDialog();
            App.Log($"强制弹窗：已展示并关闭 mode={payload.ShowMode} delay={payload.CloseDelaySeconds}");
        }
        catch (Exception ex)
        {
            App.Log("强制弹窗：展示失败 " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first non-blank line with leading heading marks removed, cut to 60 characters
    /// plus an ellipsis. For example, "## Fixes\nmore" gives "Fixes".
    /// </summary>
    private static string FirstLine(string markdown)
    {
        foreach (var line in markdown.Split('\n'))
        {
            var trimmed = line.Trim().TrimStart('#').Trim();
            if (trimmed.Length > 0) return trimmed.Length > 60 ? trimmed[..60] + "…" : trimmed;
        }
        return string.Empty;
    }

    private async void OnUpdateBarClick(object sender, RoutedEventArgs e)
    {
        await RunUpdateFlowAsync(line => UpdateBarText.Text = line);
    }

    /// <summary>
    /// A download URL that is not a direct installer opens in the browser. Otherwise the user
    /// confirms, and _updating blocks a second run until the flow ends.
    /// </summary>
    private async Task RunUpdateFlowAsync(Action<string> report)
    {
        if (_downloadUrl.Length == 0)
        {
            ShowError("还没有可用的下载地址，请联系客服获取新版客户端。");
            return;
        }

        if (!InstallerUpdater.IsDirectInstallerUrl(_downloadUrl))
        {
            OpenDownloadPage();
            return;
        }

        if (_updating) return;

        var confirm = MessageBox.Show(
            this,
            "接下来会下载新版本并自动安装，然后重新打开客户端。\n\n" +
            "安装过程中 Windows 会弹出权限确认窗口（UAC），请点「是」。\n" +
            "如果你关掉了那个窗口，更新会中断，你需要手动重新打开客户端。\n\n" +
            "现在开始？",
            "更新客户端",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        _updating = true;
        try
        {
            // 失败会把原因通过 report 送回正在显示更新条的 UI。
            var failure = await RunSelfUpdateAsync(report);
            if (failure != null) report(failure);
        }
        finally
        {
            _updating = false;
        }
    }

    // 返回 null 表示「已交给安装包、客户端即将退出」；返回文本表示失败原因，需要显示给用户。
    private async Task<string?> RunSelfUpdateAsync(Action<string> report)
    {
        report("正在下载更新…");
        var progress = new Progress<double>(value =>
        {
            report($"正在下载更新 {value * 100:0}%");
        });

        string path;
        try
        {
            path = await InstallerUpdater.DownloadAsync(_downloadUrl, progress);
        }
        catch (Exception ex)
        {
            App.Log("一键更新：下载失败 " + ex);
            return "下载更新失败：" + ex.Message + "\n\n可以稍后再试，或联系客服获取新版。";
        }

        report("下载完成，正在安装…");
        try
        {
            InstallerUpdater.LaunchInstallerAndExit(path);
        }
        catch (Exception ex)
        {
            App.Log("一键更新：启动安装程序失败 " + ex);
            return "无法启动安装程序：" + ex.Message + "\n\n安装包已经下载到：\n" + path;
        }

        App.Log("一键更新：交给安装包，客户端退出");
        _reallyExit = true;
        Application.Current.Shutdown();
        return null;
    }

    private void OpenDownloadPage()
    {
        if (_downloadUrl.Length == 0)
        {
            ShowError("还没有可用的下载地址，请联系客服获取新版客户端。");
            return;
        }
        if (!TryOpenBrowser(_downloadUrl, out var reason))
        {
            ShowError("无法打开浏览器：" + reason + "。请手动访问：" + _downloadUrl);
        }
    }

    /// <summary>
    /// Modal dialog for a mandatory update: closing it or pressing exit shuts the app down, except
    /// while an update is running, when closing is refused.
    /// </summary>
    private void ShowMandatoryUpdateDialog(VersionCheck.Decision decision)
    {
        var dialog = new Window
        {
            Title = "需要更新",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "客户端需要更新后才能继续使用",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = "当前版本 " + BuildInfo.Version + (decision.LatestVersion.Length > 0 ? "，最新版本 " + decision.LatestVersion : string.Empty),
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = (Brush)FindResource("MutedBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        if (decision.Notes.Length > 0)
        {
            var notesText = new TextBlock
            {
                Margin = new Thickness(0, 12, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 200
            };
            MarkdownRenderer.Render(notesText, decision.Notes);
            panel.Children.Add(notesText);
        }
        if (decision.DownloadUrl.Length == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "还没有可用的下载地址，请联系客服获取新版客户端。",
                Margin = new Thickness(0, 12, 0, 0),
                Foreground = (Brush)FindResource("DangerBrush"),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // 这个弹窗没有顶部的更新条，一键更新的进度和失败原因只能直接写在这里。
        var statusText = new TextBlock
        {
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = (Brush)FindResource("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        panel.Children.Add(statusText);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        if (decision.DownloadUrl.Length > 0)
        {
            // The status line in this dialog takes the place of the update banner for progress and
            // failure text.
            Action<string> report = line =>
            {
                statusText.Text = line;
            };
            var download = new Button { Content = "去下载", MinWidth = 90 };
            download.Click += async (_, _) =>
            {
                if (!InstallerUpdater.IsDirectInstallerUrl(decision.DownloadUrl))
                {
                    if (TryOpenBrowser(decision.DownloadUrl, out var reason))
                    {
                        App.Log("已打开下载页: " + decision.DownloadUrl);
                    }
                    else
                    {
                        MessageBox.Show(
                            "无法打开浏览器：" + reason + "\n\n请手动访问：\n" + decision.DownloadUrl,
                            "打开失败",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    return;
                }

                if (_updating) return;
                _updating = true;
                download.IsEnabled = false;
                statusText.Visibility = Visibility.Visible;
                try
                {
                    // On failure the button and flag are restored so the user can retry; on
                    // success the app is already shutting down.
                    var failure = await RunSelfUpdateAsync(report);
                    if (failure != null)
                    {
                        statusText.Text = failure;
                        download.IsEnabled = true;
                        _updating = false;
                    }
                }
                catch (Exception ex)
                {
                    App.Log("一键更新：弹窗里的更新流程异常 " + ex);
                    statusText.Text = "更新失败：" + ex.Message;
                    download.IsEnabled = true;
                    _updating = false;
                }
            };
            buttons.Children.Add(download);
        }
        var exit = new Button { Content = "退出", MinWidth = 90, Margin = new Thickness(10, 0, 0, 0), Style = (Style)FindResource("GhostButton") };
        exit.Click += (_, _) => Application.Current.Shutdown();
        buttons.Children.Add(exit);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.Closing += (_, args) =>
        {
            // 更新进行中不让关窗：否则安装程序会在文件被占用时失败，
            // 而客户端已经不在了，没有任何地方能把失败告诉用户。
            if (_updating)
            {
                args.Cancel = true;
                return;
            }
            App.Log("强制更新：用户关闭了弹窗，退出程序");
            Application.Current.Shutdown();
        };
        App.Log("强制更新：拦住用户 当前=" + BuildInfo.Version + " 最新=" + decision.LatestVersion);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Sends queued startup errors once logged in; the local copy is cleared only when the panel
    /// accepts it, so a rejection or a network error keeps it for next time.
    /// </summary>
    private async Task TryUploadErrorReportAsync()
    {
        if (_panel == null || !_panel.IsAuthenticated || !_errorLog.HasPending()) return;
        try
        {
            var text = _errorLog.TakePending();
            if (text.Length == 0) return;
            var result = await _panel.ReportErrorAsync(text, "startup", AppVersion());
            if (result.Accepted)
            {
                _errorLog.Clear();
                App.Log("错误日志已上报并清除本地副本");
            }
        }
        catch (Exception ex)
        {
            App.Log("错误日志上报失败（保留本地，下次重试）：" + ex.Message);
        }
    }

    private async void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        // Disconnects before logging out so the proxy and kernel are gone before the session ends;
        // it then clears the saved password and auto-login and returns to the login pane.
        await RunBusyAsync(async () =>
        {
            await DisconnectAsync();
            if (_panel != null) await _panel.LogoutAsync();
            DiagnosticLog.Current.SetAuthorized(false, "用户退出登录");
            _account = null;
            _selectedPlanId = string.Empty;
            _refreshTimer.Stop();
            // 退出登录 = 离开自己的机器，记住的密码也一起清。
            _settings.ProtectedPassword = string.Empty;
            _settings.AutoLogin = false;
            AutoLoginCheck.IsChecked = false;
            SaveSettings();
            UpdateRememberHint();
            MainPanel.Visibility = Visibility.Collapsed;
            AuthCard.Visibility = Visibility.Visible;
            LogoutButton.Visibility = Visibility.Collapsed;
            OnTabLoginClick(sender, e);
        }, "退出中…");
    }

    // ------------------------------------------------------------------
    // 连接控制
    // ------------------------------------------------------------------
    private async void OnConnectToggleClick(object sender, RoutedEventArgs e)
    {
        // _busy 时必须拦截：否则会把开关状态改坏（比如连接中被点一下变成「断开中」）。
        if (_busy)
        {
            App.Log("连接开关：当前正忙，忽略这次点击");
            ConnectToggle.IsChecked = _connected;
            return;
        }
        if (ConnectToggle.IsChecked == true)
        {
            await RunConnectAsync();
        }
        else
        {
            await RunBusyAsync(DisconnectAsync, "断开中…");
        }
    }

    /// <summary>
    /// Cancels any scheduled queue retry first, so a manual connect replaces it instead of racing
    /// it.
    /// </summary>
    private async Task RunConnectAsync()
    {
        CancelQueueRetry();
        _connecting = true;
        UpdateConnectVisual();
        try
        {
            await RunBusyAsync(ConnectCoreAsync, "连接中…");
        }
        finally
        {
            // 连接失败时开关回到未连接；排队等重试时保持打开，关掉它就是取消排队。
            ConnectToggle.IsChecked = _connected || _queueRetryCts != null;
            _connecting = false;
            UpdateConnectVisual();
        }
    }

    // 只在连接阶段拉一次，产出一份独立的 yaml。内核一旦在运行，节点集合就冻结了：
    // 之后改订阅不会影响已连接的内核，也不会触发重连。
    // 任一源失败都不拖垮连接——失败的源沿用上次缓存，只有 0 个节点时才回退纯面板。
    private async Task<string> MergeExternalSubscriptionsAsync(string panelYaml)
    {
        // Returns the panel YAML unchanged when the services are missing or no enabled non-panel
        // subscription exists.
        if (_subscriptionService == null || _subscriptionStore == null) return panelYaml;
        var external = _subscriptionStore.ListEnabled().Where(e => !e.IsPanel).ToList();
        if (external.Count == 0) return panelYaml;

        var all = new List<SubscriptionNode>();
        foreach (var entry in external)
        {
            try
            {
                // An exception for one source is logged and that source adds no nodes; a failed
                // fetch uses that source's cache and still records the attempt in the store.
                var result = await _subscriptionService.FetchAsync(entry);
                if (result.Success)
                {
                    all.AddRange(result.Nodes);
                    _subscriptionStore.ReportFetch(entry.Id, result.NodeCount);
                    App.Log($"外源订阅 {entry.Name}: 解析到 {result.NodeCount} 个节点（{result.Format}）");
                }
                else
                {
                    var cached = _subscriptionService.LoadCache(entry.Id);
                    all.AddRange(cached);
                    _subscriptionStore.ReportFetch(entry.Id, cached.Count, result.Error);
                    App.Log($"外源订阅 {entry.Name} 拉取失败：{result.Error}，使用缓存 {cached.Count} 个节点");
                }
            }
            catch (Exception ex)
            {
                App.Log($"外源订阅 {entry.Name} 异常：{ex.Message}");
            }
        }

        if (all.Count == 0) return panelYaml;
        // Merged nodes get a marker suffix on their names; MergeIntoConfig reports how many were
        // actually added out of the candidates.
        var merged = SubscriptionService.MergeIntoConfig(panelYaml, all, " ·外源");
        App.Log($"外源订阅：并入 {merged.Added} 个节点（总候选 {all.Count}）");
        return merged.Yaml;
    }

    private async Task ConnectAsync()
    {
        await RunConnectAsync();
    }

    // 在线人数已满：不是错误，是正常的容量控制。别让用户以为程序坏了——
    // 面板会给出等待时间，到点自动重试，不需要用户手动再点。
    private void HandleQueueFull(PanelException ex)
    {
        // Builds the queue message from the panel's numbers, for example position 3, 10 waiting
        // and a 30-second retry, then schedules a single retry that replaces any earlier one.
        var position = ex.QueuePosition;
        var waiting = ex.QueueSize;
        var retrySeconds = ex.RetryAfterSeconds;
        var message = position > 0
            ? $"在线人数已满，你排在第 {position} 位{(waiting > 0 ? $"（共 {waiting} 台设备在等）" : string.Empty)}，{retrySeconds} 秒后自动重试"
            : $"在线人数已满，{retrySeconds} 秒后自动重试";
        App.Log($"连接: 排队中 position={position} waiting={waiting} retry={retrySeconds}s");
        ShowNotice(message);
        CancelQueueRetry();
        var cts = new CancellationTokenSource();
        _queueRetryCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancelling the token during the delay throws TaskCanceledException, which the
                // catch treats as the user having given up waiting.
                await Task.Delay(TimeSpan.FromSeconds(retrySeconds), cts.Token);
                if (cts.IsCancellationRequested) return;
                await Dispatcher.InvokeAsync(() => RunConnectAsync());
            }
            catch (TaskCanceledException)
            {
                // 用户自己断开了——不该再冒出来一次连接。
            }
        });
    }

    /// <summary>
    /// The field is cleared before cancelling so that code running during cancellation already sees
    /// no pending retry.
    /// </summary>
    private void CancelQueueRetry()
    {
        var previous = _queueRetryCts;
        _queueRetryCts = null;
        previous?.Cancel();
        previous?.Dispose();
    }

    /// <summary>
    /// Full connect path. It checks login, device status, account and plan, fetches and decrypts
    /// the config, verifies the hash, applies plugin changes, starts the kernel and then sets the
    /// system proxy. Errors are thrown for RunBusyAsync to show, except a full queue, which returns
    /// quietly.
    /// </summary>
    private async Task ConnectCoreAsync()
    {
        if (_panel == null || !_panel.IsAuthenticated)
        {
            throw new InvalidOperationException("请先登录。");
        }
        if (_deviceStatus != "active")
        {
            throw new InvalidOperationException("设备还没有激活，请重新登录后再试。");
        }
        // An account missing at this point is refreshed once before giving up.
        if (_account == null)
        {
            App.Log("连接前发现账号信息为空，先补一次刷新");
            await RefreshAccountAsync(silent: true);
        }
        if (_account == null)
        {
            throw new InvalidOperationException("账号信息加载失败，请检查网络后重试（或重新登录）。");
        }
        var plan = ResolveSelectedPlan();
        if (plan == null)
        {
            throw new InvalidOperationException("还没有可用的套餐，请先购买套餐。");
        }
        if (!plan.CanConnect)
        {
            throw new InvalidOperationException(DescribeDeny(plan.DenyReason));
        }
        App.Log("连接: 套餐 id=" + plan.Id + " 标题=" + plan.Title);

        var proxyNode = CurrentSelectedNode();
        var proxyMode = _settings.Mode == ProxyMode.Global ? "global" : "rule";
        // A fresh 24-byte nonce, 48 hex characters, is sent with each config fetch.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        ConfigEnvelope envelope;
        // 在线人数已满时交给排队逻辑，到点自动重试。
        try
        {
            envelope = await _panel.FetchConfigAsync(
                _device.DeviceId, plan.Id, nonce, proxyNode, proxyMode);
        }
        catch (PanelException queueEx) when (queueEx.Code == QueueFullCode)
        {
            HandleQueueFull(queueEx);
            return;
        }
        App.Log($"连接: 已取到密文 {envelope.Ciphertext.Length} 字符, 节点数={envelope.NodeCount}, " +
                $"节点={(envelope.AppliedNode == "" ? "(默认)" : envelope.AppliedNode)}, 模式={envelope.AppliedMode}");
        // 面板端的选择可能被套餐校正过（套餐没有节点自选权限 → 强制走推荐），
        // 客户端界面必须反映「实际生效的」值，否则界面和客户端真实行为对不上。
        SyncSelectionFromServer(envelope);

        string yaml;
        try
        {
            // A CryptographicException from the envelope check aborts the connect with a message
            // instead of using unverified content.
            yaml = _device.DecryptEnvelope(
                envelope.EphPub, envelope.Iv, envelope.Tag, envelope.Ciphertext, envelope.Info);
        }
        catch (CryptographicException ex)
        {
            App.Log("连接: 解密失败 " + ex.Message);
            throw new InvalidOperationException("配置解密失败：内容校验不通过（可能被篡改），已中止连接。");
        }

        // 校验明文哈希：确认解出来的确实是订阅内容而不是别的。
        // ConfigHash 为空时静默跳过，保证旧面板（未下发 configHash）的兼容性。
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(yaml))).ToLowerInvariant();
        if (envelope.ConfigHash.Length > 0
            && !string.Equals(digest, envelope.ConfigHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("配置校验失败，已中止连接。");
        }

        // The transformer pipeline includes the built-in external-subscription merge; an exception
        // here aborts the connect, unlike the node and rule merges below.
        yaml = await _plugins.TransformConfigAsync(yaml);

        // 插件节点在连接时合并，和外源订阅走同一条路。
        try
        {
            var externalNodes = await _plugins.GetExternalNodesAsync();
            if (externalNodes.Count > 0)
            {
                var nodes = externalNodes.Select(ToSubscriptionNode).ToList();
                var merged = SubscriptionService.MergeIntoConfig(yaml, nodes, " ·外源");
                yaml = merged.Yaml;
                App.Log($"插件节点：并入 {merged.Added} 个（{string.Join(", ", merged.AddedNames)}）");
            }
        }
        catch (Exception ex) { App.Log("插件节点合并失败：" + ex.Message); }

        try
        {
            var rules = await _plugins.GetExternalRulesAsync(string.Empty);
            if (rules.Count > 0)
            {
                yaml = PluginRuleInjector.Inject(yaml, rules);
                App.Log($"插件规则：插入 {rules.Count} 条");
            }
        }
        catch (Exception ex) { App.Log("插件规则插入失败：" + ex.Message); }

        // The node count is taken after all merges, so it includes plugin and external nodes.
        var nodeCount = ConfigEngine.CountRealNodes(yaml);
        App.Log($"连接: 解密成功 {yaml.Length} 字节, 真实节点 {nodeCount} 个");
        DumpConnectConfigForDiagnostics(yaml);
        // 路由规则库在首次连接前复制好——内核需要它，缺了就会卡住或下载。
        if (!_mihomo.GeoDataReady)
        {
            App.Log("连接: 缺少路由规则库，内核将尝试联网下载，可能较慢或失败");
            ShowNotice("正在准备路由规则库，可能需要十几秒，请稍候…");
        }
        await _plugins.RunHookAsync(PluginHookEvent.ConnectBefore);

        // The planner combines the chosen connection mode with bridge availability and may return
        // a warning, such as falling back from TUN, which is shown as a notice.
        var proxyPlan = ConnectionPlanner.Resolve(SelectedConnection, TunChannelAvailable());
        if (proxyPlan.Warning != null) ShowNotice(proxyPlan.Warning);

        // The finally block wipes the plaintext config whether or not the kernel started, so a
        // failed start never leaves it in the runtime folder.
        try
        {
            _configEngine.Materialize(yaml, ProxyPort, ControllerPort, _mihomo.Secret, null, proxyPlan.UseTun);
            if (_keepConfigForDiagnosis)
            {
                var dbg = Path.Combine(_dataDirectory, "debug-last-config.yaml");
                File.WriteAllText(dbg, yaml, new UTF8Encoding(false));
                App.Log("连接: [排障] 已保留明文配置 " + dbg);
            }
            MihomoStartInfo startInfo;
            if (proxyPlan.UseTun)
            {
                startInfo = await StartTunKernelAsync();
                _tunKernelActive = true;
            }
            else
            {
                startInfo = await _mihomo.StartFromConfigAsync(_configEngine.ConfigText);
            }
            App.Log("连接: 内核已启动 " + startInfo.Version);
            // The previous meter is disposed before a new one is created against the freshly
            // started kernel.
            _trafficMeter?.Dispose();
            _trafficMeter = new TrafficMeter(ControllerPort, _mihomo.Secret);
        }
        finally
        {
            _configEngine.Cleanup();
            App.Log("连接: 明文配置已擦除");
        }

        // The system proxy is switched on only after the kernel has started, so the system is
        // never pointed at a port with nothing behind it.
        if (proxyPlan.UseSystemProxy)
        {
            SystemProxy.Enable("127.0.0.1", ProxyPort);
            _proxyWasEnabledByUs = true;
        }
        else
        {
            App.Log("连接: 本次不改系统代理（" + ConnectionModes.Title(SelectedConnection) + "）");
        }
        _connected = true;
        // The plan used for this connection becomes the selected plan.
        _selectedPlanId = plan.Id;
        NodeCount.Text = nodeCount.ToString();
        ConnectToggle.IsChecked = true;
        UpdateConnectVisual();
        await _plugins.RunHookAsync(PluginHookEvent.ConnectAfter);
        // The group latency check and the notification run in the background after the state is
        // committed.
        _ = RefreshLatencyAsync();
        NotifyInBackground("已连接", "当前节点：" + DescribeNode(_autoSelectedNode));
    }

    // 内核进程意外退出：界面不能卡在「已连接」，否则代理静默失效，用户还以为一切正常。
    private async Task HandleKernelCrashAsync()
    {
        _connected = false;
        if (_shuttingDown)
        {
            // 用户正在退出：内核随之结束属于预期事件，这里只确保系统代理被撤掉。
            // 不做任何对外请求，不弹错误框，不写「意外断开」——否则会盖掉真正的退出原因。
            if (_proxyWasEnabledByUs)
            {
                try { SystemProxy.Disable(); } catch { }
                _proxyWasEnabledByUs = false;
            }
            return;
        }
        // Outside shutdown, the proxy is removed first, then the TUN kernel and the local kernel
        // are stopped, the config is wiped, and the UI is reset to disconnected with an error.
        _lastHeartbeatAt = DateTimeOffset.MinValue;
        if (_proxyWasEnabledByUs)
        {
            try { SystemProxy.Disable(); }
            catch (Exception ex) { App.Log("内核崩溃后关闭系统代理失败：" + ex.Message); }
            _proxyWasEnabledByUs = false;
        }
        await StopTunKernelIfActiveAsync();
        await _mihomo.StopAsync();
        _configEngine.Cleanup();
        DisposeTrafficMeter();
        ConnectToggle.IsChecked = false;
        NodeCount.Text = "—";
        LatencyDetail.Text = "连接后显示";
        ClearDelayState();
        UpdateConnectVisual();
        ShowError("代理内核意外退出，已自动断开。请重新连接。若反复出现，请联系客服。");
    }

    /// <summary>
    /// Teardown order: remove the system proxy, stop the TUN kernel, stop the local kernel, then
    /// wipe the runtime config. It also clears any pending queue retry and resets the UI.
    /// </summary>
    private async Task DisconnectAsync()
    {
        // Captured before the flag is cleared, so the notice can say whether network settings were
        // restored.
        var hadSystemProxy = _proxyWasEnabledByUs;
        CancelQueueRetry();
        if (_proxyWasEnabledByUs)
        {
            try { SystemProxy.Disable(); }
            catch (Exception) { }
            _proxyWasEnabledByUs = false;
        }
        await StopTunKernelIfActiveAsync();
        // 内核必须先停，再清理 runtime 目录。
        await _mihomo.StopAsync();
        _configEngine.Cleanup();
        _connected = false;
        DisposeTrafficMeter();
        await _plugins.RunHookAsync(PluginHookEvent.Disconnect);
        _lastHeartbeatAt = DateTimeOffset.MinValue;
        ConnectToggle.IsChecked = false;
        NodeCount.Text = "—";
        LatencyDetail.Text = "连接后显示";
        ClearDelayState();
        UpdateConnectVisual();
        NotifyInBackground("已断开", hadSystemProxy ? "系统代理已恢复。" : "网络设置没有改动。");
    }

    /// <summary>
    /// Builds "title · expiry" followed by the expiry suffix; an empty title becomes a label with
    /// the plan id, and a missing expiry date becomes the no-expiry wording.
    /// </summary>
    private static string BuildPlanHeadline(PlanInfo plan)
    {
        var title = string.IsNullOrWhiteSpace(plan.Title)
            ? "套餐 " + plan.Id
            : plan.Title;

        var expires = plan.ExpiresAt is { Length: > 0 }
            ? FormatHeadlineDate(plan.ExpiresAt)
            : "长期有效";

        return title + " · " + expires + "到期";
    }

    /// <summary>
    /// Parsed dates are shown as local yyyy-MM-dd; text that does not parse is returned as is.
    /// </summary>
    private static string FormatHeadlineDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "—";
        if (!DateTime.TryParse(value, out var parsed)) return value;
        return parsed.ToLocalTime().ToString("yyyy-MM-dd");
    }
    
    /// <summary>
    /// Switching while connected needs confirmation and a disconnect; the node list is cleared
    /// because nodes belong to a plan and must be fetched again.
    /// </summary>
    private async Task SwitchPlanAsync(PlanInfo plan)
    {
        if (_busy) return;

        var wasConnected = _connected;
        if (wasConnected)
        {
            var confirm = MessageBox.Show(
                "当前连接使用的是另一条套餐。\n\n" +
                "切换到「" + BuildPlanHeadline(plan) + "」需要先断开连接，\n" +
                "切换完成后请重新点「连接」。\n\n继续吗？",
                "切换套餐",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;
        }

        await RunBusyAsync(async () =>
        {
            if (wasConnected) await DisconnectAsync();
            _selectedPlanId = plan.Id;
            _proxyNames = new List<string>();
            RenderNodeCombo();
            RenderAccount();
            ClearNotice();
            ShowNotice(wasConnected
                ? "已切换到「" + BuildPlanHeadline(plan) + "」。请点「连接」重新建立连接。"
                : "已选择「" + BuildPlanHeadline(plan) + "」。");
        }, "切换套餐…");
    }
    
    /// <summary>
    /// Fallback chain: the plan with the selected id, else the first plan that can connect, else
    /// the first plan. For example, with plans 1 (denied) and 2 (ok) and no selection, plan 2 is
    /// chosen.
    /// </summary>
    private PlanInfo? ResolveSelectedPlan()
    {
        var plans = _account?.Plans ?? new List<PlanInfo>();
        if (plans.Count == 0) return null;
        return plans.FirstOrDefault(p => p.Id == _selectedPlanId)
               ?? plans.FirstOrDefault(p => p.CanConnect)
               ?? plans[0];
    }

    // 延迟展示：mihomo 的组延迟测速。
    // 永远不伪造延迟数字：连接前一律显示「连接后显示」。
    private async Task RefreshLatencyAsync()
    {
        // Tests the group named for auto selection if the kernel has one, otherwise the first
        // group; failures are logged and keep the previous text.
        if (!_connected) return;
        try
        {
            var groups = await _mihomo.GetGroupNamesAsync();
            // 优先测「自动选择」组，没有就测第一个组。
            var target = groups.FirstOrDefault(g => g == "自动选择") ?? groups.FirstOrDefault();
            if (target == null)
            {
                LatencyDetail.Text = "没有可测速的代理组";
                return;
            }
            var delay = await _mihomo.TestDelayAsync(target);
            LatencyDetail.Text = delay.HasValue ? $"{delay} ms" : "测速失败";
        }
        catch (Exception ex)
        {
            App.Log("读取组延迟失败（不影响连接）：" + ex.Message);
        }
    }

    /// <summary>
    /// Three states are shown: connected, connecting and disconnected. The delay controls are
    /// refreshed too because they depend on the connection.
    /// </summary>
    private void UpdateConnectVisual()
    {
        // 三种状态必须区分：「连接中」时不能让人以为已经可以退出——退出会留下半个代理环境。
        ConnectTitle.Text = _connected ? "已连接" : _connecting ? "连接中，请勿退出" : "未连接";
        ConnectHint.Text = _connected
            ? "系统代理已开启，浏览器等程序会自动走代理"
            : _connecting
                ? "正在建立连接，请不要关闭程序或点断开"
                : "点击右侧开关开始使用";
        StatusDot.Fill = (Brush)FindResource(_connected ? "SuccessBrush" : "MutedBrush");
        UpdateDelayControls();
    }

    private void DisposeTrafficMeter()
    {
        _trafficMeter?.Dispose();
        _trafficMeter = null;
    }

    // 连接阶段每 5 秒读一次内核流量。失败静默：控制接口偶尔抖动不该影响连接本身。
    private async Task PollTrafficAsync()
    {
        // Returns early when disconnected or before a meter exists; single poll failures are
        // ignored.
        if (!_connected || _trafficMeter == null) return;
        try
        {
            await _trafficMeter.PollAsync();
        }
        catch (Exception)
        {
            // 单次取数失败不改界面；下一次轮询会重试。
        }
    }

    // 心跳：上报累计代理流量，频率低于流量轮询。
    private async Task SendHeartbeatIfDueAsync()
    {
        if (_panel == null) return;
        var now = DateTimeOffset.Now;
        // HeartbeatPolicy decides from connection, login and the last send time; the time is
        // recorded before sending, so a failed send waits until the policy says another is due.
        if (!HeartbeatPolicy.ShouldSend(_connected, _panel.IsAuthenticated, _lastHeartbeatAt, now))
            return;
        _lastHeartbeatAt = now;
        // Reports the meter's cumulative proxied bytes, or 0 without a meter.
        var proxied = _trafficMeter?.ProxiedBytes ?? 0L;
        try
        {
            await _panel.SendHeartbeatAsync(proxied);
        }
        catch (Exception)
        {
            // 心跳失败不中断连接；下一个周期会再发。
        }
    }

    /// <summary>
    /// Reloads the account and re-applies log permission, upload requests, device status and plan
    /// selection. An HTTP 401 logs the user out locally and disconnects; other errors are shown
    /// only when silent is false.
    /// </summary>
    private async Task RefreshAccountAsync(bool silent = false)
    {
        if (_panel == null || !_panel.IsAuthenticated) return;
        try
        {
            _account = await _panel.GetAccountAsync();
            ApplyLogAuthorization(_account.LogPersist, "账号响应");
            _ = MaybeUploadLogAsync(_account.LogUploadRequested);
            if (_account.Device != null)
            {
                _deviceStatus = _account.Device.Status;
            }
            var plans = _account.Plans;
            var previousPlanId = _selectedPlanId;          // 变更前记下来，下面要用它判断「是不是真的变了」
            // The previous plan counts as gone when nothing was selected or its id is missing from
            // the new list. For example, plan 5 selected and the list now holding 6 and 7 means
            // gone, and the first connectable of those is picked.
            var previousPlanGone = previousPlanId.Length == 0 || plans.All(p => p.Id != previousPlanId);
            if (plans.Count == 0)
            {
                _selectedPlanId = string.Empty;
            }
            else if (previousPlanGone)
            {
                _selectedPlanId = (plans.FirstOrDefault(p => p.CanConnect) ?? plans.FirstOrDefault())?.Id ?? string.Empty;
            }
            if (previousPlanGone || plans.Count == 0)
            {
                // Node names belong to the old plan, so the list is cleared, but only while
                // disconnected because a live kernel still uses them.
                if (!_connected && _proxyNames.Count > 0)
                {
                    _proxyNames = new List<string>();
                    RenderNodeCombo();
                }
            }
            // 原来选中的套餐不在新列表里，才算「套餐被更换」。
            if (previousPlanGone && previousPlanId.Length > 0 && !silent)
            {
                ShowNotice(plans.Count == 0
                    ? "当前账号还没有可用的套餐，请先购买套餐。"
                    : "原来的套餐已变更，已自动切换到「" + BuildPlanHeadline(ResolveSelectedPlan()!) + "」。");
            }
            RenderAccount();
        }
        catch (PanelException ex) when (ex.StatusCode == 401)
        {
            // The token is dropped and file logging revoked before disconnecting, so the rest of
            // the cleanup runs as logged out.
            _panel.ClearToken();
            DiagnosticLog.Current.SetAuthorized(false, "登录状态失效（HTTP 401）");
            _refreshTimer.Stop();
            await DisconnectAsync();
            MainPanel.Visibility = Visibility.Collapsed;
            AuthCard.Visibility = Visibility.Visible;
            LogoutButton.Visibility = Visibility.Collapsed;
            ShowError("登录状态已失效，请重新登录。");
        }
        catch (Exception ex)
        {
            if (!silent) ShowError(ex.Message);
        }
    }
    
    /// <summary>
    /// Hides the invite card when invites are off, missing or have no code; otherwise it shows the
    /// code, link, cleaned notice and invite count.
    /// </summary>
    private void RenderInvite(InviteInfo? invite)
    {
        if (invite == null || !invite.Enabled || invite.Code.Length == 0)
        {
            _inviteLink = string.Empty;
            InviteCard.Visibility = Visibility.Collapsed;
            return;
        }
        _inviteLink = invite.Link;
        InviteCard.Visibility = Visibility.Visible;
        InviteCode.Text = invite.Code;
        InviteLink.Text = invite.Link;
        // 邀请说明里的行内 Markdown 标记直接剥掉，只显示纯文本。
        var notice = StripInlineMarkdown(invite.Notice);
        InviteNotice.Text = notice;
        InviteNotice.Visibility = notice.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        InviteCount.Text = $"已成功邀请 {invite.InvitedCount} 人";
    }

    /// <summary>
    /// Removes bold, underline and code marks only. For example, "**Invite** `now`" becomes "Invite
    /// now".
    /// </summary>
    private static string StripInlineMarkdown(string text)
    {
        return text.Trim().Replace("**", string.Empty).Replace("__", string.Empty).Replace("`", string.Empty);
    }

    private void OnCopyInviteLinkClick(object sender, RoutedEventArgs e)
    {
        if (_inviteLink.Length == 0)
        {
            ShowNotice("邀请链接还没加载出来，请稍后重试。");
            return;
        }
        try
        {
            Clipboard.SetText(_inviteLink);
            ShowNotice("邀请链接已复制，发给朋友即可。");
        }
        catch (Exception ex)
        {
            App.Log("复制邀请链接失败：" + ex.Message);
            ShowNotice("复制失败。请手动选中输入框里的链接再复制。");
        }
    }

    /// <summary>
    /// Fills the account header, invite card, plan summary, device line and plan list. A missing
    /// plan shows dashes, and a traffic limit of zero or less is shown as unlimited.
    /// </summary>
    private void RenderAccount()
    {
        if (_account == null) return;
        AccountLabel.Text = _account.Qq.Length > 0
            ? _account.Email + " · QQ " + _account.Qq
            : _account.Email;
        RenderInvite(_account.Invite);

        var plan = ResolveSelectedPlan();
        if (plan == null)
        {
            RemainingTraffic.Text = "—";
            RemainingDays.Text = "—";
            TrafficDetail.Text = string.Empty;
            ExpireDetail.Text = string.Empty;
            SetTrafficBar(0, false);
        }
        else
        {
            RemainingTraffic.Text = plan.TrafficLimitBytes > 0
                ? FormatBytes(plan.RemainingBytes)
                : "不限";
            var percent = plan.UsedPercent ?? 0;
            SetTrafficBar(percent, plan.TrafficLimitBytes > 0);
            TrafficDetail.Text = plan.TrafficLimitBytes > 0
                ? "已用 " + FormatBytes(plan.UsedBytes) + " / 共 " + FormatBytes(plan.TrafficLimitBytes)
                : "该套餐不限流量";
            RemainingDays.Text = plan.RemainingDays.HasValue
                ? plan.RemainingDays.Value + " 天"
                : "不限";
            ExpireDetail.Text = "到期：" + FormatDate(plan.ExpiresAt);
        }

        // With a device limit the line shows active over limit, for example 2/3, together with
        // this device's status; without a limit it shows only this device's status.
        DeviceSummary.Text = _account.DeviceLimit > 0
            ? $"设备 {_account.ActiveDevices}/{_account.DeviceLimit}（本机 {DeviceStatusText(_deviceStatus)}）"
            : "本机设备：" + DeviceStatusText(_deviceStatus);

        RenderPlans();

        // An account without plans shows the panel's own notice when it has one, instead of the
        // generic purchase hint.
        if (_account.Plans.Count == 0)
        {
            ShowNotice(_account.Notice.Length > 0 ? _account.Notice : "还没有可用的套餐，请先购买套餐。");
            return;
        }
        ClearNotice();
    }

    /// <summary>
    /// Rebuilds one card per plan, highlights the selected plan, and offers a switch button only on
    /// other plans that can connect.
    /// </summary>
    private void RenderPlans()
    {
        PlansList.Children.Clear();
        foreach (var plan in _account?.Plans ?? new List<PlanInfo>())
        {
            var selected = plan.Id == _selectedPlanId;
            var card = new System.Windows.Controls.Border
            {
                BorderBrush = (Brush)FindResource(selected ? "AccentBrush" : "BorderBrush2"),
                BorderThickness = new Thickness(selected ? 1.5 : 1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8),
                Background = selected
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 244, 241))
                    : System.Windows.Media.Brushes.Transparent
            };
            var panel = new StackPanel();
            var header = new Grid();
            header.Children.Add(new TextBlock
            {
                Text = BuildPlanHeadline(plan),
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Left
            });
            header.Children.Add(new TextBlock
            {
                Text = plan.CanConnect ? "可用" : DescribeDeny(plan.DenyReason),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = (Brush)FindResource(plan.CanConnect ? "SuccessBrush" : "DangerBrush")
            });
            panel.Children.Add(header);
            panel.Children.Add(new TextBlock
            {
                Text = "剩余流量：" +
                    (plan.TrafficLimitBytes > 0 ? FormatBytes(plan.RemainingBytes) : "不限") +
                    "    " + "到期：" + FormatDate(plan.ExpiresAt) + "    " +
                    (plan.RemainingDays.HasValue ? $"剩余 {plan.RemainingDays} 天" : "长期有效"),
                Style = (Style)FindResource("Muted"),
                Margin = new Thickness(0, 6, 0, 0)
            });
            if (!selected && plan.CanConnect)
            {
                var choose = new Button
                {
                    Content = _connected ? "切换到此套餐（会重连）" : "使用此套餐",
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                choose.Click += async (_, _) => await SwitchPlanAsync(plan);
                panel.Children.Add(choose);
            }
            card.Child = panel;
            PlansList.Children.Add(card);
        }
    }

    // ------------------------------------------------------------------
    // 视图切换
    // ------------------------------------------------------------------
    private void ShowMainPanel()
    {
        AuthCard.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;
        LogoutButton.Visibility = Visibility.Visible;
        ClearMessages();
        UpdateConnectVisual();
        RenderNodeCombo();
        UpdateModeHint();
        SyncTrayIconWithSettings();
        if (!_refreshTimer.IsEnabled) _refreshTimer.Start();
    }

    // ------------------------------------------------------------------
    // 验证测试：自动登录 → 拉账户 → 选套餐 → 连接 → 状态，供端到端验证。
    // 用法：ClashClient.exe --autotest <email> <password> [--connect]
    // 退出码：0 成功 / 非 0 失败。
    // ------------------------------------------------------------------
    public async Task<int> RunAutoTestAsync(string email, string password, bool connect, bool hold = false, bool keepConfig = false)
    {
        // 一次性排障开关：开关不持久化。下一次启动恢复原状，不能留着把明文配置写在磁盘上。
        _keepConfigForDiagnosis = keepConfig;
        try
        {
            App.Log("autotest: 等待初始化完成");
            // Waits at most 30 seconds for OnLoaded to finish, including its registration, meta
            // and auto-login steps.
            var startup = await Task.WhenAny(_startupCompleted.Task, Task.Delay(TimeSpan.FromSeconds(30)));
            if (startup != _startupCompleted.Task)
            {
                App.Log("autotest: 等待启动流程超时");
                return 5;
            }

            if (_panel == null) { App.Log("autotest: 面板地址缺失"); return 2; }
            App.Log("autotest: 登录 " + email);
            App.Log("autotest: 本机 deviceId=" + _device.DeviceId + " keyId=" + _device.KeyId);
            try
            {
                // Logs in directly rather than through LoginCoreAsync, so a rejection is logged
                // with its code and rethrown to the outer catch.
                var login = await _panel.LoginAsync(email, password, _device.DeviceId);
                _deviceStatus = login.Device?.Status ?? string.Empty;
                App.Log($"autotest: 登录成功 deviceStatus={_deviceStatus} planCount={login.Account?.PlanCount}");
            }
            catch (PanelException loginEx)
            {
                App.Log($"autotest: 登录被拒 code={loginEx.Code} status={loginEx.StatusCode} msg={loginEx.Message}");
                throw;
            }
            await RefreshAccountAsync();
            ShowMainPanel();
            App.Log($"autotest: 账号状态={_account?.Status} 套餐数={_account?.Plans.Count}");

            var plan = ResolveSelectedPlan();
            if (plan == null) { App.Log("autotest: 没有可用套餐"); return 3; }
            App.Log($"autotest: 选中套餐 id={plan.Id} canConnect={plan.CanConnect} title={plan.Title}");

            if (!connect)
            {
                App.Log("autotest: 完成（未连接）");
                return 0;
            }

            App.Log("autotest: 开始连接");
            try
            {
                await ConnectCoreAsync();
            }
            catch (Exception ex)
            {
                App.Log("autotest: 连接失败 -> " + ex.Message);
                return 20;
            }
            App.Log($"autotest: 连接完成 connected={_connected} 节点数={NodeCount.Text} 延迟={LatencyDetail.Text}");
            var sysProxy = SystemProxy.IsEnabled();
            App.Log("autotest: 系统代理已启用=" + sysProxy);
            // 等内核稳定后复查。
            await Task.Delay(2500);
            App.Log($"autotest: 内核运行中={_mihomo.IsRunning}");
            // --hold：连接并保持几秒，方便从另一进程验证系统代理/端口监听。
            if (hold)
            {
                App.Log("autotest: 保持连接（--hold），等待外部验证");
                await Task.Delay(TimeSpan.FromSeconds(25));
            }
            await DisconnectAsync();
            App.Log("autotest: 已断开，runtime 残留=" + (Directory.Exists(_runtimeDirectory) ? Directory.GetFileSystemEntries(_runtimeDirectory).Length : 0));
            return _connected ? 10 : 0;
        }
        catch (Exception ex)
        {
            App.Log("autotest 失败: " + ex);
            return 1;
        }
    }

    // ------------------------------------------------------------------
    // 托盘与退出
    // ------------------------------------------------------------------
    private void RestoreFromTray()
    {
        // Buttons are re-enabled only when no busy action runs, since RunBusyAsync restores them
        // itself at the end.
        Show();
        // 从托盘恢复时按钮状态可能被后台变动改坏。
        if (!_busy)
        {
            SetButtonsEnabled(true);
            UpdateConnectVisual();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Setting Topmost on and then off brings the window to the front without leaving it always
        // on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void ExitApplication()
    {
        _reallyExit = true;
        Close();
    }

    /// <summary>
    /// In tray mode, a close that is not a real exit only hides the window. A real exit is refused
    /// while busy; otherwise it saves the window layout, disconnects with _shuttingDown set, and
    /// disposes the services.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_reallyExit && _settings.CloseBehavior == CloseBehavior.Tray)
        {
            e.Cancel = true;
            Hide();
            EnsureTrayIcon();
            if (!_settings.TrayHintShown)
            {
                _settings.TrayHintShown = true;
                _settings.Save();
                _tray.UpdateTooltip(BuildTrayTooltip());
                LogHiddenToTray();
            }
            return;
        }

        if (_busy)
        {
            // 连接/断开进行中绝不允许退出——否则系统代理会残留，再也回不到直连。
            e.Cancel = true;
            return;
        }

        _refreshTimer.Stop();
        // Size and position are saved only in the Normal state, so a maximized or minimized window
        // does not overwrite the restore size.
        if (WindowState == WindowState.Normal)
        {
            _settings.WindowWidth = ActualWidth;
            _settings.WindowHeight = ActualHeight;
            _settings.WindowLeft = (int)Left;
            _settings.WindowTop = (int)Top;
        }
        _settings.WindowMaximized = WindowState == WindowState.Maximized;
        SaveSettings();
        // 内核一旦失联，进程退出后系统代理会变成一个死端口。
        // 必须在这里关掉，否则用户强制退出后整机断网。
        _shuttingDown = true;
        try { await DisconnectAsync(); }
        catch (Exception) { }
        // App.OnExit 保证清目录；正常关窗也调一次做两手准备。
        _configEngine.PurgeRuntimeDirectory();
        // Disposal follows the disconnect so the kernel and panel client are released only after
        // the proxy is removed and the config is wiped.
        _mihomo.Dispose();
        _panel?.Dispose();
        _tray.Dispose();
        Application.Current?.Shutdown();
    }

    /// <summary>
    /// Creates the tray icon on first use and only refreshes its tooltip afterwards.
    /// </summary>
    private void EnsureTrayIcon()
    {
        if (_trayReady)
        {
            _tray.UpdateTooltip(BuildTrayTooltip());
            return;
        }

        _tray.Create(BuildTrayTooltip());
        _trayReady = true;
    }

    /// <summary>
    /// Tooltip text is the window title plus the connection state, limited to 60 characters.
    /// </summary>
    private string BuildTrayTooltip()
    {
        var name = string.IsNullOrWhiteSpace(Title) ? "客户端" : Title;
        var status = _connected ? "已连接" : "未连接";
        return Truncate(name + " — " + status, 60);
    }

    /// <summary>
    /// Long text is cut to max - 1 characters plus an ellipsis; a 70-character title gives 59
    /// characters and "…", 60 in all.
    /// </summary>
    private static string Truncate(string value, int max)
    {
        return value.Length <= max ? value : value[..(max - 1)] + "…";
    }

    // 隐藏到托盘时只记一条日志，不弹气球提示。
    private void LogHiddenToTray() => App.Log("已隐藏到托盘（设置里可改为直接退出）");

    // ------------------------------------------------------------------
    // 忙碌状态与消息
    // ------------------------------------------------------------------
    private async Task RunBusyAsync(Func<Task> action, string busyText)
    {
        if (_busy) return;
        _busy = true;
        SetButtonsEnabled(false);
        FooterNote.Text = busyText;
        UpdateCodeCountdownUi();
        try
        {
            // 兜底超时：连接/解密类操作偶尔会因网络或内核异常「长时间不结束」，
            // 这里兜一层，绝不让按钮永久失效。
            await action().WaitAsync(TimeSpan.FromSeconds(BusyTimeoutSeconds));
        }
        catch (TimeoutException)
        {
            App.Log($"操作超时：{busyText}（>{BusyTimeoutSeconds}s），已恢复界面");
            ShowError("操作超时了，请重试。如果反复出现，请断开后重连。");
        }
        catch (PanelException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            _busy = false;
            SetButtonsEnabled(true);
            FooterNote.Text = string.Empty;
            UpdateConnectVisual();
            UpdateCodeCountdownUi();
        }
    }

    /// <summary>
    /// Turns all action buttons on or off together; node and mode controls stay off when site
    /// features disabled them.
    /// </summary>
    private void SetButtonsEnabled(bool enabled)
    {
        LoginButton.IsEnabled = enabled;
        OpenRegisterButton.IsEnabled = enabled;
        ConnectToggle.IsEnabled = enabled;
        LogoutButton.IsEnabled = enabled;
        CodeLoginButton.IsEnabled = enabled;
        ForgotPasswordButton.IsEnabled = enabled;
        // The node and mode controls that meta disabled through features stay disabled.
        var nodeSelection = enabled && (_siteFeatures?.NodeSelection ?? true);
        var modeSelection = enabled && (_siteFeatures?.ModeSelection ?? true);
        NodeCombo.IsEnabled = nodeSelection;
        RefreshNodesButton.IsEnabled = nodeSelection;
        ModeRuleRadio.IsEnabled = modeSelection;
        ModeGlobalRadio.IsEnabled = modeSelection;
        SettingsButton.IsEnabled = enabled;
        PurchaseButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Shows the message and records it with the recent log tail in the error log, which
    /// TryUploadErrorReportAsync sends after a later login.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBox.Visibility = Visibility.Visible;
        // 这只是「把当前会话最近几行日志附上」，不等同于文件落盘，所以录入无条件。
        _errorLog.RecordWithContext("ui", message, ReadDiagnosticTail());
    }

    /// <summary>
    /// Drops everything up to the first newline, since a byte-limited tail usually starts mid-line.
    /// When there is no newline, or it is the last character, the tail is returned unchanged; any
    /// failure gives an empty string.
    /// </summary>
    private static string ReadDiagnosticTail(int maxBytes = 8192)
    {
        try
        {
            var tail = DiagnosticLog.Current.ReadTail(maxBytes);
            var firstNewline = tail.IndexOf('\n');
            return firstNewline < 0 || firstNewline + 1 >= tail.Length ? tail : tail[(firstNewline + 1)..];
        }
        catch { return string.Empty; }
    }

    private void ShowNotice(string message)
    {
        NoticeText.Text = message;
        NoticeBox.Visibility = Visibility.Visible;
    }

    private void ClearNotice()
    {
        NoticeBox.Visibility = Visibility.Collapsed;
    }

    private void ClearMessages()
    {
        ErrorBox.Visibility = Visibility.Collapsed;
        ClearNotice();
    }

    /// <summary>
    /// Width is the percentage of the track's width, or of 120 before layout, clamped between 0 and
    /// the full width. Colour turns warning at 70 and danger at 90, so 75% of 200 gives 150 in the
    /// warning colour.
    /// </summary>
    private void SetTrafficBar(double percent, bool visible)
    {
        if (!visible)
        {
            TrafficBarFill.Width = 0;
            return;
        }
        var parent = (Border)TrafficBarFill.Parent;
        var width = parent.ActualWidth > 0 ? parent.ActualWidth : 120;
        TrafficBarFill.Width = Math.Max(0, Math.Min(width, width * percent / 100.0));
        TrafficBarFill.Background = (Brush)FindResource(
            percent >= 90 ? "DangerBrush" : percent >= 70 ? "WarnBrush" : "AccentBrush");
    }

    // ------------------------------------------------------------------
    // 格式化工具
    // ------------------------------------------------------------------
    private static string FormatBytes(long? bytes)
    {
        if (bytes is null) return "—";
        double value = Math.Max(0, bytes.Value);
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }
        var decimals = index == 0 ? 0 : index >= 3 ? 2 : 1;
        return value.ToString("F" + decimals) + " " + units[index];
    }

    /// <summary>
    /// Blank values show a not-set label, and values that do not parse are shown raw.
    /// </summary>
    private static string FormatDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "未设置";
        if (!DateTimeOffset.TryParse(value, out var parsed)) return value;
        return parsed.ToLocalTime().ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Known status codes map to display text; an unknown code is shown as it is, and a null or
    /// empty one shows as unknown.
    /// </summary>
    private static string DeviceStatusText(string? status)
    {
        return status switch
        {
            "active" => "已激活",
            "pending" => "待激活",
            "blocked" => "已封禁",
            _ => string.IsNullOrEmpty(status) ? "未知" : status
        };
    }

    /// <summary>
    /// Known denial codes map to display text; an unknown code passes through, and a null or empty
    /// one shows a generic unavailable label.
    /// </summary>
    private static string DescribeDeny(string? reason)
    {
        return reason switch
        {
            "expired" => "已到期",
            "quota_exceeded" => "流量已用完",
            "stopped" => "已停止服务",
            "maintenance" => "维护中",
            "disabled" => "已停用",
            "device_not_active" => "等待设备激活",
            "device_blocked" => "设备已被封禁",
            _ => string.IsNullOrEmpty(reason) ? "不可用" : reason
        };
    }

    private static string AppVersion()
    {
        return BuildInfo.Version;
    }

    /// <summary>
    /// The panel URL comes from build info, so users cannot change it; an empty value stops the app
    /// in OnLoaded.
    /// </summary>
    private static string LoadServerUrl()
    {
        return BuildInfo.PanelUrl;
    }
}
