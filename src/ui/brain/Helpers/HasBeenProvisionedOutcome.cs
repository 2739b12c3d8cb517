/*
 * Three-way provisioning result; Unknown is a separate value from NotProvisioned.
 */
namespace ui.brain.Helpers
{
    public enum HasBeenProvisionedOutcome
    {
        Provisioned,
        NotProvisioned,
        Unknown
    }
}
