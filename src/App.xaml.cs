/*
 * Picks a startup mode from the command-line arguments: a self-test run, a cloud test run, or the
 * normal main window. Both test modes exit with code 0 on success and 1 on failure, and return
 * before any window exists. Interactive mode shows UI-thread exceptions in a warning box and marks
 * them handled, so they don't end the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Rentatro.Native;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--self-test"))
        {
            try { NativeTests.Run(e.Args); Shutdown(0); }
            catch (Exception ex) { NativeTests.Fail(ex, e.Args); Shutdown(1); }
            return;
        }
        if (e.Args.Contains("--cloud-test"))
        {
            // Task.Run moves the async test off the UI thread, so blocking on GetResult cannot
            // deadlock waiting for the dispatcher.
            try { Task.Run(() => NativeTests.Cloud(e.Args)).GetAwaiter().GetResult(); Shutdown(0); }
            catch (Exception ex)
            {
                // The third argument is the output path; without it only the exit code reports
                // the failure.
                if (e.Args.Length > 2) File.WriteAllText(e.Args[2], ex.ToString());
                Shutdown(1);
            }
            return;
        }
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(args.Exception.Message, "金织 · 操作未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
            args.Handled = true;
        };
        new MainWindow().Show();
    }
}
