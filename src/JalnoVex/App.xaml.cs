/*
 * Shows unhandled UI-thread exceptions in an error dialog instead of letting them end the
 * application.
 */
using System.Windows;
using System.Windows.Threading;

namespace JalnoVex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(
                "An unexpected error occurred:\n" + args.Exception.Message,
                "LordeLio Recovery",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking it handled stops the dispatcher from rethrowing, so the application keeps
            // running after the dialog.
            args.Handled = true;
        };
        base.OnStartup(e);
    }
}
