/*
 * Names every command the sensors understand; CommandCatalog maps each one to its text.
 */
namespace dradavio.Protocol;

public enum SensorCommand
{
    // Both sensors
    ReadIdentification,
    ReadValues,
    ReadConfig,
    ResetTime,

    // Moisture
    SetAO1,
    SetAO2,

    // Particle
    ReadParticleValues,
    ReadParticleCfg,
    StartMeasurement,
    StopMeasurement,

    // Particle configuration
    SetStartMode,
    SetStandard,
    SetFlow,
    SetAnalogOutput,
    SetAlarmMode,
    SetFilter,
    SetMeasureTime,
    SetHoldTime,
    SetAlarm4,
    SetAlarm6,
    SetAlarm14,
    SetAlarm21,
    SetAlarmNas,
    SetAlarmGost,
    SetAlarmTemperature,
    ReadAutoParts,
    SetAutoParts,
    SetRS232AutoOutput,
    SetCommunicationType,
    SetRS232Baudrate,
    SetCANScheduling,
    SetCANTransmissionBaudrate,
    ReadCANNodeID,
    SetCANNodeID,
    ReadCANAutoDefault,
    SetCANAutoDefault,
    ReadCANJ1939Interval,
    SetCANJ1939Interval,

    // Particle memory
    ReadMemorySize,
    ReadMemoryUsed,
    ReadMemory,
    ReadMemoryOrganization,
    ResetMemory
}
