/*
 * Exposes the brain to the legacy WebView's JavaScript. When a frame clears its window object,
 * this delegate registers itself there under the given name. Script calls to methods it does not
 * define are then routed by name to public methods on the brain, with arguments and results
 * crossing the bridge as strings.
 */
using System;
using System.Reflection;
using Dalvabex.Common.Infrastructure;
using Foundation;
using ui.brain.Brains;
using WebKit;

namespace mac
{
    public class JavaScriptDelegate : NSObject, IWebFrameLoadDelegate
    {
        LoggingContext _loggingContext;
        IBrain _uiBrain;
        string _name;

        public JavaScriptDelegate( LoggingContext loggingContext, IBrain uiBrain, string name )
        {
            _loggingContext = loggingContext;
            _uiBrain = uiBrain;
            _name = name;
        }

        #region IWebFrameLoadDelegate methods
        [Export("invokeUndefinedMethodFromWebScript:withArguments:")]
        public NSObject InvokeUndefinedMethodFromWebScript(string methodName, params NSObject[] nsArgs)
        {
            using (var logging = new MethodLogging( _loggingContext, "InvokeUndefinedMethodFromWebScript" ))
            {
                Type type = _uiBrain.GetType();
                MethodInfo methodInfo = type.GetMethod( methodName );
                if ( methodInfo == null )
                {
                    logging.Log( LogLevel.Error, $"Method: {methodName} does not exist on object type {type.ToString()}" ); 
                    return null;
                }
                logging.Log( LogLevel.Info, $"Calling Method: {methodName} on object type {type.ToString()}" );

                object[] parameters = null;

                // Each script argument is passed in its string form, so the brain method must take
                // only string parameters, in matching count. With no arguments, the method is
                // invoked with a null parameter array.
                if ( nsArgs.Length > 0 )
                {
                    parameters = new object[nsArgs.Length];
                    int index = 0;
                    foreach( NSObject nsArg in nsArgs )
                    {
                        parameters[index++] = nsArg.ToString();
                    }
                }

                object resultObject = methodInfo.Invoke( _uiBrain, parameters );
                // A non-null result goes back to script as a string. Void or null results give
                // script a null.
                NSString result = resultObject != null ? new NSString( resultObject.ToString() ) : null;

                return result;
            }
        }

        [Export("webView:didClearWindowObject:forFrame:")]
        public void DidClearWindowObject (WebView sender, WebScriptObject windowScriptObject, WebFrame frame)
        {
            using (var logging = new MethodLogging( _loggingContext, "DidClearWindowObject" ))
            {
                logging.Log( LogLevel.Info, "Adding service to script object" );
                // Runs each time the frame's window object is cleared, so the name is bound again
                // after every page load in that frame.
                windowScriptObject.SetValueForKey(this, new NSString( _name ));
            }
        }
        #endregion
    }
}
