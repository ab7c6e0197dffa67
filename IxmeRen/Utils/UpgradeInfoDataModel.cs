/*
 * Holds the upgrade decision that HttpRestMessenger.GetSoftwareUpgradeInfoAsync builds from the
 * server's answer. A freshly constructed instance, with shouldUpgrade false and empty fields, is
 * also what that method returns on any caught failure. ToString prints the fields under the
 * server's field names, with each header pair on its own line.
 */
using System;
using System.Collections.Generic;

namespace IxmeRen.Utils
{
    class UpgradeInfoDataModel
    {
        public bool shouldUpgrade { get; set; } = false;

        public DateTime upgradeTime { get; set; } = DateTime.MinValue;

        public string downloadURL { get; set; } = String.Empty;

        public string checksumVerifcation { get; set; } = String.Empty;

        public Dictionary<String, String> additionalDownloadHeaders { get; set; } = new Dictionary<String, String>();

        
        public override String ToString()
        {
            String headers = "Dictionary<string, string>";
            foreach(KeyValuePair<string, string> kvp in additionalDownloadHeaders)
            {
                headers += $"\n\tk<{kvp.Key}>, v<{kvp.Value}>";
            }

            return "UpgradeInfoDataModel:" +
                $"\nshouldUpgrade = {shouldUpgrade.ToString()}" +
                $"\ntimeToUpgrade = {upgradeTime.ToLongTimeString()}" +
                $"\nsoftwareUpdateURL = {downloadURL}" +
                $"\nchecksumVerifcation = {checksumVerifcation}" +
                $"\nadditionalUpgradeURLRequestHeaders: \n{headers}";
        }

    }
}
