/*
 * Brain for the service-communication-error screen. It keeps the base brain's behaviour and only
 * points the web UI at its error route, passing the application language as a query value.
 */
using System.Runtime.InteropServices;
using Dalvabex.Common.Infrastructure;

namespace ui.brain.Brains
{
    /// <summary>
    /// ComVisible exposes the public members to COM.
    /// </summary>
    [ComVisible( true )]
    public class ServiceCommunicationErrorBrain : BrainBase, IBrain
    {
        public override string Page
        {
            get { return @"index.html#/service-communication-error?lang=" + ApplicationLang; }
        }

        public ServiceCommunicationErrorBrain( LoggingContext loggingContext,
                                               ProtectionService.IProtectionService protectionService, BrainApplicationContext brainApplicationContext )
            : base( loggingContext, protectionService, brainApplicationContext )
        {
        }

        public override void HandleSetUiReady( LoggingContext loggingContext )
        {
            base.HandleSetUiReady( loggingContext );
        }
    }
}
