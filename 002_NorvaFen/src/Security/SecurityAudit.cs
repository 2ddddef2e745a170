/*
 * Appends one timestamped line per sensitive administrative action to the security log file. Each
 * line holds the user's id and login, or "-" when there is no user, followed by the action and any
 * details.
 */
using System;
using System.IO;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Security
{
    /// <summary>Who did which sensitive administrative action, one line each in the security log.</summary>
    public static class SecurityAudit
    {
        private static readonly object Gate = new object();

        public static void SensitiveAction(User user, string action, string details = null)
        {
            // The "O" timestamp is round-trip ISO text. Carriage returns and line feeds in the
            // details become spaces, so each entry stays on one line.
            string line = DateTime.Now.ToString("O") + " user=" + (user == null ? "-" : user.Id + ":" + user.Login) + " action=" + action +
                (string.IsNullOrWhiteSpace(details) ? string.Empty : " " + details.Replace("\r", " ").Replace("\n", " "));
            try
            {
                // The lock keeps writes from threads in this process from interleaving. Any
                // failure to write is swallowed, so logging never stops the action being recorded.
                lock (Gate) File.AppendAllText(AppPaths.SecurityLogPath, line + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
