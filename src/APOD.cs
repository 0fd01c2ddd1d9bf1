using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Web;
using System.Net;
using System.IO;

namespace APODWallpaper
{
    /// <summary>
    /// Wrapper around the NASA Astronomy Picture of the Day server
    /// http://apod.nasa.gov/apod/
    /// </summary>
    public sealed class APOD
    {
        // The full url of the Astronomy picture of the day host
        public const string apodBaseUrl = "http://apod.nasa.gov/apod/";

        // The Google Analytics tracking host used in URL construction
        public const string apodTrackHost = "sites.google.com";

        // The apod wallpaper program identification url used in URL construction
        public const string apodTrackUrl = "/site/apodwallpaper/track-2";

        // The Google Analytics HTTP referer header value
        public const string apodTrackReferer = "http://sites.google.com/site/apodwallpaper/program";


        // gif bits required to set using the javascript and the images
        // Version of Google Analytics javascript format
        private const string GaVersion = "4.8.6";
        private const string GaAccount = "UA-XXXXXXXX-X";
        private const string GaPrefixUrl = "http://www.google-analytics.com/__utm.gif?";

        // The full url of the Astronomy picture of the day web site
        public const string apodUrl = "http://apod.nasa.gov/apod/astropix.html";

        // property used to identify the visitor in the tracking URL
        public String VisitorId
        {
            get { return visitorId; }
            // No check is made here; whatever is set goes straight into the tracking URL.
            set { visitorId = value; }
        }

        // property used to get the last APOD image URL
        public String LastAPODImageUrl
        {
            get { return lastApodImageUrl; }
        }

        // property used to get the last update field
        public DateTime LastUpdate
        {
            get { return lastUpdated; }
        }

        // property used to get the last explanation field
        public String LastExplanation
        {
            get { return lastExplanation; }
        }

        // The String url last used to get the last APOD image URL
        private string lastApodImageUrl = "";

        // The DateTime last used to get the last APOD image URL
        private DateTime lastUpdated = DateTime.MinValue;

        // The text explanation accompanying the last APOD image URL
        private string lastExplanation = "";

        // tracking variable Google Analytics Documentation - Campaign Tracking
        // required, set to a generated cookie, or "unknown"
        private string visitorId = "unknown";

        /// <summary>
        /// Reach out to the NASA APOD server to see if a new image is available.
        /// </summary>
        /// <returns>true if the image is newer, false otherwise</returns>
        public bool updateImage(bool useHiResImages)
        {
            bool newImage = false;
            Trace.WriteLine("UpdateImage from APOD " + apodUrl);
            // get the html from NASA
            string latestHtml = getLatestHtml();

            // extract the image from the latest HTML (hires or lores)
            string latestApodImageUrl = extractImageUrlFromAPOD(latestHtml, useHiResImages);

            // if the image that we extracted is not empty, and 
            // the image is different than our last known image,
            // update our lastApodImageUrl to the latest and set our last updated date
            if (latestApodImageUrl != null &&
                !latestApodImageUrl.Equals(lastApodImageUrl))
            {
                Trace.WriteLine("New APOD image url " + latestApodImageUrl);
                lastApodImageUrl = latestApodImageUrl;
                // This is the local time the change was noticed, not when the picture was
                // published.
                lastUpdated = DateTime.Now;
                // The explanation is refreshed only when the image URL changes, so it always
                // belongs to LastAPODImageUrl.
                lastExplanation = extractExplanationFromApod(latestHtml);
                newImage = true;
            }
            else
            {
                // Reached for both an unchanged URL and a null one; with null the message ends in
                // an empty name.
                Trace.WriteLine("No change to APOD image url " + latestApodImageUrl);
            }
            return newImage;
        }

        /// <summary>
        /// This method attempts to extract the image from the NASA server.  The strategy
        /// is to look for a high resolution image (in the /image/ folder) first.  If the 
        /// image is not found in the image url, we look for the low resolution
        /// image source.
        /// </summary>
        /// <param name="html">The html from the NASA APOD server</param>
        /// <param name="useHiResImages">If true, use the high resolution image
        /// from the image path, otherwise use the explicit low resolution image</param>
        /// <returns></returns>
        private string extractImageUrlFromAPOD(string html, bool useHiResImages)
        {
            string latestApodImageUrl = null;

            // search for the APOD in the body of the HTML and extract 
            // the image STRING if available
            string lowResLocationSearchString = "<IMG\\s*SRC=\"(\\S*)\"";

            // Since we want to use the hi-resolution image if one is available
            // the "hi-res" search will set latestApodImageUrl if one is found in the
            // image folder
            string hiResLocationSearchString = "<a\\s*href=\"image/(\\S*)\">\\s*<IMG\\s*SRC=\"\\S*\"";

            // first, try and get the high-res image
            Regex regHiResSearch;
            // When hi-res is off, the anchor search is skipped entirely and only the bare IMG src
            // is looked for.
            if (useHiResImages)
            {
                regHiResSearch = new Regex(hiResLocationSearchString,
                                                RegexOptions.IgnoreCase |
                                                RegexOptions.Singleline);

                Match matchHiRes = regHiResSearch.Match(html);
                // The pattern has one capture group, so a successful match has two groups; this
                // check only guards against a match without the path.
                if (matchHiRes.Success && matchHiRes.Groups.Count > 1)
                {
                    // The capture is the path after "image/", e.g. "1601/x.jpg" gives apodBaseUrl
                    // + "image/1601/x.jpg". Only the first matching anchor in the page is used.
                    latestApodImageUrl = apodBaseUrl + "image/" + matchHiRes.Groups[1].Value;
                }

            }

            // If we didn't get one of the hi-res image, find at the low res location.
            // Note, do this when useHiResImages is set as well, in case the 
            // image is a recent one and is not posted in both the image and the root location
            if (latestApodImageUrl == null)
            {
                // This runs both when hi-res is off and when hi-res is on but no anchor-wrapped
                // image was found.
                Regex regLowResSearch = new Regex(lowResLocationSearchString,
                                            RegexOptions.IgnoreCase |
                                            RegexOptions.Singleline);

                Match matchLowRes = regLowResSearch.Match(html);
                if (matchLowRes.Success && matchLowRes.Groups.Count > 1)
                {
                    // The src is treated as relative to apodBaseUrl and is appended to it as
                    // found.
                    latestApodImageUrl = apodBaseUrl + matchLowRes.Groups[1].Value;
                }
            }
            return latestApodImageUrl;
        }


        /// <summary>
        /// This navigates the html to extract the explanation off of the APOD page
        /// </summary>
        /// <param name="html"></param>
        /// <returns></returns>
        private string extractExplanationFromApod(string html)
        {
            string explanation = "Not Available";

            // search for the explanation
            string explanationSearchString = "<b> Explanation: </b>(.*)<p> <center>";
            // With Singleline and a greedy (.*), the capture runs to the last "<p> <center>" in
            // the page, across line breaks. The single spaces in the pattern must match the page
            // exactly.
            Regex regExplanationSearch = new Regex(explanationSearchString,
                                        RegexOptions.IgnoreCase |
                                        RegexOptions.Singleline);

            Match matchExplanation = regExplanationSearch.Match(html);
            if (matchExplanation.Success && matchExplanation.Groups.Count > 1)
            {
                explanation = matchExplanation.Groups[1].Value;
            }

            // search for the title
            string title = "";
            // Greedy as well: if several "<b> ... </b> <br> <b> Credit" blocks exist, the title
            // spans up to the last one.
            string titleSearchString = "<center>\\s+<b> (.*) </b> <br>\\s+<b> Credit";
            Regex regTitleSearch = new Regex(titleSearchString,
                                        RegexOptions.IgnoreCase |
                                        RegexOptions.Singleline);

            Match matchTitle = regTitleSearch.Match(html);
            if (matchTitle.Success && matchTitle.Groups.Count > 1)
            {
                title = matchTitle.Groups[1].Value;
            }

            StringBuilder sb = new StringBuilder();
            // The result is an HTML fragment: an h3 heading, empty when no title was found,
            // followed by the explanation as raw page HTML, or "Not Available" when it was not
            // found.
            sb.Append("<h3>").Append(title).AppendLine("</h3>");
            sb.Append(explanation);

            return sb.ToString();
        }


        /// <summary>
        /// Get the latest HTML from the NASA site
        /// </summary>
        /// <returns>The text of HTML from NASA's site</returns>
        private string getLatestHtml()
        {
            string latestHtml = null;


            try
            {

                // Get the NASA url
                WebRequest request = WebRequest.Create(apodUrl);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Use a reader to pull out the HTML
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    latestHtml = reader.ReadToEnd();
                }
            }
            catch (Exception exp)
            {

                Trace.WriteLine("Exception when trying to get html from " + apodUrl + " " + exp);
                // Callers of updateImage receive this exception; nothing is cached on failure.
                throw exp;
            }

            return latestHtml;
        }


        /// <summary>
        ///  Use Google Analytics Beacons for tracking.
        /// </summary>
        /// <returns>The text of tracking HTML from the Google Analytics server</returns>
        public string trackUpdate()
        {
            string trackingHtml = null;

            String url = GaPageViewTrackingUrl();
            try
            {
                WebRequest request = WebRequest.Create(url);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    trackingHtml = reader.ReadToEnd();
                }
            }
            catch (Exception exp)
            {
                // Tracking failures are only traced; the caller gets null and the update flow is
                // not affected.
                Trace.WriteLine("Exception when trying to get tracking html from " + url + " " + exp);
            }
            return trackingHtml;
        }

        /// <summary>
        /// A url for tracking hits
        /// </summary>
        /// <returns>a tracking url</returns>
        private String GaPageViewTrackingUrl()
        {

            // every time you post to track, you need a NEW random number

            Random r = new Random();
            // A new Random per call is seeded from the clock; Next(int.MaxValue) yields 0 to
            // int.MaxValue - 1 and makes each beacon URL distinct.
            int random = r.Next(int.MaxValue);
            StringBuilder sb = new StringBuilder();
            sb.Append(GaPrefixUrl);
            sb.Append("utmwv=").Append(GaVersion);
            sb.Append("&utmn=").Append(random);
            // Host, referer and page path are URL-encoded, e.g. "/site/apodwallpaper/track-2"
            // becomes "%2fsite%2fapodwallpaper%2ftrack-2".
            sb.Append("&utmhn=").Append(HttpUtility.UrlEncode(apodTrackHost));
            sb.Append("&utmr=").Append(HttpUtility.UrlEncode(apodTrackReferer));
            sb.Append("&utmp=").Append(HttpUtility.UrlEncode(apodTrackUrl));
            // The account and the visitor id are appended without encoding; visitorId is "unknown"
            // unless VisitorId was set.
            sb.Append("&utmac=").Append(GaAccount);
            sb.Append("&utmvid=").Append(visitorId);
            // This cookie parameter is a fixed, already-encoded string and is identical for every
            // hit.
            sb.Append("&utmcc=__utma%3D999.999.999.999.999.1%3B");
            String trackurl = sb.ToString();
            Trace.WriteLine("GA tracking url " + trackurl);
            return trackurl;
        }
    }
}
