// Stand-in for the maker's at-rest encryption helper: asks the service to initialize encryption.
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;

namespace Dalvabex.Client.Infrastructure.Encryption
{
    public class EfsClientSideHelper
    {
        public void InitializeEncryption(LoggingContext context, ProtectionServiceCommunication communication, GetAtRestEncryptionStateOutput currentState)
        {
            communication.AtRestEncryptionAPI.InitializeEncryption(context, currentState);
        }
    }
}
