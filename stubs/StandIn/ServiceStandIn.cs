// Stand-in for the production service, which holds each device's label data by IMEI. An
// HttpListener answers GET <prefix>device/<imei> with that device's record from a JSON file, in the
// service's snake_case fields, and 404 for an IMEI the file does not hold.
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    internal static class ServiceStandIn
    {
        public static void Run(string prefix, string devicesFile)
        {
            var devices = JArray.Parse(File.ReadAllText(devicesFile));
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                var device = path.Length == 2 && path[0] == "device" ? devices.FirstOrDefault(record => (string)record["imei"] == path[1]) : null;
                var body = Encoding.UTF8.GetBytes(device?.ToString() ?? "{\"error\":\"no such device\"}");
                context.Response.StatusCode = device == null ? 404 : 200;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
