using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HBDotNet;
using Host;
using Xunit;

namespace Tests
{
    // The module keeps its devices in static state, so one host loads them once per test run.
    public static class Plugins
    {
        static readonly List<string> Lines = new List<string>();
        public static readonly HostProgram Host = Start();

        static HostProgram Start()
        {
            HostProgram host = new HostProgram(new[] { "Morning" }, new[] { "Away" }, line => { lock (Lines) Lines.Add(line); });
            host.Start(typeof(HBModule).Assembly.Location);
            return host;
        }

        public static int Printed
        {
            get { lock (Lines) return Lines.Count; }
        }

        // Waits for a line printed after the first `from` lines that contains the text.
        public static string WaitFor(string text, int from = 0)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                lock (Lines)
                {
                    string line = Lines.Skip(from).FirstOrDefault(l => l.Contains(text));
                    if (line != null)
                    {
                        return line;
                    }
                }
                Thread.Sleep(20);
            }
            throw new Xunit.Sdk.XunitException("Not printed: " + text);
        }
    }
}
