using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using HBDotNet;
using Host;
using WeatherService;

namespace Tests
{
    // The module keeps its devices in static state, so one host loads them once per test run, with
    // the weather service in the same process.
    public static class Plugins
    {
        static readonly List<string> Lines;
        public static readonly HostProgram Host;
        public static readonly IWebProxy Service;
        public static readonly IWebProxy Unreachable = new WebProxy("http://127.0.0.1:1");

        static Plugins()
        {
            WeatherServer server = new WeatherServer(0);
            server.Start();
            Service = new WebProxy("http://127.0.0.1:" + server.Port);
            WebRequest.DefaultWebProxy = Service;
            // Device threads print while this runs, so they add to a local, not to a field of this class.
            List<string> lines = new List<string>();
            Lines = lines;
            Host = new HostProgram(new[] { "Morning", "Evening" }, new[] { "Away", "Night" }, line => { lock (lines) lines.Add(line); });
            Host.Start(typeof(HBModule).Assembly.Location);
            WaitFor("Weather: Current Temperature = 8°C", 0);
        }

        public static Probe Probe
        {
            get { return Probe.Instance; }
        }

        public static int Printed
        {
            get { lock (Lines) return Lines.Count; }
        }

        public static List<string> Since(int from)
        {
            lock (Lines) return Lines.Skip(from).ToList();
        }

        // Runs a command and returns what was printed meanwhile.
        public static List<string> Run(string command)
        {
            int from = Printed;
            Host.Command(command);
            return Since(from);
        }

        // Waits for a line, from the given index on, that ends with the text, and returns its index.
        public static int WaitFor(string text, int from)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                int index = Since(from).FindIndex(l => l.EndsWith(text));
                if (index >= 0)
                {
                    return from + index;
                }
                Thread.Sleep(20);
            }
            throw new Xunit.Sdk.XunitException("Not printed: " + text);
        }

        // Sends a change request and waits until the host has taken the value as often as given:
        // Weather takes a new Location Name or Unit itself before the request is answered.
        public static int Set(string device, string property, string value, int answers = 1)
        {
            int at = Printed;
            Host.Command("set " + device + "|" + property + "|" + value);
            for (int i = 0; i < answers; i++)
            {
                at = WaitFor(device + ": " + property + " = " + value, at) + 1;
            }
            return at;
        }
    }
}
