/*
 * Row shapes for scan records, where each Column attribute names the column that feeds a property.
 * Scan groups ScanItem ranges under one start and finish time. ScanItem also receives the ip_list
 * entries in ScanModule.
 */
using AppServerBase.Utils;
using System;
using System.Collections.Generic;

namespace SNMPAgent.NetworkScan
{
    class Scan
    {
        [Column("id")]
        public int ID { get; set; }

        [Column("started")]
        public DateTime? Started { get; set; }

        [Column("finished")]
        public DateTime? Finished { get; set; }

        public List<ScanItem> Items { get; set; }
    }
    public class ScanItem
    {
        [Column("FromIP")]
        public string FromIP { get; set; }
        [Column("ToIP")]
        public string ToIP { get; set; }

        [Column("started")]
        public DateTime? Started { get; set; }

        [Column("finished")]
        public DateTime? Finished { get; set; }
    }
}
