/*
 * Maps the agent's SQLite tables to Entity Framework Core entities: devices, their current values,
 * value statistics and replacement records. DeviceEntityModel opens the database file named in the
 * server configuration whenever a context is configured, and callers create a short-lived context
 * for each query. Attributes rename properties to snake_case columns where the names differ.
 */
using AppServerBase.Utils;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ColumnAttribute = System.ComponentModel.DataAnnotations.Schema.ColumnAttribute;

namespace SNMPAgent.DeviceControl
{
    class DeviceEntityModel : DbContext
    {
        public DbSet<Device> Devices { get; set; }
        public DbSet<DeviceValue> DeviceValues { get; set; }
        public DbSet<DeviceStatisticsValue> DeviceStatisticsValues { get; set; }
        public DbSet<Replacement> Replacements { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // DeviceValue has no [Key], so its primary key is declared here as the composite of
            // Serial, PropName and OID; one serial can hold many values that differ by property or
            // OID.
            modelBuilder.Entity<DeviceValue>().HasKey(pv => new { pv.Serial, pv.PropName, pv.OID });
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The path is the server directory and DBLocation joined with no separator between
            // them.
            optionsBuilder.UseSqlite("Data Source=" + ServerConfig.GetServerDir() + ServerConfig.ConfData.DBLocation + "; ");
        }
    }

    /// <summary>
    /// Has no [Table], so EF Core takes the table name from the Devices set.
    /// </summary>
    public class Device
    {
        [Key]
        public string Serial { get; set; }
        public string Manufacturer { get; set; }

        [Column("manufacturer_full")]
        public string ManufacturerFull { get; set; }
        public string Model { get; set; }

        public string Group { get; set; }

        [Column("ip")]
        public string IP { get; set; }

        public string Location { get; set; }

        public string Created { get; set; }
        public int Approved { get; set; }

        [Column("protocol_version")]
        public int ProtocolVersion { get; set; }
        public string Description { get; set; }
    }

    [Table("values")]
    public class DeviceValue
    {
        public string Serial { get; set; }

        [Column("prop_name")]
        public string PropName { get; set; }

        public string OID { get; set; }
        public string Value { get; set; }

        [Column("raw_value")]
        public string RawValue { get; set; }

        public string Changed { get; set; }
    }

    [Table("value_statistics")]
    public class DeviceStatisticsValue
    {
        [Key]
        public int Id { get; set; }
        public string Serial { get; set; }

        [Column("prop_name")]
        public string PropName { get; set; }
        public string Description { get; set; }
        public int Index { get; set; }
        public string OID { get; set; }
        public string Value { get; set; }

        [Column("raw_value")]
        public string RawValue { get; set; }
        public string Created { get; set; }
    }

    /// <summary>
    /// Opt-in serialization puts only Name, Date and Slot into JSON, as name, date and slot, so Id
    /// and Serial stay out of API responses.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn), Table("replacements")]
    public class Replacement
    {
        [Key]
        public int Id { get; set; }
        public string Serial { get; set; }

        [AppServerBase.Utils.Column("name"), JsonProperty("name")]
        public string Name { get; set; }

        [AppServerBase.Utils.Column("date"), JsonProperty("date")]
        public DateTime Date { get; set; }

        [AppServerBase.Utils.Column("slot"), JsonProperty("slot")]
        public int Slot { get; set; }
    }
}
