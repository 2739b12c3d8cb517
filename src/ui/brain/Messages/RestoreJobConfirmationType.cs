/*
 * Two outcomes; AllGood is 0, so a default value reads as AllGood.
 */
namespace ui.brain.Messages
{
    public enum RestoreJobConfirmationType
    {
        AllGood,
        Error
    }
}
