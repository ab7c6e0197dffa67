using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IxmeRen.Utils;

namespace IxmeRen.Utils
{
    class HttpRestMessenger
    {
        private const string CONTENT_TYPE = "application/json";
        private const int DEFAULT_TIMEOUT_SECS = 60;
        private readonly HttpClient mHttpClient;

        //config variables
        private const string DEFAULT_HOST_NAME = "127.0.0.1";
        private const int DEFAULT_PORT = 22280;

        private const string CONFIG_HOST_NAME = "PXC_HOST_NAME";
        private const string CONFIG_HTTP_PORT = "HTTP_PORT";
        private const string CONFIG_HTTP_TIMEOUT_SECS = "HTTP_TIMEOUT_SECS";

        private readonly string mPXCBaseUrl;


        public HttpRestMessenger() {
            string hostName = Config.GetStringValueWithDefault(CONFIG_HOST_NAME, DEFAULT_HOST_NAME);
            int httpPort = Config.GetIntValueWithDefault(CONFIG_HTTP_PORT, DEFAULT_PORT);
            mPXCBaseUrl = $"http://{hostName}:{httpPort}/";

            // SendAsync and GetStringAsync buffer the whole response body, so a file download must
            // also finish within this single timeout.
            mHttpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(Config.GetIntValueWithDefault(CONFIG_HTTP_TIMEOUT_SECS, DEFAULT_TIMEOUT_SECS))
            };
        }

        public void CancelPendingRequests()
        {
            PxLogger.Debug("CancelPendingRequests");
            // Cancels every request in flight on the shared client, so awaiting calls end with a
            // cancellation exception. The download rethrows it, while the other two methods return
            // their failure values.
            mHttpClient.CancelPendingRequests();
        }

        public async Task DownloadFileAsync(String filePath, string downloadUrl, Dictionary<string, string> additionalHeaders)
        {
            string debugLog = $"DownloadFileAsync with filepath = {filePath}";
            try
            {
                using (HttpRequestMessage requestMessage = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri(downloadUrl)
                })
                {
                    // A header name the request headers reject, such as a content header, makes
                    // Add throw; that exception is logged and rethrown below.
                    foreach(KeyValuePair<String, String> header in additionalHeaders)
                    {
                        requestMessage.Headers.Add(header.Key, header.Value);
                    }

                    debugLog += $"\nrequestMessage.toString = {requestMessage.ToString()}";

                    //Moved from HTTP (previous S3 amazon link) to HTTPS, we need to ask for Tls 1.2 specifically
                    ServicePointManager.Expect100Continue = true;
                    // These ServicePointManager settings are process-wide, so later connections
                    // anywhere in the process are also limited to TLS 1.2.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    FileInfo file = new FileInfo(filePath);
                    using (HttpResponseMessage response = await mHttpClient.SendAsync(requestMessage))
                    {
                        // A non-success status throws here, before the target file is created, so
                        // an existing file at filePath survives a failed request.
                        response.EnsureSuccessStatusCode();

                        using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = File.Create(file.FullName))
                        {
                            // File.Create has already truncated any existing file. The content is
                            // rewound, copied synchronously, and both streams close before success
                            // is logged.
                            contentStream.Seek(0, SeekOrigin.Begin);
                            contentStream.CopyTo(fileStream);
                            debugLog += "\nDownload done!";
                        }
                       
                    }
                }
    
                PxLogger.Debug(debugLog);
            }
            catch (Exception ex)
            {
                PxLogger.Debug($"Exception! ex: \n{ex.ToString()}\n---\n debug:\n{debugLog}", EventLogEntryType.Error);
                throw;
            }
        }

        public async Task<UpgradeInfoDataModel> GetSoftwareUpgradeInfoAsync()
        {
            string debugLog = "GetSoftwareUpgradeInfoAsync";
            try
            {
                UpgradeInfoDataModel upgradeInfo = new UpgradeInfoDataModel();

                // GetStringAsync throws on a non-success status, which leads to the default-model
                // return below.
                String resultStr = await mHttpClient.GetStringAsync(mPXCBaseUrl + PXCUpgradeRequiredInfo.URI_ENDPOINT); //consider using GetAsync for more control

                // The body is parsed twice: first only for its "result" discriminator, then as the
                // concrete type that the discriminator selects.
                Result resultRes = JsonConvert.DeserializeObject<Result>(resultStr);
                PXCUpgradeRequiredInfo upgReqInfo;
                Failure failure;
                switch (resultRes.result)
                {
                    case PXCUpgradeRequiredInfo.RESULT_UPGRADE_REQUIRED:
                        upgReqInfo = JsonConvert.DeserializeObject<PXCUpgradeRequiredInfo>(resultStr);
                        debugLog += $"\n--=Got RESULT_UPGRADE_REQUIRED---\n{upgReqInfo.ToString()}" ;
                        upgradeInfo.shouldUpgrade = true;

                        // Trim needs non-null strings, so a JSON null in these fields throws and
                        // yields the default model. An absent field keeps the String.Empty
                        // initializer instead.
                        upgradeInfo.checksumVerifcation = upgReqInfo.checksum.Trim();
                        upgradeInfo.upgradeTime = upgReqInfo.timeToUpgrade;
                        upgradeInfo.downloadURL = upgReqInfo.softwareUpdateURL.Trim();
                        foreach(MyMap keyval in upgReqInfo.additionalUpgradeURLRequestHeaders)
                        {
                            // Dictionary.Add throws on a repeated header key, which also turns the
                            // whole answer into the default model.
                            upgradeInfo.additionalDownloadHeaders.Add(keyval.key, keyval.value);
                        }

                        break;
                    case PXCUpgradeRequiredInfo.RESULT_NO_UPGRADE_REQUIRED:
                        debugLog += $"\n---Got RESULT_NO_UPGRADE_REQUIRED---";
                        upgradeInfo.shouldUpgrade = false;
                        break;
                    case PXCUpgradeRequiredInfo.RESULT_FAILURE:
                        debugLog += $"\n---Got RESULT_FAILURE---";
                        failure = JsonConvert.DeserializeObject<Failure>(resultStr);
                        // This exception and the one below are caught by this method's own
                        // handlers. The caller then gets a default model with shouldUpgrade false,
                        // the same as a no-upgrade answer.
                        throw new Exception($"Connection error! errorCode = {failure.errorCode}, errorMessage = {failure.errorMessage}");
                    default:
                        debugLog += $"\n---Got  resultRespone.result---";
                        throw new Exception($"Connection error got unrecognized result of {resultRes.result}");
                }
                debugLog += $"\n---\n{upgradeInfo.ToString()}";
                PxLogger.Debug(debugLog);
                return upgradeInfo;
            }
            catch (AggregateException ex)
            {
                String innerInfo = ex.ToString();
                // Appends each inner exception after the aggregate's own text, so all causes land
                // in one log entry.
                foreach(Exception e in ex.InnerExceptions)
                {
                    innerInfo += $"\n-{e.ToString()}";
                }
                PxLogger.Debug($"AggregateException Exception! ex:\n{innerInfo}\n---\n debug:\n{debugLog}", EventLogEntryType.Error);
                return new UpgradeInfoDataModel();
            }
            catch (Exception ex)
            {
                PxLogger.Debug($"Exception! ex: \n{ex.ToString()}\n---\n debug:\n{debugLog}", EventLogEntryType.Error);
                return new UpgradeInfoDataModel();
            }
        }

        public async Task<Boolean> PostSoftwareUpgradeStatusAsync(PostUpgradeStatusDataModel postStatus)
        {
            string debugLog = postStatus.ToString();
            try
            {
                bool postSuccess = false;
                PXCUpgradeStatusReport request;
                if (postStatus.isUpgradeSuccessful)
                {
                    debugLog += "\nRequest is type PXCUpgradeStatusReportSuccess";
                    request = new PXCUpgradeStatusReportSuccess
                    {
                        upgradeStartTime = postStatus.upgradeStartTime,
                        upgradeFinishTime = postStatus.upgradeFinishTime
                    };
                }
                else
                {
                    debugLog += "\nRequest is type PXCUpgradeStatusReportFailure";
                    // Null or empty error fields are replaced with placeholder text before
                    // sending.
                    request = new PXCUpgradeStatusReportFailure
                    {
                        errorCode = String.IsNullOrEmpty(postStatus.errorCode) ? "No Error Code" : postStatus.errorCode,
                        errorMessage = String.IsNullOrEmpty(postStatus.errorMessage) ? "No Error Message" : postStatus.errorMessage
                    };
                }

                // SerializeObject uses the runtime type, so the JSON carries result plus the
                // subtype's fields. These are the start and finish times for a success report, or
                // errorCode and errorMessage for a failure report.
                using (var payload = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, CONTENT_TYPE))
                using (HttpResponseMessage postAsyncResult = await mHttpClient.PostAsync(mPXCBaseUrl + PXCUpgradeStatusReport.URI_ENDPOINT, payload)) 
                {
                    postAsyncResult.EnsureSuccessStatusCode();

                    String resultJsonStr = await postAsyncResult.Content.ReadAsStringAsync();
                    PXCUpgradeStatusResult statusResult = JsonConvert.DeserializeObject<PXCUpgradeStatusResult>(resultJsonStr);
                    // Only a 2xx status whose body has result "success" returns true. Every other
                    // outcome, including any exception, is logged and returns false.
                    switch (statusResult.result)
                    {
                        case PXCUpgradeStatusResult.RESULT_SUCCESS:
                            debugLog += $"\nSuccessfully posted PostSoftwareUpgradeStatus";
                            postSuccess = true;
                            break;
                        case PXCUpgradeStatusResult.RESULT_FAILURE:
                            Failure failure = JsonConvert.DeserializeObject<Failure>(resultJsonStr);
                            throw new Exception($"RESULT_FAILURE! errorCode = {failure.errorCode}, errorMessage = {failure.errorMessage}");
                        default:
                            throw new Exception($"Error got unrecognized result of {statusResult.result}");
                    }
                }

                PxLogger.Debug(debugLog);
                return postSuccess;
            }
            catch (AggregateException ex)
            {
                String innerInfo = ex.ToString();
                foreach (Exception e in ex.InnerExceptions)
                {
                    innerInfo += $"\n-{e.ToString()}";
                }
                PxLogger.Debug($"AggregateException! ex:\n{innerInfo}\n---\n debug:\n{debugLog}", EventLogEntryType.Error);
                return false;
            }
            catch (Exception ex)
            {
                PxLogger.Debug($"Exception! ex:\n{ex.ToString()}\n---\n debug:\n{debugLog}", EventLogEntryType.Error);
                return false;
            }
        }

     }
}
