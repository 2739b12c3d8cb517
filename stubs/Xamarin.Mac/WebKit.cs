// Stand-in for Xamarin.Mac (WebKit): the web views print what they load and evaluate; the page's
// calls come from standard input through NSApplication.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace WebKit
{
    public interface IWebFrameLoadDelegate
    {
    }

    public interface IWKNavigationDelegate
    {
    }

    public class WebPolicyDelegate : NSObject
    {
        public virtual void DecidePolicyForMimeType( WebView webView, string mimeType, NSUrlRequest request, WebFrame frame, NSObject decisionToken )
        {
        }

        public virtual void DecidePolicyForNewWindow( WebView webView, NSDictionary actionInformation, NSUrlRequest request, string newFrameName, NSObject decisionToken )
        {
        }

        public virtual void DecidePolicyForNavigation( WebView webView, NSDictionary actionInformation, NSUrlRequest request, WebFrame frame, NSObject decisionToken )
        {
        }

        public virtual void UnableToImplementPolicy( WebView webView, NSError error, WebFrame frame )
        {
        }
    }

    // The decision token handed to a policy delegate.
    internal class PolicyDecision : NSObject
    {
        private readonly NSUrl _url;

        internal PolicyDecision( NSUrl url )
        {
            _url = url;
        }

        /// <summary>
        /// Only ignore is answered: use and download, which WebKit's decision listener also takes,
        /// find no method here.
        /// </summary>
        [Export( "ignore" )]
        internal void Ignore()
        {
            Console.Error.WriteLine( $"Policy: ignored {_url}" );
        }
    }

    public class WebPreferences : NSObject
    {
        public bool TabsToLinks { get; set; }
    }

    public class WebScriptObject : NSObject
    {
        internal readonly Dictionary<string, NSObject> Values = new Dictionary<string, NSObject>();

        public NSObject EvaluateWebScript( string script )
        {
            // Prints the script and gives null, where WebKit runs it in the page and gives its
            // result.
            NSApplication.Print( script );
            return null;
        }

        public void SetValueForKey( NSObject value, NSString key ) => Values[key.ToString()] = value;

        // The page calls a method that the window's objects do not define.
        internal bool InvokeUndefinedMethod( string methodName, string body )
        {
            NSObject[] arguments = body == null ? new NSObject[0] : new NSObject[] { new NSString( body ) };
            foreach ( NSObject value in Values.Values )
            {
                if ( Messaging.Send( value, "invokeUndefinedMethodFromWebScript:withArguments:", methodName, arguments ) )
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class WebFrame : NSObject
    {
        private readonly WebView _webView;

        internal WebFrame( WebView webView )
        {
            _webView = webView;
        }

        // Loads asynchronously: the page's window object is cleared on the main loop.
        public void LoadRequest( NSUrlRequest request )
        {
            NSApplication.Print( $"load {request.Url}" );
            // No page is fetched: the frame load delegate gets only didClearWindowObject, where
            // WebKit also reports the load starting, finishing or failing.
            NSApplication.Post( () =>
            {
                _webView.WindowScriptObject.Values.Clear();
                Messaging.Send( _webView.FrameLoadDelegate, "webView:didClearWindowObject:forFrame:", _webView, _webView.WindowScriptObject, this );
            } );
        }
    }

    public class WebView : NSView
    {
        public WebView()
        {
            MainFrame = new WebFrame( this );
        }

        public WebFrame MainFrame { get; }
        public WebScriptObject WindowScriptObject { get; } = new WebScriptObject();
        public WebPreferences Preferences { get; } = new WebPreferences();
        public WebPolicyDelegate PolicyDelegate { get; set; }
        public IWebFrameLoadDelegate FrameLoadDelegate { get; set; }
    }

    public class WKScriptMessage : NSObject
    {
        internal WKScriptMessage( string name, NSObject body )
        {
            Name = name;
            Body = body;
        }

        public string Name { get; }
        public NSObject Body { get; }
    }

    public class WKScriptMessageHandler : NSObject
    {
        public virtual void DidReceiveScriptMessage( WKUserContentController userContentController, WKScriptMessage message )
        {
        }
    }

    public class WKUserContentController : NSObject
    {
        private readonly Dictionary<string, WKScriptMessageHandler> _handlers = new Dictionary<string, WKScriptMessageHandler>();

        public void AddScriptMessageHandler( WKScriptMessageHandler scriptMessageHandler, string name ) => _handlers[name] = scriptMessageHandler;

        // The page posts a message; the body is NSNull when there is none.
        internal bool Receive( string name, string body )
        {
            WKScriptMessageHandler handler;
            if ( !_handlers.TryGetValue( name, out handler ) )
            {
                return false;
            }
            handler.DidReceiveScriptMessage( this, new WKScriptMessage( name, body == null ? new NSNull() : new NSString( body ) ) );
            return true;
        }
    }

    public class WKPreferences : NSObject
    {
        public bool TabFocusesLinks { get; set; }
    }

    public class WKWebViewConfiguration : NSObject
    {
        public WKUserContentController UserContentController { get; set; }
        public WKPreferences Preferences { get; } = new WKPreferences();
    }

    public class WKWebView : NSView
    {
        public WKWebView( CGRect frame, WKWebViewConfiguration configuration )
            : base( frame )
        {
            Configuration = configuration;
        }

        public WKWebViewConfiguration Configuration { get; }
        public IWKNavigationDelegate NavigationDelegate { get; set; }

        public Task<NSObject> EvaluateJavaScriptAsync( string javascript )
        {
            // As with EvaluateWebScript, the script is only printed and the result is null.
            NSApplication.Print( javascript );
            return Task.FromResult<NSObject>( null );
        }

        /// <summary>
        /// Only prints; the navigation delegate is never called and no page loads, unlike WebKit.
        /// </summary>
        public void LoadRequest( NSUrlRequest request ) => NSApplication.Print( $"load {request.Url}" );
    }
}
