/*
 * Builds short text identifiers by hashing data with MD5 and Base64Url-encoding the hash, formats
 * byte arrays as uppercase GUID strings, and starts child processes without a window and with
 * standard output redirected. ExecToString starts a process through ExecDetached, reads all of its
 * output, then waits for it to exit.
 */
using System.Text;
using VeldaNix.LibCs;
using System.Diagnostics;
using System.IO;

namespace CompanionService
{
    public class CompanionServiceUtils
    {
        /* -------------------------------------------------------------------------- */

        public static string ComputeId(byte[] data)
        {
            return StrUtils.Base64UrlEncode(BinUtils.MD5(data));
        }

        /* -------------------------------------------------------------------------- */

        public static string ComputeId(string data)
        {
            return StrUtils.Base64UrlEncode(BinUtils.MD5(Encoding.UTF8.GetBytes(data)));
        }

        public static string ComputeId(string prefix, object data)
        {
            // The "$" joins the prefix to the data's string form, so prefix "user" and data 42
            // hash the text "user$42".
            return ComputeId(prefix + "$" + data);
        }

        public static string ComputeGuid(byte[] data)
        {
            // The Guid constructor accepts only exactly 16 bytes and throws otherwise.
            return new System.Guid(data).ToString().ToUpper();
        }

        /* -------------------------------------------------------------------------- */

        // Windows finds an exe beside the program first; Mono only starts it by its full path
        private static string BesideProgram(string FileName)
        {
            string local = Path.Combine(AppInfo.ExecutionDirectory, FileName);
            // When no such file exists, the bare name is returned so the system's usual lookup
            // resolves it.
            return File.Exists(local) ? local : FileName;
        }

        public static string ExecToString(string FileName, string Arguments = null)
        {
            using (Process process = ExecDetached(FileName, Arguments))
            {
                // Output is read to the end before waiting, since a child that fills the output
                // pipe would otherwise block and never exit.
                string stdout = process.StandardOutput.ReadToEnd();

                process.WaitForExit();

                return stdout;
            }
        }

        public static Process ExecDetached(string FileName, string Arguments = null)
        {
            Process process = new Process();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.FileName = BesideProgram(FileName);
            process.StartInfo.Arguments = Arguments;
            process.StartInfo.CreateNoWindow = true;
            // The caller owns the returned process and must dispose it.
            process.Start();
            return process;
        }
    }
}
