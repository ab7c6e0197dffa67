// Small working replacement for the controller's upgrade endpoints and the package host, which
// these machines lack. It serves IxmeRen's GET pxcupgrade/getPXCSoftwareUpgradeInfo and POST
// pxcupgrade/postPXCSoftwareUpgradeStatus on 127.0.0.1, and the package itself on its own
// download path to requests that carry the given header. Each status report is written on one
// line to its output.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PxcUpgradeServer
{
    public class UpgradeServer : IDisposable
    {
        private const string INFO_PATH = "/pxcupgrade/getPXCSoftwareUpgradeInfo";
        private const string STATUS_PATH = "/pxcupgrade/postPXCSoftwareUpgradeStatus";
        private const string DOWNLOAD_PATH = "/download/new_PXC.zip";

        private readonly HttpListener mListener = new HttpListener();
        private readonly string mPrefix;
        private readonly TextWriter mOutput;
        private readonly string mPackagePath;
        private readonly DateTime mTimeToUpgrade;
        private readonly string mHeaderName;
        private readonly string mHeaderValue;
        private readonly string mChecksum;

        /// <summary>
        /// Without a package it answers noUpgradeRequired. With one, the checksum it publishes is
        /// that of the package as it is now; downloads serve the package as it is then.
        /// </summary>
        public UpgradeServer(int port, TextWriter output, string packagePath = null, DateTime timeToUpgrade = default(DateTime), string headerName = null, string headerValue = null)
        {
            mPrefix = "http://127.0.0.1:" + port + "/";
            mOutput = TextWriter.Synchronized(output);
            mPackagePath = packagePath;
            mTimeToUpgrade = timeToUpgrade;
            mHeaderName = headerName;
            mHeaderValue = headerValue;
            if (packagePath != null)
            {
                using (MD5 md5 = MD5.Create())
                {
                    mChecksum = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(packagePath))).Replace("-", "");
                }
            }
            mListener.Prefixes.Add(mPrefix);
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    mOutput.WriteLine("Exception! " + ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path == INFO_PATH && mPackagePath == null)
            {
                WriteJson(context, new { result = "noUpgradeRequired" });
            }
            else if (path == INFO_PATH)
            {
                WriteJson(context, new
                {
                    result = "upgradeRequired",
                    timeToUpgrade = mTimeToUpgrade,
                    softwareUpdateURL = mPrefix + DOWNLOAD_PATH.Substring(1),
                    checksum = mChecksum,
                    additionalUpgradeURLRequestHeaders = new[] { new { key = mHeaderName, value = mHeaderValue } }
                });
            }
            else if (path == DOWNLOAD_PATH && mPackagePath != null)
            {
                if (context.Request.Headers[mHeaderName] != mHeaderValue)
                {
                    context.Response.StatusCode = 403;
                    return;
                }
                byte[] package = File.ReadAllBytes(mPackagePath);
                context.Response.OutputStream.Write(package, 0, package.Length);
            }
            else if (path == STATUS_PATH && context.Request.HttpMethod == "POST")
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                try
                {
                    mOutput.WriteLine(JObject.Parse(body).ToString(Formatting.None));
                    WriteJson(context, new { result = "success" });
                }
                catch (JsonException ex)
                {
                    WriteJson(context, new { result = "failure", errorCode = "400", errorMessage = ex.Message });
                }
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private static void WriteJson(HttpListenerContext context, object answer)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(json, 0, json.Length);
        }

        public void Dispose()
        {
            mListener.Close();
        }

        /// <summary>
        /// PxcUpgradeServer.exe PORT [PACKAGE.zip TIME_TO_UPGRADE HEADER_NAME HEADER_VALUE]
        /// </summary>
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            if (args.Length >= 5)
            {
                new UpgradeServer(port, Console.Out, args[1], DateTime.Parse(args[2]), args[3], args[4]);
            }
            else
            {
                new UpgradeServer(port, Console.Out);
            }
            Console.WriteLine("Serving " + (args.Length >= 5 ? args[1] : "no upgrade") + " on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
