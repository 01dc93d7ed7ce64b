// Does the front system's part for one order: sets the plug-in context to the in-memory front
// system, creates the plug-in, adds the order read from a JSON file, waits until every change has
// been told of, prints the order and unloads the plug-in.
using System;
using System.IO;
using System.Linq;
using InMemoryFront;
using LormeDor.Front.Plugin.Delivery;
using LormeDor.Front.Plugin.Delivery.Properties;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;

/// <summary>
/// Runs the in-memory front system with the plug-in attached for a single order given as JSON, and
/// prints the order's fields after the plug-in has reacted; the tests call StartFront and ReadOrder
/// so they get the same setup. StartFront must run before the plug-in is created, because it fills
/// PluginContext with one FrontSystem acting as operations, notifications and log. ReadOrder builds
/// a DeliveryOrder whose order type is picked by name from the types StartFront registered. Main
/// waits for the notification queue to drain before printing, so the output includes the plug-in's
/// edits.
/// </summary>
public static class Program
{
    /// <summary>Arguments: the order's JSON file, then the address of the maps web API.</summary>
    public static void Main(string[] args)
    {
        // With only the order file given, the maps address falls back to port 5080 on this
        // machine, where MapsServer can be started with the argument 5080.
        Settings.Default.GoogleMapsURI = args.Length > 1 ? args[1] : "http://127.0.0.1:5080/";
        var front = StartFront();
        using (new Plugin())
        {
            var order = ReadOrder(front, JObject.Parse(File.ReadAllText(args[0])));
            front.AddOrder(order);
            // AddOrder only queues the Created notification, so the order's fields are printed
            // only after every queued change has been handed to the subscribers.
            front.WaitUntilIdle();
            Console.WriteLine($"Order {order.Number}: {order.OrderType.Name}, {order.Status}");
            foreach (OrderItem item in order.Items)
                Console.WriteLine($"  {item.Product.Name}: {item.Comment?.Comment}");
            Console.WriteLine($"Delivery comment: {order.Comment}");
            Console.WriteLine($"Client comment: {order.Client.Comment}");
            foreach (var donation in order.Donations)
                Console.WriteLine($"Donation: {donation.Sum} ({donation.Type.Name})");
        }
    }

    public static FrontSystem StartFront()
    {
        var front = new FrontSystem();
        foreach (var name in new[] { "PICK UP", "EXACT TIME PICK UP" })
            front.OrderTypes.Add(new OrderType { Name = name, OrderServiceType = OrderServiceTypes.DeliveryByClient });
        foreach (var name in new[] { "DELIVERY", "EXACT TIME DELIVERY" })
            front.OrderTypes.Add(new OrderType { Name = name, OrderServiceType = OrderServiceTypes.DeliveryByCourier });
        // The tip's payment type carries Settings.Default.TipTypeId, and the tests compare a tip's
        // type id with this value.
        front.DonationTypes.Add(new DonationType { PaymentTypes = new[] { new PaymentType { Id = Settings.Default.TipTypeId, Name = "Tip" } } });
        // AuthenticateByPin accepts only PINs in this list; the wrong-PIN test overwrites this
        // entry.
        front.Pins.Add("<PLUGIN_USER_PIN>");
        PluginContext.Operations = front;
        PluginContext.Notifications = front;
        PluginContext.Log = front;
        return front;
    }

    public static DeliveryOrder ReadOrder(FrontSystem front, JObject json)
    {
        var order = new DeliveryOrder
        {
            OrderType = front.OrderTypes.First(t => t.Name == (string)json["type"]),
            ExpectedDeliverTime = DateTime.Now.AddMinutes((double)json["dueInMinutes"]),
            ExpectedDuration = TimeSpan.FromMinutes((double)json["durationMinutes"]),
            Status = json["status"].ToObject<OrderStatus>(),
            Comment = (string)json["comment"],
            Client = new Client { Comment = (string)json["client"]["comment"] },
        };
        var address = json["address"];
        // Without an address field, the order's Address stays null.
        if (address != null)
            order.Address = new Address
            {
                Street = new Street { Name = (string)address["street"], City = new City { Name = (string)address["city"] } },
                House = (string)address["house"],
                Building = (string)address["building"],
            };
        // The items array must be present, even if empty, or the loop throws.
        foreach (var item in json["items"])
            order.Items.Add(new OrderItem
            {
                Product = new Product { Name = (string)item["product"] },
                Status = item["status"].ToObject<OrderItemStatus>(),
                Comment = item["comment"] == null ? null : new ItemComment { Comment = (string)item["comment"] },
            });
        return order;
    }
}
