/*
 * Queries a Google Maps web API over HTTP GET for driving directions and geocoding, using the key
 * and base URI fixed at construction. TryGetDirectionsInfo calls GetDirectionsResponse and turns
 * the first leg of the first route into localized text giving distance, duration and compass
 * quadrant, reporting every failure as false. GetCoordinates geocodes an address and lets
 * transport errors escape as WebException. Both requests build their query with ToQueryString and
 * log the request URI, with the key masked by HideApiKey, followed by the raw response body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace LormeDor.Front.Plugin.Delivery.GoogleMaps
{
    public class GoogleMapsApiClient
    {
        /// <summary>
        /// Sent as the key query parameter on every request and masked in logged URIs.
        /// </summary>
        private readonly string _apiKey;
        /// <summary>
        /// Endpoint paths such as geocode/json? are appended with no separator, so this prefix
        /// needs a trailing slash for them to resolve.
        /// </summary>
        private readonly string _googleMapsUri;

        public GoogleMapsApiClient(string apiKey, string googleMapsUri)
        {
            _apiKey = apiKey;
            _googleMapsUri = googleMapsUri;
        }

        public bool TryGetDirectionsInfo(GoogleMapsCoordinates startPoint, GoogleMapsCoordinates endPoint, out string result)
        {
            result = null;

            try
            {
                // The quadrant gives the destination relative to the start: start latitude 55.8
                // and end 55.7 gives S, start longitude 37.5 and end 37.6 gives E, so SE. Equal
                // values fall to N and E.
                string ns = startPoint.Latitude > endPoint.Latitude ? "S" : "N";
                string ew = startPoint.Longitude > endPoint.Longitude ? "W" : "E";
                var resultString = new StringBuilder();

                // A WebException from the request, or the InvalidOperationException from First()
                // on an empty routes or legs list, reaches the catch below and yields false.
                DirectionsResponse response = GetDirectionsResponse("driving", startPoint, endPoint);

                if (response == null)
                    return false;

                String time = response.routes.First().legs.First().duration.text;
                String distance = response.routes.First().legs.First().distance.text;

                if (!String.IsNullOrEmpty(time))
                {
                    // Builds text like "<Distance> 12 km, 15 mins; <To> <SouthEast>", with the
                    // resource strings in place of the bracketed names.
                    resultString.Append(Properties.Resources.Distance + " " + distance + ", " + time + ";");
                    resultString.Append(" " + Properties.Resources.To + " ");
                    resultString.Append(ConvertDirection(ns + ew));
                    result = resultString.ToString();
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"TryGetDirectionsInfo error {e}");
                return false;
            }
        }

        /// <summary>
        /// The key is always one of the four N/S and E/W pairs, so the indexer lookup finds it; a
        /// null resource becomes an empty string.
        /// </summary>
        private static string ConvertDirection(string key)
        {
            return new Dictionary<string, string>()
            {
                {"SW", Properties.Resources.SouthWest ?? ""},
                {"SE", Properties.Resources.SouthEast ?? ""},
                {"NW", Properties.Resources.NorthWest ?? ""},
                {"NE", Properties.Resources.NorthEast ?? ""},
            }[key];
        }

        /// <summary>
        /// Returns null for an empty result list. Unlike TryGetDirectionsInfo this throws:
        /// WebException on transport errors, and other exceptions for an empty body.
        /// </summary>
        public Location GetCoordinates(string adress)
        {
            // A null address is sent as an empty address parameter, not left out.
            string queryString = ToQueryString(new Dictionary<string, string>
            {
                { "key", _apiKey },
                { "address",  adress ?? "" }
            });
            try
            {
                var http = System.Net.WebRequest.CreateHttp(_googleMapsUri + "geocode/json?" + queryString);
                http.Method = "GET";
                PluginContext.Log.Info("\n\n\n");
                PluginContext.Log.Info("====================================REQUEST====================================");
                PluginContext.Log.Info($"URI: {HideApiKey(http.RequestUri)}");
                PluginContext.Log.Info("====================================RESPONSE===================================");
                using (var response = http.GetResponse())
                using (var stream = new StreamReader(response.GetResponseStream()))
                {
                    var result = stream.ReadToEnd();
                    var parsedResponse = JsonConvert.DeserializeObject<GeoCoderResponse>(result);
                    PluginContext.Log.Info(result ?? "");

                    return parsedResponse.Results.FirstOrDefault()?.Geometry.Location;
                }
            }
            catch (WebException ex)
            {
                PluginContext.Log.Error("Message: " + ex.Message);
                if (ex.Response is HttpWebResponse errorResponse)
                {
                    PluginContext.Log.Error($"Status: {(int)errorResponse.StatusCode} - {errorResponse.StatusCode}");
                    PluginContext.Log.Error("Response: " + errorResponse.StatusDescription);
                }
                // The new exception carries only the message; status and response details remain
                // only in the log.
                throw new WebException("Google map directions error: " + ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, so every logged request block gets its
                // closing line.
                PluginContext.Log.Info("===============================================================================");
            }
        }

        private DirectionsResponse GetDirectionsResponse(string standardMode, GoogleMapsCoordinates startPoint, GoogleMapsCoordinates endPoint)
        {
            // Without a start point or mode no request is sent, and the null result makes
            // TryGetDirectionsInfo return false.
            if (startPoint != null && standardMode != null)
            {
                string queryString = ToQueryString(new Dictionary<string, string>
                {
                    { "mode", standardMode },
                    { "key", _apiKey },
                    { "origin", startPoint.Latitude.ToString(CultureInfo.InvariantCulture).Replace(",", ".") + ", " + startPoint.Longitude.ToString(CultureInfo.InvariantCulture).Replace(",", ".") },
                    { "destination", endPoint.Latitude.ToString(CultureInfo.InvariantCulture).Replace(",", ".") + ", " + endPoint.Longitude.ToString(CultureInfo.InvariantCulture).Replace(",", ".") }
                });
                try
                {
                    var http = WebRequest.CreateHttp(_googleMapsUri + "directions/json?" + queryString);
                    http.Method = "GET";
                    PluginContext.Log.Info("\n\n\n");
                    PluginContext.Log.Info("====================================REQUEST====================================");
                    PluginContext.Log.Info($"URI: {HideApiKey(http.RequestUri)}");
                    PluginContext.Log.Info("====================================RESPONSE===================================");
                    using (var response = http.GetResponse())
                    using (var stream = new StreamReader(response.GetResponseStream()))
                    {
                        var result = stream.ReadToEnd();
                        var parsedResponse = JsonConvert.DeserializeObject<DirectionsResponse>(result);
                        PluginContext.Log.Info(result ?? "");

                        return parsedResponse;
                    }
                }
                catch (WebException ex)
                {
                    PluginContext.Log.Error("Message: " + ex.Message);
                    if (ex.Response is HttpWebResponse errorResponse)
                    {
                        PluginContext.Log.Error($"Status: {(int)errorResponse.StatusCode} - {errorResponse.StatusCode}");
                        PluginContext.Log.Error("Response: " + errorResponse.StatusDescription);
                    }
                    throw new WebException("Google map directions error: " + ex.Message);
                }
                finally
                {
                    PluginContext.Log.Info("===============================================================================");
                }
            }
            return null;
        }

        private string HideApiKey(Uri uri)
        {
            var text = uri.AbsoluteUri;
            // The key is matched in escaped form because ToQueryString escapes values before they
            // enter the URI; an empty key skips masking, since String.Replace rejects an empty
            // search string.
            return string.IsNullOrEmpty(_apiKey) ? text : text.Replace(Uri.EscapeDataString(_apiKey), "***");
        }

        /// <summary>
        /// Joins pairs as key=value with &amp; in dictionary order, escaping values but not keys;
        /// {mode: driving, key: k} gives mode=driving&amp;key=k.
        /// </summary>
        private static string ToQueryString(Dictionary<string, string> dict)
        {
            if (dict.Count == 0)
            {
                return string.Empty;
            }

            var stringBuilder = new StringBuilder();

            // build the query string
            var counter = 0;
            var done = false;
            foreach (var key in dict.Keys)
            {

                // is the end of the dict?
                if (counter == dict.Count - 1) done = true;

                var value = Uri.EscapeDataString(dict[key] ?? "");
                if (done)
                    stringBuilder.AppendFormat("{0}={1}", key, value);
                else
                    stringBuilder.AppendFormat("{0}={1}&", key, value);

                // next
                counter++;
            }

            return stringBuilder.ToString();
        }
    }
}
