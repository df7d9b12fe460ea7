// Stands in for a Calrira pulse power sensor (a device) speaking SCPI over TCP: the command line
// that starts one simulated sensor on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SensorStandIn
{
    public static class Program
    {
        /// <summary>
        /// Options are "--name value" pairs; any unknown name prints the options with their defaults.
        /// </summary>
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i += 2)
            {
                string name = args[i].StartsWith("--") ? args[i].Substring(2) : "";
                if (!Sensor.Defaults.ContainsKey(name) || i + 1 >= args.Length)
                {
                    Console.Error.WriteLine("Options, with their defaults:");
                    foreach (var option in Sensor.Defaults)
                        Console.Error.WriteLine($"  --{option.Key} {option.Value}");
                    return 2;
                }
                options[name] = args[i + 1];
            }

            try
            {
                using (var sensor = new Sensor(options))
                {
                    int port = sensor.Start(int.Parse(options.GetValueOrDefault("port", Sensor.Defaults["port"])));
                    Console.WriteLine($"Sensor stand-in listening on 127.0.0.1:{port} (Ctrl+C stops it)");
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException
                || exception is System.Net.Sockets.SocketException)
            {
                Console.Error.WriteLine(exception.Message);
                return 2;
            }
            return 0;
        }
    }
}
