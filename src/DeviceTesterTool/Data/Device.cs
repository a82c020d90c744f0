/*
 * Holds one device record read from or written to JSON through Newtonsoft.Json, with each stored
 * property mapped to its snake_case key. Module and TypeName are derived from Type and ModuleType
 * through Utils on every read, and are left out of serialization.
 */
using Newtonsoft.Json;
using System;
using System.IO.Ports;
using DeviceTesterTool.Helpers;

using Com.SharpZebra.Printing;
using Com.SharpZebra.Commands;
namespace DeviceTesterTool.Data
{
    public class Device
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "imei")]
        public string Imei { get; set; }

        [JsonProperty(PropertyName = "hw_serial_no")]
        public string SerialNo { get; set; }

        [JsonProperty(PropertyName = "psw_fw")]
        public string Firmware { get; set; }

        [JsonProperty(PropertyName = "type")]
        public int Type { get; set; }

        [JsonProperty(PropertyName = "module_type")]
        public string ModuleType { get; set; }

        /// <summary>
        /// The "ip" key is read into an int, not a string.
        /// </summary>
        [JsonProperty(PropertyName = "ip")]
        public int Ip { get; set; }

        [JsonProperty(PropertyName = "production_name")]
        public string ProductName { get; set; }

        [JsonIgnore]
        public string Module => Utils.GetModuleName(this.Type) + " " + ModuleType;

        [JsonIgnore]
        public string TypeName => Utils.GetDeviceTypeName(this.Type);
    }
}
