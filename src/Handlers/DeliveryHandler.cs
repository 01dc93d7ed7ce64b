/*
 * Reacts to each created or updated delivery order by changing it through one edit session and
 * submitting that session once at the end. EditOrder drives the steps in order: reload the order,
 * maybe switch a pick-up or delivery type to its exact-time variant, and only after such a switch
 * stamp cooking items with a start-time comment. It then geocodes the address, writes route text
 * and any "$" tip into the comments, and adds the tip as a donation. Each step takes and returns
 * the running "needs submit" flag, and the order is reloaded by id between steps. Failed
 * submissions are kept in a list.
 */
using LormeDor.Front.Plugin.Delivery.DTOs;
using LormeDor.Front.Plugin.Delivery.Extension;
using LormeDor.Front.Plugin.Delivery.GoogleMaps;
using LormeDor.Front.Plugin.Delivery.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;

namespace LormeDor.Front.Plugin.Delivery.Handlers
{
    public class DeliveryHandler : IDisposable
    {
        /// <summary>
        /// Holds the order-change subscription; Dispose releases it so no more events reach the
        /// handler.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;
        /// <summary>
        /// Edit sessions whose SubmitChanges threw; sessions are only ever appended here.
        /// </summary>
        List<IEditSession> _notSubmittedEditSessions { get; set; }

        public DeliveryHandler()
        {
            _notSubmittedEditSessions = new List<IEditSession>();
            _subscriptions = new CompositeDisposable();
            // Only Created and Updated events pass the filter, so removals and other event types
            // never reach HandlerDeliveryOrderUpdate.
            _subscriptions.Add(PluginContext.Notifications.DeliveryOrderChanged.Where(d => d.EventType == EntityEventType.Updated || d.EventType == EntityEventType.Created)
                .Subscribe(HandlerDeliveryOrderUpdate));
        }

        private void HandlerDeliveryOrderUpdate(EntityChangedEventArgs<IDeliveryOrder> deliveryOrder)
        {
            try
            {
               // EditOrder catches its own exceptions and, having no await, runs to completion on
               // the calling thread, including both of its five-second waits.
               EditOrder(deliveryOrder.Entity);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("HandlerDeliveryOrderUpdate", e);
            }
        }

        async void EditOrder(IDeliveryOrder currentOrder)
        {
            try
            {
                // Waits five seconds, then reloads the order by id so every later step reads the
                // stored order rather than the event's copy.
                Thread.Sleep(5000);
                currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
                var es = PluginContext.Operations.CreateEditSession();
                // Time left until the promised delivery, e.g. due at 19:00 with now at 18:00 gives
                // 60 minutes; it is negative once that time has passed.
                var t = currentOrder.ExpectedDeliverTime - DateTime.Now;
                var isNeedTosubmit = false;
                var currentTypeName = currentOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByClient ? "\"PICK UP\"" : "\"DELIVERY\"";
                PluginContext.Log.Info($"CurrentOrder number: {currentOrder.Number}");
                PluginContext.Log.Info($"OrderType of current order: {currentTypeName}");
                bool isChangedType;
                // The flag is threaded through each step, so a later step can set it but never
                // clear it.
                isNeedTosubmit = TryUpdateOrderType(es, currentOrder,  t, isNeedTosubmit, out isChangedType);
                currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
                if(isChangedType)
                {
                    // Cooking-item comments are written only when the order type was switched in
                    // this run.
                    isNeedTosubmit = TryUpdateCommentsCookingItems(es, currentOrder, isNeedTosubmit);
                    currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
                }
                var addressForRequest = GetFullAddress(currentOrder.Address);
                // Directions, tips and comment updates run only for a non-empty address and when
                // neither configured cafe coordinate is 0.
                if (!string.IsNullOrEmpty(addressForRequest) && 
                    Settings.Default.CafeLatitude != 0 &&
                    Settings.Default.CafeLongitude != 0 )
                { 
                    var directions = TryGetDirections(addressForRequest);
                    isNeedTosubmit = TryAddTips(es, currentOrder, directions, currentOrder.Comment, isNeedTosubmit);
                    currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
                }                                                       
                if (isNeedTosubmit)
                {
                    // A second five-second wait comes before the submit; a failed submit keeps the
                    // session in _notSubmittedEditSessions instead of retrying it here.
                    Thread.Sleep(5000);
                    if (TrySubmit(es) == false)
                        _notSubmittedEditSessions.Add(es);
                }
            }
            catch (ConstraintViolationException e)
            {
                // Constraint violations are shown in the front UI as an error message as well as
                // logged; any other failure is only logged.
                PluginContext.Operations.AddErrorMessage(e.Message, "LormeDor.Front.Plugin.Delivery", null);
                PluginContext.Log.Error("HandlerDeliveryOrderUpdate", e);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("HandlerDeliveryOrderUpdate", e);
            }
        }
        /// <summary>
        /// Switches "PICK UP" to "EXACT TIME PICK UP" or "DELIVERY" to "EXACT TIME DELIVERY" when
        /// the order is due at least the configured number of minutes away. Example: with
        /// TimeDeliveryByClient at 60, a pick-up due in 90 minutes gives 90 &gt;= 60 and is
        /// switched, while one due in 30 minutes is left alone and a warning is logged. The change
        /// is only queued on the edit session, and isChangeType reports it to the caller.
        /// </summary>
        private static bool TryUpdateOrderType(IEditSession editSession, IDeliveryOrder currentOrder, 
            TimeSpan timeToDelivery, bool isNeedTosubmit, out bool isChangeType)
        {
            isChangeType = false;
            if (currentOrder.OrderType.Name == Resources.PickUp)
            {
                
                if (timeToDelivery.TotalMinutes >= Settings.Default.TimeDeliveryByClient)
                {
                    PluginContext.Log.Info("Trying to find and set orderType \"EXACT TIME PICK UP\"...");
                    // First throws when no order type carries the resource name, which ends
                    // EditOrder in its catch before anything is submitted.
                    var oType = PluginContext.Operations.GetOrderTypes().First(t => t.Name == (Resources.ExactTimePickUp ?? ""));
                    currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
                    editSession.SetOrderType(oType, currentOrder);
                    isNeedTosubmit = true;
                    isChangeType = true;
                    PluginContext.Log.Info("Change delivery type from: \"PICK UP\" to: \"EXACT TIME PICK UP\".");
                }
                else
                {
                    PluginContext.Log.Warn($"Delivery {currentOrder.Number} will not be change. Since the client's expected arrival time is less than that specified in the config.");
                }
            }
            if (currentOrder.OrderType.Name == Resources.Delivery)
            {
                if (timeToDelivery.TotalMinutes >= Settings.Default.TimeDeliveryByCourier)
                {
                    PluginContext.Log.Info("Trying to find and set orderType \"EXACT TIME DELIVERY\"...");
                    var oType = PluginContext.Operations.GetOrderTypes().First(t => t.Name == (Resources.ExactTimeDelivery ?? ""));
                    currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
                    editSession.SetOrderType(oType, currentOrder);
                    isNeedTosubmit = true;
                    isChangeType = true;
                    PluginContext.Log.Info("Change delivery type from: \"DELIVERY\" to: \"EXACT TIME DELIVERY\".");
                }
                else
                {
                    PluginContext.Log.Warn($"Delivery {currentOrder.Number} will not be changed. Since the expected delivery time is less than specified in the config.");
                }
            }
            return isNeedTosubmit;
        }

        /// <summary>
        /// Appends "&lt;PrefixCommentTime&gt; &lt;start time&gt;" to the comment of every cooking
        /// item still in Added status, on a new line after any existing comment.
        /// </summary>
        private static bool TryUpdateCommentsCookingItems(IEditSession editSession, IDeliveryOrder currentOrder, bool isNeedTosubmit)
        {
            var expectedTime = currentOrder.ExpectedDeliverTime;
            // The start time is the expected delivery time minus the expected duration; e.g. 18:30
            // with a 45-minute duration gives 17:45, formatted as "05:45 PM" followed by
            // month/day.
            if (currentOrder.ExpectedDuration != null) expectedTime = expectedTime - currentOrder.ExpectedDuration ?? expectedTime;
            var TimeToComment = Settings.Default.PrefixCommentTime + " " + expectedTime.ToString("hh:mm tt MM/dd");
            PluginContext.Log.Info("TimeToComment: " + TimeToComment);
            currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
            foreach (var item in currentOrder.Items.OfType<IOrderCookingItem>().Where(product => product.Status == OrderItemStatus.Added))
            {
                // The product name comes from the product item that shares the cooking item's id
                // and is used only for logging; it is null when none matches.
                var productName = currentOrder.Items.OfType<IOrderProductItem>().FirstOrDefault(product => product.Id == item.Id)?.Product.Name;
                PluginContext.Log.Info("Trying to add a comment to the cookingItem '" + productName + "'");
                var comment = string.Empty;
                if (item.Comment != null) comment = item.Comment.Comment;
                // Example: an existing "no onions" becomes "no onions", a newline, then the time
                // text; an empty or null comment becomes just the time text.
                comment = string.IsNullOrEmpty(comment) ? TimeToComment : comment + "\n" + TimeToComment;
                currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
                editSession.ChangeOrderItemComment(comment, currentOrder, item);
                isNeedTosubmit = true;
                PluginContext.Log.Info("Added comment '" + comment + "' for cookingItem '" + productName +"'.");
            }
            return isNeedTosubmit;
        }

        /// <summary>
        /// Takes the first space-separated word of the delivery comment that contains "$" as a tip
        /// and replaces that word with "add on Delivery". It then adds the tip as a donation and
        /// puts the route text into the delivery and client comments.
        /// </summary>
        private bool TryAddTips(IEditSession editSession, IDeliveryOrder currentOrder, string text, string rawComment, bool isNeedTosubmit)
        {
            var cd = PluginContext.Operations.GetCredentials();
            var commentBits = (rawComment ?? string.Empty).Split(new string[]{" "}, StringSplitOptions.None).ToList();
            var tipBit = commentBits.FirstOrDefault(r => r.Contains("$"));
            Tip tips = null;
            if (tipBit != null)
            {
                // Parsing uses the invariant culture after every "$" is removed: "$12.50" gives
                // 12.50, while a word that does not parse, such as "$abc", leaves sum at 0 and
                // only logs a warning.
                decimal.TryParse(tipBit.Replace("$", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var sum);
                if (sum > 0)
                {
                    var index = commentBits.IndexOf(tipBit);
                    tips = new Tip() { Sum = sum, TipTypeId = Settings.Default.TipTypeId };
                    commentBits[index] = "add on Delivery";
                }
                else
                {
                    PluginContext.Log.Warn($"Tip amount '{tipBit}' in order {currentOrder.Number} is not positive and was not added.");
                }
            }
            rawComment = string.Join(" ", commentBits.ToArray());
            // The donation goes through Operations directly with the given credentials and is not
            // queued on editSession.
            AddTipsToOrder(currentOrder, tips, cd);
            PluginContext.Log.Info("rawComment: "+ rawComment);
            PluginContext.Log.Info("Comment to delivery: " + text);
            currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
            // Comments are rewritten only when the route text is missing from the comment or a tip
            // was found, so a later run over an already annotated order with no "$" word changes
            // nothing here.
            if (!rawComment.Contains(text) || tips != null)
            {
                // An empty comment becomes the route text alone, a comment already holding it is
                // kept as rebuilt, and otherwise the route text is put in front with a space.
                editSession.ChangeDeliveryComment(string.IsNullOrEmpty(rawComment) ? text : rawComment.Contains(text) ? rawComment : text + " " + rawComment, currentOrder);
                // The client comment is overwritten with the route text alone.
                editSession.ChangeClientComment(text, currentOrder.Client);
                isNeedTosubmit = true;
                PluginContext.Log.Info("ChangeDeliveryComment success!");
            }
            return isNeedTosubmit;
        }

        /// <summary>
        /// Finds the first donation type compatible with the order that offers a payment type whose
        /// id equals the configured TipTypeId, and adds the tip sum with it.
        /// </summary>
        private static void AddTipsToOrder(IOrder order, Tip tips, ICredentials credentials)
        {
            if (tips == null) return;
            PluginContext.Log.Info("Adding tip to order");
            var donationTypes = PluginContext.Operations.GetDonationTypesCompatibleWith(order);
            // When no compatible donation type offers that payment type, donation is null and the
            // next line throws, which reaches EditOrder's catch.
            var donation = donationTypes.FirstOrDefault(dt => dt.PaymentTypes.Any(pt => pt.Id == tips.TipTypeId));
            var paymentType = donation.PaymentTypes.FirstOrDefault(pt => pt.Id == tips.TipTypeId);
            PluginContext.Operations.AddDonation(credentials, order, donation, paymentType, null, true, tips.Sum);
            PluginContext.Log.Info($"Tip '{tips.Sum}' added. Order '{order.Number}' id '{order.Id}'");
        }

        /// <summary>
        /// Joins city, street, house and building with " + ", stopping at the first missing part,
        /// e.g. "City + Street + 12"; without a city name the result is empty, and EditOrder then
        /// skips directions.
        /// </summary>
        private static string GetFullAddress(IAddress iikoAdress)
        {
            var addressForRequest = string.Empty;
            if (iikoAdress != null)
            {
                if (iikoAdress.Street?.City?.Name != null)
                {
                    addressForRequest += iikoAdress.Street.City.Name;
                    if (iikoAdress != null && iikoAdress.Street?.Name != null)
                    {
                        addressForRequest += " + " + iikoAdress.Street.Name;
                        if (iikoAdress != null && iikoAdress.House != null)
                        {
                            addressForRequest += " + " + iikoAdress.House;
                            if (iikoAdress != null && iikoAdress.Building != null)
                                addressForRequest += " + " + iikoAdress.Building;
                        }
                    }
                }
            }
            return addressForRequest;
        }

        private string TryGetDirections(string addressForRequest )
        {
            // Geocodes the address with the configured key and URI, then asks for route info from
            // the cafe coordinates to the address coordinates.
            var gClient = new GoogleMapsApiClient(Settings.Default.GoogleMapsApiKey,Settings.Default.GoogleMapsURI);
            var addressLocation = gClient.GetCoordinates(addressForRequest);
            PluginContext.Log.Info("Line 223");
            var cafeCoordinates = new GoogleMapsCoordinates(Settings.Default.CafeLatitude,Settings.Default.CafeLongitude);
            var addressCoordinates = addressLocation == null ? null : new GoogleMapsCoordinates(addressLocation.Lat, addressLocation.Lng);
            // A failed geocode and a failed directions lookup both yield the same fallback text,
            // which still goes into the comments.
            if (addressCoordinates == null || !gClient.TryGetDirectionsInfo(cafeCoordinates, addressCoordinates, out var directions))
                directions = "Couldn't find the address";
            return directions;
        }

        /// <summary>
        /// Submits the whole session with the current credentials; any exception is logged and
        /// reported as false rather than thrown.
        /// </summary>
        private bool TrySubmit(IEditSession es)
        {
            try
            {
                PluginContext.Log.Info("TrySubmit started!");
                PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(), es);
                return true;
            }
            catch (Exception e)
            {
                PluginContext.Log.Info($"TrySubmit error {e}");
                return false;
            }
            
        }

        public void Dispose()
        {
            _subscriptions.Dispose();
        }
    }
}
