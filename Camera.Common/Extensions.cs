using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using log4net;
using Shared;

namespace Camera.Common
{
    /// <summary>
    /// Helpers shared by all parts: the working folder and its files (DataContract XML, atomic
    /// writes under a cross-process lock), string and size helpers, network and version queries.
    /// </summary>
    public static partial class Extensions
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Extensions));

        /// <summary>
        /// The characters TrimExtraSymbols removes: path and device-name symbols.
        /// </summary>
        private static readonly char[] ExtraSymbols = { '\\', '/', ':', '.', '?', '"', '<', '>', '|', '{', '}' };

        /// <summary>
        /// How long a waiter sleeps between tries to take a file's lock.
        /// </summary>
        private const int LockRetryDelayMs = 20;

        /// <summary>
        /// The user name the ONVIF device reports when the camera has no named users.
        /// </summary>
        public const string OnvifSystemAlwaysAuthenticatedUserName = "admin";

        private static string workingFolder;

        /// <summary>
        /// The folder relative file names are resolved against (the program sets it at start from
        /// its theme); the program's own folder until set. A relative folder lies in the common
        /// application data folder (ProgramData).
        /// </summary>
        public static string WorkingFolder
        {
            get { return workingFolder ?? AppDomain.CurrentDomain.BaseDirectory; }
            set { workingFolder = value; }
        }

        /// <summary>
        /// A rooted path is returned as it is; a relative one is resolved against WorkingFolder.
        /// </summary>
        public static string GetFullPath(this string path)
        {
            if (Path.IsPathRooted(path))
                return path;

            var folder = Path.IsPathRooted(WorkingFolder)
                ? WorkingFolder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), WorkingFolder);
            return Path.GetFullPath(Path.Combine(folder, path));
        }

        /// <summary>
        /// Case-insensitive ordinal comparison; two nulls are equal.
        /// </summary>
        public static bool IsEqual(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes path and device-name symbols and surrounding white space, so "\\.\DISPLAY1" gives
        /// "DISPLAY1"; '-', '#', '_' and '*' are kept ("RDP-Tcp#3" stays as it is).
        /// </summary>
        public static string TrimExtraSymbols(this string value)
        {
            if (value == null)
                return null;

            var builder = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (Array.IndexOf(ExtraSymbols, c) < 0)
                    builder.Append(c);
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Rounds down to an even number (encoders take even sizes): 1367 gives 1366.
        /// </summary>
        public static int MakeEven(this int value)
        {
            return value - value % 2;
        }

        /// <summary>
        /// A measured window size as the video mode takes it: even, like the sizes the app-window
        /// dialog offers.
        /// </summary>
        public static int ToUi(this int value)
        {
            return value.MakeEven();
        }

        /// <summary>
        /// Cuts the text to at most maxLength characters; shorter text and null come back as given.
        /// </summary>
        public static string EnsureLen(this string value, int maxLength)
        {
            return value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// An HTML colour ("#AARRGGBB", "#RRGGBB" or a name) as a 32-bit ARGB code; no colour is
        /// white.
        /// </summary>
        public static uint ToColorCodeArgb(this string color)
        {
            return string.IsNullOrWhiteSpace(color) ? 0xFFFFFFFF : (uint)ColorTranslator.FromHtml(color).ToArgb();
        }

        // ------------------------------------------------------------------
        // Video modes
        // ------------------------------------------------------------------

        /// <summary>
        /// The largest mode among those reaching the preferred fps (all modes when none does), then
        /// the fastest; null for no modes.
        /// </summary>
        public static VideoModeWebcam FindBestVideoMode(this IEnumerable<VideoModeWebcam> modes, int preferredFps)
        {
            return modes.Where(item => item != null)
                        .OrderByDescending(item => item.Fps >= preferredFps)
                        .ThenByDescending(item => item.Resolution.Width + item.Resolution.Height)
                        .ThenByDescending(item => item.Fps)
                        .FirstOrDefault();
        }

        /// <summary>
        /// The largest, then fastest, mode, preferring modes whose tag is the preferred one; null for
        /// no modes.
        /// </summary>
        public static VideoModeWebcam FindBestVideoMode(this IEnumerable<VideoModeWebcam> modes, string preferredTag)
        {
            return modes.Where(item => item != null)
                        .OrderByDescending(item => item.Tag.IsEqual(preferredTag))
                        .ThenByDescending(item => item.Resolution.Width + item.Resolution.Height)
                        .ThenByDescending(item => item.Fps)
                        .FirstOrDefault();
        }

        /// <summary>
        /// The largest, then fastest, H.264 mode; null when there is none.
        /// </summary>
        public static VideoModeWebcam FindBestH264MfVideoMode(this IEnumerable<VideoModeWebcam> modes)
        {
            return modes.Where(item => item != null && item.EncodingType == EncodingType.H264)
                        .OrderByDescending(item => item.Resolution.Width + item.Resolution.Height)
                        .ThenByDescending(item => item.Fps)
                        .FirstOrDefault();
        }

        // ------------------------------------------------------------------
        // DataContract files
        // ------------------------------------------------------------------

        /// <summary>
        /// Reads a DataContract XML file (a relative name lies in WorkingFolder). With checkSign the
        /// object must be SignedData carrying a signature. With safe, any failure gives default(T).
        /// </summary>
        public static T LoadFromFile<T>(this string filePath, DataContractSerializerSettings dataContractSerializerSettings = null,
            bool checkSign = false, bool safe = false, IEnumerable<Type> knownTypes = null)
        {
            try
            {
                var bytes = filePath.GetFullPath().ReadAllBytesAllowingReplace();
                using (var stream = new MemoryStream(bytes))
                {
                    var result = (T)CreateSerializer(typeof(T), dataContractSerializerSettings, knownTypes).ReadObject(stream);
                    if (checkSign && string.IsNullOrEmpty((result as SignedData)?.Signature))
                        throw new InvalidDataException("The file " + filePath + " carries no signature.");
                    return result;
                }
            }
            catch (Exception ex) when (safe)
            {
                Log.Debug("LoadFromFile failed: " + filePath, ex);
                return default(T);
            }
        }

        /// <summary>
        /// Writes the object as DataContract XML (a relative name lies in WorkingFolder), replacing
        /// the file atomically. With safe, a failure is logged instead of thrown.
        /// </summary>
        public static void SaveToFile(this object value, string filePath, DataContractSerializerSettings dataContractSerializerSettings = null,
            bool safe = false, int maxAttempts = 3, int writeLockTimeoutMs = 10000)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    CreateSerializer(value.GetType(), dataContractSerializerSettings, null).WriteObject(stream, value);
                    filePath.GetFullPath().WriteBytesAtomically(stream.ToArray(), writeLockTimeoutMs, maxAttempts);
                }
            }
            catch (Exception ex) when (safe)
            {
                Log.Warn("SaveToFile failed: " + filePath, ex);
            }
        }

        /// <summary>
        /// Deletes the file (a relative name lies in WorkingFolder); a missing file is no error. With
        /// safe, a failure is logged instead of thrown.
        /// </summary>
        public static void DeleteFile(string filePath, bool safe)
        {
            try
            {
                File.Delete(filePath.GetFullPath());
            }
            catch (Exception ex) when (safe)
            {
                Log.Warn("DeleteFile failed: " + filePath, ex);
            }
        }

        private static DataContractSerializer CreateSerializer(Type type, DataContractSerializerSettings settings, IEnumerable<Type> knownTypes)
        {
            if (settings != null)
                return new DataContractSerializer(type, settings);
            return knownTypes == null ? new DataContractSerializer(type) : new DataContractSerializer(type, knownTypes);
        }

        /// <summary>
        /// Reads one settings file into two contracts of the same data (the current settings and
        /// their legacy form): the shared file (a name in WorkingFolder) when the mode routes to
        /// ProgramData, else the per-user path. With a key the file is AES encrypted, its first 16
        /// bytes being the IV. A missing file gives new instances.
        /// </summary>
        public static void LoadTwoFromModeAwarePath<TCurrent, TLegacy>(bool routesToProgramData, string sharedFileName,
            string perUserPath, byte[] encryptionKey, out TCurrent current, out TLegacy legacy)
            where TCurrent : new()
            where TLegacy : new()
        {
            var path = routesToProgramData ? sharedFileName.GetFullPath() : perUserPath;
            if (!File.Exists(path))
            {
                current = new TCurrent();
                legacy = new TLegacy();
                return;
            }

            var bytes = Decrypt(path.ReadAllBytesAllowingReplace(), encryptionKey);
            current = Deserialize<TCurrent>(bytes);
            legacy = Deserialize<TLegacy>(bytes);
        }

        private static byte[] Decrypt(byte[] bytes, byte[] key)
        {
            if (key == null)
                return bytes;

            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(key, bytes.Take(16).ToArray()))
                return decryptor.TransformFinalBlock(bytes, 16, bytes.Length - 16);
        }

        private static T Deserialize<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
        }

        // ------------------------------------------------------------------
        // Atomic files
        // ------------------------------------------------------------------

        /// <summary>
        /// Reads the file while letting a writer replace or delete it meanwhile. A missing file
        /// throws FileNotFoundException or DirectoryNotFoundException; a file longer than
        /// maxFileBytes throws InvalidDataException.
        /// </summary>
        public static byte[] ReadAllBytesAllowingReplace(this string filePath, int maxFileBytes = int.MaxValue)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length > maxFileBytes)
                    throw new InvalidDataException("The file " + filePath + " is longer than " + maxFileBytes + " bytes.");

                var bytes = new byte[stream.Length];
                var read = 0;
                while (read < bytes.Length)
                {
                    var count = stream.Read(bytes, read, bytes.Length - read);
                    if (count == 0)
                        break;
                    read += count;
                }
                return read == bytes.Length ? bytes : bytes.Take(read).ToArray();
            }
        }

        /// <summary>
        /// Reads the file, lets the transform decide and writes its bytes, all under the file's
        /// cross-process lock (the file "&lt;path&gt;.lock"), so no other process reads or writes
        /// the file in between. A missing file reads as an empty array. Waiting for the lock longer
        /// than writeLockTimeoutMs, or an I/O error, ends an attempt; up to maxAttempts attempts are
        /// made, so the transform may run more than once. An exception of the transform ends at once.
        /// </summary>
        public static T AtomicReadModifyWrite<T>(this string filePath, Func<byte[], AtomicWriteDecision<T>> transform,
            int writeLockTimeoutMs = 10000, int maxAttempts = 3, int maxFileBytes = int.MaxValue)
        {
            return RunLocked(filePath, writeLockTimeoutMs, maxAttempts, () =>
            {
                var current = File.Exists(filePath) ? filePath.ReadAllBytesAllowingReplace(maxFileBytes) : new byte[0];
                var decision = transform(current);
                if (decision.NewBytesOrNull != null)
                    ReplaceFile(filePath, decision.NewBytesOrNull);
                return decision.Result;
            });
        }

        /// <summary>
        /// Replaces the file's content under its cross-process lock: the bytes go to a temporary file
        /// that then takes the file's place, so a reader sees the old or the new content, never a part.
        /// </summary>
        public static void WriteBytesAtomically(this string filePath, byte[] bytes, int writeLockTimeoutMs = 10000, int maxAttempts = 3)
        {
            RunLocked(filePath, writeLockTimeoutMs, maxAttempts, () =>
            {
                ReplaceFile(filePath, bytes);
                return true;
            });
        }

        /// <summary>
        /// Deletes the file under its cross-process lock; a missing file is no error.
        /// </summary>
        public static void DeleteFileAtomically(this string filePath, int writeLockTimeoutMs = 10000, int maxAttempts = 3)
        {
            RunLocked(filePath, writeLockTimeoutMs, maxAttempts, () =>
            {
                File.Delete(filePath);
                return true;
            });
        }

        private static T RunLocked<T>(string filePath, int writeLockTimeoutMs, int maxAttempts, Func<T> action)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    using (AcquireLock(filePath + ".lock", writeLockTimeoutMs))
                        return action();
                }
                catch (Exception ex) when ((ex is IOException || ex is TimeoutException || ex is UnauthorizedAccessException)
                                           && attempt < maxAttempts)
                {
                    Log.Debug("Attempt " + attempt + " on " + filePath + " failed, retrying.", ex);
                }
            }
        }

        /// <summary>
        /// Opens the lock file with no sharing; throws TimeoutException when another holder keeps it
        /// longer than timeoutMs.
        /// </summary>
        private static FileStream AcquireLock(string lockPath, int timeoutMs)
        {
            var started = Environment.TickCount;
            while (true)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (unchecked(Environment.TickCount - started) < timeoutMs)
                {
                    Thread.Sleep(LockRetryDelayMs);
                }
                catch (IOException ex)
                {
                    throw new TimeoutException("The lock " + lockPath + " was not free within " + timeoutMs + " ms.", ex);
                }
            }
        }

        private static void ReplaceFile(string filePath, byte[] bytes)
        {
            var temporaryPath = filePath + ".tmp";
            File.WriteAllBytes(temporaryPath, bytes);
            if (File.Exists(filePath))
                File.Replace(temporaryPath, filePath, null);
            else
                File.Move(temporaryPath, filePath);
        }

        // ------------------------------------------------------------------
        // Network and version
        // ------------------------------------------------------------------

        /// <summary>
        /// One entry per IPv4 address of every network interface that is up, with the interface's
        /// MAC, gateways, DNS servers and prefix length.
        /// </summary>
        public static IList<MacAndIpAddress> GetAllMacsAndIp4Addresses()
        {
            var result = new List<MacAndIpAddress>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(item => item.OperationalStatus == OperationalStatus.Up))
            {
                var properties = nic.GetIPProperties();
                var ipv4 = properties.GetIPv4Properties();
                var gateways = properties.GatewayAddresses.Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork)
                                         .Select(item => item.Address.ToString()).ToArray();
                var dns = properties.DnsAddresses.Where(item => item.AddressFamily == AddressFamily.InterNetwork)
                                    .Select(item => item.ToString()).ToArray();
                foreach (var address in properties.UnicastAddresses.Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    result.Add(new MacAndIpAddress(nic.GetPhysicalAddress().ToString(), address.Address.ToString(), gateways, dns,
                        GetPrefixLength(address.IPv4Mask), nic.NetworkInterfaceType, nic.Name, nic.Description, ipv4 == null ? -1 : ipv4.Index));
                }
            }
            return result;
        }

        private static int GetPrefixLength(System.Net.IPAddress mask)
        {
            return mask == null ? 0 : mask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(bit => bit == '1'));
        }

        /// <summary>
        /// Names this client program to the licence server: the program's name and version.
        /// </summary>
        public static string GetClientCode()
        {
            var name = (Assembly.GetEntryAssembly() ?? typeof(Extensions).Assembly).GetName();
            return name.Name + "/" + name.Version;
        }

        /// <summary>
        /// A subscription licence is one that carries a licence version (the subscription service
        /// checks its format); trial licences never are.
        /// </summary>
        public static bool IsSubscription(LicenseInformation license)
        {
            return !license.IsTrial && !string.IsNullOrEmpty(license.Version);
        }

        /// <summary>
        /// The version of the running program (of this library when no program is known).
        /// </summary>
        public static string GetVersion()
        {
            return (Assembly.GetEntryAssembly() ?? typeof(Extensions).Assembly).GetName().Version.ToString();
        }
    }
}
