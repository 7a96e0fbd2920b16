/*
 * The configuration parameter ids that SET_CONFIG takes.
 */
namespace Lanromex.Jalrenor.Comms.J2534.API
{
    public enum SConfigId {
        J1962_PINS = 0x8001
    }
}
