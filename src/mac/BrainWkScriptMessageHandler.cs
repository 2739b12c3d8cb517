/*
 * Bridges script messages from a WKWebView to the brain object by reflection. The message name
 * selects a public method on the brain's runtime type, and the message body, when present, becomes
 * that method's only string argument. Return values are discarded, so calls from the page are
 * fire-and-forget.
 */
using System;
using System.Reflection;
using System.Web;
using Dalvabex.Common.Infrastructure;
using Foundation;
using ui.brain.Brains;

using WebKit;

namespace mac
{
    public class BrainWkScriptMessageHandler : WKScriptMessageHandler
    {
        private IBrain _brain;

        public BrainWkScriptMessageHandler( IBrain brain )
        {
            _brain = brain;
        }

        public override void DidReceiveScriptMessage( WKUserContentController userContentController, WKScriptMessage message )
        {
            LoggingContext loggingContext = new LoggingContext( true, "[HybridAppCommunication]", "BrainWkScriptMessageHandler.DidReceiveScriptMessage" );
            using (var logging = new MethodLogging( loggingContext, "BrainWkScriptMessageHandler.DidReceiveScriptMessage" ))
            {
                Type type = _brain.GetType();
                // GetMethod matches public methods by name only. An unknown name is logged and the
                // message is dropped.
                MethodInfo methodInfo = type.GetMethod( message.Name );
                if ( methodInfo == null )
                {
                    logging.Log( LogLevel.Error, $"Method: {message.Name} does not exist on object type {type.ToString()}" );
                    return;
                }
                logging.Log( LogLevel.Info, $"Calling Method: {message.Name} on object type {type.ToString()}" );

                object[] parameters = null;

                string messageContent = message.Body.ToString();

                // An NSNull or empty body calls the method with no arguments. A body of "en"
                // therefore becomes Method("en"), while an empty post becomes Method().
                if( !( message.Body is NSNull ) && !String.IsNullOrEmpty( messageContent ) )
                {
                    parameters = new object[] { message.Body.ToString() };
                }

                methodInfo.Invoke( _brain, parameters );
            }
        }
    }
}
