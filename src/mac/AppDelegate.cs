/*
 * Application delegate that creates the single browser window controller once launching finishes
 * and brings its window to the front.
 */
using Foundation;
using AppKit;

namespace mac
{
    [Register( "AppDelegate" )]
    public class AppDelegate : NSApplicationDelegate
    {
        private WindowController browserWindowController;

        public AppDelegate()
        { }

        public override void DidFinishLaunching( NSNotification notification )
        {
            this.browserWindowController = new WindowController();
            this.browserWindowController.Window.MakeKeyAndOrderFront( this );
        }

        public override void WillTerminate( NSNotification notification )
        {
            
        }

        public override bool ApplicationShouldTerminateAfterLastWindowClosed( NSApplication sender )
        {
            // Returning true makes closing the last window terminate the application.
            return true;
        }
    }
}
