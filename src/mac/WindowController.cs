/*
 * Window controller that builds the main window in code, centred on the main screen at the default
 * size, and hands it the brain and minimum size. The static fields must be set before the
 * parameterless constructor runs. MainClass sets them in ShowForm before starting the app loop.
 */
using System;
using AppKit;
using Dalvabex.Client.Resources;
using Dalvabex.Common.Infrastructure;
using Foundation;
using ui.brain.Brains;

namespace mac
{
	[Register("WindowController")]
	public class WindowController : NSWindowController
    {
		#region Constructors

		// Called when created from unmanaged code
		public WindowController(IntPtr handle) : base(handle)
		{
		}

	    public static IBrain UiBrain;
	    public static ui.brain.Size DefaultSize;
	    public static ui.brain.Size MinSize;

		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public WindowController(NSCoder coder) : base(coder)
		{
            
		}

        public WindowController() : base("Window")			
        {    
            LoggingContext loggingContext = new LoggingContext( true, "[HybridAppStartup]", "Creating Mac Window Controller" );
            using ( var logging = new MethodLogging( loggingContext, "WindowController.WindowController" ) )
            {
                try
                {
                    // Centres the window: on a 1440-wide screen with a default width of 1000, x is
                    // (1440 - 1000) / 2 = 220. y is computed the same way from the heights.
                    var x = ( NSScreen.MainScreen.Frame.Width - DefaultSize.Width ) / 2;
                    var y = ( NSScreen.MainScreen.Frame.Height - DefaultSize.Height ) / 2;
                    var frame = new CoreGraphics.CGRect(x,y, DefaultSize.Width, DefaultSize.Height);

                    string productName = ResourceHelper.GetResourceString( StringNames.Res_Product_Name );

                    // The window built in code replaces any window from the Window nib.
                    // AwakeFromNib is then called by hand so the window's setup runs.
                    base.Window = new Window( loggingContext, frame, NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable, NSBackingStore.Buffered, false, productName, UiBrain, MinSize );
                    Window.AwakeFromNib();
                }
                catch( System.Exception e )
                {
                    logging.LogException( LogLevel.Error, e );
                }
            }
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }

		#endregion

		//strongly typed window accessor
		public new Window Window {
			get {
                return (Window)base.Window;
			}
		}
    }
}
