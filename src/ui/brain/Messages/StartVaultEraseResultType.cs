/*
 * Seven values; AllGood is 0 and JobSubmitted is 6, so a default value reads as AllGood.
 */
namespace ui.brain.Messages
{
    public enum StartVaultEraseResultType
    {
        AllGood,
        CurrentlyRestoring,
        CurrentlyVaultErasing,
        VaultIsOffline,
        SubmissionError,
        CatalogSyncing,
        JobSubmitted
    }
}
