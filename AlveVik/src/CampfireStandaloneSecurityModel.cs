/*
 * Lists the ways a standalone Campfire process may be isolated.
 */
namespace AlveVik
{
    /// <summary>
    /// The security model used when running a standalone Campfire process
    /// </summary>
    public enum CampfireStandaloneSecurityModel
    {
        None,
        LowIntegrity,
        UserSandbox
    }
}
