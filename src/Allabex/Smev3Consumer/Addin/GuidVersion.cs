/*
 * Enumerates GUID version numbers, from time-based 1 through random 4.
 */
namespace Allabex.Smev3Consumer.Addin
{
    public enum GuidVersion
    {
        TimeBased = 0x1,

        Reserved = 0x2,

        NameBased = 0x3,

        Random = 0x4
    }
}
