/*
 * Starts the launcher: sets up shared state from the base directory, sends a crash report left by
 * an earlier run, then records later unhandled exceptions through ProblemReport.
 */
using System;
using System.Windows;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher;

/// <summary>Logika interaksi untuk App.xaml</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        AppState.Init(AppDomain.CurrentDomain.BaseDirectory);

        ProblemReport.SendPendingCrash();

        // Handled stays false, so after the message box the application still shuts down.
        DispatcherUnhandledException += (_, args) =>
        {
            ProblemReport.RememberCrash(args.Exception);
            MessageBox.Show(
                "Launcher mengalami error dan perlu ditutup:\n" + args.Exception.Message,
                "Project D Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Only Exception objects are recorded; other thrown values are ignored.
            if (args.ExceptionObject is Exception ex)
            {
                ProblemReport.RememberCrash(ex);
            }
        };

        base.OnStartup(e);
    }
}
