using System;
using System.IO;
using System.Threading;
using Ralvotor.Core;
using Velopack;
using WinRT;
using static Ralvotor.Core.RalvotorPaths;

namespace Ralvotor.App;

/// <summary>
/// Entry point; the order of steps in Main matters.
/// </summary>
public static class Program
{
    [STAThread]
    private static int Main( string[ ] args )
    {
        // Velopack's hook handlers run inline on the main thread; don't log
        // anything slow here or Setup/Update.exe kills this process tree
        // before anything returns.
        if ( Services.Updater.IsInstalled )
        {
            VelopackApp.Build( )
                .SetLogger( Services.Updater.Logger )
                .OnBeforeUninstallFastCallback( _ =>
                {
                    // Open the log before removing the sign-in entry, so the uninstall step is
                    // recorded.
                    Log.Open( Path.Combine( Logs, "uninstall.log" ) );

                    Services.LoginItem.RemoveForUninstall( );
                } )
                .Run( );
        }

        // Must precede the single-instance handover, or a restarting instance could hand over to
        // the one that is exiting.
        Services.Relaunch.WaitForPrevious( args );

        // Required before Application.Start.
        ComWrappersSupport.InitializeComWrappers( );

        // Return before the language is set or the UI starts, so the running instance keeps the
        // session and this process exits with 0.
        if ( Services.SingleInstance.HandOver( ) ) return 0;

        Services.Relaunch.SetControlsLanguage( );

        Microsoft.UI.Xaml.Application.Start( _ =>
        {
            // The DispatcherQueue exists now; route background exceptions to it
            // instead of letting them reach the runtime's process-killing hook.
            SynchronizationContext.SetSynchronizationContext( new Services.UiErrors.Context( Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread( ) ) );
            new App( );
        } );
        return 0;
    }
}
