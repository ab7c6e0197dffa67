/*
 * Writes debug text to a Windows EventLog that is set through Init; while none is set, every Debug
 * call returns without writing. Each entry starts with a header holding the app version and a
 * timestamp, followed by the calling member's name from the caller-info attributes.
 * Non-Information entries also carry the source file path. Text longer than 2500 characters is
 * split across several entries, each repeating the header.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace IxmeRen.Utils
{
    /**
     * Class to handle Logging within the Allatec Upgrader Service
     */
    class PxLogger
    {
        public static EventLog mLogger = null;
        public static float mAppVersion = Single.NaN;

        /// <summary>
        /// This function populates static variables for the PxLogger. This should be the first call into the PxLogger for debugging purposes
        /// </summary>
        /// <param name="eventLog">a reference to an EventLog object</param>
        public static void Init(ref EventLog eventLog, float appVer)
        {
            mLogger = eventLog;
            mAppVersion = appVer;
        }

        private const int MAX_LOGGER_SIZE = 2500;

        public static void Debug(String text, EventLogEntryType logType = EventLogEntryType.Information, 
            [CallerMemberName] String memberName = "", [CallerFilePath] String sourceFilePath = "")
        {
            try
            {
                if (mLogger == null)
                {
                    return;
                }

                // Example: an appVer of 1.5 prints as "[v1.50] ".
                String versionStr = $"[v{mAppVersion.ToString("n2")}] ";
                String timestamp = $"[{DateTime.Now.ToString("HH:mm:ss.ffff")}]";
                String headerStr = $"{versionStr}{timestamp}\n";

                //<package path><file sending message><function name>
                text = logType == EventLogEntryType.Information ? $"<{memberName}()>\n{text}" : $"<{sourceFilePath}><{memberName}()>\n{text}";
                int textLen = text.Length;

                if (textLen > MAX_LOGGER_SIZE)
                {
                    int i = 0;
                    do
                    {
                        // Example: 6000 characters give chunks of 2500, 2500 and 1000, and the
                        // loop stops once i reaches textLen.
                        int substrLen = (i + MAX_LOGGER_SIZE) <= textLen ? MAX_LOGGER_SIZE : (textLen - i);

                        String subStr = text.Substring(i, substrLen);
                        i += substrLen;
                        mLogger.WriteEntry(headerStr + subStr, logType);
                    }
                    while ((i + 1) <= textLen);
                }
                else
                {
                    mLogger.WriteEntry(headerStr + text, logType);
                }

            }
            catch (Exception ex)
            {
                // Reports a formatting or write failure as one Error entry; if this write also
                // throws, the exception reaches the caller.
                mLogger.WriteEntry(String.Format("Exception! PxLogger.DebugPrintToLog ex = {0}", ex), EventLogEntryType.Error);
            }

        }

    }
}
