// Stand-in server for the maps web API that the plug-in asks (geocode/json and directions/json), on
// 127.0.0.1 at the port named on the command line. Geocoding looks the address line up in
// gazetteer.tsv beside this program; directions give the great-circle distance between the two
// points and the time to drive it at a fixed average speed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

public static class MapsServer
{
    private const double AverageSpeedKmPerHour = 30;
    private const double EarthRadiusKm = 6371;

    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]));
        Console.WriteLine($"Maps stand-in listening on http://127.0.0.1:{args[0]}/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Answers on a background thread until the process ends.</summary>
    public static void Start(int port)
    {
        var gazetteer = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gazetteer.tsv"))
            .Where(line => !line.StartsWith("#"))
            .Select(line => line.Split('\t'))
            .ToDictionary(fields => fields[0], fields => ReadPoint(fields[1] + "," + fields[2]), StringComparer.OrdinalIgnoreCase);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() => { while (true) Answer(listener.GetContext(), gazetteer); }) { IsBackground = true }.Start();
    }

    private static void Answer(HttpListenerContext context, Dictionary<string, double[]> gazetteer)
    {
        // The key parameter is never read, so any key or none gets an answer, whereas the Google
        // Maps web services answer REQUEST_DENIED when the key is missing or invalid.
        var query = context.Request.QueryString;
        object reply;
        if (context.Request.Url.AbsolutePath.EndsWith("/geocode/json"))
        {
            // Only an address equal to a gazetteer entry, ignoring case, is found, whereas
            // Google's geocoding also matches addresses written differently.
            reply = gazetteer.TryGetValue(query["address"] ?? "", out var point)
                ? (object)new { status = "OK", results = new[] { new { geometry = new { location = new { lat = point[0], lng = point[1] } } } } }
                : new { status = "ZERO_RESULTS", results = new object[0] };
        }
        else
        {
            var origin = ReadPoint(query["origin"]);
            var destination = ReadPoint(query["destination"]);
            if (origin == null || destination == null)
            {
                reply = new { status = "NOT_FOUND", routes = new object[0] };
            }
            else
            {
                var km = Kilometres(origin, destination);
                var minutes = (int)Math.Ceiling(km / AverageSpeedKmPerHour * 60);
                var leg = new
                {
                    distance = new { text = km.ToString("0.0", CultureInfo.InvariantCulture) + " km", value = (int)(km * 1000) },
                    duration = new { text = minutes + " mins", value = minutes * 60 },
                };
                reply = new { status = "OK", routes = new[] { new { legs = new[] { leg } } } };
            }
        }
        var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }

    /// <summary>"latitude, longitude" in degrees, or null.</summary>
    private static double[] ReadPoint(string text)
    {
        var parts = (text ?? "").Split(',');
        return parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng)
            ? new[] { lat, lng } : null;
    }

    private static double Kilometres(double[] from, double[] to)
    {
        double Radians(double degrees) => degrees * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Radians(to[0] - from[0]) / 2), 2)
            + Math.Cos(Radians(from[0])) * Math.Cos(Radians(to[0])) * Math.Pow(Math.Sin(Radians(to[1] - from[1]) / 2), 2);
        return 2 * EarthRadiusKm * Math.Asin(Math.Sqrt(a));
    }
}
