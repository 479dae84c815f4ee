// Part of the host stand-in (the point-of-sale front program is not to be had): a terminal group of two terminals,
// the main one in this AppDomain, where the host's config is read, and the other in an AppDomain of its own, since
// each terminal has its own PluginContext and plug-in statics.
using System;
using System.IO;

namespace FrontHost
{
    public sealed class Host : IDisposable
    {
        /// <summary>The plug-ins each terminal loads, in this order.</summary>
        public static readonly string[] PluginAssemblies = { "Brarovo.Front.Api.TimeRecorderTd10Plugin", "Brarovo.Front.Api.Td10Tester" };

        private readonly AppDomain otherDomain;

        public Host(string runDir, LineReader input)
        {
            Directory.CreateDirectory(runDir);
            var users = Path.Combine(runDir, "users.json");
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!File.Exists(users))
                File.Copy(Path.Combine(baseDir, "users.json"), users);
            var main = new TerminalInfo(Guid.NewGuid(), "Main", null);
            var all = new[] { main, new TerminalInfo(Guid.NewGuid(), "Other", main) };
            Main = new Terminal(all[0], all, runDir, input);
            otherDomain = AppDomain.CreateDomain("Other", null, new AppDomainSetup { ApplicationBase = baseDir });
            Other = (Terminal)otherDomain.CreateInstanceAndUnwrap(typeof(Terminal).Assembly.FullName, typeof(Terminal).FullName, false, 0, null,
                new object[] { all[1], all, runDir, input }, null, null);
            Terminals = new[] { Main, Other };
            foreach (var terminal in Terminals)
                terminal.SetPeers(Terminals);
        }

        public Terminal Main { get; }

        public Terminal Other { get; }

        public Terminal[] Terminals { get; }

        /// <summary>The host's cloud connection status, as it publishes it to every terminal.</summary>
        public void SetCloudStatus(string status)
        {
            foreach (var terminal in Terminals)
                terminal.Publish("CloudApiConnectionStatus", status);
        }

        public void Start()
        {
            SetCloudStatus("Alive");
            foreach (var terminal in Terminals)
                terminal.LoadPlugins(PluginAssemblies);
        }

        public void Dispose()
        {
            foreach (var terminal in Terminals)
                terminal.UnloadPlugins();
            AppDomain.Unload(otherDomain);
        }
    }
}
