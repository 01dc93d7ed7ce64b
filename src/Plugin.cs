/*
 * Reacts to each created or updated delivery order and edits it step by step through the front
 * API. It may remove a tip donation. It switches pick-up and delivery orders to exact-time types
 * when the expected time is far enough ahead, and then stamps newly added items with that time. It
 * geocodes the address, prepends a route text from Google Maps to the delivery comment and turns a
 * "$" amount in the comment into a tip donation. Each change uses its own edit session, submitted
 * at once, and the order is read again before most steps so each edit starts from the latest
 * state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using LormeDor.Front.Plugin.Delivery.Extension;
using LormeDor.Front.Plugin.Delivery.GoogleMaps;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using PluginContext = Resto.Front.Api.PluginContext;
using ResourceDelivery = LormeDor.Front.Plugin.Delivery.Properties.Resources;
using SettingsDelivery = LormeDor.Front.Plugin.Delivery.Properties.Settings;

namespace LormeDor.Front.Plugin.Delivery {
	[PluginLicenseModuleId(21016318)]
	public sealed class Plugin : IFrontPlugin {
		/// <summary>
		/// Holds the order notification subscription so that Dispose can end it.
		/// </summary>
		private readonly CompositeDisposable _subscriptions;
		private Dictionary<Guid, DateTime> _ordersLastCallTime { get; set; }
		private List<IEditSession> _notSubmittedEditSessions { get; set; }

		public Plugin() {
			_notSubmittedEditSessions = new List<IEditSession>();
			_subscriptions = new CompositeDisposable();
			_ordersLastCallTime = new Dictionary<Guid, DateTime>();
			// Only Created and Updated events reach the handler. Other event types are dropped
			// here.
			var subscription = PluginContext.Notifications
				.DeliveryOrderChanged
				.Where(d => d.EventType == EntityEventType.Updated || d.EventType == EntityEventType.Created)
				.Subscribe(HandlerDeliveryOrderUpdate);
			_subscriptions.Add(subscription);
			PluginContext.Operations.AddNotificationMessage(ResourceDelivery.StartingMessage, "Plugin.Delivery");
		}

		/// <summary>
		/// Runs the edit flow for one changed delivery order. First it may remove an existing tip
		/// donation, then it hands the order to EditOrder.
		/// </summary>
		private void HandlerDeliveryOrderUpdate(EntityChangedEventArgs<IDeliveryOrder> deliveryOrder) {
			try {
				ICredentials cr = PluginContext.Operations.GetCredentials();
				var order = PluginContext.Operations.GetOrderById(deliveryOrder.Entity.Id);
				var tipItem = deliveryOrder
					.Entity
					.Donations
					.FirstOrDefault(rce => rce.Id == SettingsDelivery.Default.TipTypeId);
				// A tip donation is deleted only when the order is still New and its comment
				// carries the "add on Delivery" marker that EditOrder appends after the "$" word.
				if (tipItem != null &&
				    deliveryOrder.Entity.Status == OrderStatus.New &&
				    deliveryOrder.Entity.Comment.Contains("add on Delivery")) {
					PluginContext.Operations.DeleteDonation(cr,order, tipItem);	
				}
				EditOrder(deliveryOrder.Entity);

			} catch (Exception e) {
				// Errors are logged and not rethrown, so a failing order does not propagate out of
				// the notification callback.
				PluginContext.Log.Error("HandlerDeliveryOrderUpdate", e);
			}
		}

		private void EditOrder(IDeliveryOrder currentOrder) {
            try {
				// Blocks the calling thread for five seconds, and then reads the order again so
				// that all later steps start from its state after the pause.
				Thread.Sleep(5000);
				currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
				PluginContext.Log.Info($"currentOrder number: {currentOrder.Number}");
				string rawComment = currentOrder.Comment;
				IEditSession session = PluginContext.Operations.CreateEditSession();
               
                bool needUpdateDeliverySystem = false;
                // Computed once from this read. It is negative when the expected time has passed,
                // so neither type switch applies. Example: the order is expected in 40 minutes,
                // with client and courier limits of 25 and 45. A pick-up order is switched, but a
                // delivery order is not.
                TimeSpan timeToDeliver = currentOrder.ExpectedDeliverTime - DateTime.Now;

                /// Set Type Order "Exact time pick up"
                if (currentOrder.OrderType.Name == ResourceDelivery.PickUp && timeToDeliver.TotalMinutes >= SettingsDelivery.Default.TimeDeliveryByClient)
                {
                    // First throws when no order type has this name. The catch below then logs it,
                    // and the remaining steps are skipped.
                    IOrderType exactTimeOrder = PluginContext.Operations.GetOrderTypes().First(t => t.Name == ResourceDelivery.ExactTimePickUp);

                    currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
                    session.SetOrderType(exactTimeOrder, currentOrder);
					PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(), session);

                    PluginContext.Log.Info("Change delivery type from: \"PICK UP\" to: \"EXACT TIME PICK UP\".");
                    needUpdateDeliverySystem = true;
                }

                /// Set Type Order "Exact time delivery"
                if (currentOrder.OrderType.Name == ResourceDelivery.Delivery && timeToDeliver.TotalMinutes >= SettingsDelivery.Default.TimeDeliveryByCourier)
                {
                    IOrderType exactTimeDelivery = PluginContext.Operations.GetOrderTypes().First(t => t.Name == ResourceDelivery.ExactTimeDelivery);

                    currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
					// A fresh session is needed because a session may already have been submitted
					// in the pick-up branch.
					session = PluginContext.Operations.CreateEditSession();
					session.SetOrderType(exactTimeDelivery, currentOrder);
					PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(), session);

                    PluginContext.Log.Info("Change delivery type from: \"DELIVERY\" to: \"EXACT TIME DELIVERY\".");
                    needUpdateDeliverySystem = true;
                }

                // Read again so that the later steps see the order type changed above.
                currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);

                // Item comments are stamped only when this call switched the order type.
                if (needUpdateDeliverySystem)
                {
                    DateTime time = currentOrder.ExpectedDeliverTime;
         
                    if (currentOrder.ExpectedDuration != null)
                    {
                        // The stamped time is the delivery time minus the expected duration.
                        // Example: delivery at 18:00 with a 30 minute duration gives 17:30. It is
                        // formatted as a 12-hour clock plus AM/PM in the current culture, followed
                        // by month and day.
                        time = (DateTime)(currentOrder.ExpectedDeliverTime - currentOrder.ExpectedDuration);
                    }

					string timeToComment = SettingsDelivery.Default.PrefixCommentTime + " " + time.ToString("hh:mm tt MM/dd");
                    PluginContext.Log.Info("timeToComment: " + timeToComment);
                    currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);

                    // Only items with status Added are stamped. Each one is edited and submitted
                    // in its own session.
                    foreach (IOrderCookingItem product in currentOrder.Items.OfType<IOrderCookingItem>().Where(product => product.Status == OrderItemStatus.Added))
                    {
                        string comment = string.Empty;
                        if (product.Comment != null) comment = product.Comment.Comment;

                        currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
						session = PluginContext.Operations.CreateEditSession();
						// An empty item comment gets the time text alone. Otherwise the time text
						// goes on a new line below the existing comment.
						session.ChangeOrderItemComment(String.IsNullOrEmpty(comment) ? timeToComment : comment + "\n" + timeToComment, currentOrder, product);
						PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(), session);
                    }
                    currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
                }

                GoogleMapsApiClient googleMapsApiClient = new GoogleMapsApiClient(SettingsDelivery.Default.GoogleMapsApiKey, SettingsDelivery.Default.GoogleMapsURI);

                IAddress deliveryAddress = currentOrder.Address;
                string addressLine = "";

                // Parts are joined with " + " and stop at the first missing part. Example: city
                // "CityA", street "Main" and house "12", with no building, give "CityA + Main +
                // 12". Without a city the line stays empty.
                if (deliveryAddress != null)

                    if (deliveryAddress.Street?.City?.Name != null)
                    {
                        addressLine += deliveryAddress.Street.City.Name;
                        if (deliveryAddress != null)
                            if (deliveryAddress.Street?.Name != null)
                            {
                                addressLine += " + " + deliveryAddress.Street.Name;
                                if (deliveryAddress != null && deliveryAddress.House != null)
                                {
                                    addressLine += " + " + deliveryAddress.House;
                                    if (deliveryAddress != null && deliveryAddress.Building != null)
                                    {
                                        addressLine += " + " + deliveryAddress.Building;
                                    }
                                }
                            }
                    }

                // A zero cafe latitude or longitude, or an empty address, skips the route and the
                // tip handling entirely.
                if (!string.IsNullOrEmpty(addressLine) && SettingsDelivery.Default.CafeLatitude != 0 && SettingsDelivery.Default.CafeLongitude != 0)
                {
                    string directions = "";
                    Location customerHomeLocation = googleMapsApiClient.GetCoordinates(addressLine);

                    if (customerHomeLocation == null)
                    {
                        directions = "Couldn't find the address";
                    }
                    PluginContext.Log.Info("Line 223");
                    GoogleMapsCoordinates cafeCoordinates = new GoogleMapsCoordinates(SettingsDelivery.Default.CafeLatitude, SettingsDelivery.Default.CafeLongitude);
                    GoogleMapsCoordinates customerHomeCoordinates = customerHomeLocation == null ? null : new GoogleMapsCoordinates(customerHomeLocation.Lat, customerHomeLocation.Lng);
                    // Short-circuiting means the directions request runs only when geocoding found
                    // the address. Any failure leaves the fixed fallback text.
                    if (customerHomeCoordinates == null || googleMapsApiClient.TryGetDirectionsInfo(cafeCoordinates, customerHomeCoordinates, out directions) == false)
                    {
                        directions = "Couldn't find the address";
                    }

                    // The tip is taken from the first space-separated word in the comment that
                    // contains "$". For example, "call $5.50 door" gives 5.50. A comment with no
                    // "$" word, or whose "$" word is no number (such as "$"), has no tip.
                    List<string> comments = (rawComment ?? string.Empty).Split(new string[]{ " " }, StringSplitOptions.None).ToList();
                    // When no word contains "$", FirstOrDefault yields null and IndexOf returns
                    // -1, because Split never produces null entries.
                    var index = comments.IndexOf(comments.FirstOrDefault(r => r.Contains("$")));
                    Tip tip = null;
                    // Parsing uses the invariant culture, so "." is the decimal point and "," is
                    // read as a group separator. "$5,50" therefore parses as 550. Replace strips
                    // every "$" in the word.
                    if (index >= 0 && decimal.TryParse(comments[index].Replace("$", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal sumTips)) {
                        comments[index]+= " add on Delivery";
                    
						tip = new Tip {
							Sum = sumTips,
							TipTypeId = SettingsDelivery.Default.TipTypeId
						};
                    }
                    // Splitting and rejoining on single spaces keeps the original spacing. The
                    // only change is the marker added after the tip word.
                    rawComment = string.Join(" ",comments.ToArray());
					var cr = PluginContext.Operations.GetCredentials();
					// A null tip makes AddTipsToOrder return at once.
					AddTipsToOrder(currentOrder, tip, cr);

					PluginContext.Log.Info("rawComment: " + rawComment);
                    PluginContext.Log.Info("Comment to delivery: " + directions);
                    currentOrder = PluginContext.Operations.GetDeliveryOrderById(currentOrder.Id);
                    // When the route text is already in the comment, nothing is written. This
                    // keeps later updates of the same order from prepending the text again,
                    // including the fallback text.
                    if (!rawComment.Contains(directions))
                    {
                        session = PluginContext.Operations.CreateEditSession();
                        // The route text goes first, followed by the original comment with any tip
                        // marker.
                        session.ChangeDeliveryComment(String.IsNullOrEmpty(rawComment) ? directions : directions + " " + rawComment, currentOrder);
                        // The client comment is replaced with the route text alone.
                        session.ChangeClientComment(directions, currentOrder.Client);
						// One submit applies both the delivery comment and the client comment
						// changes.
						PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(), session);
                        PluginContext.Log.Info( "ChangeDeliveryComment success!");
                        
                    }
                }
            }catch (ConstraintViolationException e)
            {
                // Constraint violations are also shown to the user as an error message. Other
                // errors are only logged.
                PluginContext.Operations.AddErrorMessage(e.Message, "LormeDor.Front.Plugin.Delivery");
                PluginContext.Log.Error("HandlerDeliveryOrderUpdate", e);
            }
            catch (Exception exception) {
				PluginContext.Log.Error("HandlerDeliveryOrderUpdate", exception);
			}
		}

		/// <summary>
		/// Adds the parsed tip as a donation unless one of several guards applies. The guards are a
		/// payment of the tip type, any existing donation, or the marker in the comment passed in.
		/// Note that this is the comment read before the marker is written.
		/// </summary>
		private static void AddTipsToOrder(IOrder order, Tip tips, ICredentials credentials) {
			if (tips == null) {
				return;
			}

			// Проверяем добавлены ли чаевые
			var orderB = PluginContext.Operations.GetOrderById(order.Id);
			var tipItem = orderB
				.Payments
				.FirstOrDefault(rce => rce.Type.Id == tips.TipTypeId);
			if (tipItem != null) {
				return;
			}

			// Проверяем добавлены ли услуги, считается что если добавлены какие-то услуги, то чаевые уже добавлены
			if(orderB.Donations.Count() > 0)
				return;
			// Проверяем добавлены ли уже чаевые
			if (order.Comment.Contains("add on Delivery"))
				return;
			

			PluginContext.Log.Info("Adding tip to order");
			// The donation type must offer a payment type whose id equals the configured tip id.
			// The same id picks the payment type below.
			var donationType = PluginContext
				.Operations
				.GetDonationTypesCompatibleWith(order)
				.FirstOrDefault(dt => dt.PaymentTypes.Any(pt => pt.Id == tips.TipTypeId));

			// Without a matching donation type, no tip is added and nothing is logged.
			if (donationType == null) {
				return;
			}

			var paymentType = donationType.PaymentTypes.FirstOrDefault(pt => pt.Id == tips.TipTypeId);
			PluginContext.Log.Info($"Tip sum {tips.Sum}");
			PluginContext.Operations
				.AddDonation(credentials, order, donationType, paymentType, null, true, tips.Sum);
			PluginContext.Log.Info($"Tip '{tips.Sum}' added. Order '{order.Number}' id '{order.Id}'");
		}
		/// <summary>
		/// Ends the order subscription, so no further handler calls come from it.
		/// </summary>
		public void Dispose() {
			_subscriptions.Dispose();
		}
	}
	/// <summary>
	/// Tip amount and tip type id. The id is compared with payment type ids in AddTipsToOrder.
	/// </summary>
	public class Tip {
		[JsonProperty("id")]
		public Guid TipTypeId { get; set; }

		[JsonProperty("sum")]
		public decimal Sum { get; set; }
	}
}
