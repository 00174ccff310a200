/*
 * Maps each SensorCommand to the text sent to the sensor and to whether its reply carries a CRC
 * field. SerialPortService passes that flag on as requireCrc. Patterns may hold a {0} placeholder
 * filled from Get's arguments, and every text ends in CR. Some commands share the same text; for
 * example, RVal and RCon serve both moisture and particle reads.
 */
namespace dradavio.Protocol;
public static class CommandCatalog
{
    // mappa: comando → (testo da inviare, la risposta del sensore ha CRC?)
    private static readonly Dictionary<SensorCommand, (string Text, bool ResponseHasCrc)> _map =
    new()
    {
    { SensorCommand.ReadIdentification ,("RID\r",  true)  },
    { SensorCommand.ReadValues         ,("RVal\r", true)  },
    { SensorCommand.ReadConfig         ,("RCon\r", true)  },
    { SensorCommand.SetAO1 ,           ("SAO1{0}\r", false) },
                // Moisture ――
        { SensorCommand.SetAO2          , ("SAO2{0}\r",  false) },
        { SensorCommand.ResetTime       , ("CTime\r",    false) },      // due modelli

        // Particle ――
        { SensorCommand.ReadParticleValues   , ("RVal\r",  true)  },
        { SensorCommand.ReadParticleCfg      , ("RCon\r",  true)  },
        { SensorCommand.StartMeasurement     , ("Start\r", false) },
        { SensorCommand.StopMeasurement      , ("Stop\r",  false) },

        // ───────────────── CONFIG ─────────────────
        { SensorCommand.SetStartMode,                ("SStartMode{0}\r", true) },
        { SensorCommand.SetStandard,                 ("SStd{0}\r",       true) },
        { SensorCommand.SetFlow,                     ("WFlow{0}\r",      true) },
        { SensorCommand.SetAnalogOutput,             ("SAO1{0}\r",       true) },
        { SensorCommand.SetAlarmMode,                ("SAlarmD{0}\r",    true) },
        { SensorCommand.SetFilter,                   ("WMean{0}\r",      true) },
        { SensorCommand.SetMeasureTime,              ("WMtime{0}\r",     true) },
        { SensorCommand.SetHoldTime,                 ("WHtime{0}\r",     true) },
        { SensorCommand.SetAlarm4,                   ("WAlarm4{0}\r",    true) },
        { SensorCommand.SetAlarm6,                   ("WAlarm6{0}\r",    true) },
        { SensorCommand.SetAlarm14,                  ("WAlarm14{0}\r",   true) },
        { SensorCommand.SetAlarm21,                  ("WAlarm21{0}\r",   true) },
        { SensorCommand.SetAlarmNas,                 ("WAlarmNAS{0}\r",  true) },
        { SensorCommand.SetAlarmGost,                ("WAlarmGOST{0}\r", true) },
        { SensorCommand.SetAlarmTemperature,         ("WAlarmT{0}\r",    true) },
        { SensorCommand.ReadAutoParts,               ("RAutoParts\r",    true) },
        { SensorCommand.SetAutoParts,                ("WAutoParts{0}\r", true) },
        { SensorCommand.SetRS232AutoOutput,          ("SAutoT{0}\r",     true) },
        { SensorCommand.SetCommunicationType,        ("SComMode{0}\r",   true) },
        { SensorCommand.SetRS232Baudrate,            ("SRSBR{0}\r",      true) },
        { SensorCommand.SetCANScheduling,            ("SCTRM{0}\r",      true) },
        { SensorCommand.SetCANTransmissionBaudrate,  ("SCOBR{0}\r",      true) },
        { SensorCommand.ReadCANNodeID,               ("RCOID\r",         true) },
        { SensorCommand.SetCANNodeID,                ("WCOID{0}\r",      true) },
        { SensorCommand.ReadCANAutoDefault,          ("RCAutoDef\r",     true) },
        { SensorCommand.SetCANAutoDefault,           ("WCAutoDef{0}\r",  true) },
        { SensorCommand.ReadCANJ1939Interval,        ("RCJInt\r",        true) },
        { SensorCommand.SetCANJ1939Interval,         ("WCJInt{0}\r",     true) },

        // ───────────────── MEMORY ─────────────────
        { SensorCommand.ReadMemorySize,    ("RMemS\r", true) },
        { SensorCommand.ReadMemoryUsed,    ("RMemU\r", true) },
        { SensorCommand.ReadMemory,        ("RMem\r",  true) },
        { SensorCommand.ReadMemoryOrganization, ("RMemO\r", false) },
        { SensorCommand.ResetMemory,            ("CMem\r",  false) }
    };

    /// <summary>
    /// Arguments beyond those the pattern uses are ignored by string.Format.
    /// </summary>
    public static (string text, bool hasCrc) Get (SensorCommand cmd, params object[] args)
    {
        // An unknown command throws KeyNotFoundException from the dictionary indexer.
        var (pattern, hasCrc) = _map[cmd];
        // Example: Get(SensorCommand.SetFlow, 10) gives ("WFlow10\r", true). If a pattern's {0}
        // gets no argument, string.Format throws FormatException.
        return (string.Format(pattern, args), hasCrc);
    }

    /// <summary>
    /// Passes an empty argument array, so a placeholder-free pattern such as "RID\r" comes back
    /// unchanged.
    /// </summary>
    public static (string text, bool hasCrc) Get (SensorCommand cmd) =>
        Get(cmd, Array.Empty<object>());
}
