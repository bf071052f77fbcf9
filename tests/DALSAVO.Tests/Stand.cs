using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DalsavoService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalriFen.Launcher.Tests {
    // The service stand-in, started once in this process on a free loopback port and offering release 9.9.9.
    static class Stand {
        /// <summary>
        /// Static initializers run in textual order, so Root must come before Release and Service,
        /// which use it.
        /// </summary>
        public static readonly string Root = Folder();
        public static readonly string Release = Path.Combine(Root, "release.exe");
        public static readonly StandIn Service = Start();

        static StandIn Start() {
            // Update tests compare downloaded files with exactly these bytes.
            File.WriteAllBytes(Release, new byte[] { 77, 90, 1, 2, 3, 4, 5 });
            var service = new StandIn(Port(), Path.Combine(Root, "state"), "9.9.9", Release);
            Environment.SetEnvironmentVariable("DALSAVO_SERVICE", service.Address);
            return service;
        }

        public static int Port() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string Folder() {
            // The GUID gives each call a new folder. The folders are never deleted here.
            var path = Path.Combine(Path.GetTempPath(), "dalsavo-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // A stand-in game folder: a placeholder BF2.exe and the base game's mods/bf2/mod.desc.
        public static string Game() {
            var game = Folder();
            File.WriteAllText(Path.Combine(game, "BF2.exe"), "placeholder");
            Directory.CreateDirectory(Path.Combine(game, "mods", "bf2"));
            File.WriteAllText(Path.Combine(game, "mods", "bf2", "mod.desc"), "<mod><title>Battlefield 2</title><version>1.5</version></mod>");
            return Path.Combine(game, "BF2.exe");
        }
    }
}
