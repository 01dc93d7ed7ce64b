/*
 * Holds a tip's payment type id and amount, mapped to JSON "id" and "sum".
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.Plugin.Delivery.DTOs
{
    public class Tip
    {
        [JsonProperty("id")]
        public Guid TipTypeId { get; set; }
        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }
}
