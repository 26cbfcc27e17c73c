/*
 * Runs each configured authorize entry in turn as a hidden process in the given folder and
 * collects its standard output in one Result. The loop stops at the first entry that exits
 * non-zero or throws. That failure's message replaces the collected text, marks the Result as an
 * error and is logged, and later entries never run.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace AutoUpdate
{
    /// <summary>
    /// Runs the config/authorize/auth entries as commands in the program's install folder.
    /// </summary>
    public static class AuthTask
    {
        /// <summary>
        /// Value holds what the commands print, or the reason the first failing one gives. It is
        /// never null.
        /// </summary>
        public static Result<string> ExecuteAuth(string folder)
        {
            Result<string> result = new Result<string>();
            result.Value = "";
            foreach (string auth in Config.Instance.Authorizes)
            {
                // The first word is the program in the install folder, the rest its arguments.
                string command = auth.Trim();
                // The command is split at its first space, so "setup.exe /a /b" gives file
                // "setup.exe" and arguments "/a /b". A command with no space is the file alone.
                int space = command.IndexOf(' ');
                string file = space == -1 ? command : command.Substring(0, space);
                string arguments = space == -1 ? "" : command.Substring(space + 1);
                try
                {
                    Process cmd = new Process();
                    cmd.StartInfo.FileName = Path.Combine(folder, file);
                    cmd.StartInfo.Arguments = arguments;
                    cmd.StartInfo.WorkingDirectory = folder;
                    cmd.StartInfo.UseShellExecute = false;
                    cmd.StartInfo.CreateNoWindow = true;
                    cmd.StartInfo.RedirectStandardOutput = true;
                    cmd.StartInfo.RedirectStandardError = true;
                    cmd.Start();

                    // Standard error is read asynchronously while standard output is drained, so
                    // neither full pipe can stall the child.
                    var error = cmd.StandardError.ReadToEndAsync();
                    string output = cmd.StandardOutput.ReadToEnd();
                    cmd.WaitForExit();
                    result.Value += output;
                    if (cmd.ExitCode != 0)
                    {
                        result.Value = string.Format("Authorize {0} failed with code {1}: {2}", command, cmd.ExitCode, error.Result.Trim());
                        result.SetError(result.Value);
                        Logger.Instance.Write(LOGGER_STATE.State_Error, result.Value);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // This also covers a program that cannot be started, such as a missing file.
                    result.Value = string.Format("Authorize {0} failed: {1}", command, ex.Message);
                    result.SetError(result.Value);
                    Logger.Instance.Write(LOGGER_STATE.State_Error, result.Value);
                    return result;
                }
            }
            // This point is reached only when every entry exited 0, including when there are none.
            return result;
        }
    }
}
