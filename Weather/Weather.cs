/*
 * Publishes weather from the weather.com XML service as properties of a device: current conditions
 * plus five forecast days. Enabling starts a System.Timers.Timer whose first tick comes after
 * three seconds. Each tick rereads the Interval property, reschedules the timer and calls
 * UpdateWeather, which change requests for location or unit also call. UpdateWeather runs a search
 * to turn the location name into an id only when the name differs from the cached one, then
 * fetches the forecast XML and passes it to ParseXML. ParseXML reads each value by XPath through
 * GetValue, adds units and icon paths, and writes through UpdateProperty, which skips values that
 * have not changed.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using HBDotNet;
using System.Timers;
using System.Net;
using System.Xml;
using System.IO;
using System.Xml.XPath;
using System.Runtime.CompilerServices;

namespace Weather
{
    /// <summary>
    /// The device's state lives in the shared timer, the cached location fields and the property
    /// collection. All fetched values travel as strings from the XML into properties, with no
    /// numeric parsing.
    /// </summary>
    [HBDevice("Weather")]
    public class Weather : HBDeviceBase
    {
        /// <summary>
        /// One timer serves enable, disable, shutdown and the periodic fetch, so its Interval is
        /// rewritten on every tick from the Interval property.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Holds the last Interval property value parsed as seconds, or 0 when parsing failed.
        /// </summary>
        private int Interval;
        /// <summary>
        /// Holds the location name returned by the last successful search, compared against the
        /// Location Name property to decide whether a new search is needed.
        /// </summary>
        private string LocationName = "";
        /// <summary>
        /// Holds the id from the last successful search. It stays empty until a search succeeds and
        /// goes straight into the forecast URL.
        /// </summary>
        private string LocationId = "";
        /// <summary>
        /// Sent as the par query parameter of every forecast request.
        /// </summary>
        private string PartnerID = "YOUR_PARTNER_ID";
        /// <summary>
        /// Sent as the key query parameter of every forecast request.
        /// </summary>
        private string LicenseKey = "YOUR_LICENSE_KEY";

        /// <summary>
        /// When initialised as enabled, the timer is started first and OnEnable's result is what
        /// the base receives. The method returns true whatever that result is.
        /// </summary>
        public override bool OnInit(bool enabled)
        {
            if (enabled)
            {
                enabled = OnEnable();
            }
            base.OnInit(enabled);
            return true;
        }
        public override void OnShutdown()
        {
            // Stops further ticks before the base shuts down, so no new fetch begins from the
            // timer during teardown.
            timer.Enabled = false;
            base.OnShutdown();
        }
        public override bool OnEnable()
        {
            // The first fetch comes three seconds after enabling; timer_Elapsed then replaces this
            // delay with the configured interval.
            timer.Interval = 3000;
            // Removing before adding keeps exactly one subscription, so enabling again does not
            // make each tick fetch twice.
            timer.Elapsed -= new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Enabled = true;
            return true;
            
        }
        public override bool OnDisable()
        {
            timer.Enabled = false;
            return base.OnDisable();
        }
        public override void OnAboutBox()
        {
            MessageBox.Show("This plugin returns weather information from weather.com website.");
        }
        protected override bool OnPropertyChangeRequest(HBProperty hbProperty, string newValue)
        {
            // A location or unit change triggers a fetch immediately instead of waiting for the
            // next tick. HBDeviceBase.Run stores the requested value only after this handler
            // returns, so it is set here first for the fetch to use.
            if (hbProperty.Name == "Location Name" || hbProperty.Name == "Unit")
            {
                // The resolved name written by UpdateWeather can differ from newValue, which is
                // what the base then receives.
                hbProperty.CurrentValue = newValue;
                UpdateWeather();
            }
            return base.OnPropertyChangeRequest(hbProperty, newValue);
        }
        public override bool OnRegisterProperties()
        {
            // Every name registered here must match the strings used by GetProperty, SetProperty
            // and UpdateProperty exactly, because properties are looked up by name.
            Properties.Add(new HBProperty("Location Name","Location Name", false, "London, United Kingdom", eIOType.ReadWrite, true, true, true, false, ePropertyType.TextBox, "Enter location (i.e. London, United Kingdom)"));
            Properties.Add(new HBProperty("Image Location", "Image Location", false, @"C:\Program Files\HouseBot\Config\Themes\weather\icons\93x93", eIOType.ReadWrite, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Unit", "Unit", false, "Metric", eIOType.ReadWrite, true, true, true, false, ePropertyType.TextBox, "Enter Metric or Standard."));
			
            // UpdateWeather compares Unit only with "Metric"; any other value, including
            // "Imperial", selects the standard unit code.
            HBModule.CreateDevicePropertyValue("Unit", "Metric");
            HBModule.CreateDevicePropertyValue("Unit", "Imperial");
			
            // Interval is in seconds; 300 gives a five-minute poll, and timer_Elapsed restores 300
            // when the value is not a positive integer.
            Properties.Add(new HBProperty("Interval", "Interval", false, "300", eIOType.ReadWrite, true, true, true, false, ePropertyType.Number, ""));
            Properties.Add(new HBProperty("Observation Station Name", "Observation Station Name", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Time and Date of Observation", "Current Time and Date of Observation", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Temperature", "Current Temperature", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Feels Like Temperature", "Current Feels Like Temperature", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Weather Summary", "Current Weather Summary", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Weather Icon", "Current Weather Icon", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Barometric Pressure", "Current Barometric Pressure", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Barometric Trend", "Current Barometric Trend", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Wind Speed", "Current Wind Speed", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Wind Gust", "Current Wind Gust", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Wind Direction", "Current Wind Direction", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Relative Humidity", "Current Relative Humidity", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Visibility", "Current Visibility", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current UV Index", "Current UV Index", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Dew point", "Current Dew point", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Sunrise", "Current Sunrise", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Sunset", "Current Sunset", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Moon Phase", "Current Moon Phase", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            Properties.Add(new HBProperty("Current Moon Icon", "Current Moon Icon", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            // Registers 20 properties for each of days 0 to 4, 100 forecast properties in all,
            // matching the loop in ParseXML that fills them.
            for (int i = 0; i < 5; i++)
            {
                Properties.Add(new HBProperty("Forcast " + i + " Day of Week", "Forcast " + i + " Day of Week", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Date", "Forcast " + i + " Date", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " High Temperature", "Forcast " + i + " High Temperature", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Low Temperature", "Forcast " + i + " Low Temperature", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Sunrise", "Forcast " + i + " Sunrise", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Sunset", "Forcast " + i + " Sunset", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Day Icon", "Forcast " + i + " Day Icon", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Day Summary", "Forcast " + i + " Day Summary", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Day Wind Speed", "Forcast " + i + " Day Wind Speed", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Day Wind Gust", "Forcast " + i + " Day Wind Gust", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Day Wind Direction", "Forcast " + i + " Day Wind Direction", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Day Chance of Rain", "Forcast " + i + " Day Chance of Rain", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Day Humidity", "Forcast " + i + " Day Humidity", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Night Icon", "Forcast " + i + " Night Icon", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Night Summary", "Forcast " + i + " Night Summary", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Night Wind Speed", "Forcast " + i + " Night Wind Speed", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Night Wind Gust", "Forcast " + i + " Night Wind Gust", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Night Wind Direction", "Forcast " + i + " Night Wind Direction", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Night Chance of Rain", "Forcast " + i + " Night Chance of Rain", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
                Properties.Add(new HBProperty("Forcast " + i + " Night Humidity", "Forcast " + i + " Night Humidity", false, "", eIOType.ReadOnly, true, true, true, false, ePropertyType.TextBox, ""));
            }
            return base.OnRegisterProperties();
        }
        public void SetProperty(string propertyName, string propertyValue)
        {
            // Writes the text as given, replacing the stored value even when it is unchanged.
            // UpdateProperty is the path that skips equal values.
            Properties.GetPropertyByName(propertyName).CurrentValue = propertyValue;
        }
        public void SetProperty(string propertyName, double propertyValue)
        {
            // Uses default double formatting, so 300 becomes "300".
            Properties.GetPropertyByName(propertyName).CurrentValue = propertyValue.ToString();
        }
        public void SetProperty(string propertyName, double propertyValue, int decimalPrecision)
        {
            // Fixed-point formatting with the given number of decimals, for example 3.14159 with
            // precision 2 gives "3.14".
            Properties.GetPropertyByName(propertyName).CurrentValue = propertyValue.ToString("F" + decimalPrecision.ToString());
        }
        public string GetProperty(string propertyName)
        {
            return Properties.GetPropertyByName(propertyName).CurrentValue;
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A non-numeric value such as "abc" fails to parse and is treated as 0, falling into
            // the reset branch below.
            if (!Int32.TryParse(GetProperty("Interval"), out Interval))
            {
                Interval = 0;
            }
            // Zero or negative intervals are rejected. For example, "abc" or "0" sets the timer to
            // 300000 ms and writes "300" back to the property.
            if (Interval < 1)
            {
                HBModule.TraceDeviceMessage(_deviceHandle, TRC_TYPE.TT_INFO, "Interval setting is in wrong format.  Has been reset to 5 mins.");
                timer.Interval = 5 * 60000;
                SetProperty("Interval", 300);
            }
            else
            {
                // Seconds become milliseconds, for example 60 becomes 60000. The new interval
                // governs the following tick, and this tick still fetches below.
                timer.Interval = Interval * 1000;
            }
            UpdateWeather();
        }
        // One fetch at a time: timer ticks and change requests come on different threads.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void UpdateWeather()
        {
            // One XmlDocument is reused: LoadXml replaces the search result with the forecast
            // document.
            XmlDocument xDoc = new XmlDocument();
            string strLoc;
            // A search runs only when the property differs from the last resolved name, so an
            // unchanged location skips the extra request.
            if (!LocationName.Equals(GetProperty("Location Name")))
            {
                // The name is percent-escaped for the query, so "London, United Kingdom" is sent
                // as London%2C%20United%20Kingdom.
                xDoc.LoadXml(GetRssFeed(@"http://xoap.weather.com/search/search?where=" + Uri.EscapeDataString(GetProperty("Location Name"))));
                strLoc = GetValue(xDoc, "/search/loc");
                // When the search returns no loc element, or GetRssFeed supplied its error
                // document, strLoc is empty. The cached name and id then keep their previous
                // values, and the forecast request reuses the earlier id.
                if (!strLoc.Trim().Equals(string.Empty))
                {
                    // Writing the resolved name back makes the property equal LocationName, so the
                    // next call skips the search.
                    UpdateProperty("Location Name", strLoc);
                    LocationName = strLoc;
                    LocationId = GetValue(xDoc, "/search/loc/@id");
                }
            }
            // "m" is chosen only for exactly "Metric"; everything else falls back to "s".
            string strUnit = "s";
            if (GetProperty("Unit").Equals("Metric"))
            {
                strUnit = "m";
            }
            xDoc.LoadXml(GetRssFeed(@"http://xoap.weather.com/weather/local/" + LocationId + @"?cc=*&dayf=5&link=xoap&prod=xoap&par=" + PartnerID + @"&key=" + LicenseKey + @"&unit=" + strUnit));
            // GetValue yields "OK" when no /error/err node exists, so only a document holding an
            // error skips parsing and traces the error text instead.
            if (GetValue(xDoc, "/error/err", "OK").Equals("OK"))
            {
                ParseXML(xDoc);
            }
            else
            {
                HBModule.TraceDeviceMessage(_deviceHandle, TRC_TYPE.TT_INFO, GetValue(xDoc, "/error/err"));
            }
        }
        private void ParseXML(XmlDocument xDoc)
        {
            try
            {
                // Unit suffixes come from the response head, so they follow whichever unit code
                // was requested.
                string strUnitTemp;
                string strUnitDist;
                string strUnitSpeed;
                string strUnitPress;
                string strImage = GetProperty("Image Location");
                // Normalises the image folder to end with a backslash and stores it back, so later
                // fetches find it already terminated and file names can be appended directly.
                if (!(strImage.EndsWith(@"\")))
                {
                    strImage = strImage + @"\";
                    SetProperty("Image Location", strImage);
                }

                // Temperatures get a degree sign before the unit letter; distance, speed and
                // pressure get a leading space, for example "12" with "C" becomes "12°C".
                strUnitTemp = @"°" + GetValue(xDoc, "/weather/head/ut");
                strUnitDist = @" " + GetValue(xDoc, "/weather/head/ud");
                strUnitSpeed = @" " + GetValue(xDoc, "/weather/head/us");
                strUnitPress = @" " + GetValue(xDoc, "/weather/head/up");
                UpdateProperty("Observation Station Name", GetValue(xDoc, "/weather/cc/obst"));
                UpdateProperty("Current Time and Date of Observation", GetValue(xDoc, "/weather/cc/lsup"));
                UpdateProperty("Current Temperature", AddUnit(GetValue(xDoc, "/weather/cc/tmp"), strUnitTemp));
                UpdateProperty("Current Feels Like Temperature", AddUnit(GetValue(xDoc, "/weather/cc/flik"), strUnitTemp));
                UpdateProperty("Current Weather Summary", GetValue(xDoc, "/weather/cc/t"));
                UpdateProperty("Current Weather Icon", strImage + FormatImage(GetValue(xDoc, "/weather/cc/icon")));
                UpdateProperty("Current Barometric Pressure", AddUnit(GetValue(xDoc, "/weather/cc/bar/r"), strUnitPress));
                UpdateProperty("Current Barometric Trend", GetValue(xDoc, "/weather/cc/bar/d"));
                UpdateProperty("Current Wind Speed", AddUnit(GetValue(xDoc, "/weather/cc/wind/s"), strUnitSpeed));
                UpdateProperty("Current Wind Gust", AddUnit(GetValue(xDoc, "/weather/cc/wind/gust"), strUnitSpeed));
                UpdateProperty("Current Wind Direction", GetValue(xDoc, "/weather/cc/wind/t"));
                UpdateProperty("Current Relative Humidity", AddUnit(GetValue(xDoc, "/weather/cc/hmid"), " %"));
                // Visibility appends the distance unit directly rather than through AddUnit, so
                // the suffix is added even when the reading is empty or "N/A".
                UpdateProperty("Current Visibility", GetValue(xDoc, "/weather/cc/vis") + strUnitDist);
                // Index and text are joined with a space, and "N/A" is removed from the text, so
                // an index of "0" with text "N/A" becomes "0 ".
                UpdateProperty("Current UV Index", GetValue(xDoc, "/weather/cc/uv/i") + " " + GetValue(xDoc, "/weather/cc/uv/t").Replace("N/A",String.Empty));
                UpdateProperty("Current Dew point", AddUnit(GetValue(xDoc, "/weather/cc/dewp"), strUnitTemp));
                UpdateProperty("Current Sunrise", GetValue(xDoc, "/weather/loc/sunr"));
                UpdateProperty("Current Sunset", GetValue(xDoc, "/weather/loc/suns"));
                UpdateProperty("Current Moon Phase", GetValue(xDoc, "/weather/cc/moon/t"));
                UpdateProperty("Current Moon Icon", strImage + FormatImage(GetValue(xDoc, "/weather/cc/moon/icon")));
                for (int i = 0; i < 5; i++)
                {
                    // day[@d='0'] selects the forecast day whose d attribute equals the loop
                    // index. A missing day makes every lookup return an empty string rather than
                    // fail.
                    UpdateProperty("Forcast " + i + " Day of Week", GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/@t"));
                    UpdateProperty("Forcast " + i + " Date", GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/@dt"));
                    UpdateProperty("Forcast " + i + " High Temperature", AddUnit(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/hi"), strUnitTemp));
                    UpdateProperty("Forcast " + i + " Low Temperature", AddUnit(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/low"), strUnitTemp));
                    UpdateProperty("Forcast " + i + " Sunrise", GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/sunr"));
                    UpdateProperty("Forcast " + i + " Sunset", GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/suns"));
                    // part[@p='d'] reads the daytime half of the day, and the night lines below
                    // use part[@p='n'].
                    UpdateProperty("Forcast " + i + " Day Icon", strImage + FormatImage(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='d']/icon")));
                    UpdateProperty("Forcast " + i + " Day Summary", GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='d']/t"));
                    UpdateProperty("Forcast " + i + " Day Wind Speed", AddUnit(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='d']/wind/s"), strUnitSpeed));
                    UpdateProperty("Forcast " + i + " Day Wind Gust", AddUnit(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='d']/wind/gust"), strUnitSpeed));
                    UpdateProperty("Forcast " + i + " Day Wind Direction", GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='d']/wind/t"));
                    UpdateProperty("Forcast " + i + " Day Chance of Rain", AddUnit(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='d']/ppcp"), " %"));
                    UpdateProperty("Forcast " + i + " Day Humidity", AddUnit(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='d']/hmid"), " %"));
                    UpdateProperty("Forcast " + i + " Night Icon", strImage + FormatImage(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='n']/icon")));
                    UpdateProperty("Forcast " + i + " Night Summary", GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='n']/t"));
                    UpdateProperty("Forcast " + i + " Night Wind Speed", AddUnit(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='n']/wind/s"), strUnitSpeed));
                    UpdateProperty("Forcast " + i + " Night Wind Gust", AddUnit(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='n']/wind/gust"), strUnitSpeed));
                    UpdateProperty("Forcast " + i + " Night Wind Direction", GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='n']/wind/t"));
                    UpdateProperty("Forcast " + i + " Night Chance of Rain", AddUnit(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='n']/ppcp"), " %"));
                    UpdateProperty("Forcast " + i + " Night Humidity", AddUnit(GetValue(xDoc, @"/weather/dayf/day[@d='" + i + "']/part[@p='n']/hmid"), " %"));
                }
            }
            catch (Exception er)
            {
                HBModule.TraceDeviceMessage(_deviceHandle, TRC_TYPE.TT_INFO, "Error parsing XML: " + er.Message);
            }
        }
        /// <summary>
        /// Leaves empty and "N/A" values (any case, surrounding spaces ignored) without a unit, so
        /// placeholders are not shown as "N/A °C". Otherwise the unit is appended as given.
        /// </summary>
        private string AddUnit(string value, string unit)
        {
            if (value.Trim().Equals(string.Empty) || value.ToLower().Trim().Equals("n/a"))
            {
                return value;
            }
            else
            {
                return value + unit;
            }
        }
        /// <summary>
        /// Pads single-character icon codes to two digits, so "5" gives "05.png" while "32" gives
        /// "32.png". An empty code gives ".png".
        /// </summary>
        private string FormatImage(string value)
        {
            if (value.Length.Equals(1))
            {
                return "0" + value + ".png";
            }
            else
            {
                return value + ".png";
            }
        }
        /// <summary>
        /// Returns the response body decoded as UTF-8 whatever encoding the server declares. On any
        /// exception it returns a small error document instead, so callers always get XML that
        /// LoadXml can parse.
        /// </summary>
        private string GetRssFeed(string url)
        {
            try
            {
                WebRequest wRequest = WebRequest.Create(url);
                using (HttpWebResponse response = (HttpWebResponse)wRequest.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader responseReader = new StreamReader(stream, Encoding.GetEncoding("utf-8")))
                    {
                        return (responseReader.ReadToEnd());
                    }
                }
            }
            catch (Exception er)
            {
                HBModule.TraceDeviceMessage(_deviceHandle, TRC_TYPE.TT_INFO, "Error with feed: " + er.Message);
                // This document has the /error/err shape that UpdateWeather checks, so a failed
                // connection is traced as an error instead of being parsed as weather.
                return ("<?xml version=\"1.0\" encoding=\"ISO-8859-1\" ?> <error><err type=\"xxx\">Unable to connect to Weather.com</err></error>");
            }
        }

        private string GetValue(XmlDocument xDoc, string xpath)
        {
            // Missing nodes yield an empty string, which AddUnit and UpdateProperty handle without
            // further checks.
            return GetValue(xDoc, xpath, String.Empty);
        }
        private string GetValue(XmlDocument xDoc, string xpath, string returnValue)
        {
            try
            {
                // SelectSingleNode returns null when nothing matches, and reading InnerText then
                // throws. The catch turns that into the fallback value, as it does for an invalid
                // XPath.
                return xDoc.SelectSingleNode(xpath).InnerText;
            }
            catch
            {
                return returnValue;
            }
        }
        private void UpdateProperty(string propertyName, string value)
        {
            // Writes only when the text differs, so each fetch replaces just the values that
            // changed.
            if (!GetProperty(propertyName).Equals(value))
            {
                SetProperty(propertyName, value);
            }
        }
        private string ReturnErrorDescription(string value)
        {
            switch (value)
            {
                case "1":
                    return ("No Location Provided");
                case "2":
                    return ("Invalid Location");
                case "100":
                    return ("Invalid Partner Id");
                case "101":
                    return ("Invalid Product Code");
                case "102":
                    return ("Invalid License Key");
                default:
                    return ("An Unknown Error has occurred");
            }
        }
    }
}
