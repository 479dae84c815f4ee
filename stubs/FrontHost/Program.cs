// The host stand-in's console (the point-of-sale front program is not to be had): starts the TD10 device stand-in
// and both terminals, then reads commands line by line from standard input, so that a run can also be scripted.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.TimeRecorderTd10Plugin;
using Td10Device;

namespace FrontHost
{
    public static class Program
    {
        private const string Help = @"Commands:
  menu main|other           list the terminal's plug-in menu buttons
  press main|other N        press button N; a chooser is answered by number on the next line, an empty line dismisses it
  punch CARD [break]        a card punch at the device
  device                    show the device's clock, lock, employees and stamps
  cloud alive|inactive      the host's cloud connection status (CloudApiConnectionStatus)
  fiscal open|close         the fiscal register opens or closes the cash day (the main terminal's FiscalState)
  cloudop LockDevice|UnlockDevice   the cloud calls the Time Recorder's cloud operation
  help, quit";

        public static int Main(string[] args)
        {
            var runDir = Path.GetFullPath(args.Length > 0 ? args[0] : "run");
            var address = new Uri(Td10Setting("Td10Address"));
            using (var device = new Td10DeviceStandIn(address.Port))
            {
                device.Start();
                Console.WriteLine($"TD10 device stand-in at {device.Address}");
                var input = new LineReader(Console.In);
                using (var host = new Host(runDir, input))
                {
                    foreach (var terminal in host.Terminals)
                        Console.WriteLine($"[{terminal.Info.Name}] log: {terminal.LogPath}");
                    host.Start();
                    Console.WriteLine(Help);
                    string line;
                    while ((line = input.ReadLine()) != null && line.Trim() != "quit")
                    {
                        try
                        {
                            Run(host, device, line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine($"error: {e.Message}");
                        }
                    }
                }
            }
            return 0;
        }

        private static void Run(Host host, Td10DeviceStandIn device, string[] words)
        {
            if (words.Length == 0)
                return;
            var terminal = words.Length > 1 && words[1] == "other" ? host.Other : host.Main;
            switch (words[0])
            {
                case "menu":
                    var buttons = terminal.Buttons();
                    for (var i = 0; i < buttons.Length; i++)
                        Console.WriteLine($"  {i + 1}. {buttons[i]}");
                    break;
                case "press":
                    terminal.PressButton(int.Parse(words[2]) - 1);
                    break;
                case "punch":
                    Console.WriteLine($"punch: {device.Punch(int.Parse(words[1]), words.Length > 2 && words[2] == "break")}");
                    break;
                case "device":
                    Console.WriteLine($"clock {device.Clock:yyyy-MM-dd HH:mm:ss}, locked {device.Locked}");
                    foreach (var employee in device.Employees)
                        Console.WriteLine($"  employee {employee.CardId} {employee.Name}");
                    foreach (var stamp in device.Stamps)
                        Console.WriteLine($"  stamp {stamp.UniqueId} card {stamp.CardId} {stamp.State} in {stamp.In?.GetDateTime()} out {stamp.Out?.GetDateTime()}");
                    break;
                case "cloud":
                    host.SetCloudStatus(words[1] == "alive" ? "Alive" : "Inactive");
                    break;
                case "fiscal":
                    var plugin = typeof(TimeRecorderTd10);
                    Console.WriteLine($"fiscal: {host.Main.Invoke(plugin.GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId, plugin.Namespace, "FiscalState", $"{{\"type\":\"{words[1]}\"}}", "FiscalRegister", 0, host.Main.Info.Id)}");
                    break;
                case "cloudop":
                    CloudApiClient.CallOperation(words[1]);
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        /// <summary>A setting of the Time Recorder plug-in from this program's config.</summary>
        private static string Td10Setting(string name)
        {
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Brarovo.Front.Api.TimeRecorderTd10Plugin.Properties.Settings");
            return section.Settings.Get(name).Value.ValueXml.InnerText;
        }
    }
}
