/*
 * Reads HTTP.SYS URL reservations through a configuration session that the constructor opens and
 * Dispose closes. A failed initialization does not throw right away: the error code is stored and
 * raised by CheckState when the first query is made. Both public queries get their entries from a
 * lazy enumerator. For each index token it calls the native query twice, once to learn the size
 * and once to fetch the entry. Prefixes are normalized to end in a slash and compared ignoring
 * case, either whole or by a key with the port removed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Camera.UI
{
    /// <summary>
    /// Reads HTTP.SYS URLACL reservations using the documented HTTP configuration APIs, avoiding netsh output parsing.
    /// </summary>
    public sealed class HttpSysUrlAclReader : IDisposable
    {
        /// <summary>
        /// Set only by Dispose; after that, CheckState rejects every query.
        /// </summary>
        bool _disposed;

        readonly bool _initialized;

        /// <summary>
        /// Win32 code from HttpInitialize, where zero means success; CheckState reports it later
        /// because the constructor never throws.
        /// </summary>
        readonly uint _initError;

        /// <summary>
        /// Creates and initializes an HTTP.SYS configuration session.
        /// </summary>
        public HttpSysUrlAclReader()
        {
            HTTPAPI_VERSION version = default(HTTPAPI_VERSION);
            version.HttpApiMajorVersion = 1;
            version.HttpApiMinorVersion = 0;
            _initError = HttpInitialize(version, HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            _initialized = _initError == 0;
        }

        /// <summary>
        /// Terminates the HTTP.SYS configuration session.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                if (_initialized)
                {
                    // The session is ended with the same flag it was opened with, and only when it
                    // actually opened; repeat calls to Dispose do nothing.
                    HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Returns true when a URLACL exists for the same normalized prefix.
        /// </summary>
        public bool IsPrefixReserved(string urlPrefix)
        {
            CheckState();
            string prefix = NormalizePrefix(urlPrefix);
            foreach (string reservedPrefix in EnumerateUrlAclPrefixes())
            {
                if (string.Equals(NormalizePrefix(reservedPrefix), prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns sorted TCP ports reserved by URLACLs matching the supplied prefix's scheme, host, and path.
        /// </summary>
        public IList<int> GetReservedPortsForPrefix(string urlPrefix)
        {
            CheckState();
            string expectedKey = BuildKeyIgnoringPort(NormalizePrefix(urlPrefix));
            // The set removes duplicates, since entries that differ only in letter case yield the
            // same port twice.
            HashSet<int> ports = new HashSet<int>();
            foreach (string reservedPrefix in EnumerateUrlAclPrefixes())
            {
                string normalized = NormalizePrefix(reservedPrefix);
                int port;
                // Reservations whose port text is not a number fail TryExtractPort and are
                // skipped.
                if (TryExtractPort(normalized, out port) && string.Equals(BuildKeyIgnoringPort(normalized), expectedKey, StringComparison.OrdinalIgnoreCase))
                {
                    ports.Add(port);
                }
            }

            // Sorted in ascending order; the list is empty when nothing matches.
            List<int> result = new List<int>(ports);
            result.Sort();
            return result;
        }

        void CheckState()
        {
            // Disposal is checked first, so a disposed reader throws ObjectDisposedException even
            // if initialization had failed.
            if (_disposed)
            {
                throw new ObjectDisposedException("HttpSysUrlAclReader");
            }

            if (!_initialized)
            {
                throw new Win32Exception((int)_initError, "HttpInitialize failed with Win32 error " + _initError);
            }
        }

        /// <summary>
        /// Enumerates every URLACL prefix known to HTTP.SYS.
        /// </summary>
        IEnumerable<string> EnumerateUrlAclPrefixes()
        {
            // Zero-based index sent with HttpServiceConfigQueryNext; it advances once per entry
            // until the API returns ERROR_NO_MORE_ITEMS.
            uint token = 0;
            while (true)
            {
                HTTP_SERVICE_CONFIG_URLACL_QUERY query = new HTTP_SERVICE_CONFIG_URLACL_QUERY();
                query.QueryDesc = HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryNext;
                query.KeyDesc = new HTTP_SERVICE_CONFIG_URLACL_KEY();
                query.KeyDesc.pUrlPrefix = IntPtr.Zero;
                query.dwToken = token;

                uint required;
                // This probe passes no output buffer, so the normal reply is
                // ERROR_INSUFFICIENT_BUFFER with the needed size in required.
                uint error = HttpQueryServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo, ref query, (uint)Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_URLACL_QUERY)), IntPtr.Zero, 0, out required, IntPtr.Zero);
                if (error == ERROR_NO_MORE_ITEMS)
                {
                    yield break;
                }

                if (error == ERROR_ACCESS_DENIED)
                {
                    throw new Win32Exception((int)error, "HttpQueryServiceConfiguration access denied with Win32 error " + error);
                }

                // Any code other than end-of-list, access denied or the expected size reply ends
                // enumeration with an exception.
                if (error != ERROR_INSUFFICIENT_BUFFER)
                {
                    throw new Win32Exception((int)error, "HttpQueryServiceConfiguration search failed with Win32 error " + error);
                }

                // The finally block frees this buffer even when retrieval throws, or when a caller
                // leaves the foreach early; IsPrefixReserved does this when it returns true,
                // because disposing the iterator runs the finally.
                IntPtr output = Marshal.AllocHGlobal((int)required);
                try
                {
                    error = HttpQueryServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo, ref query, (uint)Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_URLACL_QUERY)), output, required, out required, IntPtr.Zero);
                    if (error != 0)
                    {
                        throw new Win32Exception((int)error, "HttpQueryServiceConfiguration retrieval failed with Win32 error " + error);
                    }

                    // Only the key is read; the prefix is copied into a managed string before the
                    // finally block frees the buffer.
                    HTTP_SERVICE_CONFIG_URLACL_SET setInfo = (HTTP_SERVICE_CONFIG_URLACL_SET)Marshal.PtrToStructure(output, typeof(HTTP_SERVICE_CONFIG_URLACL_SET));
                    string prefix = PtrToStringUni(setInfo.KeyDesc.pUrlPrefix);
                    // Null or blank prefixes are skipped, but the token still advances past them.
                    if (!string.IsNullOrWhiteSpace(prefix))
                    {
                        yield return prefix;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(output);
                }

                // The token advances after the buffer is freed, so each loop pass handles exactly
                // one entry.
                token++;
            }
        }

        /// <summary>
        /// Trims the prefix and makes sure it ends with a slash.
        /// </summary>
        static string NormalizePrefix(string urlPrefix)
        {
            // Null is treated as empty, and empty text is returned as it is instead of becoming
            // "/".
            string value = (urlPrefix ?? "").Trim();
            if (value.Length == 0)
            {
                return value;
            }

            if (!value.EndsWith("/", StringComparison.Ordinal))
            {
                return value + "/";
            }

            return value;
        }

        /// <summary>
        /// Produces a key for a URLACL prefix with the port removed.
        /// </summary>
        static string BuildKeyIgnoringPort(string normalizedUrlPrefix)
        {
            string scheme;
            string host;
            int port;
            string path;
            // A prefix that cannot be parsed becomes its own key, so it only matches identical
            // text.
            if (!TryParseUrlPrefix(normalizedUrlPrefix, out scheme, out host, out port, out path))
            {
                return normalizedUrlPrefix;
            }

            if (!path.StartsWith("/", StringComparison.Ordinal))
            {
                path = "/" + path;
            }

            if (!path.EndsWith("/", StringComparison.Ordinal))
            {
                path = path + "/";
            }

            // The scheme comes back lower case, but the host keeps its case; callers compare keys
            // ignoring case.
            return scheme + "://" + host + path;
        }

        /// <summary>
        /// Extracts the explicit TCP port embedded in a normalized URLACL prefix.
        /// </summary>
        static bool TryExtractPort(string normalizedUrlPrefix, out int port)
        {
            string scheme;
            string host;
            string path;
            // When no port is written, this returns the parser's default of 443 for https and 80
            // for any other scheme.
            return TryParseUrlPrefix(normalizedUrlPrefix, out scheme, out host, out port, out path);
        }

        /// <summary>
        /// Splits an HTTP or HTTPS URL prefix into lower-case scheme, numeric port, host, and absolute path.
        /// </summary>
        static bool TryParseUrlPrefix(string normalizedUrlPrefix, out string scheme, out string host, out int port, out string path)
        {
            scheme = "";
            host = "";
            port = 0;
            path = "";
            string value = (normalizedUrlPrefix ?? "").Trim();
            if (value.Length == 0)
            {
                return false;
            }

            int separator = value.IndexOf("://", StringComparison.Ordinal);
            // Rejects text with no "://" and text that starts with it, so the scheme is never
            // empty.
            if (separator <= 0)
            {
                return false;
            }

            scheme = value.Substring(0, separator).Trim().ToLowerInvariant();
            string rest = value.Substring(separator + 3);
            int pathStart = rest.IndexOf('/');
            string authority = pathStart >= 0 ? rest.Substring(0, pathStart) : rest;
            if (pathStart >= 0)
            {
                path = rest.Substring(pathStart);
            }
            else
            {
                path = "/";
            }

            authority = authority.Trim();
            if (authority.Length == 0)
            {
                return false;
            }

            int colon;
            // Bracketed IPv6 host, where the brackets stay part of the host: "[::1]:8080" gives
            // host "[::1]" and port 8080, while "[::1]:" fails because the empty port text does
            // not parse.
            if (authority.Length > 0 && authority[0] == '[')
            {
                int endBracket = authority.IndexOf(']');
                if (endBracket < 0)
                {
                    return false;
                }

                host = authority.Substring(0, endBracket + 1);
                string afterBracket = authority.Substring(endBracket + 1);
                if (afterBracket.StartsWith(":", StringComparison.Ordinal))
                {
                    return int.TryParse(afterBracket.Substring(1), out port);
                }

                // Any text after ']' that does not start with ':' is ignored, and the default port
                // applies.
                port = scheme.Equals("https", StringComparison.Ordinal) ? 443 : 80;
                return true;
            }

            // Uses the last colon. No colon, a leading colon or a trailing colon leaves the whole
            // authority as the host with the default port, so "+:" gives host "+:" and port 80.
            colon = authority.LastIndexOf(':');
            if (colon <= 0 || colon >= authority.Length - 1)
            {
                host = authority;
                port = scheme.Equals("https", StringComparison.Ordinal) ? 443 : 80;
                return true;
            }

            host = authority.Substring(0, colon);
            // A port that is not a number makes the whole parse fail.
            return int.TryParse(authority.Substring(colon + 1), out port);
        }

        /// <summary>
        /// Converts a native UTF-16 pointer to a managed string.
        /// </summary>
        static string PtrToStringUni(IntPtr ptr)
        {
            // A zero pointer yields null, which the enumerator treats as blank and skips.
            return ptr == IntPtr.Zero ? null : Marshal.PtrToStringUni(ptr);
        }

        [DllImport("httpapi.dll", SetLastError = true)]
        static extern uint HttpInitialize(HTTPAPI_VERSION version, uint flags, IntPtr reserved);

        [DllImport("httpapi.dll", SetLastError = true)]
        static extern uint HttpTerminate(uint flags, IntPtr reserved);

        /// <summary>
        /// Results come back as the return value; callers test that value rather than the last
        /// Win32 error.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        static extern uint HttpQueryServiceConfiguration(IntPtr serviceHandle, HTTP_SERVICE_CONFIG_ID configId, ref HTTP_SERVICE_CONFIG_URLACL_QUERY pInput, uint inputLength, IntPtr pOutput, uint outputLength, out uint pReturnLength, IntPtr overlapped);

        /// <summary>
        /// Configuration-only session flag, passed to both HttpInitialize and HttpTerminate.
        /// </summary>
        const uint HTTP_INITIALIZE_CONFIG = 0x00000002;

        const uint ERROR_INSUFFICIENT_BUFFER = 122;

        const uint ERROR_NO_MORE_ITEMS = 259;

        const uint ERROR_ACCESS_DENIED = 5;

        /// <summary>
        /// Member order sets the values 0, 1 and 2, which must match the native IDs;
        /// HttpServiceConfigUrlAclInfo has to stay third.
        /// </summary>
        enum HTTP_SERVICE_CONFIG_ID
        {
            HttpServiceConfigIPListenList,
            HttpServiceConfigSSLCertInfo,
            HttpServiceConfigUrlAclInfo,
        }

        enum HTTP_SERVICE_CONFIG_QUERY_TYPE
        {
            HttpServiceConfigQueryExact,
            /// <summary>
            /// Value 1, the mode that reads the entry at dwToken.
            /// </summary>
            HttpServiceConfigQueryNext,
            HttpServiceConfigQueryMax,
        }

        struct HTTPAPI_VERSION
        {
            public ushort HttpApiMajorVersion;
            public ushort HttpApiMinorVersion;
        }

        struct HTTP_SERVICE_CONFIG_URLACL_KEY
        {
            public IntPtr pUrlPrefix;
        }

        struct HTTP_SERVICE_CONFIG_URLACL_PARAM
        {
            public IntPtr pStringSecurityDescriptor;
        }

        /// <summary>
        /// Field order must match the native layout, because Marshal.SizeOf of this struct is
        /// passed as the input length.
        /// </summary>
        struct HTTP_SERVICE_CONFIG_URLACL_QUERY
        {
            public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            public uint dwToken;
        }

        /// <summary>
        /// The buffer is read as this layout: the key comes first, then the security descriptor
        /// pointer, which is never read.
        /// </summary>
        struct HTTP_SERVICE_CONFIG_URLACL_SET
        {
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_URLACL_PARAM ParamDesc;
        }
    }

}
