/*
 * Wraps calls from the controller to a cloud bridge web API under "api/rendalia/", all sent
 * through one shared HttpClient. Each method builds a request from either a URL-encoded query
 * string or a JSON body made by ContentJson, waits for the response, and turns the body back into
 * a typed object through ResultToObject. The controller and machine identity are read from the
 * running instance's license on every call and sent with the user, email and push requests.
 * RegisterController is the only awaited call; the rest block on .Result. AuthenticateUser stores
 * a bearer token in the client's default headers, so it goes out with all later requests from this
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using NORSAVANCommon.Cloud;
using NORSAVANCommon.Data;
using NORSAVANCommon.Helpers;
using NORSAVANCommon.Helpers.Serialization;
using Newtonsoft.Json.Linq;

namespace RendaLia.Cloud
{
    public class ServerCloudClient
    {
        public delegate void TransferStatus(string text);
        /// <summary>
        /// Public and mutable, so callers share its headers and timeout; it is created once per
        /// instance in the constructor.
        /// </summary>
        public HttpClient HttpClient;
        private readonly string mUrl;

        /// <summary>
        /// Looked up through the running instance on each access, so a changed license is picked up
        /// by the next request.
        /// </summary>
        public int ServerId { get { return NORSAVANCommon.Helpers.Instance.RendaLiaInstance.Server.License.ID; } }
        public string MachineId { get { return NORSAVANCommon.Helpers.Instance.RendaLiaInstance.Server.License.MachineID; } }


        public ServerCloudClient()
        {
            mUrl = BridgeUrl.Url + "api/rendalia/";
            // BaseAddress must end in "/" for relative paths such as "GetUsers" to resolve under
            // "api/rendalia/"; the 10 second timeout applies to every call.
            HttpClient = new HttpClient { BaseAddress = new Uri(mUrl), Timeout = new TimeSpan(0, 0, 0, 10) };
            HttpClient.DefaultRequestHeaders.Accept.Clear();
            HttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Turns off the Expect: 100-continue header, so POST bodies are sent at once instead
            // of waiting for an interim reply.
            HttpClient.DefaultRequestHeaders.ExpectContinue = false;
        }

        public async Task<License2> RegisterController(License2 license2)
        {
            try
            {
                var result = await HttpClient.PostAsync("RegisterController", ContentJson(license2));
                if (result.IsSuccessStatusCode)
                {
                    var resultData = await result.Content.ReadAsStringAsync();
                    return (License2)ResultToObject(resultData, typeof(License2));
                }
                // On a non-success status the caller gets its own license back unchanged, so a
                // rejected registration looks the same as no change.
                return license2;
            }
            catch (Exception e)
            {
                // Network and deserialization errors are printed to the console and then rethrown
                // to the caller.
                Console.WriteLine(e);
                throw;
            }
        }

        public UpdateData GetUpdates(string version, string type, bool mono)
        {
            // ParseQueryString on an empty string gives a collection whose ToString URL-encodes
            // values; version "1.2 beta", type "x" and mono true give
            // "version=1.2+beta&type=x&mono=True".
            var queryString = HttpUtility.ParseQueryString(string.Empty);
            queryString["version"] = version;
            queryString["type"] = type;
            queryString["mono"] = mono.ToString();
           
            var query = queryString.ToString();

            // Blocks on .Result, so a failure surfaces as AggregateException; an error status
            // throws HttpRequestException instead of being parsed as UpdateData.
            var result1 = HttpClient.GetAsync("GetUpdates?" + query).Result;
            result1.EnsureSuccessStatusCode();
            var resultData = result1.Content.ReadAsStringAsync().Result;
            var res = (UpdateData) ResultToObject(resultData, typeof(UpdateData));
            return res;
        }

        public CloudUsers GetUsers()
        {
            var queryString = HttpUtility.ParseQueryString(string.Empty);
            queryString["controllerID"] = ServerId.ToString();
            queryString["hardwareID"] = MachineId;
            var query = queryString.ToString();

            // The body is deserialized whatever the status code, so what an error reply yields
            // depends on ResultToObject.
            var result1 = HttpClient.GetAsync("GetUsers?" + query).Result;
            var resultData = result1.Content.ReadAsStringAsync().Result;
            var res = (CloudUsers)ResultToObject(resultData, typeof(CloudUsers));
            return res;
        }

        public SendMessageResult SendEmail(string to, string subject, string messsage)
        {
            // The same ControllerID and HardwareID pair that GetUsers puts in the query string
            // travels in the JSON body here.
            var pars = new SendEmailParams
            {
                ControllerID = ServerId,
                HardwareID = MachineId,
                To = to,
                Subject = subject,
                Message = messsage
            };

            var result1 = HttpClient.PostAsync("SendEmail", ContentJson(pars)).Result;
            var resultData = result1.Content.ReadAsStringAsync().Result;
            return (SendMessageResult)ResultToObject(resultData, typeof(SendMessageResult));
        }

        public SendMessageResult SendNotificationAndroid(string gcmToken, string messsage)
        {
            var pars = new SendPushParams
            {
                ControllerID = ServerId,
                HardwareID = MachineId,
                Token = gcmToken,
                Message = messsage
            };
            var result1 = HttpClient.PostAsync("SendNotificationAndroid", ContentJson(pars)).Result;
            var resultData = result1.Content.ReadAsStringAsync().Result;
            return (SendMessageResult)ResultToObject(resultData, typeof(SendMessageResult));
        }

        public SendMessageResult SendNotificationiOS(string gcmToken, string messsage)
        {
            // Same body shape as the Android call; only the endpoint name differs.
            var pars = new SendPushParams
            {
                ControllerID = ServerId,
                HardwareID = MachineId,
                Token = gcmToken,
                Message = messsage
            };
            var result1 = HttpClient.PostAsync("SendNotificationiOS", ContentJson(pars)).Result;
            var resultData = result1.Content.ReadAsStringAsync().Result;
            return (SendMessageResult)ResultToObject(resultData, typeof(SendMessageResult));
        }

        public string AuthenticateUser(string token)
        {
            // Add the required headers.
            HttpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);


            // The header was set on DefaultRequestHeaders rather than on this request, so it stays
            // for every later call through HttpClient, including calls from the other methods.
            var result = HttpClient.GetAsync("AuthenticateUser").Result;
            if (result.IsSuccessStatusCode)
            {
                var resultData = result.Content.ReadAsStringAsync().Result;
                return (string)ResultToObject(resultData, typeof(string));
            }

            // Any non-success status returns an empty string instead of throwing.
            return "";
        }


        public string LoginCloudUser(string username, string password)
        {
            // The token endpoint sits at the bridge root, not under "api/rendalia/", so an
            // absolute URI is given; it overrides the client's BaseAddress.
            var tokenRequest = new HttpRequestMessage(HttpMethod.Post, BridgeUrl.Url + "OAuth/Token")
            {
                Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("client_id", "YOUR_CLIENT_ID"),
                    new KeyValuePair<string, string>("client_secret", "YOUR_CLIENT_SECRET"),
                    new KeyValuePair<string, string>("grant_type", "password"),
                    new KeyValuePair<string, string>("username", username),
                    new KeyValuePair<string, string>("password", password)
                })
            };

            // Sent through the shared client, so its 10 second timeout and Accept header apply,
            // and any Authorization header set earlier by AuthenticateUser is sent too.
            var result = HttpClient.SendAsync(tokenRequest).Result;
            // A rejected login throws HttpRequestException here.
            result.EnsureSuccessStatusCode();

            var jsonResult =
                JObject.Parse(result.Content.ReadAsStringAsync().Result);
            // Reads the access_token field from the JSON reply; if the field is missing, the
            // method returns null.
            var token = jsonResult.Value<string>("access_token");
            return token;
            
        }


        internal HttpContent ContentJson(Object obj)
        {
            // Serialized with JSSer and sent as UTF-8 with an application/json content type,
            // matching the Accept header set in the constructor.
            var serializedObj = JSSer.Serialize(obj);
            return new StringContent(serializedObj, Encoding.UTF8, "application/json");
        }

        internal static object ResultToObject(string result, Type type)
        {
            // Static, so it needs no client instance; callers cast the returned object to the type
            // they passed in.
            return JSSer.Deserialize(result, type);
        }
    }
}
