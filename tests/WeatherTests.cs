/*
 * Tests the Weather device only through host text commands and the lines the host prints. Each
 * test sets up the device with Plugins.Set and host commands, then waits for expected lines after
 * a saved output position. WaitFor returns the index of the line it matched, and that index often
 * starts the next wait, so the expected lines must appear in that order. Some tests set
 * WebRequest.DefaultWebProxy to Plugins.Unreachable to make fetches fail, and put back
 * Plugins.Service in finally. The tests share device state (Unit, Location Name, Interval and
 * whether the device is enabled), so each one sets what it relies on first.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace Tests
{
    public class WeatherTests
    {
        [Fact]
        public void WeatherRegistersItsProperties()
        {
            string[] properties = Plugins.Run("props Weather").Where(l => l.StartsWith("  ")).ToArray();
            // 4 + 19 + 5 * 20 = 123 indented property lines, and the last one belongs to forecast
            // 4.
            Assert.Equal(4 + 19 + 5 * 20, properties.Length);
            Assert.StartsWith("  Location Name = ", properties[0]);
            Assert.StartsWith("  Image Location = ", properties[1]);
            // The third property lists its choices, Metric and Imperial, in parentheses.
            Assert.EndsWith(" (Metric, Imperial)", properties[2]);
            Assert.StartsWith("  Interval = ", properties[3]);
            Assert.StartsWith("  Current Temperature = ", properties[6]);
            Assert.StartsWith("  Forcast 4 Night Humidity = ", properties.Last());
        }

        [Fact]
        public void PollsThreeSecondsAfterEnableThenEveryIntervalUntilDisabled()
        {
            // Disabling first makes the enable below start polling afresh, so the timing is
            // measured from it.
            Plugins.Host.Command("disable Weather");
            // The exact name of a match, so that the location is not searched again.
            Plugins.Set("Weather", "Location Name", "London, United Kingdom", 2);
            // An interval of 1 makes the second failed poll arrive soon after the first.
            Plugins.Set("Weather", "Interval", "1");
            WebRequest.DefaultWebProxy = Plugins.Unreachable;
            try
            {
                int from = Plugins.Printed;
                Stopwatch watch = Stopwatch.StartNew();
                Plugins.Host.Command("enable Weather");
                int first = Plugins.WaitFor("Unable to connect to Weather.com", from);
                // The first failure comes between 2.5 s and 5 s after enabling, allowing for some
                // delay around the three-second start.
                Assert.InRange(watch.ElapsedMilliseconds, 2500, 5000);
                int second = Plugins.WaitFor("Unable to connect to Weather.com", first + 1);
                // Since(first + 1).Take(second - first) covers the lines from just after the first
                // failure up to the second, and exactly one feed error must fall there.
                Assert.Single(Plugins.Since(first + 1).Take(second - first), l => l.Contains("Error with feed"));
                Plugins.Host.Command("disable Weather");
                // The 300 ms wait lets a poll already under way print its output. The 1.5 s that
                // follows is longer than the 1 s interval, so an empty result shows that polling
                // stopped.
                Thread.Sleep(300);
                int stopped = Plugins.Printed;
                Thread.Sleep(1500);
                Assert.DoesNotContain(Plugins.Since(stopped), l => l.Contains("Unable to connect"));
            }
            finally
            {
                WebRequest.DefaultWebProxy = Plugins.Service;
                // Puts back the default interval of 300 for the other tests.
                Plugins.Set("Weather", "Interval", "300");
            }
        }

        [Fact]
        public void IntervalThatIsNotPositiveIsResetTo300WithATrace()
        {
            Plugins.Host.Command("disable Weather");
            // 0 is not positive, so enabling should print the reset trace and then "Interval =
            // 300". Five minutes is 300 seconds.
            Plugins.Set("Weather", "Interval", "0");
            int from = Plugins.Printed;
            Plugins.Host.Command("enable Weather");
            int trace = Plugins.WaitFor("Interval setting is in wrong format.  Has been reset to 5 mins.", from);
            Plugins.WaitFor("Weather: Interval = 300", trace);
        }

        [Fact]
        public void FetchPublishesTheMatchedLocationWithUnitsAndIcons()
        {
            const string ImageLocation = "  Image Location = ";
            // The Image Location value, which forms the prefix of every published icon path.
            string icons = Plugins.Run("props Weather").Single(l => l.StartsWith(ImageLocation)).Substring(ImageLocation.Length);
            Plugins.Set("Weather", "Unit", "Metric", 2);
            // Changing the name from "london" to "york" should publish the matched name "New York,
            // NY", not the text typed.
            int from = Plugins.Set("Weather", "Location Name", "london", 2);
            Plugins.Host.Command("set Weather|Location Name|york");
            Plugins.WaitFor("Weather: Location Name = New York, NY", from);
            Plugins.WaitFor("Weather: Current Temperature = -2°C", from);
            // With Metric selected, readings use °C and km, and a missing wind gust shows as
            // "N/A".
            Plugins.WaitFor("Weather: Current Visibility = 16.1 km", from);
            Plugins.WaitFor("Weather: Current Wind Gust = N/A", from);
            Plugins.WaitFor("Weather: Forcast 0 Night Humidity = ", from);
            Plugins.WaitFor("Weather: Current Weather Icon = " + icons + "34.png", from);
            Plugins.WaitFor("Weather: Forcast 2 Day Icon = " + icons + "05.png", from);
        }

        [Fact]
        public void UnitChangeFetchesAtOnceWithTheRequestedUnit()
        {
            Plugins.Set("Weather", "Unit", "Metric", 2);
            int from = Plugins.Set("Weather", "Location Name", "London, United Kingdom", 2);
            Plugins.Host.Command("set Weather|Unit|Imperial");
            // The temperature line must come before the Unit confirmation, which shows that the
            // fetch runs as part of the unit change.
            int reading = Plugins.WaitFor("Weather: Current Temperature = 46°F", from);
            Plugins.WaitFor("Weather: Unit = Imperial", reading);
        }

        [Fact]
        public void UnreachableServiceIsTracedAndTheReadingsStay()
        {
            Plugins.Set("Weather", "Unit", "Metric", 2);
            WebRequest.DefaultWebProxy = Plugins.Unreachable;
            try
            {
                int from = Plugins.Printed;
                Plugins.Host.Command("set Weather|Unit|Imperial");
                int trace = Plugins.WaitFor("Unable to connect to Weather.com", from);
                int answered = Plugins.WaitFor("Weather: Unit = Imperial", trace);
                // No line containing a degree sign appears between the change and the Unit answer,
                // so the earlier readings stay as they were.
                Assert.DoesNotContain(Plugins.Since(from).Take(answered - from), l => l.Contains("°"));
            }
            finally
            {
                WebRequest.DefaultWebProxy = Plugins.Service;
            }
        }
    }
}
