using System;
using System.Collections.Generic;

namespace IxmeRen.Utils
{
    // base json result class
    class Result
    {
        public string result { get; set; }
    }

    // json error message class
    class Failure
    {
        public string errorCode { get; set; }
        public string errorMessage { get; set; }
    }

    // an entry into a map, used for request parameterss
    class MyMap
    {
        public string key { get; set; }
        public string value { get; set; }
    }


    // used to describe what the client (service) should download and
    //  when the service should do so description is found in
    //  http://localhost:22280/pxcupgrade/getPXCSoftwareUpgradeInfo.html
    class PXCUpgradeRequiredInfo : Result
    {
        // result  constants
        public const string RESULT_UPGRADE_REQUIRED = "upgradeRequired";
        /// <summary>
        /// The "failure" value is the same string as PXCUpgradeStatusResult.RESULT_FAILURE, so a
        /// check against either constant matches.
        /// </summary>
        public const string RESULT_NO_UPGRADE_REQUIRED = "noUpgradeRequired";
        public const string RESULT_FAILURE = "failure";

        //dt time that the service should store the update
        public DateTime timeToUpgrade { get; set; }

        //updated software url to fetch from http  server
        public string softwareUpdateURL { get; set; } = String.Empty;

        //checksum of the file that the service should verify when it
        //  retrieves the file from the HTTP server
        public string checksum { get; set; } = String.Empty;

        //additional URL request parameters expected to be set in each request
        public List<MyMap> additionalUpgradeURLRequestHeaders { get; set; } = new List<MyMap>();

        public const string URI_ENDPOINT = "pxcupgrade/getPXCSoftwareUpgradeInfo";

        public override string ToString()
        {
            // Starts with the type label, and each entry adds a tab-indented line, so an empty
            // list prints only the label.
            string headers = $"List<MyMap>";
            foreach (MyMap h in additionalUpgradeURLRequestHeaders)
            {
                headers += $"\n\tk<{h.key}>,v<{h.value}>";
            }

            // timeToUpgrade is printed as time of day only, so the date part does not appear.
            return $"PXCUpgradeRequiredInfo:" +
                $"\ntimeToUpgrade = {timeToUpgrade.ToLongTimeString()}" +
                $"\nsoftwareUpdateURL = {softwareUpdateURL}" +
                $"\nchecksum = {checksum}" +
                $"\nadditionalUpgradeURLRequestHeaders: \n{headers}";

        }

    }

    // base result class for PXCUpgradeStatusReports
    class PXCUpgradeStatusResult : Result
    {
       public const string RESULT_SUCCESS = "success";
       public const string RESULT_FAILURE = "failure";
    }

    // base httpost class for communicating back to the HTTP server
    class PXCUpgradeStatusReport
    {
        public const string URI_ENDPOINT = "pxcupgrade/postPXCSoftwareUpgradeStatus";

        // describes either a failed or successful attempt at upgrade
        public string result { get; protected set; }
    }

    // parent class for communicating that the service failed to pull an update
    class PXCUpgradeStatusReportFailure : PXCUpgradeStatusReport
    {
        public PXCUpgradeStatusReportFailure()
        {
            // Fixed here so that a failure report always carries "failure" and cannot be built
            // with another result.
            result = PXCUpgradeStatusResult.RESULT_FAILURE;
        }
        public String errorCode { get; set; }
        public String errorMessage { get; set; }
    }


    // parent class for communicating that the service succesfully pulled an update
    class PXCUpgradeStatusReportSuccess : PXCUpgradeStatusReport
    {
        public PXCUpgradeStatusReportSuccess()
        {
            // Fixed here so that a success report always carries "success".
            result = PXCUpgradeStatusResult.RESULT_SUCCESS;
        }
        /// <summary>
        /// Both times stay DateTime.MinValue unless the caller sets them.
        /// </summary>
        public DateTime upgradeStartTime { get; set; } = DateTime.MinValue;

        public DateTime upgradeFinishTime { get; set; } = DateTime.MinValue;
    }
}
