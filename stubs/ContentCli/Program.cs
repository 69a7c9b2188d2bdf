// Stand-in for the outside content CLI (the content download daemon that the service starts as
// Assets/valvatec-cli.exe). It takes the service's arguments, prints the listen notification and
// serves newline-delimited JSON-RPC on 127.0.0.1; see Server.cs for the calls and Store.cs for the
// content catalogue folder and the database it works on.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;

namespace ContentCli
{
    internal static class Program
    {
        /// <summary>
        /// Beside the service, as Assets\valvatec-cli.exe, the libraries it shares with the
        /// service are found in the service's folder above.
        /// </summary>
        private static int Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, eventArgs) =>
            {
                var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", new System.Reflection.AssemblyName(eventArgs.Name).Name + ".dll");
                return System.IO.File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
            };
            return Run(args);
        }

        /// <summary>
        /// valvatec-cli --address CATALOGUE daemon --json --dbpath DB --transport tcp
        /// --destiny-pid PID --p2p-port=PORT --p2p-cache FOLDER [--log]
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int Run(string[] args)
        {
            string address = null, dbPath = null, p2pCache = null, transport = "tcp";
            int? destinyPid = null;
            var isDaemon = false;
            var log = false;
            for (var i = 0; i < args.Length; i++)
            {
                var name = args[i];
                string value = null;
                var equals = name.IndexOf('=');
                if (name.StartsWith("--") && equals > 0)
                {
                    value = name.Substring(equals + 1);
                    name = name.Substring(0, equals);
                }
                string Next() => value ?? (i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{name} needs a value."));
                switch (name)
                {
                    case "--address": address = Next(); break;
                    case "--dbpath": dbPath = Next(); break;
                    case "--transport": transport = Next(); break;
                    case "--destiny-pid": destinyPid = int.Parse(Next()); break;
                    case "--p2p-port": Next(); break;
                    case "--p2p-cache": p2pCache = Next(); break;
                    case "--log": log = true; break;
                    case "--json": break;
                    case "daemon": isDaemon = true; break;
                    default:
                        Console.Error.WriteLine($"Unknown argument '{name}'.");
                        return 2;
                }
            }

            if (!isDaemon || address == null || dbPath == null || transport != "tcp")
            {
                Console.Error.WriteLine("Usage: valvatec-cli --address CATALOGUE daemon --json --dbpath DB --transport tcp [--destiny-pid PID] [--p2p-port=PORT] [--p2p-cache FOLDER] [--log]");
                return 2;
            }

            if (p2pCache != null)
                System.IO.Directory.CreateDirectory(p2pCache);

            var store = new Store(address, dbPath);
            var secret = Guid.NewGuid().ToString("N");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var endPoint = (IPEndPoint) listener.LocalEndpoint;
            Console.WriteLine(JsonConvert.SerializeObject(new JObject
            {
                ["secret"] = secret,
                ["tcp"] = new JObject { ["address"] = $"127.0.0.1:{endPoint.Port}" }
            }, Formatting.None));
            Console.Out.Flush();

            var exit = new ManualResetEventSlim();
            if (destinyPid.HasValue)
                new Thread(() => WatchDestinyProcess(destinyPid.Value, exit)) { IsBackground = true }.Start();

            var server = new Server(store, secret, log, exit);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    server.Attach(Connect(client, server));
                }
            }) { IsBackground = true }.Start();

            exit.Wait();
            listener.Stop();
            return 0;
        }

        private static JsonRpc Connect(TcpClient client, Server server)
        {
            var encoding = new UTF8Encoding(false, true);
            var formatter = new JsonMessageFormatter(encoding);
            formatter.JsonSerializer.Formatting = Formatting.None;
            formatter.JsonSerializer.NullValueHandling = NullValueHandling.Include;
            formatter.JsonSerializer.Converters.Add(new StringEnumConverter());
            var stream = client.GetStream();
            var jsonRpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, formatter));
            jsonRpc.AddLocalRpcTarget(server);
            jsonRpc.StartListening();
            return jsonRpc;
        }

        /// <summary>
        /// The daemon lives no longer than the process that started it.
        /// </summary>
        private static void WatchDestinyProcess(int pid, ManualResetEventSlim exit)
        {
            while (!exit.IsSet)
            {
                try
                {
                    using (var process = Process.GetProcessById(pid))
                        if (process.HasExited)
                            break;
                }
                catch (ArgumentException)
                {
                    break;
                }
                Thread.Sleep(2000);
            }
            exit.Set();
        }
    }
}
