/*
 * Declares the callback signature for a user policy setting list refresh, carrying an updated
 * flag, the list and caller state.
 */
using System.Security.Cryptography.X509Certificates;
using Dalvabex.Common;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Client.Resources;
using Dalvabex.API;

namespace ui.brain
{
    public delegate void RefreshUserPolicySettingListHandler( bool updated, Dalvabex.API.UserPolicySettingList userPolicySettingsList, object userState );
}
