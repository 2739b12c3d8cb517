/*
 * None is 0 and the default; two other values tell entering a passphrase apart from creating one.
 */
namespace ui.brain.Messages
{
    public enum ActivationInfoResultType
    {
        None,
        Error,
        EnterPassphrase,
        CreatePassphrase
    }
}
