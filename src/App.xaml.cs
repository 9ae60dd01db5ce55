/*
 * Runs process start-up and shutdown. A named mutex lets only one instance run. When the mutex
 * already exists, a second launch shows a notice and quits before it registers any exception
 * handlers or creates the main window. Otherwise three global exception hooks are registered and
 * the main window is opened, with a start-up failure logged and reported together with the log
 * path. OnExit removes the hooks and releases the mutex, whose lifetime marks the running
 * instance.
 */
using System.Windows;
using System.Threading;
using System.Threading.Tasks;

namespace ElbeZo.Windows;

public partial class App : Application
{
    private const string SingleInstanceName = "Local\\DorleNo.Windows.1.3";
    private Mutex? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The Local prefix scopes the mutex to the current user session. createdNew is false when
        // another process in that session already holds the name, and in that case ownership is
        // not granted to this call.
        _singleInstance = new Mutex(true, SingleInstanceName, out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show("DorleNo уже запущен. / DorleNo is already running.", "DorleNo", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // These hooks are registered only after the single-instance check passes, so a duplicate
        // launch never logs through them.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        base.OnStartup(e);
        try
        {
            Services.ClientLog.Write("Application startup");
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
        catch (Exception ex)
        {
            Services.ClientLog.Write("Fatal startup failure", ex);
            // GetBaseException walks down to the innermost exception, so the dialog shows the root
            // cause instead of a wrapper's message.
            var message = ex.GetBaseException().Message;
            MessageBox.Show(
                "DorleNo не удалось запустить. Журнал: " + Services.AppPaths.ClientLogPath + "\n\nПричина: " + message
                + "\n\nDorleNo could not start. Log: " + Services.AppPaths.ClientLogPath + "\n\nReason: " + message,
                "DorleNo", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code -1 tells whatever launched the process that start-up failed.
            Shutdown(-1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Services.ClientLog.Write("Application exit");
        DispatcherUnhandledException -= OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Services.ClientLog.Write("UI exception", e.Exception);
        // Marking the exception handled stops it from ending the process, so the user sees a
        // warning and the app keeps running.
        e.Handled = true;
        MessageBox.Show("Операция завершилась ошибкой, но приложение продолжает работу.\n\nThe operation failed, but the application is still running." + "\n\n" + e.Exception.Message, "DorleNo", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e) => Services.ClientLog.Write("Unhandled process exception", e.ExceptionObject as Exception);
    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Services.ClientLog.Write("Unobserved task exception", e.Exception);
        // Marking the exception observed after logging it keeps the task's fault from being raised
        // again.
        e.SetObserved();
    }
}
