/*
 * Wraps the remote JSON API used by the running controller for registration, update checks,
 * hardware data, e-mail, push notifications and API-access sync. All calls share one HttpClient
 * whose base address and headers are set once in the constructor. Each method builds a request
 * body or query string, calls an endpoint named relative to that base, and turns the response text
 * into an object through ResultToObject. The controller's identity comes from ServerId and
 * MachineId, which are read from the instance license at the moment of each call.
 * RegisterController is awaited, while every other method blocks the calling thread on its
 * request.
 */
using BOSCommon.Data;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using BOSCommon.Cloud;
using System.Net.Http;
using BOSCommon.Helpers.Serialization;
using System.Web;
using BOSCommon.Helpers;

namespace RendaLia.Cloud
{
    public class Cloud : BOSCommon.Interfaces.ICloud
    {
        /// <summary>
        /// Read from the live license on every access rather than stored; SyncAPIAccesses treats a
        /// value of zero or below as an unregistered server.
        /// </summary>
        public int ServerId => BOSCommon.Helpers.Instance.RendaLiaInstance.Server.License.ID;
        public HttpClient HttpClient;
        private readonly string mUrl;
        public string MachineId => BOSCommon.Helpers.Instance.RendaLiaInstance.Server.License.MachineID;
        public delegate void TransferStatus(string text);

        public Cloud()
        {
            // Endpoint names are relative URIs, so this base needs its trailing slash; without it,
            // resolving "SendEmail" would replace the "rendalia" segment instead of appending to
            // it.
            mUrl = BOSUrls.APIUrl + "api/rendalia/";
            HttpClient = new HttpClient();
            HttpClient.BaseAddress = new Uri(mUrl);
            // Ten seconds applies to every request on this client; a request that runs longer ends
            // in an exception instead of a result.
            HttpClient.Timeout = new TimeSpan(0,0,0,10);
            HttpClient.DefaultRequestHeaders.Accept.Clear();
            HttpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // Turning off Expect: 100-continue makes POST bodies go out at once instead of waiting
            // for an interim reply.
            HttpClient.DefaultRequestHeaders.ExpectContinue = false;
        }

        /// <summary>
        /// Only these eight values are set on the request body. A success status returns the
        /// server's License2, any other status returns the argument unchanged, and exceptions are
        /// logged to the server console and rethrown.
        /// </summary>
        public async Task<License2> RegisterController(License2 license2)
        {
            try
            {
                var body = new License2()
                {
                    ID = license2.ID,
                    MachineID = license2.MachineID,
                    PublicKey = license2.PublicKey,
                    ServerVersion = license2.ServerVersion,
                    NodeCount = license2.NodeCount,
                    UserCount = license2.UserCount,
                    LicenseStatus = license2.LicenseStatus,
                    LocalAddress = license2.LocalAddress
                };
            var response = await HttpClient.PostAsync("RegisterController", ContentJson(body));
            if (response.IsSuccessStatusCode)
                return (License2)ResultToObject(await response.Content.ReadAsStringAsync(), typeof(License2));
            return license2;
        }
        catch (Exception ex)
        {
            BOSCommon.Helpers.Instance.RendaLiaInstance.Server.Console(ex.ToString());
            throw;
        }
    }

        public UpdateData GetUpdates(string version, string type, bool linux)
        {
            // The empty parsed collection URL-encodes values on ToString; for example, version
            // "1.2", type "full" and linux true give "version=1.2&type=full&mono=True".
            var data = System.Web.HttpUtility.ParseQueryString(string.Empty);
            data["version"] = version;
            data["type"] = type;
            data["mono"] = linux.ToString();
            string queryString = data.ToString();
            // Blocks the calling thread until the response arrives. An error status throws
            // HttpRequestException instead of going to the deserializer.
            var result = HttpClient.GetAsync("GetUpdates?" + queryString).GetAwaiter().GetResult().EnsureSuccessStatusCode().Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return (UpdateData)ResultToObject(result, typeof(UpdateData));
        }

        public HardwareData GetHardwareData()
        {
            var data = System.Web.HttpUtility.ParseQueryString(string.Empty);
            data["id"] = ServerId.ToString();
            string queryString = data.ToString();
            // There is no status check here, so an error response body is passed to the
            // deserializer as if it were HardwareData.
            var result = HttpClient.GetAsync("GetHardwareData?" + queryString).GetAwaiter().GetResult()
                .Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return (HardwareData)ResultToObject(result, typeof(HardwareData));
        }

        public SendMessageResult SendEmail(string to, string subject, string message)
        {
            var data = new SendEmailParams()
            {
                ControllerID = ServerId,
                HardwareID = MachineId,
                To = to,
                Subject = subject,
                Message = message
            };
            // Controller ID and hardware ID are added from the license, so callers supply only the
            // message fields; the response status is not checked before deserializing.
            var task = HttpClient.PostAsync("SendEmail", ContentJson(data)).GetAwaiter().GetResult().Content.ReadAsStringAsync();
            var result = task.GetAwaiter().GetResult();
            return (SendMessageResult)ResultToObject(result, typeof(SendMessageResult));
        }

        public SendMessageResult SendNotificationAndroid(string gcmToken, string messsage)
        {
            var data = new SendPushParams()
            {
                ControllerID = ServerId,
                HardwareID = MachineId,
                Token = gcmToken,
                Message = messsage
            };
            // Same request shape as SendNotificationiOS; only the endpoint name differs.
            var task = HttpClient.PostAsync("SendNotificationAndroid", ContentJson(data)).GetAwaiter().GetResult().Content.ReadAsStringAsync();
            var result = task.GetAwaiter().GetResult();
            return (SendMessageResult)ResultToObject(result, typeof(SendMessageResult));
        }

        public SendMessageResult SendNotificationiOS(string gcmToken, string messsage)
        {
            var data = new SendPushParams()
            {
                ControllerID = ServerId,
                HardwareID = MachineId,
                Token = gcmToken,
                Message = messsage
            };
            var task = HttpClient.PostAsync("SendNotificationiOS", ContentJson(data)).GetAwaiter().GetResult().Content.ReadAsStringAsync();
            var result = task.GetAwaiter().GetResult();
            return (SendMessageResult)ResultToObject(result, typeof(SendMessageResult));
        }
        
        public SendMessageResult SyncAPIAccesses(List<ApiAccess> accessList)
        {
            // Returns a failure result without contacting the server when no license ID is set.
            if (ServerId <= 0)
                return new SendMessageResult(false, "Server not registered.");
            // Changes the caller's ApiAccess objects in place, so they keep this ControllerId
            // after the call.
            accessList.ForEach(x => x.ControllerId = ServerId);

            var data = new ApiAccesses
            {
                ApiAccessList = accessList,
                ControllerId = ServerId
            };
            var content = ContentJson(data);
            var task = HttpClient.PostAsync("SyncAPIAccesses", content).GetAwaiter().GetResult().Content.ReadAsStringAsync();
            var result = task.GetAwaiter().GetResult();
            return (SendMessageResult)ResultToObject(result, typeof(SendMessageResult));
        }

        internal HttpContent ContentJson(object obj)
        {
            // Every POST body is sent as UTF-8 JSON produced by JSSer.
            return new StringContent(JSSer.Serialize(obj), System.Text.Encoding.UTF8,
                "application/json");
        }

        /// <summary>
        /// Callers cast the returned object to the type they pass, so the type argument and the
        /// cast must match.
        /// </summary>
        internal static object ResultToObject(string result, Type type)
        {
            return JSSer.Deserialize(result, type);
        }
    }
}
