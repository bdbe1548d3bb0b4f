using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StackExchange.Redis;

namespace ZALVIRIO.Storage.Redis
{
    /// <summary>A Redis server that keeps one space's records in the space's folder, and the connection to it.</summary>
    public class RedisInstance
    {
        private readonly Process _process;
        private readonly ConnectionMultiplexer _connection;

        internal RedisInstance(Process process, ConnectionMultiplexer connection)
        {
            _process = process;
            _connection = connection;
        }

        private IDatabase Database => _connection.GetDatabase();

        public IEnumerable<RedisKey> GetAllKeys() => _connection.GetServers().First().Keys(pageSize: 1000).ToList();

        public bool KeyExists(string key) => Database.KeyExists(key);

        public bool TryGetStorageRecord(string key, out string record)
        {
            RedisValue value = Database.StringGet(key);
            record = value.HasValue ? (string)value : string.Empty;
            return value.HasValue;
        }

        /// <summary>Stores the record under a key that is new; false when the key is taken.</summary>
        public bool TryCreateStorageRecord(string key, string record) => Database.StringSet(key, record, when: When.NotExists);

        /// <summary>Saves the records to the space's folder and stops the server; later calls do nothing.</summary>
        public void Shutdown()
        {
            if (_process.HasExited)
                return;
            try
            {
                _connection.GetServers().First().Shutdown(ShutdownMode.Always);
            }
            catch (RedisConnectionException)
            {
                // The server closes the connection as it stops.
            }
            _connection.Dispose();
            if (!_process.WaitForExit(10000))
                _process.Kill();
        }
    }

    public static class RedisEnvironmentManagement
    {
        /// <summary>
        /// Starts a Redis server for the space folder (its data files are kept there) on 127.0.0.1 and a free
        /// port, waits until it answers a ping (one try every 100 ms) and connects to it.
        /// </summary>
        public static RedisInstance CreateRedisInstance(string spaceFolder, bool logToTerminal, bool verboseLogging, int numberOfPingTries)
        {
            int port = GetFreePort();
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "redis-server.exe");
            var start = new ProcessStartInfo(File.Exists(bundled) ? bundled : "redis-server",
                $"--bind 127.0.0.1 --port {port} --dir \"{Path.GetFullPath(spaceFolder)}\" --appendonly yes --save 60 1"
                + (verboseLogging ? " --loglevel verbose" : string.Empty)
                + (logToTerminal ? string.Empty : " --logfile redis.log"))
            {
                UseShellExecute = false,
                CreateNoWindow = !logToTerminal
            };
            var process = Process.Start(start);
            var options = new ConfigurationOptions { EndPoints = { { IPAddress.Loopback, port } }, AllowAdmin = true, AbortOnConnectFail = false, ConnectTimeout = 1000 };
            for (int attempt = 0; attempt < Math.Max(1, numberOfPingTries); attempt++)
            {
                if (process.HasExited)
                    throw new InvalidOperationException("The Redis server for " + spaceFolder + " stopped with code " + process.ExitCode);
                try
                {
                    var connection = ConnectionMultiplexer.Connect(options);
                    if (connection.IsConnected)
                    {
                        connection.GetDatabase().Ping();
                        return new RedisInstance(process, connection);
                    }
                    connection.Dispose();
                }
                catch (RedisException)
                {
                }
                Thread.Sleep(100);
            }
            process.Kill();
            throw new TimeoutException("The Redis server for " + spaceFolder + " did not answer.");
        }

        private static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
