using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Brarovo.Front.Api;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Properties;
using FrontHost;
using Td10Device;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Td10Tests
{
    /// <summary>
    /// A device stand-in on a free loopback port that the plug-in's Td10Address points at, and a fresh run folder;
    /// the host stand-in joins the plug-ins to them as the program does.
    /// </summary>
    internal sealed class TestEnvironment : IDisposable
    {
        public TestEnvironment(int timerSeconds = 300)
        {
            Device = new Td10DeviceStandIn(FreePort());
            Device.Start();
            Settings.Default["Td10Address"] = Device.Address;
            Settings.Default["Td10RequestTimeoutSec"] = timerSeconds;
            RunDir = Path.Combine(Path.GetTempPath(), "td10tests", Guid.NewGuid().ToString("N"));
        }

        public Td10DeviceStandIn Device { get; }

        public string RunDir { get; }

        public Host Host { get; private set; }

        /// <summary>Starts both terminals with both plug-ins; the answers are the chooser lines, in order.</summary>
        public Host StartHost(params string[] answers)
        {
            Host = new Host(RunDir, new LineReader(new StringReader(string.Join(Environment.NewLine, answers))));
            Host.Start();
            return Host;
        }

        /// <summary>The main terminal's context alone, for driving the plug-in's Worker directly.</summary>
        public Terminal MainTerminalContext()
        {
            var main = new TerminalInfo(Guid.NewGuid(), "Main", null);
            var terminal = new Terminal(main, new[] { main }, RunDir, null);
            terminal.SetPeers(new[] { terminal });
            PluginContext.Initialize(terminal, terminal, terminal, (plugin, reason) => { });
            return terminal;
        }

        /// <summary>A file under the main terminal's data folder of the Time Recorder plug-in.</summary>
        public string PluginData(string relativePath)
        {
            return Path.Combine(RunDir, "Main", "Brarovo.Front.Api.TimeRecorderTd10Plugin", "data", relativePath);
        }

        public static void Press(Terminal terminal, string caption)
        {
            terminal.PressButton(Array.IndexOf(terminal.Buttons(), caption));
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            Host?.Dispose();
            Device.Dispose();
        }
    }
}
