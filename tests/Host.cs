using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// What the service host gives the services here: this output folder as their install folder,
    /// the service table and event logs of the stand-ins in a folder outside it, and stubs/ on PATH.
    /// </summary>
    static class Host
    {
        /// <summary>
        /// Every path built by In starts from this folder.
        /// </summary>
        public static readonly string InstallDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Reset deletes Root whole, so both the table and the logs start empty.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "px-tests");
        private static readonly string ServicesDir = Path.Combine(Root, "services");
        private static readonly string LogsDir = Path.Combine(Root, "logs");

        static Host()
        {
            Environment.SetEnvironmentVariable("SERVICES_DIR", ServicesDir);
            // With "local:<folder>", Mono's EventLog keeps its logs as files in that folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + LogsDir);
            // The four ".." steps assume the output folder sits four levels below the folder
            // holding stubs; for example, tests/bin/Debug/net48/ climbs to the repository root.
            string stubs = Path.GetFullPath(Path.Combine(InstallDir, "..", "..", "..", "..", "stubs"));
            // ":" is the Unix PATH separator; putting stubs first makes its programs win over any
            // of the same name.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>Empties the table and the logs, and takes away what earlier tests left in the install folder.</summary>
        public static void Reset()
        {
            // Root goes first, then the install-folder subfolders that upgrades, backups and
            // packages create.
            foreach (string dir in new[] { Root, In("Upgrade"), In("Backup"), In("lib"), In("config"), In("dlls"), In("BACKUP_dlls") })
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            // These patterns are not recursive, so they match only files at the top of the install
            // folder, such as top.txt, new_PXC.zip or BACKUP_* copies.
            foreach (string pattern in new[] { "*.txt", "*.zip", "BACKUP_*", "pxalohaui.exe" })
            {
                foreach (string file in Directory.GetFiles(InstallDir, pattern)) File.Delete(file);
            }
            // Both folders are made again because Root was just deleted, and the table and logs
            // are written there at once.
            Directory.CreateDirectory(ServicesDir);
            Directory.CreateDirectory(LogsDir);
        }

        /// <summary>
        /// For example, In("Upgrade", "lib", "a.txt") gives &lt;InstallDir&gt;/Upgrade/lib/a.txt.
        /// </summary>
        public static string In(params string[] path) => Path.Combine(new[] { InstallDir }.Concat(path).ToArray());

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static void SetService(string name, string status) => File.WriteAllText(Path.Combine(ServicesDir, name), status);

        public static string Service(string name)
        {
            string path = Path.Combine(ServicesDir, name);
            // Null means there is no entry, which is how the tests check that a service is not
            // installed.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        /// <summary>The entries of an event log, oldest first.</summary>
        public static string[] Log(string logName)
        {
            using (EventLog log = new EventLog(logName))
            {
                return log.Entries.Cast<EventLogEntry>().Select(entry => entry.Message).ToArray();
            }
        }

        /// <summary>The lengths of the newest entries' texts, without their version and time line.</summary>
        public static int[] LastEntryLengths(string logName, int count)
        {
            string[] entries = Log(logName);
            // Each entry loses everything up to and including its first '\n'; with no newline,
            // IndexOf gives -1 and the whole length is kept. When there are fewer entries than
            // count, Skip gets a negative number and keeps them all.
            return entries.Skip(entries.Length - count).Select(entry => entry.Length - entry.IndexOf('\n') - 1).ToArray();
        }

        public static object Call(object target, string method, params object[] args)
        {
            // The method is found by name alone, so the name must be unique on the type;
            // exceptions thrown inside arrive wrapped in TargetInvocationException.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
        }

        public static T Field<T>(object target, string field)
        {
            // Instance | NonPublic finds private fields declared on the runtime type, not private
            // fields of its base classes.
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void WaitFor(Func<bool> condition)
        {
            // The condition is checked up to 600 times, 100 ms apart (about 60 s), and then
            // asserted once more, so a condition that never holds fails the test instead of
            // passing silently.
            for (int i = 0; i < 600 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, and the listener is stopped at once so
            // that UpgradeServer can bind to it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
