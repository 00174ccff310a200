/*
 * Communication modes of the particle counter; None (-1) is the N/A item and is never sent.
 */
namespace dradavio.Models;

public enum ParticleCommunicationType
{
    None = -1,
    Rs232 = 0,
    CANOpen = 1,
    AutoDetect = 2,
    CAN_J1939 = 3
}
