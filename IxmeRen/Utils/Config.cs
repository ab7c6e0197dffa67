/*
 * Caches key=value settings, read from a config file under the executable's directory, in a static
 * dictionary that the getters read. RefreshConfigCache must run before the getters return anything
 * but empty strings or caller defaults. Each call drops the old entries and rereads the file. Keys
 * are stored trimmed and upper-cased, and values are stored trimmed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace IxmeRen.Utils
{
    class Config
    {
        private static String mCurrDir = String.Empty;
        private static Dictionary<String, String> mConfigDictionary = new Dictionary<String, String>();

        private const string CONFIG_DIR_PATH = @"config\pxupgrader\"; //file resides in pxc/config/pxupgrader/pxupgrader.cfg
        private const string CONFIG_FILENAME = "pxupgrader.cfg"; 

        private const char CONFIG_EQUALITY_CHAR = '=';

        public static void RefreshConfigCache()
        {
            try
            {
                if (String.IsNullOrEmpty(mCurrDir))
                {
                    mCurrDir = Path.GetDirectoryName(Application.ExecutablePath) + "\\";
                }
                // Clearing happens before the existence check, so a missing file leaves the cache
                // empty and a read exception can leave it partly filled. In both cases the getters
                // fall back to defaults.
                mConfigDictionary.Clear();
                String fullConfigFilePath = mCurrDir + CONFIG_DIR_PATH + CONFIG_FILENAME;
    

                PxLogger.Debug("ConfigFileFullPath = " + fullConfigFilePath);

                if (!File.Exists(fullConfigFilePath))
                {
                    PxLogger.Debug("Config file not found, returning...", EventLogEntryType.Warning);
                    return;
                }

                foreach (String line in File.ReadLines(fullConfigFilePath))
                {
                    int indEqual = line.IndexOf(CONFIG_EQUALITY_CHAR);
                    // Splits at the first '=', so values may contain '=', while lines such as "=x"
                    // or "KEY=" are skipped. Example: " port = 8080" stores key "PORT" with value
                    // "8080"; a repeated key keeps its last value.
                    if (indEqual > 0 && line.Length > indEqual + 1)
                    {
                        String key = line.Substring(0, indEqual).Trim().ToUpper();
                        String value = line.Substring(indEqual + 1).Trim();

                        if (!String.IsNullOrWhiteSpace(key) && !String.IsNullOrWhiteSpace(value))
                        {
                            mConfigDictionary[key] = value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PxLogger.Debug($"Exception! ex:\n{ex.ToString()}");
            }
        }

        public static String GetStringValueFor(String key)
        {
            // The lookup is exact, so callers must pass the upper-case form of a key. A null key
            // makes ContainsKey throw.
            String retVal = mConfigDictionary.ContainsKey(key) ? mConfigDictionary[key] : string.Empty;
            PxLogger.Debug($"({key}) returning = <{retVal}>");
            return retVal;
        }

        public static String GetStringValueWithDefault(String key, String defaultValue)
        {
            String val = Config.GetStringValueFor(key);

            // Stored values are never blank, so an empty result here means the key is absent.
            return !string.IsNullOrEmpty(val) ? val : defaultValue;
        }

        public static Int32 GetIntValueWithDefault(String key, Int32 defaultValue)
        {
            int val;
            // An absent key yields "", which TryParse rejects just as it rejects "12.5"; both
            // return defaultValue.
            bool success = int.TryParse(GetStringValueFor(key), out val);

            return success ? val : defaultValue;
        }


    }
}
