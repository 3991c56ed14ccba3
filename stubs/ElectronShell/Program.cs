// Stand-in for the Electron desktop shell: a console program that serves the player on
// ws://localhost:9001, prints the player's text messages and sends the lines typed on stdin.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace ElectronShell
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ManualResetEventSlim stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };

            using (ShellServer server = new ShellServer("http://localhost:9001/"))
            {
                server.TextReceived += text => Console.WriteLine(text);
                server.Start();
                Console.Error.WriteLine("[shell] listening on ws://localhost:9001");

                Thread input = new Thread(() => ReadCommands(server));
                input.IsBackground = true;
                input.Start();

                // At the end of stdin the shell keeps serving until Ctrl+C (or kill).
                stop.Wait();
            }
        }

        private static void ReadCommands(ShellServer server)
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("DVRM ", StringComparison.Ordinal))
                {
                    string path = line.Substring(5).Trim();
                    byte[] file;
                    try
                    {
                        file = File.ReadAllBytes(path);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("[shell] cannot read " + path + ": " + e.Message);
                        continue;
                    }
                    byte[] frame = new byte[4 + file.Length];
                    Encoding.ASCII.GetBytes("DVRM").CopyTo(frame, 0);
                    file.CopyTo(frame, 4);
                    server.SendBinary(frame);
                }
                else
                {
                    server.SendText(line);
                }
            }
        }
    }
}
