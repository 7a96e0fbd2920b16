/*
 * The filter types passed to PassThruStartMsgFilter.
 */
namespace Lanromex.Jalrenor.Comms.J2534.API
{
    public enum FilterType {
        PASS_FILTER = 1,
        BLOCK_FILTER = 2,
        FLOW_CONTROL_FILTER = 3
    }
}
