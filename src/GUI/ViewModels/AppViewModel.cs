/*
 * Tray-facing actions for the desktop app: shutting it down, and bringing its main window back or
 * creating it when none exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI;
using System;

namespace ZalleZo.LocalApp.GUI.ViewModels
{
    public class AppViewModel : ReactiveObject
    {
        public void Exit()
        {
            // Does nothing unless the app runs under the classic desktop lifetime.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
        }
        
        public void Show()
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                var mainWindow = lifetime.MainWindow;
                if (mainWindow != null)
                {
                    // A minimized window is set back to Normal before Show is called.
                    if (mainWindow.WindowState == WindowState.Minimized)
                    {
                        mainWindow.WindowState = WindowState.Normal;
                    }
                    
                    mainWindow.Show();
                    return;
                }

                // With no main window, a new one is built through App.CreateWindow; the
                // null-conditional Show does nothing if MainWindow is still null afterwards.
                App.CreateWindow(lifetime);
                lifetime.MainWindow?.Show();
            }
        }

        public void ClickedTrayIcon(EventArgs e)
        {
        }
    }
}
