/*
 * Declares a brain with no members of its own; its constructor only passes the logging context,
 * protection service and application context to BrainBase.
 */
using System.ServiceModel;

using Newtonsoft.Json.Linq;

using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using ui.brain.Helpers;
using ui.brain.Messages;
using ui.brain.ProtectionService;

namespace ui.brain.Brains
{
    public class AddFileBrain : BrainBase, IBrain
    {
        public AddFileBrain(LoggingContext loggingContext, IProtectionService protectionService, BrainApplicationContext brainApplicationContext)
            : base(loggingContext, protectionService, brainApplicationContext)
        {
            
        }
    }
}
