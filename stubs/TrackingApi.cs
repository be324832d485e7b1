// Stand-in for OM Logistics' tracking API, not the API itself: on http://127.0.0.1:8080/oracle/android_api/
// it answers cn_enquiry.php and cn_enquiry_detail03012019.php from consignments.json, keyed by CN number.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public static class TrackingApi
    {
        public static void Start(string consignmentsFile)
        {
            JObject consignments = JObject.Parse(File.ReadAllText(consignmentsFile));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8080/oracle/android_api/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    Console.WriteLine(context.Request.Url);
                    string page = Path.GetFileName(context.Request.Url.AbsolutePath);
                    string list = page == "cn_enquiry.php" ? "cn_enquiry" : page == "cn_enquiry_detail03012019.php" ? "cn_enquiry_detail" : null;
                    JToken consignment = consignments[context.Request.QueryString["cn_no"] ?? ""];
                    if (list == null || consignment == null)
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        byte[] body = Encoding.UTF8.GetBytes(new JObject { [list] = consignment[list] }.ToString());
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
