namespace SNMPAgent.Configuration
{
    /// <summary>
    /// The units a log period is given in; IntValue is the unit in seconds.
    /// </summary>
    public static class LogUnits
    {
        public static readonly StringEnum[] Values =
        {
            new StringEnum(1, "seconds"),
            new StringEnum(60, "minutes"),
            new StringEnum(3600, "hours"),
            new StringEnum(86400, "days")
        };
    }
}
