/*
 * Native window that hosts the hybrid web UI and acts as the brain's puppet. During setup it
 * copies the bundled web app into the temp directory, loads the brain's page in a web view
 * wrapper, and installs a delegate that can veto closing. The brain reaches the platform through
 * the IBrainPuppet methods here, which run JavaScript actions, use the clipboard, open URLs or
 * folder pickers, and close, restart or update the app. UI work is posted to the main thread, and
 * most methods log and swallow their exceptions instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using AppKit;
using CoreGraphics;
using Dalvabex.Client.Resources;
using Dalvabex.Common.Infrastructure;
using Foundation;
using ui.brain.Brains;
using mac.browser;
using ui.brain.Messages;
using Window = mac.Window;

namespace mac
{
	[Register ("Window")]
	public class Window : NSWindow, IBrainPuppet
	{
	    /// <summary>
	    /// Set only by the programmatic constructor; the nib constructors leave it null. InitWindow
	    /// and the puppet methods therefore depend on that constructor having run.
	    /// </summary>
	    private IWebViewWrapper _webView;
	    public Window RootWindow;
        private IBrain _uiBrain;
        /// <summary>
        /// Starts as true, so a close attempt asks the front end first.
        /// DontRequireCloseConfirmation turns it off for good.
        /// </summary>
        public bool RequireCloseConfirmation { get; private set; } = true;

        #region Constructors
        public Window (IntPtr handle) : base (handle)
		{
		}

	    [Export ("initWithCoder:")]
		public Window (NSCoder coder) : base (coder)
		{
           
		}

        [Export( "aboutButtonClicked:" )]
        public void AboutMenuItem(NSObject sender)
	    {
            LoggingContext loggingContext = new LoggingContext( true, "[HybridAppStartup]", "Handling Menu Bar" );
            using ( var logging = new MethodLogging( loggingContext, "Window.AboutMenuItem" ) )
            {
                // The cast throws InvalidCastException if the brain does not derive from
                // BrainBase. That failure, like any other here, is only logged.
                try
                {
                    ( (BrainBase)_uiBrain ).OpenAboutModal();
                }
                catch ( Exception e )
                {
                    logging.LogException( LogLevel.Error, @"Exception while trying to set about box configuration", e );
                }
            }
        }

        [Export( "helpButtonClicked:" )]
        public void HelpMenuItem( NSObject sender )
        {
            LoggingContext loggingContext = new LoggingContext( true, "[HybridAppStartup]", "Handling Menu Bar" );
            using ( var logging = new MethodLogging( loggingContext, "Window.HelpMenuItem" ) )
            {
                try
                {
                    ( (BrainBase)_uiBrain ).OpenSupport();
                }
                catch ( Exception e )
                {
                    logging.LogException( LogLevel.Error, @"Exception while trying to open support info", e );
                }
            }
        }

	    #endregion

        public Window( LoggingContext loggingContext, CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation, string title, IBrain uiBrain, ui.brain.Size minSize ) : base( contentRect, aStyle, bufferingType, deferCreation )
        {
            Title = title;
            _uiBrain = uiBrain;
            // Registers this window as the brain's puppet, so brain-side actions come back through
            // the methods below.
            _uiBrain.BrainPuppet = this;

            // The content view takes the window frame and resizes with it. The web view is created
            // at the content view's full size with the same width and height resizing, so the page
            // always fills the window.
            ContentView = new NSView( Frame );
            ContentView.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
            ContentView.AutoresizesSubviews = true;

            // Copies the brain's minimum size into the window's minimum; a minimum of 800 by 600
            // stops the user from resizing below that.
            MinSize = new CGSize { Height = minSize.Height, Width = minSize.Width };

            _webView = WebViewWrapperFactory.Get( new CGRect( 0, 0, ContentView.Frame.Width,ContentView.Frame.Height ), _uiBrain, NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable );
            ContentView.AddSubview( _webView.NSView );
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
            // Setup runs here because WindowController calls AwakeFromNib explicitly after
            // building the window in code.
            InitWindow();
        }

	    public void InitWindow()
        {
            LoggingContext loggingContext = new LoggingContext( true, "[HybridAppStartup]", "Initializing Mac App" );
            using ( var logging = new MethodLogging( loggingContext, "Window.InitWindow" ) )
            {
                try
                {
                    string baseApplicationPath = NSBundle.MainBundle.BundlePath;
                    // The web app ships inside the bundle's Resources folder and is copied into
                    // the root of the temp directory before loading.
                    string webAppPath = $"{baseApplicationPath}/Contents/Resources/webApp/";
                    string tempWebAppPath = System.IO.Path.GetTempPath();
                    // The delegate is installed first, so CloseApp's cast and the close veto work
                    // even if a later step throws.
                    Delegate = new WindowDelegate( this );
                    CopyDirectory( loggingContext, webAppPath, tempWebAppPath );
                    string fullPageUrl = System.IO.Path.Combine( tempWebAppPath, _uiBrain.Page );
                    LoadUrl( fullPageUrl );

                    // Script bridges and navigation policy are attached to the wrapper after the
                    // load request has been issued.
                    _webView.InitWindow( loggingContext );
                }
                catch ( Exception e )
                {
                    logging.LogException( LogLevel.Error, e );
                }
            }
        }

        public void DontRequireCloseConfirmation( LoggingContext loggingContext )
        {
            // After this, WindowShouldClose lets the window close without asking the front end.
            RequireCloseConfirmation = false;
        }

		void LoadUrl (String url)
		{
            _webView.LoadUrl( url ); 
        }

        /// <summary>
        /// Window delegate that vetoes closing until the puppet no longer needs confirmation or
        /// CloseApp has set Confirmed.
        /// </summary>
        class WindowDelegate : NSWindowDelegate
        {
            IBrainPuppet _brainPuppet;
            public bool Confirmed { get; set; }

            public WindowDelegate( IBrainPuppet brainPuppet )
            {
                _brainPuppet = brainPuppet;
            }

            public override bool WindowShouldClose( NSObject sender )
            {
                LoggingContext loggingContext = new LoggingContext( true, "[HybridAppCommunication]", "WindowDelegate.WindowShouldClose" );
                if ( Confirmed || !_brainPuppet.RequireCloseConfirmation )
                {
                    return true;
                }
                else
                {
                    // Sends a close-confirmation request to the page and refuses this close. This
                    // repeats on every attempt until one of the two flags changes.
                    _brainPuppet.InvokeFrontEndAction( loggingContext, new RequestCloseConfirmationMessage() );
                    return false;
                }
            }
        }

        #region IBrainPuppet 
        /// <summary>
        /// Recursively copies a directory tree, overwriting files with the same name. A failure is
        /// logged and stops the copy of that directory's remaining contents, while parent
        /// directories carry on with their other entries.
        /// </summary>
        private static void CopyDirectory( LoggingContext loggingContext, string sourceDirName, string destDirName )
	    {
	        using ( var logging = new MethodLogging( loggingContext, "Window.CopyDirectory" ) )
	        {
	            try
	            {
	                // Get the subdirectories for the specified directory.
	                DirectoryInfo dir = new DirectoryInfo( sourceDirName );

	                DirectoryInfo[] dirs = dir.GetDirectories();
	                if ( !dir.Exists )
	                {
	                    throw new DirectoryNotFoundException( "Source directory does not exist or could not be found: "
	                                                          + sourceDirName );
	                }

	                // If the destination directory doesn't exist, create it.
	                if ( !Directory.Exists( destDirName ) )
	                {
	                    Directory.CreateDirectory( destDirName );
	                }


	                // Get the files in the directory and copy them to the new location.
	                FileInfo[] files = dir.GetFiles();
	                foreach ( FileInfo file in files )
	                {
	                    string temppath = System.IO.Path.Combine( destDirName, file.Name );
	                    file.CopyTo( temppath, true );
	                }


	                // Copy subdirectories and their contents to new location.
	                foreach ( DirectoryInfo subdir in dirs )
	                {
	                    string temppath = System.IO.Path.Combine( destDirName, subdir.Name );
	                    CopyDirectory( loggingContext, subdir.FullName, temppath );
	                }
	            }
	            catch ( Exception e )
	            {
	                logging.LogException( LogLevel.Error, e );
	            }
	        }
	    }

        /// <summary>
        /// Posts to the main thread, produces the message's payload through SendPayload, and runs
        /// it in the page as dispatchAction(payload). The payload string is inserted unquoted, so
        /// it must be a valid JavaScript expression such as an object literal. Errors are logged on
        /// the main thread and never reach the caller.
        /// </summary>
        public void InvokeFrontEndAction( LoggingContext loggingContext, BaseBrainUIMessage action )
        {
            BeginInvokeOnMainThread( () =>
            {
                using ( var logging = new MethodLogging( loggingContext, "Window.InvokeFrontEndAction" ) )
                {
                    try
                    {
                        action.SendPayload( (s) =>
                        {
                            _webView.EvaluateJavaScript( $"dispatchAction({s})" );
                        } );
                    }
                    catch ( Exception e )
                    {
                        logging.LogException( LogLevel.Error, e );
                    }
                }
            } );
        }

        public void CopyToClipboard( LoggingContext loggingContext, string text )
        {
            using ( var logging = new MethodLogging( loggingContext, "Window.CopyToClipboard" ) )
            {
                try
                {
                    // Declaring the type first clears and claims the general pasteboard; the text
                    // is then stored under that same type.
                    string[] types = { @"NSStringPboardType" };
                    NSPasteboard.GeneralPasteboard.DeclareTypes( types, null );
                    NSPasteboard.GeneralPasteboard.SetStringForType( text, types[0] );
                }
                catch ( Exception e )
                {
                    logging.LogException( LogLevel.Error, e );
                }
            }
        }

        public void OpenSupport( LoggingContext loggingContext, string url )
        {
            using ( var logging = new MethodLogging( loggingContext, "Window.OpenSupport" ) )
            {
                try
                {
                    // The URL is started as a process file name and left to the system to open.
                    // Failures are logged at Info level, as the log text treats them as expected
                    // when offline.
                    new Process
                    {
                        StartInfo = new ProcessStartInfo()
                        {
                            FileName = url,
                        }
                    }.Start();
                }
                catch ( Exception e )
                {
                    logging.LogException( LogLevel.Info, @"Attempting online help raised exception - this is expected if offline", $"URL={url}", e );
                }
            }
        }

        public void CloseApp( LoggingContext loggingContext )
        {
            using ( var logging = new MethodLogging( loggingContext, "Window.CloseApp" ) )
            {
                // Setting Confirmed first means any later WindowShouldClose call lets the window
                // close. The cast needs InitWindow to have installed WindowDelegate; otherwise the
                // failure is logged and nothing terminates.
                try
                {
                    ( (WindowDelegate)Delegate ).Confirmed = true;
                    NSApplication.SharedApplication.BeginInvokeOnMainThread( () =>
                    {
                        NSApplication.SharedApplication.Terminate( this );
                    } );
                }
                catch ( Exception e )
                {
                    logging.LogException( LogLevel.Error, "Failed to terminate application",e );
                }
            }
        }

        public void RestartApplication( LoggingContext loggingContext )
        {
            // Starts the app bundle named after the product resource, such as
            // /Applications/Name.app. Unlike the other methods it catches no exceptions, and it
            // does not close this instance.
            string productName = ResourceHelper.GetResourceString( StringNames.Res_Product_Name );
            var fileToStart = @"/Applications/" + productName + ".app";
            new Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = fileToStart,
                }
            }.Start();
        }

        public void OpenFolderBrowser( LoggingContext loggingContext, FolderSelectedDelegate callback, object callbackArguments )
        {
            using ( var logging = new MethodLogging( loggingContext, "Window.OpenFolderBrowser" ) )
            {
                try
                {
                    // The panel runs modally on the main thread, and this method returns before a
                    // folder is chosen. The result arrives only through the callback.
                    NSApplication.SharedApplication.BeginInvokeOnMainThread( () =>
                    {
                        string wdFolderPath = string.Empty;
                        LoggingContext subContext = new LoggingContext( true, "[HybridAppCommunication]", "Window.OpenFolderBrowser" );

                        using ( MethodLogging wdLogger = new MethodLogging( loggingContext, "Window.OpenFolderBrowser" ) )
                        {
                            try
                            {
                                NSOpenPanel folderBrowser = NSOpenPanel.OpenPanel;
                                folderBrowser.CanChooseFiles = false;
                                folderBrowser.CanChooseDirectories = true;
                                folderBrowser.AllowsMultipleSelection = false;
                                folderBrowser.CanCreateDirectories = true;

                                nint result = folderBrowser.RunModal();

                                // Only an OK result continues; cancelling logs a message and never
                                // calls the callback.
                                if ( (long)NSPanelButtonType.Ok == result )
                                {
                                    NSUrl url = folderBrowser.Urls[0];
                                    // Paths already under /Volumes/ pass unchanged. Other paths
                                    // get their volume name as a prefix, so /Users/me/Docs on a
                                    // volume named Data becomes /Volumes/Data/Users/me/Docs.
                                    if ( url.Path.StartsWith( "/Volumes/" ) )
                                    {
                                        callback.Invoke( subContext, url.Path, callbackArguments );
                                    }
                                    else
                                    {
                                        NSError err = new NSError();
                                        NSObject volumeName = new NSObject();
                                        if ( url.TryGetResource( new NSString( "NSURLVolumeNameKey" ), out volumeName, out err ) )
                                        {
                                            wdFolderPath = "/Volumes/" + volumeName.ToString() + url.Path;

                                            callback.Invoke( subContext, wdFolderPath, callbackArguments );
                                        }
                                        else
                                        {
                                            wdLogger.Log( LogLevel.Error, string.Format(
                                                    "Failure to lookup Volume. Passing 'null' to OnFolderSelected(), TryGetResource() error: {0}.",
                                                    err.Code.ToString() ) );
                                            // On lookup failure the callback receives a null
                                            // folder and null arguments, not the caller's
                                            // callbackArguments.
                                            callback.Invoke( subContext, null, null );
                                        }
                                    }
                                }
                                else
                                {
                                    wdLogger.Log( LogLevel.Verbose, string.Format(
                                            "User did not select a folder, not calling OnFolderSelected(), result: {0}",
                                            result.ToString() ) );
                                }
                            }
                            catch ( Exception e )
                            {
                                wdLogger.LogException( LogLevel.Error, "Unexpected exception while selecting folder.", e );
                            }
                        }
                    } );
                }
                catch ( Exception e )
                {
                    logging.LogException( LogLevel.Error, "Failed to open folder browser (maybe).",e );
                }
            }
        }

        public void UpdateClient( LoggingContext loggingContext )
        {
            using ( var logging = new MethodLogging( loggingContext, "Window.UpdateClient" ) )
            {
                try
                {
                    // Runs osascript with an AppleScript command that installs the updater package
                    // onto the root volume with administrator privileges. The process is started
                    // and not waited for.
                    Process process = new Process();

					string installerCommand = "-e 'do shell script \"sudo installer -pkg ";
					installerCommand += "/Library/Application\\\\\\\\ Support/ZenteVan/Shared/Updater.pkg";
					installerCommand += " -target /\"";
					installerCommand += " with administrator privileges'";

                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.Arguments = installerCommand;
                    process.StartInfo.FileName = "osascript";
                    process.Start();
                }
                catch ( Exception e )
                {
                    logging.LogException( LogLevel.Error, "Failed to start process to update client",e );
                }
            }
        }

		public void VisitWebsiteLink(LoggingContext loggingContext)
		{
			using ( var logging = new MethodLogging( loggingContext, "Window.VisitWebsiteLink" ) )
			{
				try
				{
					// Opens the vendor URL from resources through Process.Start; failures are
					// logged.
					System.Diagnostics.Process.Start( ResourceHelper.GetResourceString( StringNames.Res_Vendor_URL ) );
				}
				catch ( Exception e )
				{
					logging.LogException( LogLevel.Error, "Failed to open website link", e );
				}
			}
		}

        #endregion

        /// <summary>
        /// Disposes the web view wrapper and clears the field, so a second call does nothing.
        /// </summary>
        private void ReleaseDesignerOutlets()
		{
			if ( _webView != null )
			{
				_webView.Dispose ();
				_webView = null;
			}
		}
	}
}
