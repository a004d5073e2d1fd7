/*
 * Holds shared sentinel values and the plain data records (addresses, drivers, files,
 * notifications, orders and order items) that are serialized as JSON with Newtonsoft. Most string
 * fields start as empty strings or the nullID sentinel rather than null, although File._id,
 * File.data and Notification.entity start as null. Order derives its item counts and its delivery
 * and pickup flags from its orderItems list each time they are read. OrderItem keeps its photo ids
 * in a file store, so the photo id list is rebuilt when read and merged into the store when
 * written.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MauiRouteApp.Datatier.Maindefs
{
    public static class Constants
    {
        public const string nullDate = "";
        public const long nullTimestamp = 999999999999999;
        public const string nullID = "99999999-9999-9999-9999-999999999999";
        public const string nullTime = "";
        public const string startingStopID = "629aba5b-cb36-4492-989a-e49d9b0eb4a3";
        public const string endingStopID = "c08f7465-526d-406e-8a4d-86c92faaa621";
        public const string lunchStopID = "fb2daf18-8d4f-4c7a-9c1e-0ffaf976c520";
        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        /// <summary>
        /// Returns an empty string instead of throwing, both for a null key and for a key with no
        /// entry, so GetString(null) and GetString("missing") both give "".
        /// </summary>
        public static string GetString(string key)
        {
            if (key == null) return "";
            if (!Strings.ContainsKey(key))
                return "";
            return Strings[key];
        }
    }
    public class Address
    {
        public string streetNumber = "";
        public string route = "";
        public string locality = "";
        public string country = "";
        public string adminLevel1 = "";
        public string adminLevel2 = "";
        public string postalCode = "";
        public string postalTown = "";
        public string formattedAddress = "";
        /// <summary>
        /// Starts true, so an address counts as valid until something sets this to false.
        /// </summary>
        public bool isValid = true;
        public string lat = "";
        public string lng = "";
        public string phoneNumber = "";
    }
    public class AppCenterCrashInfo
    {
        public Driver driver;
        public Route route;
    }
    public class Driver
    {
        /// <summary>
        /// Defaults to the nullID sentinel rather than null, as do site_id and the other id fields
        /// in these records.
        /// </summary>
        public string _id = Constants.nullID;
        public string site_id = Constants.nullID;
        public string firstName = "";
        public bool isActive = true;
        public string lastName = "";
        public string passwordHash = "";
        public string cellPhone = "";
        public string userName = "";
        public string workPhone = "";
        public string nickName = "";
    }
    public class DriverIdentity
    {
        /// <summary>
        /// Serializes as lowercase "id" and "provider"; with the required modifier, code that
        /// constructs this type with new must set both properties.
        /// </summary>
        [JsonProperty("id")] 
        public required string Id { get; set; }
        [JsonProperty("provider")] 
        public required string Provider { get; set; }
    }
    public class File
    {
        /// <summary>
        /// Unlike the other id fields here, this one has no default and stays null until it is
        /// assigned.
        /// </summary>
        public string _id;
        public string entity_id = "";
        public string extension = "";
        public string fileType = "";
        public string kind = "";
        public string name = "";
        public byte[] data;
    }
    public class Notification
    {
        public string command = "";
        public string exceptSessionToken = "";
        public string kind = "";
        public List<UpdateFieldData> fields = new();
        /// <summary>
        /// Kept as a raw JObject, so the entity's shape is not fixed by this type.
        /// </summary>
        public JObject entity;
    }
    public class Order
    {
        public string _id = Constants.nullID;
        public string stop_id = Constants.nullID;
        public string creditPONumber = "";
        public string deliveryTicketNumber = "";
        public string invoiceNumber = "";
        public string managementID = "";
        public string notes = "";
        public string orderNumber = "";
        public string poNumber = "";
        public string rmaNumber = "";
        public string salesPerson = "";
        public long codAmount;
        public List<OrderItem> orderItems = new();

        /// <summary>
        /// Returns null when no item matches, and returns the first match if two items share an id.
        /// </summary>
        public OrderItem GetOrderItemById(string id)
        {
            return orderItems.FirstOrDefault(orderItem => orderItem._id == id);
        }
        /// <summary>
        /// The Select is an identity step; only the Count filter matters. For items with actions
        /// deliver, pickup and deliver, this gives 2 and TotalItemsToPickup gives 1.
        /// </summary>
        public int TotalItemsToDeliver
        {
            get
            {
                return orderItems.Select(orderItem => orderItem)
                    .Count(orderItem => orderItem.action == OrderItemAction.deliver);
            }
        }

        public int TotalItemsToPickup
        {
            get
            {
                return orderItems.Select(orderItem => orderItem)
                    .Count(orderItem => orderItem.action == OrderItemAction.pickup);
            }
        }

        /// <summary>
        /// isDelivery and isPickup are independent: a mixed order has both true, and an order with
        /// an empty item list has both false.
        /// </summary>
        public bool isDelivery
        {
            get
            {
                return orderItems.Any(o => o.action == OrderItemAction.deliver);
            }
        }

        public bool isPickup
        {
            get
            {
                return orderItems.Any(o => o.action == OrderItemAction.pickup);
            }
        }
    }
    public class OrderItem
    {
        public string _id = Constants.nullID;
        public string order_id = Constants.nullID;
        public string part_id = Constants.nullID;
        public bool isComplete;
        public bool isLargePart;
        public string partDescription { get; set; } = "";
        public string partModel = "";
        public string partStockNumber = "";
        public string partTagNumber = "";
        public string partYear = "";
        public long partAmount;
        public string notes { get; set; } = "";
        public OrderItemAction action;

        /// <summary>
        /// Built from the remote entries in the file store each time it is read, not stored; Order
        /// = 1 makes it serialize after the fields without an explicit order. Replace makes reading
        /// call the setter instead of filling the copy the getter returns.
        /// </summary>
        [JsonProperty(Order = 1, ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> photoFile_ids
        {
            // Only remote entries are listed, so a photo still held locally is left out of the
            // serialized ids. Each read returns a new list, so changing that list leaves the store
            // untouched.
            get
            {
                return TransientFileStore.Items
                    .Where(tf => tf.IsRemote)
                    .Select(tf => tf.Identifier)
                    .ToList();
            }
            set
            {
                // Adds the incoming ids as remote entries first, then drops remote entries not in
                // the incoming list. Local entries are left alone, so photos still waiting to
                // upload survive a refresh from the server.
                TransientFileStore.AddMany(value, TransientFileState.Remote);
                
                foreach (var tf in TransientFileStore.Items)
                {
                    // With remote entries a and b plus local entry c, an incoming list [b, d] adds
                    // d as remote, and then this check deletes a because it is not in the list; c
                    // is kept because it is local.
                    if (tf.State == TransientFileState.Remote && !value.Contains(tf.Identifier))
                    {
                        TransientFileStore.Delete(tf);
                    }
                }
            }
        }
        
        /// <summary>
        /// The store is the backing state for photoFile_ids, and each order item creates its own
        /// store instance.
        /// </summary>
        [JsonRequestIgnore]
        public TransientFileStore<OrderItemPhoto> TransientFileStore = new TransientFileStore<OrderItemPhoto>();
    }
}
