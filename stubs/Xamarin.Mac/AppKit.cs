// Stand-in for Xamarin.Mac (AppKit): windows, views, screen, pasteboard, workspace and open panel,
// played on the console (standard output is the screen).
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    [Flags]
    public enum NSWindowStyle
    {
        Titled = 1,
        Closable = 2,
        Miniaturizable = 4,
        Resizable = 8
    }

    public enum NSBackingStore
    {
        Buffered = 2
    }

    [Flags]
    public enum NSViewResizingMask
    {
        WidthSizable = 2,
        HeightSizable = 16
    }

    public enum NSPanelButtonType
    {
        Ok = 1
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching( NSNotification notification )
        {
        }

        public virtual void WillTerminate( NSNotification notification )
        {
        }

        public virtual bool ApplicationShouldTerminateAfterLastWindowClosed( NSApplication sender )
        {
            return false;
        }
    }

    public class NSWindowDelegate : NSObject
    {
        public virtual bool WindowShouldClose( NSObject sender )
        {
            return true;
        }
    }

    public class NSView : NSObject
    {
        internal readonly List<NSView> Subviews = new List<NSView>();

        public NSView()
        {
        }

        public NSView( CGRect frame )
        {
            Frame = frame;
        }

        public CGRect Frame { get; set; }
        public NSViewResizingMask AutoresizingMask { get; set; }
        public bool AutoresizesSubviews { get; set; }

        public void AddSubview( NSView view ) => Subviews.Add( view );
    }

    public class NSWindow : NSObject
    {
        protected NSWindow( IntPtr handle )
        {
        }

        protected NSWindow( NSCoder coder )
        {
        }

        public NSWindow( CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation )
        {
            Frame = contentRect;
        }

        public CGRect Frame { get; }
        public string Title { get; set; }
        public CGSize MinSize { get; set; }
        public NSView ContentView { get; set; }
        public NSWindowDelegate Delegate { get; set; }

        /// <summary>
        /// Only moves this window to the end of Windows, which HandleLine treats as the front one;
        /// AppKit also shows it on screen and makes it key.
        /// </summary>
        public void MakeKeyAndOrderFront( NSObject sender )
        {
            NSApplication.Windows.Remove( this );
            NSApplication.Windows.Add( this );
        }
    }

    public class NSWindowController : NSObject
    {
        protected NSWindowController( IntPtr handle )
        {
        }

        protected NSWindowController( NSCoder coder )
        {
        }

        public NSWindowController( string windowNibName )
        {
            WindowNibName = windowNibName;
        }

        internal string WindowNibName { get; }
        public NSWindow Window { get; set; }
    }

    public class NSScreen : NSObject
    {
        public static NSScreen MainScreen { get; } = new NSScreen();

        /// <summary>
        /// Always 1440 by 900, where AppKit gives the real main screen's size.
        /// </summary>
        public CGRect Frame { get; } = new CGRect( 0, 0, 1440, 900 );
    }

    public class NSPasteboard : NSObject
    {
        public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

        public void DeclareTypes( string[] newTypes, NSObject newOwner )
        {
        }

        /// <summary>
        /// Prints the text instead of storing it, so nothing reaches the pasteboard, unlike AppKit.
        /// </summary>
        public void SetStringForType( string str, string type ) => NSApplication.Print( $"clipboard {str}" );
    }

    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

        public bool OpenUrl( NSUrl url )
        {
            // Only prints and always answers true; NSWorkspace opens the URL and answers false
            // when it can't.
            NSApplication.Print( $"open {url}" );
            return true;
        }
    }

    public class NSOpenPanel : NSObject
    {
        public static NSOpenPanel OpenPanel => new NSOpenPanel();

        public bool CanChooseFiles { get; set; }
        public bool CanChooseDirectories { get; set; }
        public bool AllowsMultipleSelection { get; set; }
        public bool CanCreateDirectories { get; set; }
        public NSUrl[] Urls { get; private set; } = new NSUrl[0];

        // The next input line is the chosen folder; an empty line (or the end of input) cancels.
        public nint RunModal()
        {
            Console.Error.WriteLine( "open panel: type a folder path (empty line cancels)" );
            string line = NSApplication.TakeModalLine();
            if ( string.IsNullOrEmpty( line ) )
            {
                return 0;
            }
            Urls = new[] { new NSUrl( line ) };
            return (nint)NSPanelButtonType.Ok;
        }
    }
}
