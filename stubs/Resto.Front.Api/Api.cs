// Stand-in for the front system's plug-in API (its own assembly, served by no registry): only the
// types and members that the plug-in calls, written from its callers. FrontSystem.cs stands in for
// the front system that implements them.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    /// <summary>Set by the front system before it creates the plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IOperationService
    {
        void AddNotificationMessage(string message, string source);
        void AddErrorMessage(string message, string source, TimeSpan? timeout = null);
        ICredentials AuthenticateByPin(string pin);
        IOrder GetOrderById(Guid orderId);
        IDeliveryOrder GetDeliveryOrderById(Guid orderId);
        IEnumerable<IOrderType> GetOrderTypes();
        IEnumerable<IDonationType> GetDonationTypesCompatibleWith(IOrder order);
        IPaymentItem AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, object additionalData, bool isProcessedExternally, decimal sum);
        void DeleteDonation(ICredentials credentials, IOrder order, IPaymentItem donation);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The front system loads the plug-in only when its licence holds this module.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType { Created, Updated }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity)
        {
            EventType = eventType;
            Entity = entity;
        }

        public EntityEventType EventType { get; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IAddress
    {
        IStreet Street { get; }
        string House { get; }
        string Building { get; }
    }

    public interface IStreet
    {
        string Name { get; }
        ICity City { get; }
    }

    public interface ICity
    {
        string Name { get; }
    }

    public interface IClient
    {
        string Comment { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum OrderServiceTypes { DeliveryByCourier, DeliveryByClient }

    public interface IOrderType
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Closed }

    public enum OrderItemStatus { Added, Cooking }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IOrderType OrderType { get; }
        string Comment { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Donations { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DateTime ExpectedDeliverTime { get; }
        TimeSpan? ExpectedDuration { get; }
        IAddress Address { get; }
        IClient Client { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
    }

    public interface IOrderCookingItem : IOrderItem
    {
        OrderItemStatus Status { get; }
        IOrderItemComment Comment { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
    }

    public interface IProduct
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IDonationType
    {
        IEnumerable<IPaymentType> PaymentTypes { get; }
    }

    /// <summary>A payment or a donation of an order.</summary>
    public interface IPaymentItem
    {
        Guid Id { get; }
        decimal Sum { get; }
        IPaymentType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Records changes; the front system applies them in SubmitChanges.</summary>
    public interface IEditSession
    {
        void SetOrderType(IOrderType orderType, IOrder order);
        void ChangeOrderItemComment(string comment, IOrder order, IOrderCookingItem item);
        void ChangeDeliveryComment(string comment, IDeliveryOrder order);
        void ChangeClientComment(string comment, IClient client);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }
}
