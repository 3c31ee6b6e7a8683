/*
 * Starts a background task that appends the current process's working-set size in bytes to the
 * given file once a second without end, reopening the file for each line. Each call starts another
 * such loop.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolviTra.Core.Infrastructure.Helpers
{
    public class SystemHelper
    {
        public static void StartChecker(string path)
        {
            Task.Run(() =>
            {
                while (true)
                {
                    using (var process = Process.GetCurrentProcess())
                    {
                        using (var streamWriter = File.AppendText(path))
                        {
                            streamWriter.WriteLine(process.WorkingSet64);
                        }
                    }

                    Thread.Sleep(1000);
                }
            });
        }
    }
}
