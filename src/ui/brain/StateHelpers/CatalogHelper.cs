/*
 * Answers the page's questions about the backup catalog by calling the protection service and, in
 * each callback, sending the result back as a message. Folder browsing and search copy the path or
 * text from the request into their reply. Resolving issues chains into a new issue lookup, so the
 * page is sent the issue list again after each action.
 */
using System;
using System.Collections.Generic;
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// What the backup holds: its folders, a search of it, and the files it could not protect.
    /// </summary>
    public class CatalogHelper : StateHelper
    {
        public CatalogHelper(LoggingContext loggingContext, BrainBase brain)
            : base(brain, brain.ProtectionService)
        {
        }

        /// <summary>
        /// The request is not read and the query is always an empty IssueListQuery; when the call
        /// fails, nothing is sent.
        /// </summary>
        public void HandleInitiateFileIssuesLookup(LoggingContext loggingContext, JObject request)
        {
            _protectionService.GetFileIssueList(loggingContext, new IssueListQuery(), (messageResponse, input, output, userState) =>
            {
                if (Succeeded(loggingContext, "GetFileIssueList", messageResponse))
                {
                    Send(loggingContext, new UpdateFileIssuesMessage { Issues = output.Issues });
                }
            }, null);
        }

        /// <summary>
        /// Runs {"action": "Retry"|"Ignore"} on the issues {"ids": [...]}, then sends the issues left.
        /// </summary>
        public void HandleResolveFileIssues(LoggingContext loggingContext, JObject data)
        {
            // "action" must name a FileIssueAction member exactly, or Enum.Parse throws; "ids" is
            // converted to a list of Guids.
            FileIssueActionMessage message = new FileIssueActionMessage
            {
                Action = (FileIssueAction)Enum.Parse(typeof(FileIssueAction), JsonParser.GetString(data, "action", null)),
                IssueIds = data["ids"].ToObject<List<Guid>>()
            };
            // The issue list is reloaded even when the action failed, because the result of
            // Succeeded is not checked here.
            _protectionService.PerformIssueActions(loggingContext, message, (messageResponse, input, output, userState) =>
            {
                Succeeded(loggingContext, "PerformIssueActions", messageResponse);
                HandleInitiateFileIssuesLookup(loggingContext, null);
            }, null);
        }

        /// <summary>
        /// Sends the backed-up children of the folder {"path"}.
        /// </summary>
        public void LoadCatalogInformationForFolder(LoggingContext loggingContext, JObject data)
        {
            // "/" is passed as the default path; the reply repeats this requested path rather than
            // anything taken from the service's output.
            string path = JsonParser.GetString(data, "path", "/");
            _protectionService.LoadCatalogLocationChildren(loggingContext, new CatalogLocationQuery { Path = path }, (messageResponse, input, output, userState) =>
            {
                if (Succeeded(loggingContext, "LoadCatalogLocationChildren", messageResponse))
                {
                    Send(loggingContext, new UpdateRestoreCurrentViewMessage { Path = path, Children = output.Locations });
                }
            }, null);
        }

        /// <summary>
        /// Sends the backed-up entries whose names match {"text"}, or why there are none.
        /// </summary>
        public void LoadSearchResults(LoggingContext loggingContext, JObject request)
        {
            string text = JsonParser.GetString(request, "text", string.Empty);
            _protectionService.SearchCatalog(loggingContext, new CatalogSearchQuery { SearchText = text }, (messageResponse, input, output, userState) =>
            {
                // A reply is sent on every outcome. A failed call gives UnableToLoad and an empty
                // list, and a null output gives Unknown and an empty list. A syncing catalog gives
                // CatalogSync but still includes its locations; otherwise the error is None and
                // the locations are sent.
                bool completed = Succeeded(loggingContext, "SearchCatalog", messageResponse);
                Send(loggingContext, new UpdateRestoreSearchViewMessage
                {
                    SearchText = text,
                    Results = completed && output != null ? output.Locations : new List<CatalogLocation>(),
                    Error = !completed ? SearchError.UnableToLoad
                        : output == null ? SearchError.Unknown
                        : output.CatalogIsSyncing ? SearchError.CatalogSync
                        : SearchError.None
                });
            }, null);
        }
    }
}
