/*
 * Three numbering placements, none, prefix or suffix, valued 0, 1 and 2.
 */
namespace BatchLayoutGeneratorPro.ViewModels
{
    public enum NumberingPosition
    {
        None,
        Prefix,
        Suffix
    }
}
