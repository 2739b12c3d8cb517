/*
 * Policy delegate for the embedded web views that keeps the page from navigating away. Requests to
 * open a new window are handed to the system's default URL handler and then refused. Every other
 * navigation request it is asked about is refused.
 */
using Foundation;
using System;
using WebKit;
using AppKit;
using System.Collections.Specialized;
using System.Web;
using Dalvabex.Common.Infrastructure;
using ui.brain.Messages;
using ui.brain.Brains;

namespace mac
{
    public class NoRedirectWebPolicyDelegate : WebPolicyDelegate, IWKNavigationDelegate
    {
        LoggingContext _loggingContext;
        IBrain _uiBrain;
        public NoRedirectWebPolicyDelegate( LoggingContext loggingContext, IBrain uiBrain)
        {
            _loggingContext = loggingContext;
            _uiBrain = uiBrain;
        }
        #region Override Methods

        public override void DecidePolicyForMimeType (WebView webView, string mimeType, NSUrlRequest request, WebFrame frame, NSObject decisionToken)
        {
        }

        public override void DecidePolicyForNewWindow (WebView webView, NSDictionary actionInformation, NSUrlRequest request, string newFrameName, NSObject decisionToken)
        {
            Console.WriteLine( request.Url );
            NSWorkspace.SharedWorkspace.OpenUrl( request.Url );
            // Sending ignore to the decision token refuses the action inside the web view, after
            // the URL has already been opened externally.
            decisionToken.PerformSelector( new ObjCRuntime.Selector( "ignore" ), null, 0 );
        }

        public override void DecidePolicyForNavigation (WebView webView, NSDictionary actionInformation, NSUrlRequest request, WebFrame frame, NSObject decisionToken)
        {
            decisionToken.PerformSelector( new ObjCRuntime.Selector( "ignore" ), null, 0 );
        }

        public override void UnableToImplementPolicy (WebView webView, NSError error, WebFrame frame)
        {
        }

        #endregion

        private NameValueCollection ParseRequest( string url )
        {
            // Parses the given string as a query string, writes the q value and the whole
            // collection to the console, and returns the collection.
            var query = HttpUtility.ParseQueryString( url );
            Console.WriteLine( query["q"] );
            Console.Write( query );
            return query;
        }
    }
}
