using System.Net;
using DeviceTesterTool.Data;
using DeviceTesterTool.Properties;
using Newtonsoft.Json;
using RestSharp;

namespace DeviceTesterTool.Helpers
{
    /// <summary>
    /// Client of the production service, which holds each device's label data by IMEI.
    /// </summary>
    public static class DeviceService
    {
        /// <summary>
        /// Null when the service does not hold the device or does not answer.
        /// </summary>
        public static Device GetDevice(string imei)
        {
            var response = new RestClient(Settings.Default.ServiceUrl).Execute(new RestRequest("device/" + imei, Method.GET));
            return response.StatusCode == HttpStatusCode.OK ? JsonConvert.DeserializeObject<Device>(response.Content) : null;
        }
    }
}
