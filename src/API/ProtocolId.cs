/*
 * The J2534 04.04 protocol ids. InstalledPassThruDevice matches these member names against the
 * value names of a device's registry key.
 */
namespace Lanromex.Jalrenor.Comms.J2534.API
{
    public enum ProtocolId {
        J1850VPW = 1,
        J1850PWM = 2,
        ISO9141 = 3,
        ISO14230 = 4,
        CAN = 5,
        ISO15765 = 6,
        SCI_A_ENGINE = 7,
        SCI_A_TRANS = 8,
        SCI_B_ENGINE = 9,
        SCI_B_TRANS = 10
    }
}
