using System;
using Dalvabex.Common.Infrastructure;
using ui.brain.Brains;

namespace ui.brain
{
    /// <summary>
    /// What the host hands the start: ShowForm shows the brain in a window of the default and minimum
    /// sizes and returns when the window is gone; Exit ends the program without a window.
    /// </summary>
    public class BrainApplicationContext
    {
        public Action<LoggingContext, IBrain, Size, Size> ShowForm { get; set; }
        public Action<LoggingContext, int> Exit { get; set; }
    }
}
