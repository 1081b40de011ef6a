using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace RotatorFWUpdate
{
    /// <summary>
    /// Asks the web server for the latest released firmware. The version list at the VersionInfoURL
    /// setting holds one element an entry:
    /// &lt;firmware product="..." version="n.n.n" url="http://.../Name Vn.n.n.hex" /&gt;
    /// </summary>
    public class NewVersionChecker
    {
        /// <summary>
        /// Returns true with the product's latest version and the URL of its hex file; on any
        /// failure returns false with the reason in hexPath.
        /// </summary>
        public bool GetLatestVersionInfo(string product, out Version latestVersion, out string hexPath)
        {
            latestVersion = null;
            try
            {
                string list;
                using (WebClient client = new WebClient())
                    list = client.DownloadString(Properties.Settings.Default.VersionInfoURL);

                XElement entry = XDocument.Parse(list).Descendants("firmware")
                    .FirstOrDefault(f => (string)f.Attribute("product") == product);
                if (entry == null)
                {
                    hexPath = "The web server lists no firmware for " + product + ".";
                    return false;
                }

                latestVersion = new Version((string)entry.Attribute("version"));
                hexPath = (string)entry.Attribute("url");
                return true;
            }
            catch (Exception ex)
            {
                hexPath = "The latest firmware version could not be read: " + ex.Message;
                return false;
            }
        }
    }
}
