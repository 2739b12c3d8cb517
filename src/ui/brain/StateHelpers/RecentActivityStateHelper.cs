/*
 * Keeps the latest list of recent backup, restore and vault erase activities (at most 20) and
 * sends it to the page. On request, it fetches the files of one activity. OnNewActivity and
 * OnCurrentActivityChanged both refetch the whole list. HandleGetRecentActivityDetails looks the
 * id up in the last list received to choose which file-list command to call. An id not in that
 * list therefore gets a reply with no files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// The recent activities and, on request, the files of one of them.
    /// </summary>
    public class RecentActivityStateHelper : StateHelper
    {
        /// <summary>
        /// Passed to the service as MaxEntries.
        /// </summary>
        private const int MaxRecentActivities = 20;

        /// <summary>
        /// Replaced whole on each successful fetch. It starts empty, so any details request made
        /// before the first fetch resolves to Unknown.
        /// </summary>
        private List<ActivityInformation> _activities = new List<ActivityInformation>();

        public RecentActivityStateHelper(LoggingContext loggingContext, BrainBase brain)
            : base(brain, brain.ProtectionService)
        {
        }

        public void OnNewActivity(LoggingContext loggingContext) => RequestActivities(loggingContext);

        public void OnCurrentActivityChanged(LoggingContext loggingContext) => RequestActivities(loggingContext);

        /// <summary>
        /// Sends the files of the activity {"id"}: a backup's processing set or a job's files.
        /// </summary>
        public void HandleGetRecentActivityDetails(LoggingContext loggingContext, JObject data)
        {
            Guid id = Guid.Parse(JsonParser.GetString(data, "id", null));
            ActivityInformation activity = _activities.FirstOrDefault(a => a.Id == id);
            // ProcessingSet is checked first, so an activity with both parts set counts as
            // ProcessingSet. An id missing from the list makes activity null, which gives Unknown.
            RecentActivityType type = activity?.ProcessingSet != null ? RecentActivityType.ProcessingSet
                : activity?.JobInformation != null ? RecentActivityType.JobInfo
                : RecentActivityType.Unknown;
            // The same query serves both commands, with the activity id used as the id.
            JobFileListQuery query = new JobFileListQuery { Id = id };

            switch (type)
            {
                case RecentActivityType.ProcessingSet:
                    _protectionService.GetBackupActivityFileList(loggingContext, query, (messageResponse, input, output, userState) =>
                        SendDetails(loggingContext, id, type, Succeeded(loggingContext, "GetBackupActivityFileList", messageResponse) ? output.Files : null), null);
                    break;
                case RecentActivityType.JobInfo:
                    _protectionService.GetRestoreJobFileList(loggingContext, query, (messageResponse, input, output, userState) =>
                        SendDetails(loggingContext, id, type, Succeeded(loggingContext, "GetRestoreJobFileList", messageResponse) ? output.Files : null), null);
                    break;
                default:
                    // Unknown answers without calling the service, so the page always gets a reply
                    // for the id it asked about.
                    SendDetails(loggingContext, id, type, null);
                    break;
            }
        }

        private void SendDetails(LoggingContext loggingContext, Guid id, RecentActivityType type, System.Collections.IList files)
        {
            Send(loggingContext, new UpdateRecentActivityDetailsMessage { Id = id, Type = type, Files = files });
        }

        private void RequestActivities(LoggingContext loggingContext)
        {
            ActivityRequestMessage request = new ActivityRequestMessage
            {
                ActivityTypes = ActivityType.Backup | ActivityType.Restore | ActivityType.VaultErase,
                MaxEntries = MaxRecentActivities
            };
            _protectionService.GetActivityList(loggingContext, request, (messageResponse, input, output, userState) =>
            {
                if (Succeeded(loggingContext, "GetActivityList", messageResponse))
                {
                    // On failure, the previous list is kept and nothing is sent.
                    _activities = output.Activities;
                    Send(loggingContext, new UpdateRecentActivityMessage { Activities = output.Activities });
                }
            }, null);
        }
    }
}
