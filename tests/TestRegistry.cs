using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StateMirror.Tests
{
    /// <summary>
    /// Gives the test run a registry of its own (Mono keeps it in files) and writes the settings
    /// that the servers and clients read.
    /// </summary>
    static class TestRegistry
    {
        static TestRegistry()
        {
            string dir = Path.Combine(Path.GetTempPath(), "statemirror-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir);
        }

        public static void Set(string key, string name, object value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        /// <summary>Settings of a cluster on loopback whose ports start at basePort.</summary>
        public static void Cluster(string localIP, int basePort)
        {
            Set(Settings.Common.RootKey, Settings.Common.LocalIP, localIP);
            Set(Settings.Common.RootKey, Settings.Common.BroadcastIPAddress, "127.255.255.255");
            Set(Settings.Common.RootKey, Settings.Common.Cli2SrvPort, basePort);
            Set(Settings.Common.RootKey, Settings.Common.Srv2CliPort, basePort + 1);
            Set(Settings.Common.RootKey, Settings.Common.ControlPort, basePort + 2);
        }

        /// <summary>A client of the servers at the given addresses, with the cluster's ports.</summary>
        public static ClusterClient StartClient(string servers, int basePort)
        {
            Cluster("127.0.0.1", basePort);
            Set(Settings.Client.RootKey, Settings.Client.DefaultServers, servers);
            ClusterClient client = new ClusterClient();
            client.Initialize();
            return client;
        }

        /// <summary>A server started as the service starts it, with the given LocalIP.</summary>
        public static ClusterServer StartServer(string localIP, int basePort)
        {
            Cluster(localIP, basePort);
            ClusterServer server = new ClusterServer();
            server.Initialize();
            return server;
        }
    }
}
