/*
 * Talks to a license server over HTTPS to activate, renew, fetch and check a license tied to this
 * machine. Every request body is a LicenseRequest carrying the registration key,
 * License.GetUniqueId() and three system-info strings from getSystemInfo. ActivateLicense and
 * RenewLicense go through GetLicense and ApiPostRequest and yield the returned key or "".
 * CheckLicense posts directly and reads only the status code. An empty unique id stops the request
 * before it is sent.
 */
using Newtonsoft.Json;
using OpenDental;
using OpenDentBusiness;
using System;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using OpenDentalPoyntPlugin;
using System.Net.Http.Headers;

namespace OpenDentalPoyntPlugin
{
    internal class Api
    {
        public static readonly string host = "https://license.example/api/";
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The logBox argument is ignored.
        /// </summary>
        public Api(TextBox logBox)
        {
        }

        //Activates a license so it can become valid
        public async Task<string> ActivateLicense(string fingerprint)
        {
            log.Info("Activiating license");
            return await GetLicense(fingerprint, "licenses/activate");
        }

        //Renews a license thus extending the license period
        public async Task<string> RenewLicense(string fingerprint)
        {
            log.Info("Renewing license");
            return await GetLicense(fingerprint, "licenses/renew");
        }

        //Verifies a license, returns false only when the server rejects it (communication errors count as valid)
        public async Task<bool> CheckLicense(string fingerprint)
        {
            string path = "licenses/check";


            log.Debug("Checking License: " + path);

            string url = host + path;

            // specify the request data
            LicenseRequest body = new LicenseRequest();
            body.registrationKey = fingerprint;
            body.identifyingInfo = License.GetUniqueId();

            if (body.identifyingInfo == "")
            {
                return false;
            }

            body.clientStatus = getSystemInfo();

            string bodyS = JsonConvert.SerializeObject(body);

            // send the request
            var client = new HttpClient();
            var content = new StringContent(bodyS, Encoding.UTF8, "application/json");

            log.Debug("Posting request:" + url);

            try
            {
                var result = await client.PostAsync(url, content);

                log.Debug("Check license repsonse: " + result.IsSuccessStatusCode.ToString() + " - " + result.StatusCode.ToString());

                // Only statuses 300–499 count as a rejection: 403 gives false, while 200 or 503
                // falls through to true.
                if((int)result.StatusCode > 299 && (int)result.StatusCode < 500){
                    return false;
                }

            }catch(Exception e)
            {
                log.Debug("Error checking license: " + (e.InnerException ?? e).Message);
            }

            return true;
        }

        //Gets a license
        public async Task<string> GetLicense(string fingerprint, string path)
        {
            // Returns "" when the unique id is empty, the request throws or the body doesn't
            // deserialize; otherwise response.key, which may itself be null if the body has no
            // key.
            log.Debug("Getting License: " + path);

            string url = host + path;

            // specify the request data
            LicenseRequest body = new LicenseRequest();
            body.registrationKey = fingerprint;
            body.identifyingInfo = License.GetUniqueId();

            if (body.identifyingInfo == "")
            {
                return "";
            }

            body.clientStatus = getSystemInfo();

            string bodyS = JsonConvert.SerializeObject(body);

            LicenseRequestResponse response = new LicenseRequestResponse();

            try
            {
                response = await ApiPostRequest<LicenseRequestResponse>(url, bodyS);
            }
            catch (Exception e)
            {
                log.Error("Failed to get license: " + (e.InnerException ?? e).Message);
                return "";
            }
            if (response == null)
            {
                log.Error("Failed to load license");
                return "";
            }

            log.Info("Got license response");

            return response.key;
        }

        //Posts a request
        public async Task<T> ApiPostRequest<T>(string url, string data)
        {
            // A non-success status leaves the body empty before deserialization; deserialization
            // errors are logged and give default(T), while exceptions from PostAsync propagate to
            // the caller.
            var client = new HttpClient();
            var content = new StringContent(data, Encoding.UTF8, "application/json");

            log.Debug("Posting request:" + url);

            var result = await client.PostAsync(url, content);

            string respData = "";
            if (result.IsSuccessStatusCode)
            {
                respData = await result.Content.ReadAsStringAsync();
            }

            T retVal = default(T);

            try
            {
                retVal = JsonConvert.DeserializeObject<T>(respData);
            }
            catch
            {
                log.Error("Deserialization failed, data: " + respData);
            }

            log.Debug("Received response: " + retVal);

            return retVal;
        }

        /// <summary>
        /// Returns three "label: value" strings in fixed order: the plugin assembly version, the
        /// machine name, and the OS caption from the Win32_OperatingSystem WMI class, or "Unknown"
        /// when the query returns no row.
        /// </summary>
        public static string[] getSystemInfo()
        {
            string[] retVal = new string[3];

            var name = (from x in new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>()
                        select x.GetPropertyValue("Caption")).FirstOrDefault();

            if (name == null)
            {
                name = "Unknown";
            }

            retVal[0] = "plugin version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            retVal[1] = "machine name: " + Environment.MachineName;
            retVal[2] = "os: " + name.ToString();

            return retVal;
        }
    }

    #region "Response classes"

    //type for checking in service
    public class LicenseRequest
    {
        /// <summary>
        /// Receives the fingerprint passed to ActivateLicense, RenewLicense or CheckLicense.
        /// </summary>
        public string registrationKey;
        /// <summary>
        /// Set from License.GetUniqueId(); an empty value stops the request before sending.
        /// </summary>
        public string identifyingInfo;
        /// <summary>
        /// The three strings built by getSystemInfo.
        /// </summary>
        public string[] clientStatus;
    }

    //type for transfering license
    public class LicenseRequestResponse
    {
        /// <summary>
        /// GetLicense returns this to its caller as the license key.
        /// </summary>
        public string key;
    }
    #endregion
}
