/*
 * Keeps one running instance per session and brings its window forward when the app is launched
 * again. The first process takes a named mutex, creates a named activation event and starts a
 * background task that waits on it. A later process finds the mutex already held, signals that
 * event and exits. The listener then asks the existing main window to restore itself on the UI
 * thread. A "--visual-preview" argument skips all of this, renders previews to a folder and shuts
 * down.
 */
using System;
using System.IO;
using System.Windows;
using System.Runtime.InteropServices;
using Melbera.Windows.Services;

namespace Melbera.Windows;

public partial class App : Application
{
    private const string AppUserModelId = "MELBERA.Windows";
    /// <summary>
    /// The "Local\" prefix scopes the mutex and event to the current session, so separate sessions
    /// each get their own instance.
    /// </summary>
    private const string InstanceMutexName = @"Local\MELBERA.Windows.V1.Instance";
    private const string ActivateEventName = @"Local\MELBERA.Windows.V1.Activate";

    private System.Threading.Mutex? _instanceMutex;
    private System.Threading.EventWaitHandle? _activateEvent;
    private System.Threading.EventWaitHandle? _stopListener;
    private System.Threading.Tasks.Task? _listenerTask;
    /// <summary>
    /// True only for the first instance, which is the only process allowed to release the mutex on
    /// exit.
    /// </summary>
    private bool _ownsMutex;

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Set before any window exists so that the taskbar uses this identity for the windows.
        SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
        // Runs before both branches, so preview mode also has the "AiAgentBitmap" resource.
        PrepareAiAgentBitmap();

        if (e.Args.Length > 0 &&
            string.Equals(e.Args[0], "--visual-preview", StringComparison.OrdinalIgnoreCase))
        {
            base.OnStartup(e);
            // Forces software rendering so the preview capture does not depend on the GPU.
            System.Windows.Media.RenderOptions.ProcessRenderMode =
                System.Windows.Interop.RenderMode.SoftwareOnly;

            string outputDirectory = e.Args.Length > 1
                ? e.Args[1]
                : Path.Combine(MelberaDataFolder.FullPath, "VisualPreview");

            var preview = new MainWindow
            {
                ShowInTaskbar = false
            };

            MainWindow = preview;
            preview.RenderVisualPreviews(outputDirectory);
            preview.Close();
            Shutdown();
            return;
        }

        // Requests initial ownership; isOnlyInstance is true only if this call created the mutex.
        _instanceMutex = new System.Threading.Mutex(true, InstanceMutexName, out bool isOnlyInstance);
        _ownsMutex = isOnlyInstance;

        if (!isOnlyInstance)
        {
            // The first instance may not have created the event yet, so retry up to 20 times at 50
            // ms (about one second) before giving up.
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    using var eventHandle = System.Threading.EventWaitHandle.OpenExisting(ActivateEventName);
                    eventHandle.Set();
                    break;
                }
                catch (System.Threading.WaitHandleCannotBeOpenedException)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }

            Shutdown();
            return;
        }

        // AutoReset lets each Set release one wait, so each relaunch gives one restore.
        _activateEvent = new System.Threading.EventWaitHandle(
            false,
            System.Threading.EventResetMode.AutoReset,
            ActivateEventName);
        _stopListener = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
        _listenerTask = System.Threading.Tasks.Task.Run(ListenForActivation);

        base.OnStartup(e);

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    private void PrepareAiAgentBitmap()
    {
        var info = Application.GetResourceStream(new Uri("pack://application:,,,/MELBERA;component/Assets/melbera-ai-agent.jpg", UriKind.Absolute))
                   ?? throw new InvalidOperationException("MELBERA AI-agent asset is missing.");

        // Re-encodes the JPEG to PNG through System.Drawing before WPF decodes it.
        using (info.Stream)
        using (var image = System.Drawing.Image.FromStream(info.Stream, useEmbeddedColorManagement: false, validateImageData: false))
        using (var png = new MemoryStream())
        {
            image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            png.Position = 0;

            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole stream now, which is required because the PNG stream is
            // disposed when this block ends.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = png;
            bitmap.EndInit();
            // Freezing lets the bitmap be used from any thread.
            bitmap.Freeze();
            Resources["AiAgentBitmap"] = bitmap;
        }
    }

    private void ListenForActivation()
    {
        var activateEvent = _activateEvent;
        var stopListener = _stopListener;

        if (activateEvent is null || stopListener is null)
        {
            return;
        }

        var handles = new[] { activateEvent, stopListener };
        // WaitAny returns 0 for an activation and 1 for the stop signal, which ends the loop.
        while (System.Threading.WaitHandle.WaitAny(handles) == 0)
        {
            // The window must be touched on the UI thread, so the restore is queued to the
            // dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (MainWindow is MainWindow main)
                {
                    main.RestoreFromExternalActivation();
                }
            }));
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _stopListener?.Set();

        try
        {
            // Waits at most one second; errors from the task are ignored so shutdown continues.
            _listenerTask?.Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
        }

        _activateEvent?.Dispose();
        _stopListener?.Dispose();

        if (_ownsMutex)
        {
            try { _instanceMutex?.ReleaseMutex(); }
            catch (ApplicationException) { }
        }

        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
