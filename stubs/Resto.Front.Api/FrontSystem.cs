// Stand-in for the front system (the host program that loads the plug-in): it holds order types,
// donation types, the users' PINs and delivery orders in memory, applies what the plug-in submits
// and tells of every change of a delivery order on one notification thread. Messages and the log
// go to the console.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;

namespace InMemoryFront
{
    public sealed class FrontSystem : IOperationService, INotificationService, ILog
    {
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> _changes = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();
        private readonly BlockingCollection<EntityChangedEventArgs<IDeliveryOrder>> _queue = new BlockingCollection<EntityChangedEventArgs<IDeliveryOrder>>();
        private readonly List<DeliveryOrder> _orders = new List<DeliveryOrder>();
        private int _pending;

        public List<OrderType> OrderTypes { get; } = new List<OrderType>();
        public List<DonationType> DonationTypes { get; } = new List<DonationType>();
        public List<string> Pins { get; } = new List<string>();

        public FrontSystem()
        {
            new Thread(() =>
            {
                foreach (var change in _queue.GetConsumingEnumerable())
                {
                    _changes.OnNext(change);
                    Interlocked.Decrement(ref _pending);
                }
            }) { IsBackground = true }.Start();
        }

        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => _changes;

        /// <summary>An order taken on the front system's side.</summary>
        public void AddOrder(DeliveryOrder order)
        {
            lock (_orders)
            {
                _orders.Add(order);
                order.Number = _orders.Count;
            }
            Raise(EntityEventType.Created, order);
        }

        /// <summary>Returns once every change told of has reached the subscribers.</summary>
        public void WaitUntilIdle()
        {
            while (Volatile.Read(ref _pending) > 0)
                Thread.Sleep(100);
        }

        public void AddNotificationMessage(string message, string source) => Console.WriteLine($"[{source}] {message}");

        public void AddErrorMessage(string message, string source, TimeSpan? timeout = null) => Console.WriteLine($"[{source}] ERROR: {message}");

        public ICredentials AuthenticateByPin(string pin)
        {
            if (!Pins.Contains(pin))
                throw new AuthenticationException("No user has this PIN.");
            return new Credentials();
        }

        public IOrder GetOrderById(Guid orderId) => GetDeliveryOrderById(orderId);

        public IDeliveryOrder GetDeliveryOrderById(Guid orderId) => Find(orderId);

        public IEnumerable<IOrderType> GetOrderTypes() => OrderTypes;

        /// <summary>
        /// The order argument is ignored and every registered donation type is returned, whereas
        /// the front system returns only the types that can be used with that order.
        /// </summary>
        public IEnumerable<IDonationType> GetDonationTypesCompatibleWith(IOrder order) => DonationTypes;

        public IPaymentItem AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, object additionalData, bool isProcessedExternally, decimal sum)
        {
            var donation = new PaymentItem { Id = Guid.NewGuid(), Sum = sum, Type = paymentType };
            ChangeDonations(order, donations => donations.Add(donation));
            return donation;
        }

        public void DeleteDonation(ICredentials credentials, IOrder order, IPaymentItem donation) =>
            ChangeDonations(order, donations => donations.Remove(donation));

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            var changes = ((EditSession)editSession).Changes;
            List<DeliveryOrder> orders;
            lock (_orders)
                orders = changes.Select(c => _orders.First(o => o == c.Target || o.Client == c.Target)).Distinct().ToList();
            orders.ForEach(CheckNotClosed);
            changes.ForEach(c => c.Apply());
            orders.ForEach(o => Raise(EntityEventType.Updated, o));
        }

        public void Info(string message) => Console.WriteLine("INFO  " + message);

        public void Warn(string message) => Console.WriteLine("WARN  " + message);

        public void Error(string message) => Console.WriteLine("ERROR " + message);

        public void Error(string message, Exception exception) => Error(message + ": " + exception);

        private DeliveryOrder Find(Guid orderId)
        {
            lock (_orders)
                return _orders.First(o => o.Id == orderId);
        }

        private void ChangeDonations(IOrder order, Action<List<IPaymentItem>> change)
        {
            var held = Find(order.Id);
            CheckNotClosed(held);
            change(held.Donations);
            Raise(EntityEventType.Updated, held);
        }

        private static void CheckNotClosed(IOrder order)
        {
            if (order.Status == OrderStatus.Closed)
                throw new ConstraintViolationException($"Order {order.Number} is closed and cannot be changed.");
        }

        private void Raise(EntityEventType eventType, DeliveryOrder order)
        {
            Interlocked.Increment(ref _pending);
            _queue.Add(new EntityChangedEventArgs<IDeliveryOrder>(eventType, order));
        }

        private sealed class Credentials : ICredentials { }

        private sealed class EditSession : IEditSession
        {
            public readonly List<(object Target, Action Apply)> Changes = new List<(object Target, Action Apply)>();

            public void SetOrderType(IOrderType orderType, IOrder order) =>
                Changes.Add((order, () => ((DeliveryOrder)order).OrderType = orderType));

            public void ChangeOrderItemComment(string comment, IOrder order, IOrderCookingItem item) =>
                Changes.Add((order, () => ((OrderItem)item).Comment = new ItemComment { Comment = comment }));

            public void ChangeDeliveryComment(string comment, IDeliveryOrder order) =>
                Changes.Add((order, () => ((DeliveryOrder)order).Comment = comment));

            public void ChangeClientComment(string comment, IClient client) =>
                Changes.Add((client, () => ((Client)client).Comment = comment));
        }
    }

    public sealed class DeliveryOrder : IDeliveryOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public IOrderType OrderType { get; set; }
        public string Comment { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
        public TimeSpan? ExpectedDuration { get; set; }
        public IAddress Address { get; set; }
        public IClient Client { get; set; }
        public List<IOrderItem> Items { get; } = new List<IOrderItem>();
        public List<IPaymentItem> Donations { get; } = new List<IPaymentItem>();
        public List<IPaymentItem> Payments { get; } = new List<IPaymentItem>();
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        IReadOnlyList<IPaymentItem> IOrder.Donations => Donations;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }

    public sealed class OrderItem : IOrderProductItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public OrderItemStatus Status { get; set; }
        public IOrderItemComment Comment { get; set; }
        public IProduct Product { get; set; }
    }

    public sealed class ItemComment : IOrderItemComment
    {
        public string Comment { get; set; }
    }

    public sealed class Product : IProduct
    {
        public string Name { get; set; }
    }

    public sealed class Address : IAddress
    {
        public IStreet Street { get; set; }
        public string House { get; set; }
        public string Building { get; set; }
    }

    public sealed class Street : IStreet
    {
        public string Name { get; set; }
        public ICity City { get; set; }
    }

    public sealed class City : ICity
    {
        public string Name { get; set; }
    }

    public sealed class Client : IClient
    {
        public string Comment { get; set; }
    }

    public sealed class OrderType : IOrderType
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class DonationType : IDonationType
    {
        public IEnumerable<IPaymentType> PaymentTypes { get; set; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; }
        public decimal Sum { get; set; }
        public IPaymentType Type { get; set; }
    }
}
