/*
 * Two values that tell an inbound call from an outbound one.
 */
namespace Softphone
{
    public enum CallDirection
    {
        Inbound,
        Outbound
    }
}
