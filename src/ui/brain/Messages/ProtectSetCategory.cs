using System.Collections.Generic;

namespace ui.brain.Messages
{
    /// <summary>
    /// A category of the protect set (a rule set of the policy) as the page shows and edits it.
    /// </summary>
    public class ProtectSetCategory
    {
        public string Name { get; set; }
        public List<ProtectSetFolder> Folders { get; set; } = new List<ProtectSetFolder>();
    }

    public class ProtectSetFolder
    {
        public string Path { get; set; }
        public ProtectSetType Type { get; set; }
    }
}
