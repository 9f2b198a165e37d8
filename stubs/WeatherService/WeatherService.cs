// Stand-in for the weather web service that Weather.cs calls by URL, which can't be reached here.
// It listens on 127.0.0.1 and answers requests in proxy form (the absolute URL on the request
// line), so a client whose http_proxy points here keeps its URLs. The readings come from
// locations.txt beside it, in metric units; the documents are built for each request.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace WeatherService
{
    public class WeatherServer
    {
        readonly TcpListener _listener;
        readonly List<string[]> _lines;

        public WeatherServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            string data = Path.Combine(Path.GetDirectoryName(typeof(WeatherServer).Assembly.Location), "locations.txt");
            _lines = File.ReadAllLines(data).Where(l => !l.StartsWith("#")).Select(l => l.Split('|')).ToList();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            WeatherServer server = new WeatherServer(args.Length > 0 ? int.Parse(args[0]) : 8080);
            server.Start();
            Console.WriteLine("Weather service on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    Answer(_listener.AcceptTcpClient());
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        void Answer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream);
                Uri url = new Uri(reader.ReadLine().Split(' ')[1]);
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                byte[] body = Encoding.UTF8.GetBytes(Document(url).ToString());
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " +
                                                      body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }

        XElement Document(Uri url)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(url.Query);
            if (url.AbsolutePath == "/search/search")
            {
                string where = query["where"] ?? "";
                return new XElement("search",
                    _lines.Where(l => l[0] == "loc" && l[2].IndexOf(where, StringComparison.OrdinalIgnoreCase) >= 0)
                          .Select(l => new XElement("loc", new XAttribute("id", l[1]), l[2])));
            }
            string id = url.AbsolutePath.Substring(url.AbsolutePath.LastIndexOf('/') + 1);
            if (id == "")
            {
                return Error("1", "No Location Provided");
            }
            int index = _lines.FindIndex(l => l[0] == "loc" && l[1] == id);
            if (index < 0)
            {
                return Error("2", "Invalid Location");
            }
            return Weather(_lines[index], _lines.Skip(index + 1).Take(5).ToList(), query["unit"] == "s");
        }

        static XElement Error(string type, string text)
        {
            return new XElement("error", new XElement("err", new XAttribute("type", type), text));
        }

        static XElement Weather(string[] loc, List<string[]> days, bool imperial)
        {
            Func<string, string> temperature = value => Convert(value, imperial, c => c * 9 / 5 + 32, "0");
            Func<string, string> speed = value => Convert(value, imperial, kmh => kmh * 0.621371, "0");
            DateTime now = DateTime.Now;
            return new XElement("weather",
                new XElement("head",
                    new XElement("ut", imperial ? "F" : "C"),
                    new XElement("ud", imperial ? "mi" : "km"),
                    new XElement("us", imperial ? "mph" : "km/h"),
                    new XElement("up", imperial ? "in" : "mb")),
                new XElement("loc", new XAttribute("id", loc[1]), new XElement("sunr", loc[4]), new XElement("suns", loc[5])),
                new XElement("cc",
                    new XElement("lsup", now.ToString("M/d/yy h:mm tt", CultureInfo.InvariantCulture) + " Local Time"),
                    new XElement("obst", loc[3]),
                    new XElement("tmp", temperature(loc[6])),
                    new XElement("flik", temperature(loc[7])),
                    new XElement("t", loc[8]),
                    new XElement("icon", loc[9]),
                    new XElement("bar", new XElement("r", Convert(loc[10], imperial, mb => mb * 0.02953, "0.00")), new XElement("d", loc[11])),
                    new XElement("wind", new XElement("s", speed(loc[12])), new XElement("gust", speed(loc[13])), new XElement("t", loc[14])),
                    new XElement("hmid", loc[15]),
                    new XElement("vis", Convert(loc[16], imperial, km => km * 0.621371, "0.0")),
                    new XElement("uv", new XElement("i", loc[17]), new XElement("t", loc[18])),
                    new XElement("dewp", temperature(loc[19])),
                    new XElement("moon", new XElement("icon", loc[20]), new XElement("t", loc[21]))),
                new XElement("dayf", days.Select((day, i) =>
                    new XElement("day",
                        new XAttribute("d", i),
                        new XAttribute("t", now.AddDays(i).DayOfWeek),
                        new XAttribute("dt", now.AddDays(i).ToString("MMM d", CultureInfo.InvariantCulture)),
                        new XElement("hi", temperature(day[1])),
                        new XElement("low", temperature(day[2])),
                        new XElement("sunr", loc[4]),
                        new XElement("suns", loc[5]),
                        new[] { "d", "n" }.Select((p, part) =>
                            new XElement("part",
                                new XAttribute("p", p),
                                new XElement("icon", day[3 + part * 7]),
                                new XElement("t", day[4 + part * 7]),
                                new XElement("wind", new XElement("s", speed(day[5 + part * 7])),
                                                     new XElement("gust", speed(day[6 + part * 7])),
                                                     new XElement("t", day[7 + part * 7])),
                                new XElement("ppcp", day[8 + part * 7]),
                                new XElement("hmid", day[9 + part * 7])))))));
        }

        // Readings that are not numbers, such as "N/A", stay as they are.
        static string Convert(string value, bool imperial, Func<double, double> toImperial, string format)
        {
            double number;
            if (imperial && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return toImperial(number).ToString(format, CultureInfo.InvariantCulture);
            }
            return value;
        }
    }
}
