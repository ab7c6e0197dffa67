/*
 * Carries one upgrade outcome into HttpRestMessenger.PostSoftwareUpgradeStatusAsync, which picks
 * the success or failure report from isUpgradeSuccessful. ToString leaves out empty error fields
 * and prints only the time of day of each timestamp, so an unset DateTime.MinValue shows as
 * midnight.
 */
using System;

namespace IxmeRen.Utils
{
    class PostUpgradeStatusDataModel
    {
        public bool isUpgradeSuccessful { get; set; } = false;

        public string errorMessage { get; set; } = String.Empty;

        public string errorCode { get; set; } = String.Empty;

        public DateTime upgradeStartTime { get; set; } = DateTime.MinValue;

        public DateTime upgradeFinishTime { get; set; } = DateTime.MinValue;
    
        public override String ToString()
        {
            return $"PostUpgradeStatusDataModel:" +
                $"\nisUpgradeSuccessful = {isUpgradeSuccessful.ToString()}" +
                 (!String.IsNullOrEmpty(errorMessage) ? $"\nerrorMessage = {errorMessage}" : String.Empty) +
                 (!String.IsNullOrEmpty(errorCode) ? $"\nerrorCode = {errorCode}" : String.Empty) +
                $"\nupgradeStartTime = {upgradeStartTime.ToLongTimeString()}" +
                $"\nupgradeFinishTime = {upgradeFinishTime.ToLongTimeString()}";
        }
    }
}
