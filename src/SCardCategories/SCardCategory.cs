/*
 * Category values recorded on a registry card definition.
 */
namespace SCardCategories
{
    public enum SCardCategory
    {
        LEGACY = 0,
        ALL_3_0 = 1
    }
}
