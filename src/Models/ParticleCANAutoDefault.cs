/*
 * CAN protocol the particle counter starts with; None (-1) is the N/A item and is never sent.
 */
namespace dradavio.Models;

public enum ParticleCANAutoDefault
{
    None = -1,
    CANOpen = 0,
    CAN_J1939 = 1
}
