/*
 * Three activity kinds; Protecting is 0, so a default value reads as Protecting.
 */
namespace ui.brain.Messages
{
    public enum CurrentActivityType
    {
        Protecting,
        Restoring,
        VaultErasing
    }
}
