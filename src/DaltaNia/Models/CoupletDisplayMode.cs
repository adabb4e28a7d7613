/*
 * Public and internal enums list the same sides in the same order, so casts map them.
 */
namespace DaltaNia.Models
{
    public enum CoupletDisplayMode
    {
        Both,
        LeftOnly,
        RightOnly,
    }

    internal enum CoupletSide
    {
        Both,
        LeftOnly,
        RightOnly,
    }
}
