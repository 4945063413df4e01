/*
 * Declares three channel labels, written as lower-case enum members.
 */
namespace Callaro
{
    public enum ChannelLabel
    {
        control,
        document,
        user,
    }
}
