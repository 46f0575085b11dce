/*
 * Lists the roles a viewport can take, each pinned to an explicit number, with None as zero.
 */
namespace BatchLayoutGeneratorPro.Models
{
    public enum ViewportRole
    {
        None = 0,
        Plan = 1,
        Profile = 2,
        CrossSection = 3,
        Keyplan = 4,
        Legend = 5,
        ProfileBand = 7,
        Detail = 8,
        Custom = 99
    }
}
