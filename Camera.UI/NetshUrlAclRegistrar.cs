/*
 * Runs an "http add urlacl" netsh command elevated through the UAC prompt and reports the outcome
 * as a bool plus a message instead of throwing. TryRegisterUrlAcl validates the input, strips an
 * optional leading "netsh" word, checks the first three tokens with LooksLikeUrlAclAdd and
 * StartsWithToken, then starts netsh.exe with the runas verb. It waits with a timeout, kills the
 * process if the timeout expires, and maps exit codes and launch errors to messages.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Camera.UI
{
    /// <summary>
    /// Выполняет команду netsh http add urlacl через UAC-elevation (Verb=runas).
    /// </summary>
    /// <remarks>Отказ от UAC (ошибка 1223) возвращает false без исключения наружу.</remarks>
    public static class NetshUrlAclRegistrar
    {
        public static bool TryRegisterUrlAcl(string fullCommand, out string errorMessage, int timeoutMs = 30000)
        {
            // Starting empty means a true result always comes with an empty message.
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(fullCommand))
            {
                errorMessage = "Отсутствует команда для регистрации резервации URL.";
                return false;
            }

            // Rejecting zero and negatives keeps WaitForExit from getting 0 (no wait) or -1
            // (infinite wait).
            if (timeoutMs <= 0)
            {
                errorMessage = "Некорректный тайм-аут выполнения netsh.";
                return false;
            }

            var stripped = StripLeadingNetsh(fullCommand.Trim());

            if (!LooksLikeUrlAclAdd(stripped))
            {
                errorMessage = "Команда не является командой регистрации резервации URL (ожидалась форма \"http add urlacl\").";
                return false;
            }

            try
            {
                // UseShellExecute must be true for the runas verb to trigger elevation, so output
                // cannot be redirected and only the exit code is checked.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "netsh.exe",
                    Arguments = stripped,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var proc = Process.Start(startInfo))
                {
                    if (proc == null)
                    {
                        errorMessage = "Не удалось запустить netsh (процесс не был создан).";
                        return false;
                    }

                    if (!proc.WaitForExit(timeoutMs))
                    {
                        TryKill(proc);
                        errorMessage = "Тайм-аут выполнения netsh (регистрация резервации URL не завершилась вовремя).";
                        return false;
                    }

                    if (proc.ExitCode != 0)
                    {
                        errorMessage = "netsh завершился с кодом " + proc.ExitCode;
                        return false;
                    }

                    return true;
                }
            }
            catch (Win32Exception w)
            {
                // 1223 is the code reported when the user declines the UAC prompt; 2 below means
                // the executable was not found.
                if (w.NativeErrorCode == 1223)
                {
                    errorMessage = "Регистрация резервации URL отменена пользователем (отказ от UAC).";
                    return false;
                }

                if (w.NativeErrorCode == 2)
                {
                    errorMessage = "Не найден netsh.exe.";
                    return false;
                }

                errorMessage = "Ошибка запуска netsh: " + w.Message;
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Removes a leading "netsh" word case-insensitively: "NETSH  http add urlacl url=..."
        /// becomes "http add urlacl url=...", bare "netsh" becomes empty and fails the later check,
        /// while "netshx http" is returned unchanged.
        /// </summary>
        private static string StripLeadingNetsh(string command)
        {
            if (command.Length >= 5 &&
                command.StartsWith("netsh", StringComparison.OrdinalIgnoreCase))
            {
                if (command.Length == 5)
                {
                    return string.Empty;
                }

                if (char.IsWhiteSpace(command[5]))
                {
                    return command.Substring(6).TrimStart();
                }
            }

            return command;
        }

        /// <summary>
        /// Only the first three tokens are checked, case-insensitively; "http add urlacl" with no
        /// further arguments passes, and everything after them is handed to netsh as is.
        /// </summary>
        private static bool LooksLikeUrlAclAdd(string arguments)
        {
            if (string.IsNullOrWhiteSpace(arguments))
            {
                return false;
            }

            var remaining = arguments.TrimStart();

            if (!StartsWithToken(remaining, "http", out remaining))
            {
                return false;
            }

            if (!StartsWithToken(remaining, "add", out remaining))
            {
                return false;
            }

            if (!StartsWithToken(remaining, "urlacl", out _))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches token as a whole word at the start of input after leading whitespace; e.g. "add
        /// urlacl x" with "add" gives remainder " urlacl x", while "address" fails because 'r'
        /// follows the token. On failure remainder is the untouched input.
        /// </summary>
        private static bool StartsWithToken(string input, string token, out string remainder)
        {
            remainder = input;
            input = input.TrimStart();
            if (input.Length < token.Length)
            {
                return false;
            }

            var head = input.Substring(0, token.Length);
            if (!head.StartsWith(token, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var rest = input.Substring(token.Length);
            if (rest.Length == 0)
            {
                remainder = string.Empty;
                return true;
            }

            if (!char.IsWhiteSpace(rest[0]))
            {
                return false;
            }

            remainder = rest;
            return true;
        }

        /// <summary>
        /// Errors from Kill, such as the process having just exited, are ignored so the timeout
        /// message is still returned.
        /// </summary>
        private static void TryKill(Process process)
        {
            try
            {
                process.Kill();
            }
            catch
            {
            }
        }
    }
}
