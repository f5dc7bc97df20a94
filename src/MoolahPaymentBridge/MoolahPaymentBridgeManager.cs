/*
 * Sends JSON over HTTP to a payment bridge server on port 8765 to probe it, start, poll, cancel
 * and delete payments, and to list and download its log files. Each public method builds a
 * MoolahPayment or an empty body, joins GetBaseUrl with an endpoint path and hands both to
 * ApiSendRequest. ApiSendRequest returns the body as a string or as deserialized JSON. It swallows
 * failures once a response has arrived, and rethrows only when no response came back. The public
 * methods turn that exception into an "EXCEPTION" response, a null or false, or let it reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using log4net;
using OpenDentalPoyntPlugin.MoolahPaymentBridge;
using OpenDentalPoyntPlugin.MoolahPaymentBridge.objects;
using Newtonsoft.Json;
using System.Net;

namespace MoolahPaymentBridge
{
    public class MoolahPaymentBridgeManager
    {
        /// <summary>
        /// Inside this class this nested enum hides System.Net.Http.HttpMethod, so the values
        /// passed to ApiSendRequest are these members.
        /// </summary>
        enum HttpMethod
        {
            GET,
            POST,
            PUT,
            DELETE
        }

        private int udpBroadcastPort = 11110;
        private int tcpListenPort = 11112;

        bool listening = false;

        private const string URL_CHECK_SERVER = "/basic";
        private const string URL_CHECK_PAYMENT_STATUS = "/check_payment_status";
        private const string URL_COLLECT_PAYMENT = "/collect_payment";
        private const string URL_DELETE_PAYMENT = "/delete_payment";
        private const string URL_DELETE_ALL_PAYMENTS = "/delete_all_payments";
        private const string URL_CANCEL_PAYMENT_COLLECTION = "/cancel_payment_collection";
        private const string URL_LIST_LOG_FILES = "/list_log_files";
        private const string URL_GET_LOG_FILE = "/get_log_file";

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public MoolahPaymentBridgeManager()
        {
        }

        /// <summary>
        /// Returns the body of /basic, or null when the request throws or takes over 7 seconds; a
        /// non-success status gives an empty string. On timeout the request task is not cancelled
        /// and is left to finish on its own.
        /// </summary>
        public async Task<String> ServerAvailable(MoolahPaymentBridgeServer server)
        {
            string serverName = null;
            try
            {

                    Task<string> task = ApiSendRequest<string>(GetBaseUrl(server) + URL_CHECK_SERVER, "", HttpMethod.GET);

                    // wait max of 7 seconds for response
                    if (await Task.WhenAny(task, Task.Delay(7000)) == task)
                    {
                        serverName = await task;
                    }
                    else
                    {
                        log.Error("Server available timed out");
                    }

                return serverName;
            }
            catch (Exception e)
            {
                log.Error("Error getting server: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Passes on the bridge's own response, which is null when the body can't be deserialized;
        /// only a request with no answer at all becomes a response with statusCode "EXCEPTION".
        /// </summary>
        public async Task<PaymentBridgeResponse> CancelPaymentCollection(MoolahPaymentBridgeServer server, string reference_id)
        {
            MoolahPayment payment = new MoolahPayment();
            payment.reference_id = reference_id;

            var jsonPayment = JsonConvert.SerializeObject(payment);

            try
            {
                var response = await ApiSendRequest<PaymentBridgeResponse>(GetBaseUrl(server) + URL_CANCEL_PAYMENT_COLLECTION, jsonPayment, HttpMethod.POST);

                return response;
            }
            catch (Exception e)
            {
                return new PaymentBridgeResponse { message = "Cancel error: " + e.Message, statusCode = "EXCEPTION" };
            }
        }

        /// <summary>
        /// The amount is sent exactly as given, with no conversion; the pre-made response only
        /// carries the message when the request gets no answer.
        /// </summary>
        public async Task<PaymentBridgeResponse> StartPayment(MoolahPaymentBridgeServer server, int amount, string reference_id)
        {
            PaymentBridgeResponse response = new PaymentBridgeResponse();

            try
            {
                MoolahPayment payment = new MoolahPayment();
                payment.reference_id = reference_id;
                payment.amount = amount;

                var jsonPayment = JsonConvert.SerializeObject(payment);

                response = await ApiSendRequest<PaymentBridgeResponse>(GetBaseUrl(server) + URL_COLLECT_PAYMENT, jsonPayment, HttpMethod.POST);

                return response;
            }
            catch(Exception e)
            {
                response.message = "Payment error: " + e.Message;
                response.statusCode = "EXCEPTION";
                return response;
            }
        }

        /// <summary>
        /// Callers polling with this must handle a null result as well as the "EXCEPTION" status,
        /// since a body that can't be deserialized yields null rather than an exception.
        /// </summary>
        public async Task<PaymentBridgeResponse> checkPaymentProgress(MoolahPaymentBridgeServer server, string reference_id)
        {
            PaymentBridgeResponse response = new PaymentBridgeResponse();

            try
            {
                MoolahPayment payment = new MoolahPayment();
                payment.reference_id = reference_id;

                var jsonPayment = JsonConvert.SerializeObject(payment);

                response = await ApiSendRequest<PaymentBridgeResponse>(GetBaseUrl(server) + URL_CHECK_PAYMENT_STATUS, jsonPayment, HttpMethod.POST);

                return response;
            }
            catch (Exception e)
            {
                response.message = "Error: " + e.Message;
                response.statusCode = "EXCEPTION";
                return response;
            }
        }

        /// <summary>
        /// True only for a non-null response whose statusCode is exactly "SUCCESS"; a request with
        /// no answer is not caught here and propagates to the caller.
        /// </summary>
        public async Task<bool> deletePayment(MoolahPaymentBridgeServer server, string reference_id)
        {
            MoolahPayment payment = new MoolahPayment();
            payment.reference_id = reference_id;

            var jsonPayment = JsonConvert.SerializeObject(payment);

            var response = await ApiSendRequest<PaymentBridgeResponse>(GetBaseUrl(server) + URL_DELETE_PAYMENT, jsonPayment, HttpMethod.POST);

            bool success = response != null && "SUCCESS".Equals(response.statusCode);
            return success;
        }

        /// <summary>
        /// Same success rule as deletePayment, with an empty request body.
        /// </summary>
        public async Task<bool> deleteAllPayments(MoolahPaymentBridgeServer server)
        {
            var response = await ApiSendRequest<PaymentBridgeResponse>(GetBaseUrl(server) + URL_DELETE_ALL_PAYMENTS, "", HttpMethod.POST);

            bool success = response != null && "SUCCESS".Equals(response.statusCode);
            return success;
        }

        /// <summary>
        /// Expects the body to be a JSON array of LogFile; any exception, including a rethrown
        /// network failure or malformed JSON, is logged and gives null.
        /// </summary>
        public async Task<List<LogFile>> GetLogFiles(MoolahPaymentBridgeServer server)
        {
            try
            {
                string response = await ApiSendRequest<string>(GetBaseUrl(server) + URL_LIST_LOG_FILES, "", HttpMethod.GET);
                
                List<LogFile> logFiles = JsonConvert.DeserializeObject<List<LogFile>>(response);

                return logFiles;
            }
            catch (Exception e)
            {
                log.Error((e.InnerException ?? e).Message);
                return null;
            }
        }

        public async Task<bool> GetLogFile(MoolahPaymentBridgeServer server, int id)
        {
            try
            {
                WebClient client = new WebClient();
                var url = GetBaseUrl(server) + URL_GET_LOG_FILE + "?log_file_id=" + id.ToString();
                String logLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Moolah\\Logs\\upload\\" + id.ToString() + ".log";
                log.Debug("attempting download of " + id.ToString() + ".log to " + logLocation + " via url " + url);
                client.DownloadFile(new Uri(url), logLocation);

                return true;
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                return false;
            }
        }
        #region Helpers

        private static string GetBaseUrl(MoolahPaymentBridgeServer server)
        {
            if(server == null)
            {
                log.Error("invalid server, can't get base url");
                return "";
            }
            return $"http://{server.ip_address}:8765";
        }

        /// <summary>
        /// A non-success status logs the status, content and headers and leaves the body empty
        /// before it is converted.
        /// </summary>
        private async Task<T> ApiSendRequest<T>(string url, string data, HttpMethod method)
        {
            string respData = "";
            T retVal = default(T);
            HttpResponseMessage result = null;

            try
            {
                log.Debug("Sending request:" + url + " " + data);

                using var client = new HttpClient();
                using var content = new StringContent(data, Encoding.UTF8, "application/json");

                switch (method)
                {
                    case HttpMethod.GET:
                        result = await client.GetAsync(url);
                        break;
                    case HttpMethod.PUT:

                        result = await client.PutAsync(url, content);
                        break;

                    case HttpMethod.POST:
                        result = await client.PostAsync(url, content);
                        break;
                }

                if (result.IsSuccessStatusCode)
                {
                    respData = await result.Content.ReadAsStringAsync();
                }
                else
                {
                    log.Error("Request failed, statusCode: " + result.StatusCode.ToString());
                    log.Error(result.Content);
                    log.Error(result.Headers);
                }

                // Convert.ChangeType is used for GET, so T must be string or a type convertible
                // from a string.
                if (method == HttpMethod.GET || typeof(T) == typeof(string)) // return response as data
                {
                    retVal = (T)Convert.ChangeType(respData, typeof(T));
                }
                else // otherwise deserialize the response json
                {
                    retVal = JsonConvert.DeserializeObject<T>(respData);
                }
            }
            catch (Exception e)
            {
                // When a response exists, the error is only logged and the method returns
                // default(T), null for reference types.
                log.Error("Deserialization failed, data: " + respData);
                log.Error(e.Message);
                log.Error((e.InnerException ?? e).Message);
                if (result != null)
                {
                    log.Error(result.StatusCode);
                }
                else
                {
                    // No answer at all (a network failure): the caller handles it.
                    log.Error("no result");
                    throw;
                }
            }

            // The response is disposed here, after the catch, because it is not held in a using
            // block.
            result?.Dispose();
            log.Debug("Got response: " + respData);

            return retVal;
        }
        #endregion
    }
}
