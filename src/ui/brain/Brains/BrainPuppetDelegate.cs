/*
 * Callback for a folder picker; selectedFolder may be null when the volume lookup fails.
 */
using Dalvabex.Common.Infrastructure;

namespace ui.brain.Brains
{
    public delegate void FolderSelectedDelegate( LoggingContext loggingContext, string selectedFolder, object callbackArguments );
}
