/*
 * Starts the application in one of two modes. With exactly two arguments, the first being
 * "--apply-update", it runs the update installer on the second argument and exits without opening
 * a window. Otherwise it shows the main window, reports a healthy start to the installer and warns
 * if "--update-failed" was passed. A failure in either mode shows a message and exits with code 1.
 */
using System;
using System.Windows;

namespace MajesticRules;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Length == 2 && e.Args[0] == "--apply-update")
        {
            // No window is open while the install is awaited, so the application is kept running
            // until Shutdown is called explicitly.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                await Services.UpdateInstaller.RunAsync(e.Args[1]);
                Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось завершить обновление.\n\n" + ex.Message, "Majestic Rules",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(1);
            }
            return;
        }

        try
        {
            MainWindow = new MainWindow();
            MainWindow.Show();
            // An updated version confirms here that it started; without it the updater rolls back.
            Services.UpdateInstaller.MarkHealthy(e.Args);
            if (e.Args.Contains("--update-failed"))
            {
                MessageBox.Show("Обновление не установлено: восстановлена предыдущая версия.", "Majestic Rules",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Majestic Rules");
            Shutdown(1);
        }
    }
}
