// Stand-in for the iikoFront host program: the console entry. Without --host it supervises: it runs the plugin
// host as a child process and starts it again when the plugin process ends abnormally (a plugin's "REBOOT!").
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace iikoFront
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: iikoFront.exe <plugin folder> [data storage folder]");
                return 2;
            }
            if (args[0] != "--host")
            {
                while (true)
                {
                    var startInfo = new ProcessStartInfo(Assembly.GetEntryAssembly().Location, "--host " + string.Join(" ", args.Select(x => $"\"{x}\""))) { UseShellExecute = false };
                    using var host = Process.Start(startInfo);
                    host.WaitForExit();
                    if (host.ExitCode == 0)
                    {
                        return 0;
                    }
                    Console.WriteLine($"[front] plugin process ended with code {host.ExitCode}; starting the plugin again");
                }
            }
            var pluginFolder = args[1];
            var front = new Front(pluginFolder, args.Length > 2 ? args[2] : Path.Combine(pluginFolder, "../../FrontData"));
            var plugin = front.LoadPlugin();
            if (front.ShutdownReason == null)
            {
                Console.WriteLine("[front] commands: <n> press plugin-menu button n, buttons, close (close the cafe session), exit");
                PrintButtons(front);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "exit" && front.ShutdownReason == null)
                {
                    try
                    {
                        if (int.TryParse(line, out var index) && index >= 0 && index < front.Buttons.Count)
                        {
                            front.PressButton(index);
                        }
                        else if (line.Trim() == "close")
                        {
                            front.CloseCafeSession();
                            Console.WriteLine("[front] cafe session closed");
                        }
                        else
                        {
                            PrintButtons(front);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[front] {ex}");
                    }
                }
            }
            plugin.Dispose();
            Console.WriteLine("[front] plugin disposed");
            return 0;
        }

        private static void PrintButtons(Front front)
        {
            for (int i = 0; i < front.Buttons.Count; i++)
            {
                Console.WriteLine($"[front] button {i}: {front.Buttons[i].Caption}");
            }
        }
    }
}
