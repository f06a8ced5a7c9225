/*
 * Shapes one upload record as an integer id, a date and a status string, each tagged with its
 * column name.
 */
using AppServerBase.Utils;
using System;

namespace SNMPAgent.DeviceControl
{
    public class UploadHistory
    {
        [Column("id") ]
        public int ID { get; set; }
        [Column("date")]
        public DateTime Date { get; set; }
        [Column("status")]
        public string Status { get; set; }
    }
}
