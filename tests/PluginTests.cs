/*
 * Runs the plug-in in-process against FrontSystem and MapsServer, and checks through the orders
 * and the captured console what it does: exact-time order types and item stamps, route text, tips
 * kept as donations, refused edits and a wrong PIN. The constructor gives each test a fresh
 * FrontSystem and Plugin, and Dispose detaches the plug-in again. The maps server is started once
 * and shared by all tests. Console output is captured per test because several checks read
 * messages and log lines. Tests run one at a time because Console.Out, Settings.Default and
 * PluginContext are shared by the whole process.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using InMemoryFront;
using LormeDor.Front.Plugin.Delivery;
using LormeDor.Front.Plugin.Delivery.GoogleMaps;
using LormeDor.Front.Plugin.Delivery.Handlers;
using LormeDor.Front.Plugin.Delivery.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test joins the plug-in to the in-memory front system as the example does, adds one order
// and waits until the plug-in has handled every change that followed. The maps stand-in serves
// on a free port of this machine.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// This static field is initialised once, before the first test, and the server's background
    /// thread lives until the test process ends.
    /// </summary>
    private static readonly string MapsUri = StartMaps();
    private readonly TextWriter _stdout = Console.Out;
    private readonly StringWriter _console = new StringWriter();
    private readonly FrontSystem _front;
    private readonly Plugin _plugin;

    public PluginTests()
    {
        // The console is redirected before the plug-in is created, so the start message that the
        // first test looks for is captured.
        Console.SetOut(_console);
        Settings.Default.GoogleMapsURI = MapsUri;
        _front = Program.StartFront();
        _plugin = new Plugin();
    }

    public void Dispose()
    {
        _plugin.Dispose();
        Console.SetOut(_stdout);
    }

    private static string StartMaps()
    {
        // Port 0 lets the operating system choose a free port; the probe is stopped so that
        // MapsServer can listen on that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        MapsServer.Start(port);
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>An order read as the example reads it; <paramref name="more"/> adds or replaces fields.</summary>
    private DeliveryOrder Order(string type, int dueInMinutes, string more = "") =>
        Program.ReadOrder(_front, JObject.Parse(
            $"{{type: '{type}', dueInMinutes: {dueInMinutes}, durationMinutes: 40, status: 'New', comment: 'ring twice', client: {{comment: ''}}, items: [], {more}}}"));

    /// <summary>
    /// Returns only after the Created change, and every change queued while subscribers handled it,
    /// has been handed to them.
    /// </summary>
    private DeliveryOrder Handle(DeliveryOrder order)
    {
        _front.AddOrder(order);
        _front.WaitUntilIdle();
        return order;
    }

    private DeliveryOrder Add(string type, int dueInMinutes, string more = "") => Handle(Order(type, dueInMinutes, more));

    /// <summary>
    /// The geocoding query is built from city, street and house, as the maps client test shows with
    /// "Springfield + Nowhere Lane + 1".
    /// </summary>
    private static string At(string street, string house) => $"address: {{city: 'Springfield', street: '{street}', house: '{house}'}}";

    private static string Comment(DeliveryOrder order, int item) => ((OrderItem)order.Items[item]).Comment?.Comment;

    [Fact]
    public void StartShowsItsMessageAndAfterDisposeOrdersAreLeftAlone()
    {
        Assert.Contains("Delivery plugin started.", _console.ToString());
        _plugin.Dispose();
        // Once disposed, the plug-in must leave a pick-up order due in 60 minutes unchanged,
        // although the next test expects such an order to become EXACT TIME.
        Assert.Equal("PICK UP", Add("PICK UP", 60).OrderType.Name);
    }

    [Fact]
    public void PickUpDueLaterBecomesExactTimeAndItemsStillAddedAreStamped()
    {
        var order = Add("PICK UP", 60, "items: [{product: 'Pizza', status: 'Added'}, {product: 'Salad', status: 'Added', comment: 'no croutons'}, {product: 'Soup', status: 'Cooking'}]");

        // The stamp is the due time minus the duration in 12-hour form, then month/day: due at
        // 13:00 with 40 minutes gives "EXACT TIME 12:20 PM" followed by the date.
        var stamp = "EXACT TIME " + (order.ExpectedDeliverTime - order.ExpectedDuration.Value).ToString("hh:mm tt MM/dd");
        Assert.Equal("EXACT TIME PICK UP", order.OrderType.Name);
        Assert.Equal(stamp, Comment(order, 0));
        // An existing item comment is kept, with the stamp on a new line; the Cooking item gets
        // nothing.
        Assert.Equal("no croutons\n" + stamp, Comment(order, 1));
        Assert.Null(Comment(order, 2));
    }

    [Fact]
    public void DeliveryDueTooSoonKeepsItsTypeAndItems()
    {
        // Due in 30 minutes, the test expects no change, unlike 60 minutes for the pick-up above
        // and 120 for the delivery below.
        var order = Add("DELIVERY", 30, "items: [{product: 'Pizza', status: 'Added'}]");

        Assert.Equal("DELIVERY", order.OrderType.Name);
        Assert.Null(Comment(order, 0));
    }

    [Fact]
    public void WrongPinIsLoggedAndNothingChanges()
    {
        // Any PIN not in the list makes AuthenticateByPin throw AuthenticationException.
        _front.Pins[0] = "1111";

        Assert.Equal("PICK UP", Add("PICK UP", 60).OrderType.Name);
        Assert.Contains("Cannot authenticate. Check pin for plugin user.", _console.ToString());
    }

    [Fact]
    public void RefusedEditIsShownToTheUserAndLogged()
    {
        // A closed order makes SubmitChanges throw ConstraintViolationException, and the test
        // expects that error both on screen, with the plug-in's namespace as source, and in the
        // log, where Error appends the exception's text after the message.
        var order = Add("PICK UP", 60, "status: 'Closed'");

        Assert.Equal("PICK UP", order.OrderType.Name);
        Assert.Contains("[LormeDor.Front.Plugin.Delivery] ERROR: Order 1 is closed", _console.ToString());
        Assert.Contains("ERROR HandlerDeliveryOrderUpdate: Resto.Front.Api.Exceptions.ConstraintViolationException", _console.ToString());
    }

    [Fact]
    public void RouteTextAndTipAreWrittenForAnAddressOnTheMap()
    {
        var order = Add("DELIVERY", 120, At("Mill Lane", "3") + ", comment: 'ring twice $5.50 please'");

        Assert.Equal("EXACT TIME DELIVERY", order.OrderType.Name);
        // The route text goes into the client comment and is put in front of the delivery comment,
        // and "add on Delivery" follows the tip amount: "ring twice $5.50 please" becomes "<route>
        // ring twice $5.50 add on Delivery please", with a 5.50 donation.
        Assert.Matches(@"^Distance \d+\.\d km, \d+ mins; To south-east$", order.Client.Comment);
        Assert.Equal(order.Client.Comment + " ring twice $5.50 add on Delivery please", order.Comment);
        var tip = Assert.Single(order.Donations);
        Assert.Equal(5.50m, tip.Sum);
        Assert.Equal(Settings.Default.TipTypeId, tip.Type.Id);
    }

    [Fact]
    public void AddressNotOnTheMapIsSaidAndTheTipStillAdded()
    {
        var order = Add("DELIVERY", 30, At("Nowhere Lane", "1") + ", comment: 'ring twice $5.50 please'");

        Assert.Equal("Couldn't find the address", order.Client.Comment);
        Assert.Equal("Couldn't find the address ring twice $5.50 add on Delivery please", order.Comment);
        Assert.Equal(5.50m, Assert.Single(order.Donations).Sum);
    }

    [Fact]
    public void CommentWithoutTipGetsTheRouteTextAndNoDonation()
    {
        var order = Add("DELIVERY", 30, At("North Road", "5") + ", comment: 'ring twice $ please'");

        // A "$" with no amount gives no donation, and a null comment becomes just the route text.
        Assert.Equal(order.Client.Comment + " ring twice $ please", order.Comment);
        Assert.StartsWith("Distance ", order.Comment);
        Assert.Empty(order.Donations);
        Assert.Equal(order.Client.Comment, Add("DELIVERY", 30, At("North Road", "5") + ", comment: null").Comment);
    }

    [Fact]
    public void TipIsNotAddedBesideADonationAlreadyThere()
    {
        // Order rather than Add is used, so the donation is already on the order when the Created
        // change is raised.
        var order = Order("DELIVERY", 30, At("North Road", "5") + ", comment: 'ring twice $5.50 please'");
        var present = new PaymentItem { Id = Guid.NewGuid(), Sum = 2 };
        order.Donations.Add(present);

        Assert.Same(present, Assert.Single(Handle(order).Donations));
    }

    [Fact]
    public void TipMarkedOnANewOrderIsRemoved()
    {
        var order = Order("DELIVERY", 30, "comment: 'ring twice $5.50 add on Delivery please'");
        // The marker "add on Delivery" together with a donation whose Id is the tip type id is
        // expected to make the plug-in delete that donation.
        order.Donations.Add(new PaymentItem { Id = Settings.Default.TipTypeId, Sum = 5.50m });

        Assert.Empty(Handle(order).Donations);
    }

    [Fact]
    public void OtherVersionAddsTheTipOnceAndMarksItBesideRouteTextAlreadyWritten()
    {
        // DeliveryHandler replaces Plugin for this test, and Dispose later disposes the
        // already-disposed Plugin again.
        _plugin.Dispose();
        using (new DeliveryHandler())
        {
            var order = Order("DELIVERY", 30, At("Nowhere Lane", "1") + ", comment: \"Couldn't find the address ring twice $5.50 please\"");
            _front.AddOrder(order);

            // The one-minute limit turns a loop of updates that never ends into a failed test
            // instead of a hang.
            Assert.True(Task.Run(_front.WaitUntilIdle).Wait(TimeSpan.FromMinutes(1)), "The tip was added again on every update.");
            // The amount is taken out of the comment and the marker written in, while the route
            // text already there is not added a second time.
            Assert.Equal("Couldn't find the address ring twice add on Delivery please", order.Comment);
            Assert.Equal(5.50m, Assert.Single(order.Donations).Sum);
        }
    }

    [Fact]
    public void MapsClientFindsPointsAndRoutesAndHidesItsKeyInTheLog()
    {
        // The client is given a key and the base address; the test expects the key to show as ***
        // in the logged URI.
        var client = new GoogleMapsApiClient("secret key", MapsUri);
        var cafe = new GoogleMapsCoordinates(10, 20);

        Assert.Null(client.GetCoordinates("Springfield + Nowhere Lane + 1"));
        var point = client.GetCoordinates("Springfield + Lake Avenue + 8 + B");
        Assert.True(client.TryGetDirectionsInfo(cafe, new GoogleMapsCoordinates(point.Lat, point.Lng), out var text));
        Assert.Matches(@"^Distance \d+\.\d km, \d+ mins; To south-west$", text);
        Assert.Contains($"URI: {MapsUri}geocode/json?key=***&address=", _console.ToString());
        Assert.DoesNotContain("secret", _console.ToString());
        // Nothing is expected to listen on port 1, so the call must return false rather than
        // throw.
        Assert.False(new GoogleMapsApiClient("key", "http://127.0.0.1:1/").TryGetDirectionsInfo(cafe, cafe, out _));
    }
}
