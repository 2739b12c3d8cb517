/*
 * Chooses and wraps the web view that hosts the UI. Newer systems get a WKWebView whose script
 * message handlers are registered from the brain's public methods; older ones get the legacy
 * WebView, bridged through JavaScriptDelegate. Both wrappers load local files with caching
 * disabled, install the redirect-blocking delegate in InitWindow, and dispose the wrapped view.
 */
using System.Linq;
using AppKit;
using CoreGraphics;
using Dalvabex.Common.Infrastructure;
using Foundation;
using ui.brain.Brains;

namespace mac.browser
{
    public static class WebViewWrapperFactory
    {
        public static IWebViewWrapper Get( CGRect frame, IBrain brain, NSViewResizingMask mask )
        {
            var osVersion = NSProcessInfo.ProcessInfo.OperatingSystemVersion;
            // Version 10.14 or later, or any major version above 10, gets WKWebViewWrapper. For
            // example, 10.13 falls back to the legacy WebView, while 11.0 does not.
            if( osVersion.Major > 10 || osVersion.Minor >= 14 )
            {
                return new WKWebViewWrapper( frame, brain, mask );
            }

            return new WebViewWrapper( frame, brain, mask );
        }
    }

    public class WebViewWrapper : IWebViewWrapper
    {
        private WebKit.WebView _webView;
        private IBrain _brain;

        public NSView NSView => _webView;

        public WebViewWrapper( CGRect frame, IBrain brain, NSViewResizingMask mask )
        {
            _webView = new WebKit.WebView
            {
                Frame = frame,
                AutoresizingMask = mask
            };

            _brain = brain;
        }

        public void EvaluateJavaScript( string script )
        {
            _webView.WindowScriptObject.EvaluateWebScript( script );
        }

        public void InitWindow( LoggingContext loggingContext )
        {
            // On the legacy view, script calls reach the brain through the object registered as
            // window.external.
            _webView.PolicyDelegate = new NoRedirectWebPolicyDelegate( null, _brain );
            _webView.FrameLoadDelegate = new JavaScriptDelegate( loggingContext, _brain, "external" );
            _webView.Preferences.TabsToLinks = true;
        }

        public void LoadUrl( string url )
        {
            _webView.MainFrame.LoadRequest( new NSUrlRequest( new NSUrl( "file://" + url ), NSUrlRequestCachePolicy.ReloadIgnoringLocalAndRemoteCacheData, 500 ) );
        }

        public void Dispose()
        {
            Dispose( true );
            System.GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
            // Only the explicit Dispose call releases the wrapped view.
            if ( disposing && _webView != null )
            {
                _webView.Dispose();
            }
        }
    }

    public class WKWebViewWrapper : IWebViewWrapper
    {
        private WebKit.WKWebView _wkWebView;
        private IBrain _brain;

        public NSView NSView => _wkWebView;

        public WKWebViewWrapper( CGRect frame, IBrain brain, NSViewResizingMask mask )
        {
            _brain = brain;

            WebKit.WKUserContentController userContentController = new WebKit.WKUserContentController();
            var configuration = new WebKit.WKWebViewConfiguration { UserContentController = userContentController };

            // One handler instance is registered under each eligible method name. Script can then
            // post to window.webkit.messageHandlers.<name>, and the handler dispatches by that
            // name.
            var handler = new BrainWkScriptMessageHandler( brain );
            // Eligible methods are public instance methods, inherited ones included, whose names
            // do not contain get_ and that take no parameters or a single string. This matches
            // what BrainWkScriptMessageHandler can pass.
            var invokableMethods = brain.GetType().GetMethods( System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public ).Where( mi => !mi.Name.Contains( "get_" ) );
            foreach( var method in invokableMethods )
            {
                var parameters = method.GetParameters();
                if(parameters.Length == 0 || ( parameters.Length == 1 && parameters[0].ParameterType == typeof(string) ) )
                { 
                    userContentController.AddScriptMessageHandler( handler, method.Name );
                }
            }

            _wkWebView = new WebKit.WKWebView( frame, configuration )
            {
                AutoresizingMask = mask
            };
        }

        public void EvaluateJavaScript( string script )
        {
            // The returned task is not awaited, so script results and errors are not observed
            // here.
            _wkWebView.EvaluateJavaScriptAsync( script );
        }

        public void InitWindow( LoggingContext loggingContext )
        {
            // Uses the same policy class as the WKNavigationDelegate and lets Tab move focus to
            // links.
            _wkWebView.NavigationDelegate = new NoRedirectWebPolicyDelegate( null, _brain );
            _wkWebView.Configuration.Preferences.TabFocusesLinks = true;
        }

        public void LoadUrl( string url )
        {
            _wkWebView.LoadRequest( new NSUrlRequest( new NSUrl( "file://" + url ), NSUrlRequestCachePolicy.ReloadIgnoringLocalAndRemoteCacheData, 500 ) );
        }

        public void Dispose()
        {
            Dispose( true );
            System.GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
            if ( disposing && _wkWebView != null )
            {
                _wkWebView.Dispose();
            }
        }
    }

    public interface IWebViewWrapper : System.IDisposable
    {
        NSView NSView { get; }
        void EvaluateJavaScript( string script );
        void InitWindow( LoggingContext loggingContext );
        void LoadUrl( string url );
    }
}
