/*
 * Turns the JSON body into an OnvifUsersInput and stops at the first bad field, so input then
 * holds only the users read so far and error says why. JavaScriptSerializer gives JSON objects as
 * Dictionary<string, object> and arrays as object[], which is what the casts below rely on. Each
 * user is checked in turn for the name rules and for duplicates before its optional password and
 * level are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Camera.Common;

namespace Camera.UI.LocalControl
{
    /// <summary>
    /// Parser for the desired-user document of PUT /onvif/users:
    /// {"users":[{"username":"...","password":"...","user_level":"Administrator"}]}, the same keys
    /// the GET body writes. The password is optional (an existing user keeps his).
    /// </summary>
    internal static class OnvifUsersParser
    {
        private const int MaxUsernameLength = 64;

        public static bool TryParse(string body, out OnvifUsersInput input, out string error)
        {
            input = new OnvifUsersInput();
            error = null;
            if (string.IsNullOrWhiteSpace(body)) { error = "empty body"; return false; }
            Dictionary<string, object> fields;
            try { fields = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>; }
            catch (Exception ex) { error = "body parse error: " + ex.Message; return false; }
            if (fields == null) { error = "body must be a JSON object"; return false; }

            object value;
            // A users value that is a JSON object, string or number is not an object[] and is
            // refused like a missing key; an empty array passes and yields no users.
            IEnumerable users = fields.TryGetValue("users", out value) ? value as object[] : null;
            if (users == null) { error = "users must be an array"; return false; }

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in users)
            {
                var user = item as Dictionary<string, object>;
                if (user == null) { error = "each user must be an object"; return false; }

                string username = user.TryGetValue("username", out value) ? value as string : null;
                if (string.IsNullOrEmpty(username)) { error = "username is required"; return false; }
                if (username.Length > MaxUsernameLength) { error = "username is too long: " + username; return false; }
                foreach (char c in username)
                {
                    // Colons, whitespace and control characters are refused; other punctuation and
                    // non-ASCII letters pass.
                    if (c == ':' || char.IsWhiteSpace(c) || char.IsControl(c))
                    {
                        error = "username contains a colon, space or control character: " + username;
                        return false;
                    }
                }
                // Users are matched ignoring case, so two names that differ only in case are one.
                if (!names.Add(username)) { error = "duplicate username (ignoring case): " + username; return false; }

                // Every user starts at the User level, so an absent or null user_level gives User.
                var parsed = new OnvifUserInputItem { Username = username, UserLevel = CameraUserLevel.User };
                // A missing or null password leaves HasPassword false; a number or an empty string
                // is refused rather than ignored.
                if (user.TryGetValue("password", out value) && value != null)
                {
                    string password = value as string;
                    if (string.IsNullOrEmpty(password)) { error = "password must be a non-empty string"; return false; }
                    parsed.HasPassword = true;
                    parsed.Password = password;
                }
                if (user.TryGetValue("user_level", out value) && value != null)
                {
                    CameraUserLevel level;
                    string text = value as string;
                    // Enum.TryParse also accepts numeric text such as "7", so IsDefined is what
                    // refuses numbers with no named level; names match ignoring case.
                    if (text == null || !Enum.TryParse(text, true, out level) || !Enum.IsDefined(typeof(CameraUserLevel), level))
                    {
                        error = "user_level is not a known level";
                        return false;
                    }
                    parsed.UserLevel = level;
                }
                input.Users.Add(parsed);
            }
            return true;
        }
    }
}
