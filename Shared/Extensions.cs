/*
 * Internal static helpers. They build an OS description from the registry and Environment, and
 * derive a device ID by MD5-hashing the WMI motherboard serial and system UUID. They also pull
 * error text out of a ProtocolException's HTTP response, and turn a fixed set of types into
 * strings through the type-keyed ToStringConverter table. That table's LicenseInformation entry
 * chains to ActivationDataToString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;

namespace Shared
{
    internal static class Extensions
    {
        #region OS Related Methods
        /// <summary>
        /// Atsivelka sistemos varda is registru
        /// </summary>
        public static string GetOsFriendlyName()
        {
            string name = "";

            // Registry errors are swallowed and leave name empty, including a non-string value
            // failing the cast in HKLM_GetString. An empty name makes the result start with a
            // space.
            try
            {
                var release = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseID");
                var rid = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber");
                if (!string.IsNullOrWhiteSpace(release))
                {
                    name = release + " " +
                           (string.IsNullOrWhiteSpace(rid) ? "" : rid);
                    // Removes quotes, keeps at most 40 characters and trims them, which also drops
                    // the trailing space left when the build number is blank.
                    if (!string.IsNullOrWhiteSpace(name))
                        name = string.Concat(name.Replace("\"", "").Take(40)).Trim();
                }
            }
            catch (Exception)
            {
            }

            var os = System.Environment.OSVersion;
            return string.Format("{0} {1}, {2}.{3}(Build {4})",
                name,
                System.Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                os.Version.Major,
                os.Version.Minor,
                os.Version.Build);
        }

        static string HKLM_GetString(string path, string key)
        {
            // Returns an empty string when the subkey is missing, but null when the subkey exists
            // without the value.
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
            if (rk == null)
                return "";
            return (string)rk.GetValue(key);
        }
        #endregion

        private static string LicenseInformationToString(object license)
        {
            var li = license as LicenseInformation;
            // Joins the license signature with its activation data's signature. A missing object
            // contributes an empty string.
            return li == null ? "" : li.Signature + ActivationDataToString(li.ActivationData);
        }

        private static string ActivationDataToString(object activationDataObject)
        {
            var activationData = activationDataObject as ActivationData;
            return activationData == null ? "" : activationData.Signature;
        }

        /// <summary>
        /// Tries to read the server's error body, first as a DataContract-serialized string and
        /// then as plain text. Falls back to ex.Message when there is no WebException response or
        /// reading fails.
        /// </summary>
        public static string GetMessage(this ProtocolException ex)
        {
            Stream stream = null;
            string result = null;
            try
            {
                var requestException = ex.InnerException as System.Net.WebException;
                if (requestException != null 
                    && requestException.Response != null)
                {
                    stream = requestException.Response.GetResponseStream();
                }
                if (stream != null)
                {
                    try
                    {
                        result = new DataContractSerializer(typeof (string)).ReadObject(stream) as string;
                        return result;
                    }
                    catch
                    {
                        // Rewinds before the plain-text read because the deserialization attempt
                        // may have consumed the stream. If rewinding throws, the outer catch
                        // returns ex.Message.
                        stream.Position = 0;
                        // try to read it as plain text
                        result = new StreamReader(stream).ReadToEnd();
                        return result;
                    }
                }
            }
            catch
            {
                // ignored
            }
            return ex.Message;
        }

        private static readonly Dictionary<Type, Func<object, string>> ToStringConverter = new Dictionary<Type, Func<object, string>>
        {
            { typeof (string), SimpleToStringValue},
            { typeof (int), SimpleToStringValue},
            { typeof (bool), SimpleToStringValue},
            { typeof (LicenseFeatures), SimpleToStringValue},
            { typeof (DateTime), DateTimeToStringValue},
            { typeof (LicenseInformation), LicenseInformationToString},
            { typeof (LicenseState), SimpleToStringValue},
        };

        public static Type[] GetSupportedToStringTypes()
        {
            return (from item in ToStringConverter select item.Key).ToArray();
        }

        public static string ToStringValue(this object input)
        {
            // Dispatch uses the exact runtime type, so a derived or unlisted type throws
            // KeyNotFoundException. Null gives an empty string.
            return input != null ? ToStringConverter[input.GetType()](input) : "";
        }

        private static string DateTimeToStringValue(object input)
        {
            // The invariant 24-hour pattern ignores regional settings and drops fractional seconds
            // and DateTimeKind.
            return ((DateTime) input).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Atsivelka plokstes seriini
        /// </summary>
        static string GetBaseBoardId()
        {
            var boards = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard").Get()
                .Cast<ManagementObject>()
                .ToList();
            string id = "";
            // With several boards the serial of the last one remains; with none the id stays
            // empty.
            foreach (var board in boards)
            {
                id = (string)board["SerialNumber"];
            }

            return id;
        }

        /// <summary>
        /// Atsivelka kompiuterio UUID
        /// </summary>
        static string GetUUID()
        {
            var uuid = string.Empty;
            var mc = new ManagementClass("Win32_ComputerSystemProduct");
            var moc = mc.GetInstances();
            foreach (var mo in moc)
            {
                var uuidVal = mo.Properties["UUID"].Value;
                uuid = uuidVal.ToString();
                break;
            }

            return uuid;
        }

        public static string GetDeviceId()
        {
            var id = GetBaseBoardId() + GetUUID();
            // Writes each of the 16 MD5 bytes as an unpadded decimal and joins them without
            // separators. For example, bytes 7, 0, 255 give "70255", so the ID is 16 to 48 digits
            // long.
            return string.Concat(id
                .ToHash()
                .Select(item => item.ToString(CultureInfo.InvariantCulture)));
        }

        public static byte[] FromBase64String(this string text)
        {
            return Convert.FromBase64String(text);
        }
        public static string ToBase64String(this byte[] array)
        {
            return Convert.ToBase64String(array);
        }
        public static byte[] ToHash(this string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
            }
        }

        static string SimpleToStringValue(object input)
        {
            return input.ToString();
        }

        /// <summary>
        /// Converts to UTC, then zeroes the seconds and all smaller parts, so 10:45:59.9 becomes
        /// 10:45:00 UTC. ToUniversalTime treats an Unspecified kind as local time.
        /// </summary>
        public static DateTime ToTruncatedSecondsUniversalTime(this DateTime input)
        {
           
            var converted = input.ToUniversalTime();
            return new DateTime(converted.Year, converted.Month, converted.Day, converted.Hour, converted.Minute, 0, DateTimeKind.Utc);
        }
    }
}
