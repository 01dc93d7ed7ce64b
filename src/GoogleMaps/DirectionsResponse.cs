/*
 * Plain data classes that Newtonsoft.Json fills from Google Maps Directions and Geocoding JSON
 * replies, plus a small coordinate pair. The directions classes use the JSON key names as property
 * names, so no attributes are needed. The geocoder classes map lowercase keys to PascalCase names
 * with JsonProperty. The plugin reads a geocoded Location and copies its latitude and longitude
 * into GoogleMapsCoordinates for the directions request.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.Delivery.GoogleMaps
{
    /// <summary>
    /// Root of a directions reply: routes hold legs, and each leg carries the distance and duration
    /// of that stretch.
    /// </summary>
    public class DirectionsResponse
    {
        public IList<GeocodedWaypoint> geocoded_waypoints { get; set; }
        public IList<Route> routes { get; set; }
        /// <summary>
        /// Status is kept as the raw string from the reply, not as an enum.
        /// </summary>
        public string status { get; set; }
    }

    public class Route
    {
        public IList<Leg> legs { get; set; }
    }

    public class Leg
    {
        public Distance distance { get; set; }
        public Duration duration { get; set; }
    }

    public class GeocodedWaypoint
    {
        public string geocoder_status { get; set; }
        public string place_id { get; set; }
        public IList<string> types { get; set; }

    }

    public class Northeast
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    public class Southwest
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    public class Bounds
    {
        public Northeast northeast { get; set; }
        public Southwest southwest { get; set; }
    }

    public class Distance
    {
        public string text { get; set; }
        /// <summary>
        /// Each of Distance and Duration pairs a display string in text with a whole-number value
        /// for the same amount.
        /// </summary>
        public int value { get; set; }
    }

    public class Duration
    {
        public string text { get; set; }
        public int value { get; set; }
    }

    public class EndLocation
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    public class StartLocation
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    public class Polyline
    {
        public string points { get; set; }
    }

    public class OverviewPolyline
    {
        public string points { get; set; }
    }

    /// <summary>
    /// The path Results, then Geometry, then Location leads to the latitude and longitude of one
    /// geocoding match.
    /// </summary>
    public class GeoCoderResponse {
        [JsonProperty("results")] 
        public List<Result> Results { get; set; }
    }
    public class Result
    {
        [JsonProperty("geometry")] 
        public Geometry Geometry { get; set; }
    }

    public class Geometry
    {
        [JsonProperty("location")] 
        public Location Location { get; set; }
    }
    public class Location
    {
        [JsonProperty("lat")] 
        public double Lat { get; set; }
        [JsonProperty("lng")] 
        public double Lng { get; set; }

    }

    /// <summary>
    /// Public fields, not properties. The plugin builds one from the cafe settings and one from a
    /// geocoded Location.
    /// </summary>
    public class  GoogleMapsCoordinates
    {
        public double Latitude;
        public double Longitude;


        public GoogleMapsCoordinates(double lat, double lon)
        {
            Latitude = lat;
            Longitude = lon;
        }
    }
}
