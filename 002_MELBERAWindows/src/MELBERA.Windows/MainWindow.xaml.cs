/*
 * Runs the main window of a Windows VPN client: sign-in, account and device management, server
 * choice and the tunnel lifecycle. Every start, stop or restart of the tunnel goes through
 * RunTunnelExclusiveAsync, a one-slot semaphore. ConnectAsync fetches the device profile,
 * subscription nodes and routing policy, pins server routes to the physical interface, creates a
 * uniquely named TUN adapter and starts _xray. StopTunnelCoreAsync undoes those steps. Dispatcher
 * timers poll the account, policy revision, latency, exit IP and updates, while network, resume
 * and crash events schedule recovery. Busy flags, a device-selection revision and an interlocked
 * expiry flag keep late async results from overwriting newer state.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Text.Json;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Melbera.Windows.Models;
using Melbera.Windows.Services;

namespace Melbera.Windows;

public partial class MainWindow : Window
{
    private readonly MelberaApiClient _api = new();
    private readonly UpdateService _updates = new();
    private readonly CredentialSessionStore _sessionStore = new();
    private readonly LocalStateStore _stateStore = new();
    private readonly XrayRuntime _xray = new();
    private readonly WindowsTunnelRouteGuard _routeGuard = new();
    /// <summary>
    /// Serializes every tunnel-changing operation, with at most one holder at a time. SemaphoreSlim
    /// is not reentrant, so an action passed to RunTunnelExclusiveAsync must never call
    /// RunTunnelExclusiveAsync itself; the inner WaitAsync would wait forever. This is why
    /// RefreshAllAsync, which can take the gate, is called only outside it.
    /// </summary>
    private readonly SemaphoreSlim _tunnelGate = new(1, 1);
    private readonly NetworkThroughputMonitor _throughput = new();
    private readonly TrayIconService _tray;
    /// <summary>
    /// The policy revision is polled every 15 minutes. The timer is started only by
    /// StartAuthenticatedTimers, after a session exists, and stopped on logout or expiry.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _routingRefreshTimer = new()
    {
        Interval = TimeSpan.FromMinutes(15)
    };
    /// <summary>
    /// The one-second interval is load-bearing: ConnectionTimer_Tick adds each bytes-per-second
    /// sample to the session totals as if it covered exactly one second. The timer runs only
    /// between ConnectAsync success and MarkDisconnectedUi.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _connectionTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// Re-reads summary, devices and policy every 30 seconds. A tick is skipped while a previous
    /// refresh or a device switch is still running.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _accountRefreshTimer = new()
    {
        Interval = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Re-probes server latency every 5 seconds so the list and the AUTO map point follow current
    /// reachability.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _serverLatencyTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };
    /// <summary>
    /// Re-checks the public exit IP every 10 seconds while connected. ConnectAsync starts it and
    /// MarkDisconnectedUi stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _exitIdentityTimer = new()
    {
        Interval = TimeSpan.FromSeconds(10)
    };
    /// <summary>
    /// Background update checks run every 6 hours. Window_Loaded starts this timer whether or not
    /// anyone is signed in.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _updateCheckTimer = new()
    {
        Interval = TimeSpan.FromHours(6)
    };
    /// <summary>
    /// Shared by the manual and background update checks. Both try it with WaitAsync(0), so a check
    /// that finds it held returns at once instead of queuing a second dialog.
    /// </summary>
    private readonly SemaphoreSlim _updateUiGate = new(1, 1);

    private AuthSession? _session;
    private AccountSummary? _summary;
    private List<MelberaDevice> _devices = [];
    private IReadOnlyList<VlessNode> _nodes = [];
    private RoutingPolicy? _policy;
    /// <summary>
    /// Assigned from _stateStore.Load in the constructor before any handler can read it. The
    /// null-forgiving initializer only satisfies nullable analysis.
    /// </summary>
    private LocalState _state = null!;
    /// <summary>
    /// Set once, in the shutdown branch of Window_Closing. Timers and event handlers check it so no
    /// new network or tunnel work starts during teardown.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Separates a real exit (tray exit, Windows session ending, update install) from the window
    /// close button. The close button only hides the window to the tray.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// True while code itself fills or selects ServerCombo/ServerList. The SelectionChanged
    /// handlers return early so programmatic changes neither persist ManualNodeIndex nor restart
    /// the tunnel.
    /// </summary>
    private bool _suppressServerSelection;
    /// <summary>
    /// These busy flags are plain bools because they are set and cleared by code running on the
    /// dispatcher thread. They drop an overlapping tick rather than queue it.
    /// </summary>
    private bool _routingRefreshBusy;
    private bool _accountRefreshBusy;
    private bool _networkRecoveryBusy;
    private bool _deviceSwitchBusy;
    private bool _serverLatencyRefreshBusy;
    private bool _exitIdentityRefreshBusy;
    /// <summary>
    /// Empty string means the exit IP is not yet known. MarkDisconnectedUi clears it together with
    /// the two location fields below.
    /// </summary>
    private string _connectedExternalIp = "";
    /// <summary>
    /// The IP that _connectedExitCountry was looked up for. A geolocation lookup is repeated only
    /// when the current external IP differs from this.
    /// </summary>
    private string _connectedExitLocationIp = "";
    private string _connectedExitCountry = "";
    /// <summary>
    /// The list most recently bound to ServerList. PopulateServers first fills it with unprobed
    /// items, then probe results replace it. UpdateLivingMapServer reads it to choose the
    /// lowest-latency reachable node for AUTO.
    /// </summary>
    private IReadOnlyList<ServerDisplayItem> _serverProbeSnapshot = [];
    private readonly bool _startedFromAutostart;
    private readonly bool _visualPreviewMode;
    /// <summary>
    /// An int so Interlocked can act on it: 0 while the session is valid, 1 once expiry handling
    /// has begun. A successful login resets it to 0. ConnectAsync aborts if it becomes non-zero
    /// mid-connect.
    /// </summary>
    private int _sessionExpirationStarted;
    /// <summary>
    /// The pending debounced recovery. Each new network or resume event cancels and replaces it, so
    /// only the latest event's delay can finish.
    /// </summary>
    private CancellationTokenSource? _networkRecoveryDelay;
    private bool _backgroundUpdateCheckBusy;
    /// <summary>
    /// The last version announced to the user. A later background check does not announce or prompt
    /// for the same version again.
    /// </summary>
    private string _lastNotifiedUpdateVersion = "";
    /// <summary>
    /// These queues hold at most ThroughputHistoryPoints samples. At one sample per second that is
    /// the last 60 seconds of graph.
    /// </summary>
    private readonly Queue<double> _downloadHistory = [];
    private readonly Queue<double> _uploadHistory = [];
    private const int ThroughputHistoryPoints = 60;
    private double _sessionDownloadedBytes;
    private double _sessionUploadedBytes;
    /// <summary>
    /// Starts at MinValue so the first unexpected exit always passes the 30-second recovery
    /// throttle.
    /// </summary>
    private DateTimeOffset _lastUnexpectedRecoveryAttempt = DateTimeOffset.MinValue;
    /// <summary>
    /// An int flag for CompareExchange, so only one crash recovery runs at a time.
    /// </summary>
    private int _unexpectedRecoveryBusy;
    /// <summary>
    /// Incremented at the start of every device switch. RefreshAllAsync snapshots it before its
    /// network calls and discards its results if the value changed meanwhile.
    /// </summary>
    private int _deviceSelectionRevision;
    private DateTimeOffset? _connectedAt;
    private Guid? _connectedDeviceId;
    /// <summary>
    /// The physical interface and gateway the server routes were pinned to at connect. It is
    /// compared on each address change and is null whenever no tunnel is up.
    /// </summary>
    private WindowsOutboundInterfaceSelection? _connectedUnderlay;
    /// <summary>
    /// A cached client-location lookup shared by concurrent callers. It is reset to null after a
    /// failed lookup or a network recovery so the next call looks up again.
    /// </summary>
    private Task<bool>? _clientLocationTask;
    /// <summary>
    /// Combined with the process ID to give each tunnel adapter a fresh name.
    /// </summary>
    private long _tunNameSequence;
    /// <summary>
    /// The TUN adapter name of the current tunnel. Cleanup paths copy it and null the field before
    /// removing the adapter, so a second cleanup cannot remove it again.
    /// </summary>
    private string? _activeTunName;

    public MainWindow()
    {
        // Must follow InitializeComponent because it writes named controls.
        InitializeComponent();
        InitializeUpdateSettings();
        var arguments = Environment.GetCommandLineArgs();
        // Arguments are matched case-insensitively anywhere on the command line. The autostart
        // flag controls hiding to tray, and the preview flag disables network, timers and the tray
        // icon.
        _startedFromAutostart = arguments.Any(arg =>
            string.Equals(arg, "--autostart", StringComparison.OrdinalIgnoreCase));
        _visualPreviewMode = arguments.Any(arg =>
            string.Equals(arg, "--visual-preview", StringComparison.OrdinalIgnoreCase));
        // Each tray callback posts its work to the dispatcher with BeginInvoke, so window and
        // tunnel code runs on the UI thread whichever thread invokes the callback.
        _tray = new TrayIconService(
            () => Dispatcher.BeginInvoke(new Action(RestoreFromTray)),
            () => Dispatcher.BeginInvoke(new Action(async () => await RunUiAction(ToggleTunnelAsync))),
            () => Dispatcher.BeginInvoke(new Action(() =>
            {
                // Setting the flag before Close makes Window_Closing take the shutdown branch
                // instead of cancelling and hiding.
                _exitRequested = true;
                Close();
            })),
            visible: !_visualPreviewMode);
        // When Windows ends the session, closing must not be cancelled into the tray, so the
        // handler marks the close as a real exit.
        Application.Current.SessionEnding += (_, _) =>
        {
            _exitRequested = true;
        };
        // These are static events that outlive the window. Window_Closing unsubscribes them during
        // shutdown.
        NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        // State is loaded before LoadSettingsIntoUi, which copies its flags into the checkboxes.
        _state = _stateStore.Load();
        LoadSettingsIntoUi();
        _routingRefreshTimer.Tick += RoutingRefreshTimer_Tick;
        _connectionTimer.Tick += ConnectionTimer_Tick;
        _accountRefreshTimer.Tick += AccountRefreshTimer_Tick;
        _serverLatencyTimer.Tick += ServerLatencyTimer_Tick;
        _exitIdentityTimer.Tick += ExitIdentityTimer_Tick;
        _updateCheckTimer.Tick += UpdateCheckTimer_Tick;
        // A crash of the tunnel process is reported through this event and handled in
        // HandleUnexpectedXrayExitAsync.
        _xray.UnexpectedExit += Xray_UnexpectedExit;
        // Suppression matters here. Without it, selecting item 0 would run
        // ServerCombo_SelectionChanged and persist ManualNodeIndex -1 over the value just loaded
        // from state.
        _suppressServerSelection = true;
        ServerCombo.Items.Add("AUTO · лучший доступный");
        ServerCombo.SelectedIndex = 0;
        _suppressServerSelection = false;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Preview mode renders static screenshots only, so no session, timers, network or tunnel
        // are touched.
        if (_visualPreviewMode)
        {
            return;
        }

        _updateCheckTimer.Start();
        // The first background check is fire-and-forget with a 5-second initial delay, so startup
        // is not blocked.
        _ = CheckForUpdatesInBackgroundAsync(initialDelay: true);
        try
        {
            // A missing stored session means the login panel. Otherwise the app panel opens at
            // once with the saved e-mail while data loads.
            _session = _sessionStore.Load();
            if (_session is null)
            {
                ShowLogin();
                ShowLocalStateRecoveryWarning();
                return;
            }

            EmailBox.Text = _session.Email;
            ShowApp();
            ShowLocalStateRecoveryWarning();
            // Client geolocation runs in parallel and is not awaited. ConnectAsync awaits the same
            // cached task later.
            _ = EnsureClientLocationAsync();
            // Hands AuthenticatedRefreshCoordinator the timer starter and RefreshAllAsync. An
            // unauthorized error from either lands in the first catch below.
            await AuthenticatedRefreshCoordinator.StartAsync(StartAuthenticatedTimers, RefreshAllAsync);
            // Auto-connect needs both the setting and a remembered device. It runs inside the
            // tunnel gate and cleans up if the connect fails.
            if (_state.AutoConnect && _state.SelectedDeviceId is not null)
            {
                await RunTunnelExclusiveAsync(ConnectWithFailureCleanupAsync);
            }

            // An autostart launch hides to the tray when auto-connect is off or the tunnel came
            // up. If auto-connect was wanted but no tunnel is running, the window stays visible so
            // the user sees the state.
            if (_startedFromAutostart && (!_state.AutoConnect || _xray.IsRunning))
            {
                // Windows-автозапуск остаётся в tray; пользователь может открыть
                // окно из иконки tray или второй запуск приложения.
                Hide();
            }
        }
        catch (Exception ex) when (SessionExpirationCoordinator.IsUnauthorized(ex))
        {
            await HandleUnauthorizedAsync();
        }
        catch (Exception ex)
        {
            if (_session is null)
            {
                ShowLogin();
                LoginStatus.Text = Friendly(ex);
            }
            else
            {
                ShowApp();
                MainStatusText.Text = Friendly(ex);
            }
        }
    }

    private void MinimizeWindowButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaximizeWindowButton_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void CloseWindowButton_Click(object sender, RoutedEventArgs e) => Close();

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        SetLoginBusy(true, "Вхожу…");
        try
        {
            // The session is persisted before the field is set. If the initial refresh fails
            // afterwards, the user stays signed in.
            var session = await _api.LoginAsync(EmailBox.Text, PasswordBox.Password);
            _sessionStore.Save(session);
            _session = session;
            // Re-arms expiry handling for the new session. Without it, ConnectAsync's session
            // check would keep failing after an earlier expiry.
            Interlocked.Exchange(ref _sessionExpirationStarted, 0);
            PasswordBox.Clear();
            ShowApp();
            _ = EnsureClientLocationAsync();
            await AuthenticatedRefreshCoordinator.StartAsync(StartAuthenticatedTimers, RefreshAllAsync);
        }
        catch (Exception ex) when (_session is not null && SessionExpirationCoordinator.IsUnauthorized(ex))
        {
            await HandleUnauthorizedAsync();
        }
        catch (Exception ex)
        {
            if (_session is null)
            {
                LoginStatus.Text = Friendly(ex);
            }
            else
            {
                MainStatusText.Text = "Вход выполнен, но данные временно не обновились: " + Friendly(ex);
            }
        }
        finally
        {
            // Re-enables the buttons and keeps whatever message the try or catch block left.
            SetLoginBusy(false, LoginStatus.Text);
        }
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        // The minimum password length is checked locally, before any network call.
        if (PasswordBox.Password.Length < 10)
        {
            LoginStatus.Text = "Для регистрации пароль должен быть не короче 10 символов.";
            return;
        }

        SetLoginBusy(true, "Создаю аккаунт…");
        try
        {
            await _api.RegisterAsync(EmailBox.Text, PasswordBox.Password);
            LoginStatus.Text = "Аккаунт создан. Подтвердите e-mail, затем нажмите «Войти».";
        }
        catch (Exception ex)
        {
            LoginStatus.Text = Friendly(ex);
        }
        finally
        {
            SetLoginBusy(false, LoginStatus.Text);
        }
    }

    private async void ResendVerificationButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EmailBox.Text))
        {
            LoginStatus.Text = "Введите e-mail.";
            return;
        }
        SetLoginBusy(true, "Отправляю письмо…");
        try
        {
            // A blank e-mail is rejected locally. Otherwise the server call result or its error
            // message is shown on the login panel.
            await _api.ResendVerificationAsync(EmailBox.Text);
            LoginStatus.Text = "Письмо подтверждения отправлено повторно.";
        }
        catch (Exception ex)
        {
            LoginStatus.Text = Friendly(ex);
        }
        finally
        {
            SetLoginBusy(false, LoginStatus.Text);
        }
    }

    private async void PasswordResetButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EmailBox.Text))
        {
            LoginStatus.Text = "Введите e-mail.";
            return;
        }
        SetLoginBusy(true, "Отправляю восстановление…");
        try
        {
            // The success text does not confirm that the account exists. It shows the same wording
            // whenever the request itself succeeds.
            await _api.RequestPasswordResetAsync(EmailBox.Text);
            LoginStatus.Text = "Если такой аккаунт существует, письмо для смены пароля отправлено.";
        }
        catch (Exception ex)
        {
            LoginStatus.Text = Friendly(ex);
        }
        finally
        {
            SetLoginBusy(false, LoginStatus.Text);
        }
    }

    /// <summary>
    /// NetworkChange raises this event off the UI thread, so the only work done here is reading
    /// state and posting recovery to the dispatcher.
    /// </summary>
    private void NetworkChange_NetworkAddressChanged(object? sender, EventArgs e)
    {
        if (!_xray.IsRunning || _connectedUnderlay is null)
        {
            return;
        }

        // When the selector finds no path at all (null), the change counts as a real network
        // event. Only an unchanged interface and gateway is ignored.
        var selection = WindowsOutboundInterfaceSelector.TrySelectDetails();
        if (selection is not null && _connectedUnderlay.SamePath(selection))
        {
            // Не считаем это сетевым событием, если физический путь
            // (интерфейс/шлюз) не изменился.
            return;
        }

        Dispatcher.BeginInvoke(new Action(() => ScheduleTunnelRecovery("Физическая сеть изменилась")));
    }

    private void SystemEvents_PowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Only resume from sleep triggers recovery. Other power-mode changes are ignored.
        if (e.Mode == PowerModes.Resume)
        {
            Dispatcher.BeginInvoke(new Action(() => ScheduleTunnelRecovery("ПК вышел из сна")));
        }
    }

    private void Xray_UnexpectedExit(object? sender, XrayUnexpectedExitEventArgs e)
    {
        if (_closing)
        {
            return;
        }

        // The event can arrive from the runtime's side, so handling is posted to the dispatcher,
        // where UI and tunnel fields are touched.
        _ = Dispatcher.InvokeAsync(() => HandleUnexpectedXrayExitAsync(e));
    }

    private async Task HandleUnexpectedXrayExitAsync(XrayUnexpectedExitEventArgs e)
    {
        // The event's generation is checked through XrayExitTracker against _xray's latest
        // generation and running state. The handler cleans up and updates the UI only when that
        // check passes.
        if (_closing || !XrayExitTracker.ShouldSynchronizeAppState(
                e.Generation, _xray.LatestGeneration, _xray.IsRunning))
        {
            return;
        }

        // An exit code is appended only when the runtime supplied one. For example, code 1 becomes
        // a " (код 1)" suffix before the detail text.
        var codeText = e.ExitCode is { } exitCode ? $" (код {exitCode})" : string.Empty;
        var crashMessage = $"VPN-соединение неожиданно остановлено{codeText}. {e.Detail}";
        // Same cleanup as StopTunnelCoreAsync, minus stopping the already-dead process: routes are
        // cleared, then the adapter name is taken and nulled before removal.
        await _routeGuard.ClearAsync();
        var failedTunName = _activeTunName;
        _activeTunName = null;
        await WindowsWintunDeviceGuard.RemoveAsync(failedTunName);
        _connectedUnderlay = null;
        MarkDisconnectedUi(crashMessage);
        _tray.ShowInfo("VPN-соединение неожиданно остановлено.");

        // Auto-recovery needs auto-connect, a session and a selected device. It is throttled to
        // once per 30 seconds and is single-flight via CompareExchange. For example, a crash at 0
        // s retries, a second crash at 20 s only cleans up, and a crash at 35 s retries again.
        var now = DateTimeOffset.UtcNow;
        if (!_state.AutoConnect || _session is null || _state.SelectedDeviceId is null
            || now - _lastUnexpectedRecoveryAttempt < TimeSpan.FromSeconds(30)
            || Interlocked.CompareExchange(ref _unexpectedRecoveryBusy, 1, 0) != 0)
        {
            return;
        }

        _lastUnexpectedRecoveryAttempt = now;
        try
        {
            MainStatusText.Text = crashMessage + " Пробую безопасно восстановить соединение…";
            // A one-second pause, after which the conditions are checked again. Closing, logout or
            // a settings change during the pause cancel the retry.
            await Task.Delay(TimeSpan.FromSeconds(1));
            if (_closing || !_state.AutoConnect || _session is null || _state.SelectedDeviceId is null)
            {
                return;
            }
            await RunTunnelExclusiveAsync(async () =>
            {
                // Checked again inside the gate because another path may have connected while this
                // one waited for the semaphore.
                if (!_xray.IsRunning)
                {
                    await ConnectWithFailureCleanupAsync();
                }
            });
        }
        catch (Exception ex) when (SessionExpirationCoordinator.IsUnauthorized(ex))
        {
            await HandleUnauthorizedAsync();
        }
        catch (Exception ex)
        {
            MarkDisconnectedUi("Автовосстановление VPN не удалось: " + Friendly(ex));
        }
        finally
        {
            // Released in finally so a failed or unauthorized attempt does not block future
            // recoveries.
            Interlocked.Exchange(ref _unexpectedRecoveryBusy, 0);
        }
    }

    private void ScheduleTunnelRecovery(string reason)
    {
        // Recovery only applies to a running tunnel in a signed-in, non-closing window.
        if (!_xray.IsRunning || _session is null || _closing)
        {
            return;
        }
        // Debounce: each event cancels the previous pending delay. For example, three address
        // changes within 3 seconds produce a single restart, 3 seconds after the last one.
        _networkRecoveryDelay?.Cancel();
        _networkRecoveryDelay?.Dispose();
        _networkRecoveryDelay = new CancellationTokenSource();
        var token = _networkRecoveryDelay.Token;
        _ = Dispatcher.InvokeAsync(async () =>
        {
            var ownsRecovery = false;
            try
            {
                // A cancelled delay throws OperationCanceledException, which the catch below
                // treats as superseded.
                await Task.Delay(TimeSpan.FromSeconds(3), token);
                // Another recovery already in progress, or a tunnel stopped during the delay,
                // makes this one quit.
                if (token.IsCancellationRequested || !_xray.IsRunning || _networkRecoveryBusy)
                {
                    return;
                }
                // ownsRecovery records that this invocation set the flag, so the finally block
                // clears only a flag it set itself.
                _networkRecoveryBusy = ownsRecovery = true;
                await RunTunnelExclusiveAsync(async () =>
                {
                    MainStatusText.Text = $"{reason}. Восстанавливаю соединение…";
                    await StopTunnelCoreAsync();
                    MarkDisconnectedUi($"{reason}. Перезапускаю соединение…");
                    // Forgets the cached client location so ConnectAsync looks it up again on the
                    // new network.
                    _clientLocationTask = null;
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                    await ConnectAsync();
                });
            }
            catch (OperationCanceledException)
            {
                // Более новое событие сети отменило отложенное восстановление.
            }
            catch (Exception ex) when (SessionExpirationCoordinator.IsUnauthorized(ex))
            {
                await HandleUnauthorizedAsync();
                return;
            }
            catch (Exception ex)
            {
                // Any failure leaves the tunnel fully torn down rather than half-connected, and
                // the reason is shown.
                await EnsureTunnelStoppedAsync();
                MarkDisconnectedUi("Не удалось восстановить соединение: " + Friendly(ex));
            }
            finally
            {
                if (ownsRecovery)
                {
                    _networkRecoveryBusy = false;
                }
            }
        });
    }

    private async void AccountRefreshTimer_Tick(object? sender, EventArgs e)
    {
        // Skipped during a device switch. The switch increments _deviceSelectionRevision, so a
        // refresh started then would discard its own results anyway.
        if (_accountRefreshBusy || _deviceSwitchBusy || _session is null || _closing)
        {
            return;
        }

        _accountRefreshBusy = true;
        try
        {
            await RefreshAllAsync();
        }
        catch (Exception ex) when (SessionExpirationCoordinator.IsUnauthorized(ex))
        {
            await HandleUnauthorizedAsync();
        }
        catch
        {
            // Фоновое обновление не должно создавать попапы при временной потере сети
            // или серверном таймауте. Пользователь увидит ошибку при ручном обновлении.
        }
        finally
        {
            _accountRefreshBusy = false;
        }
    }

    private void ConnectionTimer_Tick(object? sender, EventArgs e)
    {
        // Nothing is sampled unless a connection is established and the process is running.
        if (_connectedAt is null || !_xray.IsRunning)
        {
            return;
        }
        var sample = _throughput.Sample();
        DownloadSpeedText.Text = FormatRate(sample.DownloadBytesPerSecond);
        UploadSpeedText.Text = FormatRate(sample.UploadBytesPerSecond);
        TrafficLiveDownloadText.Text = FormatRate(sample.DownloadBytesPerSecond);
        TrafficLiveUploadText.Text = FormatRate(sample.UploadBytesPerSecond);
        // The interval is one second, so each rate is added as one second's worth of bytes. For
        // example, 125,000 B/s down adds 125,000 bytes to the session total per tick.
        _sessionDownloadedBytes += sample.DownloadBytesPerSecond;
        _sessionUploadedBytes += sample.UploadBytesPerSecond;
        TrafficSessionText.Text = FormatBytes((long)(_sessionDownloadedBytes + _sessionUploadedBytes));
        PushThroughputSample(sample);

        var elapsed = DateTimeOffset.UtcNow - _connectedAt.Value;
        var ip = string.IsNullOrWhiteSpace(_connectedExternalIp)
            ? "IP: определяю…"
            : "IP: " + _connectedExternalIp;
        // Hours come from TotalHours, so they keep counting past a day. For example, 26 h 5 min 3
        // s shows as 26:05:03.
        ConnectionMetaText.Text = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00} · {ip}";
    }

    private void PushThroughputSample(ThroughputSample sample)
    {
        EnqueueHistory(_downloadHistory, sample.DownloadBytesPerSecond);
        EnqueueHistory(_uploadHistory, sample.UploadBytesPerSecond);
        TrafficChart.SetSeries(_downloadHistory, _uploadHistory);
        // A line needs at least two points, so the placeholder stays visible until the second
        // sample.
        TrafficGraphEmptyText.Visibility = _downloadHistory.Count >= 2
            ? Visibility.Collapsed
            : Visibility.Visible;
        TrafficGraphUpdatedText.Text = $"обновлено {DateTime.Now:HH:mm:ss}";
    }

    private static void EnqueueHistory(Queue<double> history, double value)
    {
        // Negative rates are stored as 0. The oldest entries are dropped until at most 60 remain,
        // so the graph slides rather than grows.
        history.Enqueue(Math.Max(0, value));
        while (history.Count > ThroughputHistoryPoints)
        {
            history.Dequeue();
        }
    }

    private async Task EnsureClientLocationAsync()
    {
        // The first caller starts the lookup and later callers await the same task. A false result
        // clears the cache so the next caller retries, while a true result stays cached until a
        // network recovery resets it.
        if (!await (_clientLocationTask ?? (_clientLocationTask = RefreshClientLocationCoreAsync())))
        {
            _clientLocationTask = null;
        }
    }

    private async Task<bool> RefreshClientLocationCoreAsync()
    {
        // A null location leaves the map's previous client position and only changes its hint
        // text.
        var location = await IpGeolocationService.GetCurrentAsync();
        if (location is null)
        {
            LivingMap.ClientHint = "Не удалось уточнить по IP";
            return false;
        }
        LivingMap.SetClientLocation(
            location.DisplayName,
            "Определено приблизительно по IP · " + location.Ip,
            location.Latitude,
            location.Longitude);
        return true;
    }

    private static PointCollection BuildGraphPoints(IEnumerable<double> history, double maximum)
    {
        var values = history.ToArray();
        var points = new PointCollection();
        if (values.Length == 0)
        {
            return points;
        }
        var divisor = Math.Max(1, values.Length - 1);
        const double width = 820;
        const double bottom = 250;
        const double usableHeight = 232;
        for (var index = 0; index < values.Length; index++)
        {
            var x = width * index / divisor;
            var normalized = Math.Clamp(values[index] / maximum, 0, 1);
            var y = bottom - normalized * usableHeight;
            points.Add(new Point(x, y));
        }
        return points;
    }

    private async Task RefreshConnectedExternalIpAsync()
    {
        // Single-flight while connected. The timer, ConnectAsync and a manual refresh can all call
        // this method.
        if (_exitIdentityRefreshBusy || !_xray.IsRunning)
        {
            return;
        }
        _exitIdentityRefreshBusy = true;
        try
        {
            var ip = await DiagnosticsService.GetExternalIpAsync();
            // The tunnel may have stopped during the await, so the result is dropped rather than
            // written into a disconnected UI.
            if (!_xray.IsRunning)
            {
                return;
            }
            // DiagnosticsService.UnknownIp is turned into the empty string this class uses for
            // unknown. The immediate tick then shows the IP without waiting for the next second.
            _connectedExternalIp = ip == DiagnosticsService.UnknownIp ? "" : ip;
            ConnectionTimer_Tick(this, EventArgs.Empty);
            // Geolocation is skipped when the IP is unknown or was already located. That way the
            // 10-second timer does not repeat the same lookup.
            if (string.IsNullOrWhiteSpace(_connectedExternalIp)
                || string.Equals(_connectedExitLocationIp, _connectedExternalIp, StringComparison.Ordinal))
            {
                return;
            }
            var location = await IpGeolocationService.GetAsync(_connectedExternalIp);
            // The result is discarded if the tunnel stopped or the external IP changed while the
            // lookup ran.
            if (location is null || !_xray.IsRunning
                || !string.Equals(_connectedExternalIp, location.Ip, StringComparison.Ordinal))
            {
                return;
            }
            _connectedExitLocationIp = location.Ip;
            _connectedExitCountry = location.CountryName;
            // A negative ManualNodeIndex means AUTO, so the detected country is labelled as AUTO's
            // choice.
            var prefix = _state.ManualNodeIndex < 0 ? "AUTO · " : "";
            LivingMap.SetServerLocation(prefix + location.CountryName, location.Latitude, location.Longitude);
            MainStatusText.Text = $"Подключено · {prefix}{location.CountryName} · Умный маршрут rev {_policy?.Revision ?? 0}";
        }
        catch
        {
            // Геоточка сервера не мешает подключению: карта оставит безопасное
            // предыдущее значение и не покажет пользователю технический сбой.
        }
        finally
        {
            _exitIdentityRefreshBusy = false;
        }
    }

    private async void ExitIdentityTimer_Tick(object? sender, EventArgs e)
    {
        if (_closing || !_xray.IsRunning)
        {
            return;
        }
        await RefreshConnectedExternalIpAsync();
    }

    private async void ServerLatencyTimer_Tick(object? sender, EventArgs e)
    {
        if (_closing || _nodes.Count == 0)
        {
            return;
        }
        await RefreshServerLatencyAsync(_nodes, _state.ManualNodeIndex);
    }

    private void MarkDisconnectedUi(string status)
    {
        // Clears every per-connection field and the traffic UI, but does not touch the tunnel
        // itself. Callers stop the tunnel first, or the process has already exited.
        _connectionTimer.Stop();
        _throughput.Reset();
        _connectedAt = null;
        _connectedDeviceId = null;
        _connectedExternalIp = "";
        _connectedExitLocationIp = "";
        _connectedExitCountry = "";
        _exitIdentityTimer.Stop();
        _downloadHistory.Clear();
        _uploadHistory.Clear();
        _sessionDownloadedBytes = 0;
        _sessionUploadedBytes = 0;
        DownloadSpeedText.Text = "0 Кбит/с";
        UploadSpeedText.Text = "0 Кбит/с";
        TrafficLiveDownloadText.Text = "0 Кбит/с";
        TrafficLiveUploadText.Text = "0 Кбит/с";
        TrafficSessionText.Text = "0 Б";
        TrafficChart.Clear();
        TrafficGraphEmptyText.Visibility = Visibility.Visible;
        TrafficGraphUpdatedText.Text = "ожидание данных";
        ConnectionText.Text = "Не подключено";
        ConnectionMetaText.Text = "Ожидание подключения";
        PowerActionText.Text = "Подключить";
        _tray.SetConnected(false);
        MainStatusText.Text = status;
    }

    private async void RoutingRefreshTimer_Tick(object? sender, EventArgs e)
    {
        if (_routingRefreshBusy || _session is null || _closing)
        {
            return;
        }
        _routingRefreshBusy = true;
        try
        {
            // Revision -1 stands for no policy yet, so any fetched revision is newer. For example,
            // with revision 7 held, a fetched 7 changes nothing, while a fetched 8 is stored and a
            // running tunnel is restarted to apply it.
            var fresh = await _api.GetRoutingPolicyAsync();
            var oldRevision = _policy?.Revision ?? -1;
            // Применяем только более новую политику и перезапускаем активное
            // соединение, чтобы оно использовало актуальные правила.
            if (fresh.Revision <= oldRevision)
            {
                return;
            }

            _policy = fresh;
            if (_xray.IsRunning)
            {
                await RunTunnelExclusiveAsync(async () =>
                {
                    // The restart runs inside the gate so it cannot interleave with a user
                    // connect, disconnect or device switch.
                    MainStatusText.Text = $"Обновляю Умный маршрут · rev {fresh.Revision}…";
                    await RestartTunnelAsync($"Применяю Умный маршрут · rev {fresh.Revision}…");
                });
            }
            else
            {
                MainStatusText.Text = $"Умный маршрут синхронизирован · rev {fresh.Revision}";
            }
        }
        catch (Exception ex) when (SessionExpirationCoordinator.IsUnauthorized(ex))
        {
            await HandleUnauthorizedAsync();
        }
        catch
        {
            // Работающее соединение сохраняет последний применённый маршрут.
        }
        finally
        {
            _routingRefreshBusy = false;
        }
    }

    private async void DiagnosticsButton_Click(object sender, RoutedEventArgs e) => await RunUiAction(async () =>
    {
        DiagnosticsText.Text = "Проверяю…";
        // Passes the current running state and the policy revision (null when no policy is loaded)
        // to the diagnostics run. The result replaces the placeholder text.
        DiagnosticsText.Text = await DiagnosticsService.RunAsync(_xray.IsRunning, _policy?.Revision);
    });

    private void CopyDiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        // Copying requires a previous diagnostics run. Blank text is reported instead of putting
        // an empty string on the clipboard.
        if (string.IsNullOrWhiteSpace(DiagnosticsText.Text))
        {
            MainStatusText.Text = "Сначала запустите диагностику.";
            return;
        }
        Clipboard.SetText(DiagnosticsText.Text);
        MainStatusText.Text = "Диагностика скопирована.";
    }

    private void OpenAccountPortalButton_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("https://portal.example/account/") { UseShellExecute = true });

    private void OpenSupportButton_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("https://t.me/example_support_bot") { UseShellExecute = true });

    private void InitializeUpdateSettings()
    {
        // Shows the installed version before any check, so the settings page is never blank.
        InstalledVersionText.Text = $"Установленная версия: {UpdateService.CurrentVersion()}";
        AvailableVersionText.Text = "Версия на сервере: ещё не проверена";
        UpdateStatusText.Text = "Нажмите «Проверить обновления». Автопроверка выполняется при запуске и каждые 6 часов.";
        UpdateCheckedAtText.Text = "Проверка ещё не выполнялась";
    }

    private void SetUpdateCheckBusy(bool busy)
    {
        CheckUpdatesButton.IsEnabled = !busy;
        CheckUpdatesButton.Content = busy ? "Проверяю…" : "Проверить обновления";
    }

    private void ApplyUpdateCheckResult(UpdateCheckResult result)
    {
        // A null manifest means the server version could not be read. The check message and a
        // local timestamp are shown either way.
        InstalledVersionText.Text = $"Установленная версия: {result.CurrentVersion}";
        AvailableVersionText.Text = result.Manifest is null
            ? "Версия на сервере: не удалось определить"
            : $"Версия на сервере: {result.Manifest.Version}";
        UpdateStatusText.Text = result.Message;
        UpdateCheckedAtText.Text = $"Последняя проверка: {DateTime.Now:dd.MM.yyyy HH:mm:ss}";
    }

    private async Task CheckForUpdatesFromSettingsAsync()
    {
        // A false result from WaitAsync(0) means another check holds the gate. This method then
        // returns without releasing, since it never acquired the gate.
        if (_closing || !await _updateUiGate.WaitAsync(0))
        {
            return;
        }
        SetUpdateCheckBusy(true);
        UpdateStatusText.Text = "Проверяю обновления…";
        try
        {
            var result = await _updates.CheckAsync();
            ApplyUpdateCheckResult(result);
            if (result.UpdateAvailable && result.Manifest is not null)
            {
                // Recorded before the prompt so a later background check does not announce the
                // same version again.
                _lastNotifiedUpdateVersion = result.Manifest.Version;
                await OfferUpdateAsync(result.Manifest, userInitiated: true);
            }
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            UpdateStatusText.Text = "Установка отменена в окне Windows. Обновление можно повторить.";
        }
        catch (Exception)
        {
            UpdateStatusText.Text = "Не удалось проверить или установить обновление. Повторите проверку.";
        }
        finally
        {
            SetUpdateCheckBusy(false);
            _updateUiGate.Release();
        }
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        => await CheckForUpdatesFromSettingsAsync();

    private async void UpdateCheckTimer_Tick(object? sender, EventArgs e)
        => await CheckForUpdatesInBackgroundAsync(initialDelay: false);

    private async Task CheckForUpdatesInBackgroundAsync(bool initialDelay)
    {
        // The bool guards against overlapping timer ticks. The gate below additionally guards
        // against a manual check running at the same time.
        if (_closing || _visualPreviewMode || _backgroundUpdateCheckBusy)
        {
            return;
        }

        _backgroundUpdateCheckBusy = true;
        var ownsUpdateUi = false;
        try
        {
            if (initialDelay)
            {
                // Only the startup check waits 5 seconds, so it does not compete with login and
                // the first refresh.
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
            if (_closing)
            {
                return;
            }
            if (!await _updateUiGate.WaitAsync(0))
            {
                return;
            }
            // From here on this call owns the gate. ownsUpdateUi tells catch and finally whether
            // to touch the status and release it.
            ownsUpdateUi = true;

            SetUpdateCheckBusy(true);
            UpdateStatusText.Text = "Проверяю обновления…";
            var result = await _updates.CheckAsync();
            ApplyUpdateCheckResult(result);
            if (!result.UpdateAvailable || result.Manifest is null)
            {
                return;
            }

            var manifest = result.Manifest;
            // A version already announced, by this path or the manual one, is not announced again.
            // The comparison ignores case.
            if (string.Equals(_lastNotifiedUpdateVersion, manifest.Version, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _lastNotifiedUpdateVersion = manifest.Version;
            var availableMessage = $"Доступно обновление MELBERA {manifest.Version}.";
            if (_session is null)
            {
                LoginStatus.Text = availableMessage;
            }
            else
            {
                MainStatusText.Text = availableMessage;
            }
            _tray.ShowInfo(availableMessage);

            // Пользователь уже видит результат в Настройках. Отдельное окно открываем
            // только на обычном запуске; автозапуск остаётся тихим и скачивает обновление
            // лишь после явного подтверждения.
            if (!_startedFromAutostart && IsVisible && WindowState != WindowState.Minimized)
            {
                await OfferUpdateAsync(manifest, userInitiated: false);
            }
        }
        catch
        {
            if (ownsUpdateUi)
            {
                UpdateStatusText.Text = "Не удалось проверить или установить обновление. Повторите проверку.";
            }
        }
        finally
        {
            if (ownsUpdateUi)
            {
                SetUpdateCheckBusy(false);
                _updateUiGate.Release();
            }
            _backgroundUpdateCheckBusy = false;
        }
    }

    private async Task OfferUpdateAsync(WindowsUpdateManifest manifest, bool userInitiated)
    {
        // Bytes to binary megabytes. For example, 52,428,800 bytes shows as 50.0.
        var sizeMb = manifest.SizeBytes / 1024.0 / 1024.0;
        var signatureNote = manifest.Signed
            ? ""
            : "\n\nЭто тестовая owner-beta без Windows code-signing certificate.";
        var result = MessageBox.Show(
            $"Доступна MELBERA {manifest.Version} ({sizeMb:F1} МБ)." +
            $"\n\nСкачать и установить обновление поверх текущей версии?{signatureNote}" +
            "\n\nАккаунт, устройство и настройки будут сохранены.",
            "Обновление MELBERA", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer but Yes postpones the install. The notice goes to the settings page and to
        // whichever panel is visible.
        if (result != MessageBoxResult.Yes)
        {
            var postponedText = $"Обновление {manifest.Version} отложено.";
            UpdateStatusText.Text = postponedText;
            if (_session is null)
            {
                LoginStatus.Text = postponedText;
            }
            else
            {
                MainStatusText.Text = postponedText;
            }
            return;
        }

        // Progress<T> captures the UI synchronization context where it is created, so percentage
        // callbacks update the text boxes on the UI thread.
        var progress = new Progress<int>(value =>
        {
            var text = $"Скачиваю MELBERA {manifest.Version}… {value}%";
            UpdateStatusText.Text = text;
            if (_session is null)
            {
                LoginStatus.Text = text;
            }
            else
            {
                MainStatusText.Text = text;
            }
        });
        var startingText = $"Скачиваю MELBERA {manifest.Version}…";
        UpdateStatusText.Text = startingText;
        if (_session is null)
        {
            LoginStatus.Text = startingText;
        }
        else
        {
            MainStatusText.Text = startingText;
        }
        // Once the installer has been launched, the app has to exit, so the status text says the
        // current version is closing.
        var launchText = await _updates.DownloadAndLaunchAsync(manifest, progress) +
            " Текущая версия закрывается для установки.";
        UpdateStatusText.Text = launchText;
        if (_session is null)
        {
            LoginStatus.Text = launchText;
        }
        else
        {
            MainStatusText.Text = launchText;
        }
        // The exit flag makes Close run the full shutdown path. The background task forces
        // Environment.Exit(0) after 5 seconds, so a slow tunnel teardown cannot keep this process
        // alive past that point.
        _exitRequested = true;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            Environment.Exit(0);
        });
        Close();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RunUiAction(RefreshAllAsync);

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // Сначала останавливаем фоновые таймеры, затем локально разрываем VPN.
        // Сетевой вызов logout выполняется уже после остановки туннеля и
        // не может удержать пользователя подключённым к старому аккаунту.
        StopAuthenticatedTimers();
        // The tunnel stops inside the gate before the server logout call, so no connect can slip
        // in between.
        await RunTunnelExclusiveAsync(async () =>
        {
            await StopTunnelCoreAsync();
            MarkDisconnectedUi("Выход из аккаунта…");
        });

        // Captured locally because HandleUnauthorizedAsync or another path may null _session
        // during the await.
        var previousSession = _session;
        if (previousSession is not null)
        {
            try
            {
                await _api.LogoutAsync(previousSession);
            }
            catch (Exception ex) when (SessionExpirationCoordinator.IsUnauthorized(ex))
            {
                // Токен уже неактивен на сервере; локальная очистка обязательна.
                await HandleUnauthorizedAsync();
                return;
            }
            catch
            {
                // Ошибка отзыва на сервере не должна оставлять пользователя внутри аккаунта.
            }
        }

        // Local sign-out happens whether the server logout succeeded or failed. The selected
        // device is cleared so a different account does not inherit it.
        _sessionStore.Clear();
        _session = null;
        _summary = null;
        _devices = [];
        _state.SelectedDeviceId = null;
        _stateStore.Save(_state);
        ShowLogin();
        LoginStatus.Text = "Вы вышли из MELBERA.";
    }

    private async void CreateDeviceButton_Click(object sender, RoutedEventArgs e) => await RunUiAction(async () =>
    {
        var session = RequireSession();
        // This PC is matched by hardware hash among active Windows slots, compared
        // case-insensitively, so pressing create on a registered machine reuses its slot.
        var hwid = WindowsDeviceIdentity.GetHwidHash();
        var existing = _devices.FirstOrDefault(device =>
            string.Equals(device.DeviceType, "WINDOWS", StringComparison.OrdinalIgnoreCase)
            && string.Equals(device.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase)
            && string.Equals(device.HwidHash, hwid, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // Не пересоздаём слот и не останавливаем уже работающий туннель:
            // пользователь нажал «создать», но текущий ПК уже зарегистрирован.
            if (_xray.IsRunning && _connectedDeviceId == existing.Id)
            {
                _state.SelectedDeviceId = existing.Id;
                _stateStore.Save(_state);
                await RefreshAllAsync();
                DeviceStatusText.Text = "Этот ПК уже зарегистрирован и подключён.";
                return;
            }

            // Registered but not connected through this slot: it is selected through the normal
            // switch path, which reconnects when a tunnel was running.
            await SwitchDeviceAsync(() => Task.FromResult(existing.Id), "Этот ПК уже зарегистрирован. Устройство выбрано.");
            return;
        }

        // No matching slot: a new one is created inside the switch. A server failure leaves the
        // previous selection restored.
        await SwitchDeviceAsync(async () =>
        {
            DeviceStatusText.Text = "Создаю устройство…";
            var created = await _api.CreateWindowsDeviceAsync(
                session,
                WindowsDeviceIdentity.SuggestedDisplayName(),
                hwid);
            return created.Id;
        }, "Windows-устройство создано и выбрано.");
    });

    private async void SelectDeviceButton_Click(object sender, RoutedEventArgs e) => await RunUiAction(async () =>
    {
        // Validation failures are thrown, and RunUiAction shows them in the status texts.
        if (DeviceList.SelectedItem is not MelberaDevice selected)
        {
            throw new InvalidOperationException("Выберите Windows-устройство в списке.");
        }
        if (!string.Equals(selected.DeviceType, "WINDOWS", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Для ПК выберите слот типа WINDOWS.");
        }
        if (!string.Equals(selected.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Это устройство неактивно.");
        }

        // Choosing the slot that is already connected only persists and refreshes. It does not
        // drop the running tunnel.
        if (_xray.IsRunning && _connectedDeviceId == selected.Id)
        {
            _state.SelectedDeviceId = selected.Id;
            _stateStore.Save(_state);
            await RefreshAllAsync();
            DeviceStatusText.Text = "Это устройство уже подключено.";
            return;
        }

        await SwitchDeviceAsync(async () =>
        {
            var hwid = WindowsDeviceIdentity.GetHwidHash();
            // An unbound slot is bound to this PC's hash, and the returned device replaces
            // selected. A slot bound to another hash is refused before any state is saved.
            if (string.IsNullOrWhiteSpace(selected.HwidHash))
            {
                DeviceStatusText.Text = "Привязываю выбранный слот к этому ПК…";
                selected = await _api.BindDeviceAsync(RequireSession(), selected.Id, hwid);
            }
            else if (!string.Equals(selected.HwidHash, hwid, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Этот Windows-слот уже привязан к другому компьютеру.");
            }
            return selected.Id;
        }, "Это устройство выбрано.");
    });

    private async void ConnectButton_Click(object sender, RoutedEventArgs e) => await RunUiAction(ToggleTunnelAsync);

    private Task ToggleTunnelAsync() => RunTunnelExclusiveAsync(async () =>
    {
        // The running state is read after the gate is acquired, so two quick clicks toggle twice
        // rather than both starting a connect.
        if (_xray.IsRunning)
        {
            await StopTunnelCoreAsync();
            MarkDisconnectedUi("Туннель остановлен.");
        }
        else
        {
            await ConnectWithFailureCleanupAsync();
        }
    });

    private void AutoServerButton_Click(object sender, RoutedEventArgs e)
    {
        if (ServerCombo.Items.Count == 0)
        {
            ServerStatusText.Text = "Сначала подключите Windows-устройство, чтобы получить список серверов.";
            return;
        }
        // Selecting combo item 0 runs ServerCombo_SelectionChanged, which persists AUTO (-1) and
        // restarts a running tunnel. ServerList is cleared because it has no AUTO row.
        ServerCombo.SelectedIndex = 0;
        ServerList.SelectedIndex = -1;
        ServerStatusText.Text = "Выбран AUTO · лучший доступный.";
    }

    private void ServerList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Index -1, set by the AUTO button or PopulateServers, means AUTO and is ignored here.
        if (_suppressServerSelection || ServerList.SelectedIndex < 0)
        {
            return;
        }
        // The combo's item 0 is AUTO, so list row i maps to combo item i+1. For example, list row
        // 2 becomes combo item 3, which is node index 2.
        var comboIndex = ServerList.SelectedIndex + 1;
        if (comboIndex < ServerCombo.Items.Count)
        {
            ServerCombo.SelectedIndex = comboIndex;
            if (ServerList.SelectedItem is ServerDisplayItem selected)
            {
                ServerStatusText.Text = selected.Reachable && selected.LatencyMs is { } latency
                    ? $"Выбрано: {selected.Country} · {latency} мс"
                    : $"Выбрано: {selected.Country} · задержка не определена";
            }
        }
    }

    private async void ServerCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressServerSelection || ServerCombo.SelectedIndex < 0)
        {
            return;
        }
        // Combo item 0 gives -1 (AUTO), and item k gives node k-1. The value is saved even when
        // unchanged, but the tunnel restarts only for a real change.
        var nodeIndex = ServerCombo.SelectedIndex - 1;
        var changed = nodeIndex != _state.ManualNodeIndex;
        _state.ManualNodeIndex = nodeIndex;
        _stateStore.Save(_state);
        UpdateLivingMapServer();
        if (changed && _xray.IsRunning)
        {
            await RunUiAction(async () =>
                await RunTunnelExclusiveAsync(async () => await RestartTunnelAsync("Переключаю сервер…")));
        }
    }

    private async void SmartRuCheck_Click(object sender, RoutedEventArgs e)
    {
        // Clicking to the current value only refreshes the label, with no save or restart.
        var enabled = SmartRuCheck.IsChecked == true;
        if (_state.SmartRuEnabled == enabled)
        {
            UpdateRoutingModeText();
            return;
        }
        _state.SmartRuEnabled = enabled;
        // Switching mode also empties the per-domain and per-process lists in state. The saved
        // state holds no exceptions carried over from the other mode.
        _state.DirectDomains = [];
        _state.ProxyDomains = [];
        _state.DirectProcesses = [];
        _stateStore.Save(_state);
        UpdateRoutingModeText();
        if (_xray.IsRunning)
        {
            await RunUiAction(async () => await RunTunnelExclusiveAsync(async () =>
            {
                MainStatusText.Text = enabled
                    ? "Включаю Smart-RU…"
                    : "Переключаю весь интернет через MELBERA…";
                await RestartTunnelAsync(enabled
                    ? "Включаю Smart-RU…"
                    : "Переключаю весь интернет через MELBERA…");
            }));
        }
        else
        {
            MainStatusText.Text = enabled
                ? "Smart-RU включён."
                : "Smart-RU выключен · интернет будет идти через MELBERA.";
        }
    }

    private async void SaveSettingsButton_Click(object sender, RoutedEventArgs e) => await RunUiAction(async () =>
    {
        _state.AutoConnect = AutoConnectCheck.IsChecked == true;
        var previousStartup = _state.StartWithWindows;
        var requestedStartup = StartWithWindowsCheck.IsChecked == true;
        // Windows startup registration is changed only when the checkbox differs from state. On
        // failure the checkbox reverts and the error propagates, so the state below is not saved.
        if (previousStartup != requestedStartup)
        {
            try
            {
                await StartupService.SetEnabledAsync(requestedStartup);
            }
            catch
            {
                StartWithWindowsCheck.IsChecked = previousStartup;
                throw;
            }
        }
        // Reached only after registration succeeded, so the saved flag matches what Windows has.
        _state.StartWithWindows = requestedStartup;
        _stateStore.Save(_state);

        // Уже работающее соединение перезапускается, чтобы применить сохранённые настройки.
        if (_xray.IsRunning)
        {
            // A running tunnel is restarted so the saved settings take effect. A failed restart
            // leaves it stopped, and RunUiAction shows why.
            await RunTunnelExclusiveAsync(async () =>
            {
                await RestartTunnelAsync("Применяю маршрутизацию…");
                SettingsStatusText.Text = "Настройки сохранены и применены.";
            });
        }
        else
        {
            SettingsStatusText.Text = "Настройки сохранены.";
        }
    });

    private async Task RunTunnelExclusiveAsync(Func<Task> action)
    {
        await _tunnelGate.WaitAsync();
        try
        {
            await action();
        }
        finally
        {
            // Released in finally, so an action that throws does not lock out all later tunnel
            // operations.
            _tunnelGate.Release();
        }
    }

    private async Task SwitchDeviceAsync(Func<Task<Guid>> selectBindAndPrepareAsync, string successMessage)
    {
        var tunnelWasConnected = false;
        // Incremented before anything awaits, so any RefreshAllAsync already in flight discards
        // its now-stale results.
        Interlocked.Increment(ref _deviceSelectionRevision);
        _deviceSwitchBusy = true;
        try
        {
            await RunTunnelExclusiveAsync(() => DeviceSwitchCoordinator.SwitchAsync(new DeviceSwitchActions
            {
                TunnelWasConnected = tunnelWasConnected = _xray.IsRunning,
                StopOldTunnelAsync = async () =>
                {
                    MainStatusText.Text = "Останавливаю соединение старого устройства…";
                    await StopTunnelCoreAsync();
                    MarkDisconnectedUi("Старое соединение остановлено. Переключаю устройство…");
                },
                SelectBindAndPersistAsync = async () =>
                {
                    // The caller's delegate creates, binds or picks the slot. Its ID is persisted
                    // only after the delegate succeeds.
                    var selectedId = await selectBindAndPrepareAsync();
                    _state.SelectedDeviceId = selectedId;
                    _stateStore.Save(_state);
                },
                ConnectSelectedDeviceAsync = () => ConnectAsync(),
                EnsureDisconnectedAfterFailureAsync = async () =>
                {
                    await EnsureTunnelStoppedAsync();
                    MarkDisconnectedUi("Не удалось переключить устройство. Туннель отключён.");
                }
            }));
            // Runs after the gate is released, because RefreshAllAsync may take the gate itself to
            // stop a vanished device's tunnel.
            await RefreshAllAsync();
            DeviceStatusText.Text = tunnelWasConnected
                ? successMessage + " Соединение безопасно переподключено."
                : successMessage;
        }
        catch
        {
            // On failure the list selection returns to the persisted device, so the UI does not
            // show a slot that was never selected.
            DeviceList.SelectedItem = _devices.FirstOrDefault(device =>
                device.Id == _state.SelectedDeviceId);
            throw;
        }
        finally
        {
            _deviceSwitchBusy = false;
        }
    }

    private async Task RestartTunnelAsync(string status)
    {
        // Stop, reset the UI, then connect. Any failure is cleaned up to a stopped tunnel and
        // rethrown so the caller's status handling runs.
        try
        {
            await StopTunnelCoreAsync();
            MarkDisconnectedUi(status);
            await ConnectAsync();
        }
        catch
        {
            await EnsureTunnelStoppedAsync();
            MarkDisconnectedUi("Не удалось восстановить соединение. Туннель отключён.");
            throw;
        }
    }

    private async Task ConnectWithFailureCleanupAsync()
    {
        // A failed connect is torn down to a stopped state, with the original exception rethrown
        // to the caller.
        try
        {
            await ConnectAsync();
        }
        catch
        {
            await EnsureTunnelStoppedAsync();
            MarkDisconnectedUi("Подключение не установлено.");
            throw;
        }
    }

    private async Task StopTunnelCoreAsync()
    {
        // The name is taken before the stop. The finally block removes routes and the adapter even
        // when StopAsync throws.
        var tunName = _activeTunName;
        _activeTunName = null;
        try
        {
            await _xray.StopAsync();
        }
        finally
        {
            await _routeGuard.ClearAsync();
            await WindowsWintunDeviceGuard.RemoveAsync(tunName);
            _connectedUnderlay = null;
        }
    }

    private async Task EnsureTunnelStoppedAsync()
    {
        // Swallows cleanup errors so the exception that led to this cleanup reaches the caller
        // unchanged.
        try
        {
            await StopTunnelCoreAsync();
        }
        catch
        {
            // Аварийная очистка не должна скрывать исходную причину ошибки.
        }
    }

    private async Task ConnectAsync()
    {
        var session = RequireSession();
        // The summary checks apply only once a summary has loaded. With none yet, the server-side
        // profile fetch is the first gate.
        if (_summary is not null
            && string.Equals(_summary.SubscriptionStatus, "INACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Нет активного доступа MELBERA.");
        }
        if (_summary is not null && !_summary.TrafficAvailable)
        {
            throw new InvalidOperationException("Доступный трафик закончился. Проверьте тариф или продлите доступ.");
        }
        var selectedDeviceId = _state.SelectedDeviceId
            ?? throw new InvalidOperationException("Сначала выберите существующее Windows-устройство или создайте новое.");
        MainStatusText.Text = "Получаю профиль устройства…";
        // Polls until the profile is ready and binds the slot to this PC if needed. It throws when
        // the slot vanished, is inactive or belongs to another PC.
        var device = await WaitForSelectedDeviceAsync(session, selectedDeviceId);
        var access = await _api.GetAccessLinkAsync(session, device.Id);
        var subscription = await _api.FetchSubscriptionAsync(access.SubscriptionUrl);
        // The node list is replaced from the freshly fetched subscription. PopulateServers
        // rebuilds both lists and starts a latency probe.
        _nodes = SubscriptionParser.Parse(subscription);
        PopulateServers(_nodes);

        // The policy is fetched only if none is held. Newer revisions for a running tunnel come
        // from RoutingRefreshTimer_Tick.
        _policy ??= await _api.GetRoutingPolicyAsync();
        // Read after PopulateServers, which resets an out-of-range saved index to AUTO. For
        // example, saved index 5 with 3 nodes gives combo item 0 and so ManualNodeIndex -1.
        _state.ManualNodeIndex = ServerCombo.SelectedIndex - 1;
        _stateStore.Save(_state);
        await EnsureClientLocationAsync();
        // The awaits above can span a logout, an expiry or a device switch. Any of these aborts
        // before routes or the adapter are created.
        if (Volatile.Read(ref _sessionExpirationStarted) != 0
            || !ReferenceEquals(_session, session)
            || _state.SelectedDeviceId != selectedDeviceId)
        {
            throw new InvalidOperationException("Сессия или выбранное устройство изменились во время подключения. Повторите подключение.");
        }

        MainStatusText.Text = "Определяю физический сетевой путь…";
        var underlay = WindowsOutboundInterfaceSelector.TrySelectDetails()
            ?? throw new InvalidOperationException("Не удалось определить физический IPv4-интерфейс и шлюз Windows.");
        MainStatusText.Text = $"Закрепляю серверы MELBERA через {underlay.Name}…";
        // Server routes are pinned to the physical interface before the tunnel starts, so traffic
        // to the servers does not loop back into the TUN adapter.
        await _routeGuard.PrepareAsync(_nodes, underlay);
        _connectedUnderlay = underlay;

        // The process ID and a per-process counter, both in hex, make each adapter name unique.
        // For example, process 4660 on its third connect uses "melbera-1234-3".
        var tunName = $"melbera-{Environment.ProcessId:x}-{Interlocked.Increment(ref _tunNameSequence):x}";
        // A leftover adapter with the same name is removed before the name is recorded and handed
        // to the config.
        await WindowsWintunDeviceGuard.RemoveAsync(tunName);
        _activeTunName = tunName;
        MainStatusText.Text = $"Запускаю защищённое соединение через {underlay.Name}…";
        var configJson = XrayConfigBuilder.Build(_nodes, _policy, _state,
            underlay.Name, underlay.Ipv4Address.ToString(), tunName);
        try
        {
            await _xray.StartAsync(configJson);
        }
        catch
        {
            await _routeGuard.ClearAsync();
            _activeTunName = null;
            await WindowsWintunDeviceGuard.RemoveAsync(tunName);
            _connectedUnderlay = null;
            throw;
        }
        // Процесс мог завершиться сразу после запуска; тогда подключение
        // считается неудачным.
        if (!_xray.IsRunning)
        {
            throw new InvalidOperationException("Служба VPN завершилась сразу после запуска. Подключение не установлено.");
        }
        // The same session and device check as before, now after start. If it fails, the
        // already-running tunnel is stopped before throwing.
        if (Volatile.Read(ref _sessionExpirationStarted) != 0
            || !ReferenceEquals(_session, session)
            || _state.SelectedDeviceId != selectedDeviceId)
        {
            await StopTunnelCoreAsync();
            throw new InvalidOperationException("Подключение отменено: сессия или устройство изменились.");
        }
        // Per-connection counters and graph reset from here on. Setting _connectedAt is what lets
        // ConnectionTimer_Tick start sampling.
        _connectedDeviceId = device.Id;
        _tray.SetConnected(true);
        _throughput.Reset();
        _downloadHistory.Clear();
        _uploadHistory.Clear();
        _sessionDownloadedBytes = 0;
        _sessionUploadedBytes = 0;
        TrafficSessionText.Text = "0 Б";
        TrafficGraphEmptyText.Visibility = Visibility.Visible;
        TrafficGraphUpdatedText.Text = "сбор данных…";
        _connectedAt = DateTimeOffset.UtcNow;
        _connectedExternalIp = "";
        _connectionTimer.Start();
        _exitIdentityTimer.Start();
        ConnectionText.Text = "Подключено";
        ConnectionMetaText.Text = "00:00:00 · IP: определяю…";
        PowerActionText.Text = "Отключить";
        UpdateLivingMapServer();
        _ = RefreshConnectedExternalIpAsync();
        // ManualNodeIndex was clamped to the node range above, so indexing _nodes here is in
        // bounds whenever it is 0 or more.
        MainStatusText.Text = _state.ManualNodeIndex < 0
            ? $"Подключено · AUTO · определяю страну · Умный маршрут rev {_policy.Revision}"
            : $"Подключено · {ServerLocationCatalog.Resolve(_nodes[_state.ManualNodeIndex]).CountryName} · Умный маршрут rev {_policy.Revision}";
    }

    private async Task<MelberaDevice> WaitForSelectedDeviceAsync(AuthSession session, Guid deviceId)
    {
        var hwid = WindowsDeviceIdentity.GetHwidHash();
        // Up to 8 polls, each followed by a 1.5-second wait when the profile is not ready. That is
        // about 12 seconds of waiting before giving up, plus request time.
        const int maxAttempts = 8;
        MelberaDevice? last = null;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            // The device list is fetched again on each attempt, so a slot deleted or deactivated
            // while waiting is detected.
            var device = (await _api.GetDevicesAsync(session)).FirstOrDefault(x => x.Id == deviceId)
                ?? throw new InvalidOperationException("Выбранное устройство больше не найдено.");
            if (!string.Equals(device.DeviceType, "WINDOWS", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Выбранный слот не является Windows-устройством.");
            }
            if (!string.Equals(device.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Выбранное устройство неактивно.");
            }
            if (string.IsNullOrWhiteSpace(device.HwidHash))
            {
                // An unbound slot is bound to this PC's hash on the first attempt that sees it.
                // Later attempts then see the hash and pass the check.
                device = await _api.BindDeviceAsync(session, device.Id, hwid);
            }
            else if (!string.Equals(device.HwidHash, hwid, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Выбранный слот привязан к другому ПК.");
            }

            last = device;
            if (device.ProfileReady)
            {
                return device;
            }

            MainStatusText.Text = "Профиль готовится…";
            await Task.Delay(1500);
        }
        throw new InvalidOperationException(last is null
            ? "Windows-устройство не найдено."
            : "Профиль ещё готовится. Повторите подключение.");
    }

    private void MaybeShowRenewalReminder(AccountSummary summary)
    {
        string? key = null;
        string? message = null;
        // A null DaysRemaining matches none of these branches. Only expired or inactive access,
        // exactly 1 day and exactly 3 days produce a reminder, so 2 days shows nothing.
        if (string.Equals(summary.SubscriptionStatus, "INACTIVE", StringComparison.OrdinalIgnoreCase)
            || summary.DaysRemaining is <= 0)
        {
            // The key combines the milestone with the expiry date. Each milestone is announced
            // once per expiry date, and a renewal with a new date re-arms it.
            key = $"expired:{summary.AccessValidUntil:yyyy-MM-dd}";
            message = "Доступ MELBERA закончился. Продлить можно в личном кабинете.";
        }
        else if (summary.DaysRemaining == 1)
        {
            key = $"1d:{summary.AccessValidUntil:yyyy-MM-dd}";
            message = "До окончания доступа MELBERA остался 1 день.";
        }
        else if (summary.DaysRemaining == 3)
        {
            key = $"3d:{summary.AccessValidUntil:yyyy-MM-dd}";
            message = "До окончания доступа MELBERA осталось 3 дня.";
        }
        // The last key is persisted, so a reminder already shown is not repeated across restarts.
        if (key is null || message is null || string.Equals(_state.LastRenewalReminderKey, key, StringComparison.Ordinal))
        {
            return;
        }
        _state.LastRenewalReminderKey = key;
        _stateStore.Save(_state);
        _tray.ShowInfo(message);
    }

    private async Task RefreshAllAsync()
    {
        var session = RequireSession();
        // The session reference and the device revision are captured before the three sequential
        // requests. Results are dropped if either changed by the end.
        var deviceSelectionRevision = Volatile.Read(ref _deviceSelectionRevision);
        MainStatusText.Text = "Обновляю данные…";
        var summary = await _api.GetSummaryAsync(session);
        var devices = await _api.GetDevicesAsync(session);
        var policy = await _api.GetRoutingPolicyAsync();
        if (!ReferenceEquals(_session, session) || deviceSelectionRevision != Volatile.Read(ref _deviceSelectionRevision))
        {
            return;
        }
        _summary = summary;
        _devices = devices;
        // While a tunnel runs, the fetched policy is not stored. The routing timer compares
        // revisions against the applied policy and restarts the tunnel when it is newer.
        if (!_xray.IsRunning)
        {
            // Новую политику для работающего туннеля применяет RoutingRefreshTimer_Tick с перезапуском.
            _policy = policy;
        }
        MaybeShowRenewalReminder(summary);

        AccountText.Text = $"{session.Email} · {summary.PlanName ?? "без тарифа"}" +
            (summary.AccessValidUntil is null ? "" : $" · до {summary.AccessValidUntil.Value.LocalDateTime:dd.MM.yyyy HH:mm}") +
            $" · {summary.ActiveDevices}" + (summary.DeviceLimit is > 0 and < 100 ? $" из {summary.DeviceLimit}" : " устройств");
        TariffText.Text = summary.PlanName is string tariffName
            ? tariffName + (summary.AccessValidUntil is null ? "" : $" · до {summary.AccessValidUntil.Value.LocalDateTime:dd.MM.yyyy}")
            : "Без активного тарифа";
        AccountEmailText.Text = session.Email;
        AccountPlanText.Text = summary.PlanName ?? "Без активного тарифа";
        AccountExpiryText.Text = summary.AccessValidUntil?.LocalDateTime.ToString("dd.MM.yyyy") ?? "—";
        AccountDevicesText.Text = $"{summary.ActiveDevices}" + (summary.DeviceLimit is > 0 and < 100 ? $" из {summary.DeviceLimit}" : " устройств");

        var windowsDevices = _devices
            .Where(x => string.Equals(x.DeviceType, "WINDOWS", StringComparison.OrdinalIgnoreCase))
            .ToList();
        DeviceList.ItemsSource = windowsDevices;
        // Пока туннель работает, выбранным считается подключённое устройство;
        // если оно исчезло из аккаунта, туннель останавливается.
        if (_xray.IsRunning && _connectedDeviceId is Guid connectedDeviceId)
        {
            if (!windowsDevices.Any(device => device.Id == connectedDeviceId))
            {
                await RunTunnelExclusiveAsync(async () =>
                {
                    // Checked again inside the gate because a stop or a switch may have happened
                    // while waiting for it.
                    if (_xray.IsRunning && _connectedDeviceId == connectedDeviceId)
                    {
                        await StopTunnelCoreAsync();
                        MarkDisconnectedUi("Подключённое устройство больше недоступно. Туннель остановлен.");
                    }
                });
            }
            else if (connectedDeviceId != _state.SelectedDeviceId)
            {
                _state.SelectedDeviceId = connectedDeviceId;
                _stateStore.Save(_state);
            }
        }

        var hwid = WindowsDeviceIdentity.GetHwidHash();
        // With no valid saved selection, this PC's own active slot (matched by hash) is adopted.
        // Failing that, a stale saved ID is cleared.
        var selected = windowsDevices.FirstOrDefault(x => x.Id == _state.SelectedDeviceId);
        if (selected is null)
        {
            var localWindowsDevice = windowsDevices.FirstOrDefault(device =>
                string.Equals(device.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase)
                && string.Equals(device.HwidHash, hwid, StringComparison.OrdinalIgnoreCase));
            if (localWindowsDevice is not null)
            {
                _state.SelectedDeviceId = localWindowsDevice.Id;
                _stateStore.Save(_state);
                selected = localWindowsDevice;
            }
            else if (_state.SelectedDeviceId is not null)
            {
                // Выбранное устройство больше не найдено: пользователь должен
                // снова выбрать или создать ПК.
                _state.SelectedDeviceId = null;
                _stateStore.Save(_state);
            }
        }
        DeviceList.SelectedItem = selected;
        if (selected is null)
        {
            // Without a selected device the Devices tab opens, since connecting needs one.
            MainTabs.SelectedItem = DevicesTab;
        }
        SelectedDeviceText.Text = selected is null ? "Windows-устройство не выбрано" : $"Устройство: {selected.DisplayName ?? selected.Id.ToString()}";
        TrafficText.Text = selected?.TrafficUsedBytes is long used ? FormatBytes(used) : "Нет данных";
        TrafficTotalText.Text = selected?.TrafficUsedBytes is long usedBytes ? FormatBytes(usedBytes) : "Нет данных";
        TrafficDeviceText.Text = selected?.DisplayName ?? selected?.Id.ToString() ?? "Windows-устройство не выбрано";
        TrafficAvailabilityText.Text = summary.TrafficAvailable ? "Доступен" : "Лимит исчерпан";
        DeviceStatusText.Text = windowsDevices.Count == 0
            ? "В аккаунте пока нет Windows-устройств."
            : "Выберите существующий слот или создайте этот ПК.";

        // Reports the fetched revision, even when a running tunnel still uses an older applied
        // policy.
        MainStatusText.Text = $"Умный маршрут синхронизирован · rev {policy.Revision}";
    }

    private void PopulateServers(IReadOnlyList<VlessNode> nodes)
    {
        var manualIndex = _state.ManualNodeIndex;
        // Suppressed for the whole rebuild. Clearing and refilling the combo would otherwise save
        // index changes and restart a running tunnel.
        _suppressServerSelection = true;
        try
        {
            ServerCombo.Items.Clear();
            ServerCombo.Items.Add("AUTO · лучший доступный");
            foreach (var node in nodes)
            {
                ServerCombo.Items.Add(ServerLocationCatalog.Resolve(node).CountryName);
            }

            // Items start as reachable with no latency until the probe below replaces them.
            _serverProbeSnapshot = nodes
                .Select(node => new ServerDisplayItem(node, null, true))
                .ToArray();
            ServerList.ItemsSource = _serverProbeSnapshot;
            // A saved index outside the new node list falls back to AUTO, which is combo item 0
            // and no list row.
            ServerCombo.SelectedIndex = manualIndex >= 0 && manualIndex < nodes.Count ? manualIndex + 1 : 0;
            ServerList.SelectedIndex = manualIndex >= 0 && manualIndex < nodes.Count ? manualIndex : -1;
            UpdateLivingMapServer();
            ServerStatusText.Text = nodes.Count == 0
                ? "Серверы не найдены в профиле."
                : (manualIndex >= 0 && manualIndex < nodes.Count
                    ? $"Выбрано: {ServerLocationCatalog.Resolve(nodes[manualIndex]).CountryName}"
                    : $"Доступно серверов: {nodes.Count}. AUTO выберет лучший.");
            // The first latency probe runs in the background. Its results apply only if _nodes
            // still refers to this same list.
            _ = RefreshServerLatencyAsync(nodes, manualIndex);
        }
        finally
        {
            _suppressServerSelection = false;
        }
    }

    private void UpdateLivingMapServer()
    {
        // Combo item k maps to node k-1. A valid manual choice always drives the map directly.
        var selected = ServerCombo.SelectedIndex - 1;
        if (selected >= 0 && selected < _nodes.Count)
        {
            var location = ServerLocationCatalog.Resolve(_nodes[selected]);
            LivingMap.SetServerLocation(location.CountryName, location.Latitude, location.Longitude);
        }
        else if (_xray.IsRunning
            && !string.IsNullOrWhiteSpace(_connectedExitCountry)
            && !string.IsNullOrWhiteSpace(_connectedExitLocationIp))
        {
            // Точка реального выхода уже определена внешним geo-сервисом;
            // не перезаписываем её.
            return;
        }
        else
        {
            // Пока реальный выход не подтверждён внешним geo-сервисом, карта
            // показывает лучший по задержке сервер; затем его уточняет
            // RefreshConnectedExternalIpAsync().
            var first = _serverProbeSnapshot
                .Where(item => item.Reachable)
                .OrderBy(item => item.LatencyMs ?? long.MaxValue)
                .FirstOrDefault()?.Node
                ?? _nodes.FirstOrDefault();
            if (first is not null)
            {
                var location = ServerLocationCatalog.Resolve(first);
                LivingMap.SetServerLocation("AUTO · " + location.CountryName, location.Latitude, location.Longitude);
            }
            else
            {
                LivingMap.SetServerLocation("AUTO · оптимальный сервер", null);
            }
        }
    }

    /// <summary>
    /// Lets external callers bring the window back through the same path as the tray icon.
    /// </summary>
    public void RestoreFromExternalActivation() => RestoreFromTray();

    private void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        // Windows может не поднимать окно фокусом после закрытия контекстного
        // меню. Временный Topmost гарантирует видимое восстановление, но не
        // оставляет MELBERA закреплённым поверх других приложений.
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private async Task RefreshServerLatencyAsync(IReadOnlyList<VlessNode> nodes, int selectedIndex)
    {
        if (nodes.Count == 0 || _serverLatencyRefreshBusy)
        {
            return;
        }
        _serverLatencyRefreshBusy = true;
        try
        {
            var probed = await ServerProbeService.ProbeAsync(nodes);
            // A reconnect may have replaced _nodes during the probe. Comparing references drops
            // results that belong to the old list.
            if (!ReferenceEquals(nodes, _nodes))
            {
                return;
            }
            await Dispatcher.InvokeAsync(() =>
            {
                _serverProbeSnapshot = probed;
                // ServerDisplayItem только для отображения; выбранный индекс
                // восстанавливается из ManualNodeIndex/ComboBox (индекс -1 = AUTO).
                ServerList.ItemsSource = probed;
                // The list selection is mapped again from ManualNodeIndex because ItemsSource was
                // replaced. For example, -1 (AUTO) or an index beyond the probed list clears the
                // selection.
                ServerList.SelectedIndex = _state.ManualNodeIndex >= 0 && _state.ManualNodeIndex < probed.Count
                    ? _state.ManualNodeIndex
                    : -1;
                // Unreachable servers are excluded, and a reachable server with unknown latency
                // sorts last.
                var bestItems = probed.Where(item => item.Reachable)
                    .OrderBy(item => item.LatencyMs ?? long.MaxValue)
                    .ToArray();
                ServerStatusText.Text = bestItems.Length == 0
                    ? $"Доступно серверов: {probed.Count}. Пинг пока не получен."
                    : $"Доступно серверов: {probed.Count}. Лучший пинг: {bestItems[0].Country} · {bestItems[0].LatencyMs} мс.";

                // До подключения карта показывает лучший по задержке сервер;
                // после подключения страну выхода определяет внешний geo-сервис.
                if (_state.ManualNodeIndex < 0 && !_xray.IsRunning)
                {
                    UpdateLivingMapServer();
                }
            });
        }
        catch
        {
            // Ошибка проверки задержек не должна мешать работе туннеля.
        }
        finally
        {
            _serverLatencyRefreshBusy = false;
        }
    }

    /// <summary>
    /// Actions that need an account call this. The exception message becomes the user-facing status
    /// through RunUiAction.
    /// </summary>
    private AuthSession RequireSession() => _session ?? throw new InvalidOperationException("Войдите в аккаунт MELBERA.");

    private void StartAuthenticatedTimers()
    {
        // The exit-identity and connection timers are not started here. ConnectAsync starts them
        // only when a tunnel comes up.
        if (_session is null || _closing)
        {
            return;
        }
        _routingRefreshTimer.Start();
        _accountRefreshTimer.Start();
        _serverLatencyTimer.Start();
    }

    private void StopAuthenticatedTimers()
    {
        _routingRefreshTimer.Stop();
        _accountRefreshTimer.Stop();
        _serverLatencyTimer.Stop();
        _exitIdentityTimer.Stop();
        _connectionTimer.Stop();
        // A pending network recovery is cancelled too, so it cannot reconnect after logout, expiry
        // or shutdown.
        _networkRecoveryDelay?.Cancel();
        _networkRecoveryDelay?.Dispose();
        _networkRecoveryDelay = null;
    }

    private async Task HandleUnauthorizedAsync()
    {
        // Only the first unauthorized error of a session runs this. Concurrent failures from
        // timers and UI actions return here. LoginButton_Click re-arms it.
        if (Interlocked.CompareExchange(ref _sessionExpirationStarted, 1, 0) != 0)
        {
            return;
        }
        // Timers stop before the coordinator runs, so no further tick sends requests with the dead
        // token.
        StopAuthenticatedTimers();
        await SessionExpirationCoordinator.HandleAsync(new SessionExpirationActions
        {
            StopTunnelAsync = () => RunTunnelExclusiveAsync(async () =>
            {
                await EnsureTunnelStoppedAsync();
                MarkDisconnectedUi(SessionExpirationCoordinator.ExpiredMessage);
            }),
            StopBackgroundTimers = StopAuthenticatedTimers,
            ClearCredentialSession = _sessionStore.Clear,
            ClearInMemorySession = () =>
            {
                _session = null;
                _summary = null;
                _devices = [];
                _nodes = [];
            },
            ShowLogin = message =>
            {
                ShowLogin();
                LoginStatus.Text = message;
            }
        });
    }

    private void ShowLocalStateRecoveryWarning()
    {
        // LastRecoveryWarning is set by _stateStore; when it is blank there is nothing to show.
        // Otherwise it goes to the visible panel and as a tray notice.
        if (string.IsNullOrWhiteSpace(_stateStore.LastRecoveryWarning))
        {
            return;
        }
        if (_session is null)
        {
            LoginStatus.Text = _stateStore.LastRecoveryWarning;
        }
        else
        {
            MainStatusText.Text = _stateStore.LastRecoveryWarning;
        }
        _tray.ShowInfo(_stateStore.LastRecoveryWarning);
    }

    private void ShowLogin()
    {
        AppPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
    }

    private void ShowApp()
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        AppPanel.Visibility = Visibility.Visible;
        // Clears any leftover login or error text so it does not reappear on the next sign-out.
        LoginStatus.Text = "";
    }

    private void SetLoginBusy(bool busy, string message)
    {
        LoginButton.IsEnabled = !busy;
        RegisterButton.IsEnabled = !busy;
        ResendVerificationButton.IsEnabled = !busy;
        PasswordResetButton.IsEnabled = !busy;
        LoginStatus.Text = message ?? "";
    }

    private async Task RunUiAction(Func<Task> action)
    {
        try
        {
            // The whole window is disabled for the action, so the user cannot start a second
            // action while this one runs.
            IsEnabled = false;
            await action();
        }
        catch (Exception ex) when (_session is not null && SessionExpirationCoordinator.IsUnauthorized(ex))
        {
            await HandleUnauthorizedAsync();
        }
        catch (Exception ex)
        {
            var text = Friendly(ex);
            MainStatusText.Text = text;
            DeviceStatusText.Text = text;
            SettingsStatusText.Text = text;
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private static string FormatRate(double bytesPerSecond)
    {
        // Bytes become bits (times 8), then decimal units. For example, 100 B/s shows as 800
        // bit/s, and 150,000 B/s becomes 1,200,000 bit/s, shown as 1.2 Mbit/s.
        var bitsPerSecond = Math.Max(0, bytesPerSecond) * 8;
        if (bitsPerSecond < 1000)
        {
            return $"{bitsPerSecond:F0} бит/с";
        }
        if (bitsPerSecond < 1_000_000)
        {
            return $"{bitsPerSecond / 1000:F0} Кбит/с";
        }
        return $"{bitsPerSecond / 1_000_000:F1} Мбит/с";
    }

    private static string FormatBytes(long bytes)
    {
        // Uses binary steps of 1024. For example, 1,572,864 bytes is 1536 KB, which shows as 1.5
        // MB.
        if (bytes < 1024) return $"{bytes} Б";
        var kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:F1} КБ";
        var mb = kb / 1024;
        if (mb < 1024) return $"{mb:F1} МБ";
        var gb = mb / 1024;
        return $"{gb:F2} ГБ";
    }

    private static List<string> ParseList(string input) => input
        .Replace("\r", "\n")
        .Split(['\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    private void LoadSettingsIntoUi()
    {
        SmartRuCheck.IsChecked = _state.SmartRuEnabled;
        UpdateRoutingModeText();
        AutoConnectCheck.IsChecked = _state.AutoConnect;
        StartWithWindowsCheck.IsChecked = _state.StartWithWindows;
    }

    private void UpdateRoutingModeText()
    {
        RoutingModeText.Text = _state.SmartRuEnabled
            ? "Smart-RU · российские сервисы напрямую"
            : "Весь интернет через MELBERA";
    }

    /// <summary>
    /// Server API errors are prefixed to show where they came from. Any other exception shows its
    /// own message.
    /// </summary>
    private static string Friendly(Exception ex) => ex is MelberaApiException api
        ? $"Сервер MELBERA: {api.Message}"
        : ex.Message;

    /// <summary>
    /// Fills every control with fixed sample data and writes a PNG of the login panel, each tab,
    /// and compact and wide layouts into outputDirectory. No network or tunnel code is called.
    /// </summary>
    internal void RenderVisualPreviews(string outputDirectory)
    {
        static VlessNode PreviewNode(string name) => new(
            "preview", "127.0.0.1", 443, name, "tcp", "tls", null, null, null,
            null, null, null, null, null, null, Array.Empty<string>());

        Directory.CreateDirectory(outputDirectory);
        Width = 1280;
        Height = 800;

        LoginPanel.Visibility = Visibility.Visible;
        AppPanel.Visibility = Visibility.Collapsed;
        RenderPreview(Path.Combine(outputDirectory, "00-login.png"));

        LoginPanel.Visibility = Visibility.Collapsed;
        AppPanel.Visibility = Visibility.Visible;
        AccountText.Text = "owner@mail.example · owner-beta";
        TariffText.Text = "MELBERA · 3 устройства";
        DownloadSpeedText.Text = "184 Мбит/с";
        UploadSpeedText.Text = "46 Мбит/с";
        TrafficText.Text = "12,4 ГБ";
        ConnectionText.Text = "Подключено";
        ConnectionMetaText.Text = "00:18:42 · IP: 203.0.113.25";
        LivingMap.SetClientLocation("Санкт-Петербург", "Определено приблизительно по IP", 59.9343, 30.3351);
        LivingMap.SetServerLocation("Финляндия", 60.1699, 24.9384);
        SelectedDeviceText.Text = "DESKTOP · WINDOWS";
        PowerActionText.Text = "Отключить";
        MainStatusText.Text = "Защищённое соединение активно · Умный маршрут включён";
        ServerList.DisplayMemberPath = "";
        // Items.Clear and Items.Add work here only because no ItemsSource has been set in preview
        // mode. WPF throws on direct Items changes once ItemsSource is set.
        ServerList.Items.Clear();
        ServerList.Items.Add(new ServerDisplayItem(PreviewNode("Netherlands · Amsterdam"), 24, true));
        ServerList.Items.Add(new ServerDisplayItem(PreviewNode("Finland · Helsinki"), 28, true));
        ServerList.Items.Add(new ServerDisplayItem(PreviewNode("Germany · Frankfurt"), 31, true));
        ServerList.Items.Add(new ServerDisplayItem(PreviewNode("France · Paris"), 33, true));
        ServerList.Items.Add(new ServerDisplayItem(PreviewNode("United Kingdom · London"), 36, true));
        ServerList.Items.Add(new ServerDisplayItem(PreviewNode("Poland · Warsaw"), 38, true));
        ServerList.Items.Add(new ServerDisplayItem(PreviewNode("Sweden · Stockholm"), 42, true));
        ServerList.Items.Add(new ServerDisplayItem(PreviewNode("United States · New York"), 78, true));
        ServerList.SelectedIndex = 2;
        ServerStatusText.Text = "8 узлов доступны · лучший пинг: Нидерланды · 24 мс";
        AccountEmailText.Text = "owner@mail.example";
        AccountPlanText.Text = "MELBERA Pro";
        AccountExpiryText.Text = "12.02.2026";
        AccountDevicesText.Text = "2 / 5";
        DeviceList.Items.Clear();
        DeviceList.Items.Add("DESKTOP · WINDOWS · ACTIVE");
        DeviceList.Items.Add("Ноутбук · WINDOWS · ACTIVE");
        DeviceStatusText.Text = "Этот компьютер выбран и привязан.";
        TrafficTotalText.Text = "12,4 ГБ";
        TrafficDeviceText.Text = "DESKTOP · WINDOWS";
        TrafficAvailabilityText.Text = "Активен";
        TrafficSessionText.Text = "286 МБ";
        TrafficLiveDownloadText.Text = "147 Мбит/с";
        TrafficLiveUploadText.Text = "36,8 Мбит/с";
        // Passes the samples through the same history path as live ticks, so the graph renders
        // exactly as in real use.
        foreach (var sample in new[]
        {
            new ThroughputSample(1_100_000, 240_000),
            new ThroughputSample(3_600_000, 620_000),
            new ThroughputSample(8_900_000, 1_100_000),
            new ThroughputSample(15_500_000, 2_200_000),
            new ThroughputSample(12_300_000, 3_100_000),
            new ThroughputSample(7_200_000, 2_300_000),
            new ThroughputSample(18_400_000, 4_600_000)
        })
        {
            PushThroughputSample(sample);
        }
        SmartRuCheck.IsChecked = true;
        RoutingModeText.Text = "Smart-RU · российские сервисы напрямую";
        StartWithWindowsCheck.IsChecked = true;
        AutoConnectCheck.IsChecked = true;
        DiagnosticsText.Text = "MELBERA diagnostics\nTunnel: ready\nУмный маршрут: active\nXray: v26.9.30";

        var tabOutputs = new[]
        {
            "01-home.png",
            "02-servers.png",
            "03-account.png",
            "04-devices.png",
            "05-traffic.png",
            "06-routing.png",
            "07-settings.png"
        };
        // Iterates up to the smaller of the tab count and the file-name count, so an extra tab is
        // skipped rather than indexing past the array.
        for (var index = 0; index < MainTabs.Items.Count && index < tabOutputs.Length; index++)
        {
            MainTabs.SelectedIndex = index;
            RenderPreview(Path.Combine(outputDirectory, tabOutputs[index]));
        }

        MainTabs.SelectedIndex = 0;
        RenderPreview(Path.Combine(outputDirectory, "08-home-compact.png"), 1000, 680);
        // Index 6 is the tab rendered as the settings file in the loop above.
        MainTabs.SelectedIndex = 6;
        RenderPreview(Path.Combine(outputDirectory, "09-settings-compact.png"), 1000, 680);
        MainTabs.SelectedIndex = 0;
        RenderPreview(Path.Combine(outputDirectory, "10-home-wide.png"), 1600, 900);
    }

    private void RenderPreview(string path, int width = 1280, int height = 800)
    {
        // The root is sized, measured, arranged and laid out first, because an element must be
        // laid out before RenderTargetBitmap renders it. At 96 DPI one pixel equals one
        // device-independent unit.
        var size = new Size(width, height);
        WindowRoot.Width = width;
        WindowRoot.Height = height;
        WindowRoot.Measure(size);
        WindowRoot.Arrange(new Rect(new Point(0, 0), size));
        WindowRoot.UpdateLayout();

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(WindowRoot);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_visualPreviewMode)
        {
            _tray.Dispose();
            return;
        }
        // An ordinary close cancels and hides to the tray, leaving the tunnel and timers running.
        if (!_exitRequested)
        {
            e.Cancel = true;
            Hide();
            _tray.ShowInfo("MELBERA продолжает работать в системном трее.");
            return;
        }
        // The Close at the end re-enters this handler. With _closing already set it returns
        // without cancelling, so the window really closes.
        if (_closing)
        {
            return;
        }

        _closing = true;
        _updateCheckTimer.Stop();
        StopAuthenticatedTimers();
        // The static event subscriptions are removed so they cannot call back into a closed
        // window.
        NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
        SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
        _xray.UnexpectedExit -= Xray_UnexpectedExit;
        // Cancelled first because teardown is async. The finally block clears the cancel flag and
        // calls Close again once the tunnel is stopped, even if stopping threw.
        e.Cancel = true;
        try
        {
            await RunTunnelExclusiveAsync(async () =>
            {
                await StopTunnelCoreAsync();
                _tray.SetConnected(false);
            });
        }
        finally
        {
            _tray.Dispose();
            e.Cancel = false;
            Close();
        }
    }
}
