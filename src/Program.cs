/*
 * Starts the app: Velopack's install hooks run first, then a process that acquires the
 * single-instance handle runs the App, while any later launch signals it and exits.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Tuner.Services;
using Velopack;

namespace Tuner;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => LocalData.RemoveAll()).Run();

        // The using declaration keeps the handle held until Main returns, so it lasts through
        // app.Run.
        using var instance = SingleInstance.TryAcquire();
        if (instance == null)
        {
            SingleInstance.SignalPrimary();
            return;
        }

        var app = new App();
        app.InitializeComponent();
        App.Instance = instance;
        app.Run();
    }
}
