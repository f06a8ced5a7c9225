/*
 * Groups fifteen boolean flags, one per device fault or warning condition such as paper, toner,
 * door, jam and tray states; as a struct, a fresh value has every flag false.
 */
namespace SNMPAgent.SNMP
{
    public struct SNMPDeviceErrors
    {
        public bool lowPaper;
        public bool noPaper;
        public bool lowToner;
        public bool noToner;
        public bool doorOpen;
        public bool jammed;
        public bool offline;
        public bool serviceRequested;
        public bool inputTrayMissing;
        public bool outputTrayMissing;
        public bool markerSupplyMissing;
        public bool outputNearFull;
        public bool outputFull;
        public bool inputTrayEmpty;
        public bool overduePreventMaint;
    }
}
