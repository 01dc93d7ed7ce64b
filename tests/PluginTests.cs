using System;
using System.IO;
using InMemoryFront;
using LormeDor.Front.Plugin.Delivery;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test joins the plug-in to the in-memory front system as the example does, adds one order
// and waits until the plug-in has handled every change that followed.
public sealed class PluginTests : IDisposable
{
    private readonly TextWriter _stdout = Console.Out;
    private readonly StringWriter _console = new StringWriter();
    private readonly FrontSystem _front;
    private readonly Plugin _plugin;

    public PluginTests()
    {
        Console.SetOut(_console);
        _front = Program.StartFront();
        _plugin = new Plugin();
    }

    public void Dispose()
    {
        _plugin.Dispose();
        Console.SetOut(_stdout);
    }

    private DeliveryOrder Add(string type, int dueInMinutes, string status = "New", string items = "")
    {
        var order = Program.ReadOrder(_front, JObject.Parse(
            $"{{type: '{type}', dueInMinutes: {dueInMinutes}, durationMinutes: 40, status: '{status}', comment: 'ring twice', client: {{comment: ''}}, items: [{items}]}}"));
        _front.AddOrder(order);
        _front.WaitUntilIdle();
        return order;
    }

    private static string Comment(DeliveryOrder order, int item) => ((OrderItem)order.Items[item]).Comment?.Comment;

    [Fact]
    public void StartShowsItsMessageAndAfterDisposeOrdersAreLeftAlone()
    {
        Assert.Contains("Delivery plugin started.", _console.ToString());
        _plugin.Dispose();
        Assert.Equal("PICK UP", Add("PICK UP", 60).OrderType.Name);
    }

    [Fact]
    public void PickUpDueLaterBecomesExactTimeAndItemsStillAddedAreStamped()
    {
        var order = Add("PICK UP", 60, items: "{product: 'Pizza', status: 'Added'}, {product: 'Salad', status: 'Added', comment: 'no croutons'}, {product: 'Soup', status: 'Cooking'}");

        var stamp = "EXACT TIME " + (order.ExpectedDeliverTime - order.ExpectedDuration.Value).ToString("hh:mm tt MM/dd");
        Assert.Equal("EXACT TIME PICK UP", order.OrderType.Name);
        Assert.Equal(stamp, Comment(order, 0));
        Assert.Equal("no croutons\n" + stamp, Comment(order, 1));
        Assert.Null(Comment(order, 2));
    }

    [Fact]
    public void DeliveryDueTooSoonKeepsItsTypeAndItems()
    {
        var order = Add("DELIVERY", 30, items: "{product: 'Pizza', status: 'Added'}");

        Assert.Equal("DELIVERY", order.OrderType.Name);
        Assert.Null(Comment(order, 0));
    }

    [Fact]
    public void WrongPinIsLoggedAndNothingChanges()
    {
        _front.Pins[0] = "1111";

        Assert.Equal("PICK UP", Add("PICK UP", 60).OrderType.Name);
        Assert.Contains("Cannot authenticate. Check pin for plugin user.", _console.ToString());
    }

    [Fact]
    public void RefusedEditIsShownToTheUserAndLogged()
    {
        var order = Add("PICK UP", 60, "Closed");

        Assert.Equal("PICK UP", order.OrderType.Name);
        Assert.Contains("[LormeDor.Front.Plugin.Delivery] ERROR: Order 1 is closed", _console.ToString());
        Assert.Contains("ERROR HandlerDeliveryOrderUpdate: Resto.Front.Api.Exceptions.ConstraintViolationException", _console.ToString());
    }
}
