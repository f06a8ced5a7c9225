/*
 * Carries one reading between the value cache and table building as three strings: an OID, a value
 * and a raw value.
 */
namespace SNMPAgent.DeviceControl
{
    public class SNMPValue
    {
        public string OID { get; set; }
        public string Value { get; set; }
        public string RawValue { get; set; }

        public SNMPValue(string OID, string Value, string RawValue)
        {
            this.OID = OID;
            this.Value = Value;
            this.RawValue = RawValue;
        }
    }
}
