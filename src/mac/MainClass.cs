/*
 * Process entry point that hands startup to the brain layer, supplying callbacks to show the
 * native window and to exit.
 */
using AppKit;
using Dalvabex.Client.Resources;
using Dalvabex.Common.Infrastructure;
using ui.brain;
using ui.brain.Brains;

namespace mac
{
	public static class MainClass
	{
	    private static int Main( string[] args )
	    {
	        var appInitialized = false;
	        var exitCode = 0;
	        var brainApplicationContext = new BrainApplicationContext
	        {
                ShowForm = (loggingContext, uiBrain, defaultSize, minSize) =>
                {
                    // ShowForm initializes AppKit and stores the brain and sizes in
                    // WindowController's static fields, which its parameterless constructor reads.
                    // It then runs the application loop inside NSApplication.Main.
                    NSApplication.Init();
                    appInitialized = true;

                    WindowController.UiBrain = uiBrain;
                    WindowController.DefaultSize = defaultSize;
                    WindowController.MinSize = minSize;

                    NSApplication.Main(args);
                },
                Exit = (loggingContext, returnCode) =>
                {
                    exitCode = returnCode;
                    // Exit only records the code unless AppKit was started, and termination is
                    // posted to the main thread. Main returns the last recorded code, or 0 if Exit
                    // never ran.
                    if (appInitialized && NSApplication.SharedApplication != null)
                    {
                        NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
                        {
                            NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
                            appInitialized = false;
                        });
                    }
                }
	        };

	        InitializeBrain.Go( args, brainApplicationContext );
	        return exitCode;
	    }
	}
}
