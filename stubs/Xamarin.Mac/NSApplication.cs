// Stand-in for Xamarin.Mac (AppKit.NSApplication): the main loop runs on the calling thread and
// handles posted actions and standard input lines (the user and the page) in arrival order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Foundation;
using ObjCRuntime;
using WebKit;

namespace AppKit
{
    public class NSApplication : NSObject
    {
        private static readonly BlockingCollection<object> Queue = new BlockingCollection<object>();
        private static readonly object EndOfInput = new object();
        private static readonly SemaphoreSlim LineWanted = new SemaphoreSlim( 0 );
        internal static readonly List<NSWindow> Windows = new List<NSWindow>();
        private static readonly Dictionary<string, string> MenuActions = new Dictionary<string, string>();
        private static bool _lineRequested;
        private bool _running;

        public static NSApplication SharedApplication { get; private set; }

        internal NSApplicationDelegate Delegate { get; private set; }

        public static void Init() => SharedApplication = new NSApplication();

        // Loads the main nib that Info.plist names, creates the application delegate it names and
        // runs until Terminate.
        public static void Main( string[] args )
        {
            // Reads the .xib source as XML from the program folder and takes only menu item
            // actions and the application delegate from it, where AppKit loads a compiled nib from
            // the app bundle.
            NSApplication app = SharedApplication;
            XmlDocument plist = new XmlDocument();
            plist.Load( Path.Combine( AppContext.BaseDirectory, "Info.plist" ) );
            XmlDocument nib = new XmlDocument();
            nib.Load( Path.Combine( AppContext.BaseDirectory, plist.SelectSingleNode( "/plist/dict/key[.='NSMainNibFile']/following-sibling::*[1]" ).InnerText + ".xib" ) );
            foreach ( XmlElement action in nib.SelectNodes( "//menuItem/connections/action" ) )
            {
                MenuActions[( (XmlElement)action.ParentNode.ParentNode ).GetAttribute( "title" )] = action.GetAttribute( "selector" );
            }
            string delegateId = nib.SelectSingleNode( "//customObject[@id='-2']/connections/outlet[@property='delegate']/@destination" ).Value;
            string delegateName = nib.SelectSingleNode( $"//customObject[@id='{delegateId}']/@customClass" ).Value;
            app.Delegate = (NSApplicationDelegate)Activator.CreateInstance( FindRegisteredType( delegateName ) );

            new Thread( ReadInput ) { IsBackground = true }.Start();
            app._running = true;
            app.Delegate.DidFinishLaunching( new NSNotification() );
            while ( app._running )
            {
                object item = Next();
                if ( item is Action action )
                {
                    action();
                }
                else if ( item is string line )
                {
                    HandleLine( line );
                }
                else
                {
                    app.Terminate( app );
                }
            }
        }

        [Export( "terminate:" )]
        public void Terminate( NSObject sender )
        {
            // Only stops the loop so that Main returns; AppKit first asks the delegate whether to
            // terminate and then ends the process, never returning.
            if ( _running )
            {
                _running = false;
                Delegate.WillTerminate( new NSNotification() );
            }
        }

        internal static void Post( Action action ) => Queue.Add( action );

        // A line on the screen.
        internal static void Print( string line )
        {
            Console.Out.WriteLine( line );
            Console.Out.Flush();
        }

        // The next input line, for a modal panel; posted actions that come first run meanwhile.
        internal static string TakeModalLine()
        {
            object item;
            while ( ( item = Next() ) is Action action )
            {
                action();
            }
            if ( item == EndOfInput )
            {
                Queue.Add( EndOfInput );
            }
            return item as string;
        }

        private static Type FindRegisteredType( string name )
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where( a => a == typeof( NSObject ).Assembly || a.GetReferencedAssemblies().Any( n => n.Name == "Xamarin.Mac" ) )
                .SelectMany( a => a.GetTypes() )
                .First( t => t.GetCustomAttribute<RegisterAttribute>( false )?.Name == name );
        }

        // The next item; an input line is read only when nothing posted is pending, as a user acts
        // on what the screen shows.
        private static object Next()
        {
            object item;
            if ( !Queue.TryTake( out item ) )
            {
                if ( !_lineRequested )
                {
                    _lineRequested = true;
                    LineWanted.Release();
                }
                item = Queue.Take();
            }
            _lineRequested &= item is Action;
            return item;
        }

        private static void ReadInput()
        {
            string line;
            do
            {
                LineWanted.Wait();
                line = Console.In.ReadLine();
                Queue.Add( line ?? EndOfInput );
            }
            while ( line != null );
        }

        // "<Name> [body]", "menu <title>", "close", "navigate <url>" or "newwindow <url>".
        private static void HandleLine( string line )
        {
            int space = line.IndexOf( ' ' );
            string name = space < 0 ? line : line.Substring( 0, space );
            string rest = space < 0 ? null : line.Substring( space + 1 );
            NSWindow window = Windows.LastOrDefault();
            List<NSView> views = window?.ContentView?.Subviews ?? new List<NSView>();
            WebView webView = views.OfType<WebView>().FirstOrDefault();
            string selector;
            if ( name == "menu" && rest != null && MenuActions.TryGetValue( rest, out selector ) )
            {
                NSObject sender = new NSObject();
                if ( !Messaging.Send( window, selector, sender ) && !Messaging.Send( SharedApplication, selector, sender ) )
                {
                    Console.Error.WriteLine( $"Nothing responds to {selector}" );
                }
            }
            else if ( name == "close" && window != null )
            {
                if ( window.Delegate != null && !window.Delegate.WindowShouldClose( window ) )
                {
                    Console.Error.WriteLine( "The window stays open" );
                    return;
                }
                Windows.Remove( window );
                if ( Windows.Count == 0 && SharedApplication.Delegate.ApplicationShouldTerminateAfterLastWindowClosed( SharedApplication ) )
                {
                    SharedApplication.Terminate( SharedApplication );
                }
            }
            else if ( ( name == "navigate" || name == "newwindow" ) && rest != null && webView?.PolicyDelegate != null )
            {
                NSUrlRequest request = new NSUrlRequest( new NSUrl( rest ), NSUrlRequestCachePolicy.ReloadIgnoringLocalAndRemoteCacheData, 60 );
                if ( name == "navigate" )
                {
                    webView.PolicyDelegate.DecidePolicyForNavigation( webView, new NSDictionary(), request, webView.MainFrame, new PolicyDecision( request.Url ) );
                }
                else
                {
                    webView.PolicyDelegate.DecidePolicyForNewWindow( webView, new NSDictionary(), request, "_blank", new PolicyDecision( request.Url ) );
                }
            }
            else if ( !( views.OfType<WKWebView>().FirstOrDefault()?.Configuration.UserContentController.Receive( name, rest )
                ?? webView?.WindowScriptObject.InvokeUndefinedMethod( name, rest ) ?? false ) )
            {
                Console.Error.WriteLine( $"Nothing handles: {line}" );
            }
        }
    }
}
