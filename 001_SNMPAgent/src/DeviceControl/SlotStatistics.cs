/*
 * Shapes one statistics row as four strings, each tagged with a column name; Name is tagged with
 * the description column.
 */
using AppServerBase.Utils;

namespace SNMPAgent.DeviceControl
{
    class SlotStatistics
    {
        [Column("description")]
        public string Name { get; set; }
        [Column("value")]
        public string Value { get; set; }
        [Column("raw_value")]
        public string RawValue { get; set; }
        [Column("created")]
        public string Created { get; set; }
    }
}
