/*
 * None is 0 and the default; Unknown is a separate, non-default value.
 */
namespace ui.brain.Messages
{
    public enum SearchError
    {
        None,
        Unknown,
        UnableToLoad,
        CatalogSync
    }
}
