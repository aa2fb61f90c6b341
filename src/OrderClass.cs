/*
 * Plain data classes that mirror the nested JSON of one online order. An order holds a config, a
 * customer, a payment and a bill, plus a list of dishes, and each dish holds option sets of
 * options. They have no behaviour, and every member is a public settable property, so a JSON
 * deserializer can fill it by name.
 */
using System.Collections.Generic;

namespace SambaPOSExt
{
    // One online order as the ordering cloud sends it; the member names are the cloud's JSON names.
    public class OrderClass
    {
        public string _id { get; set; }
        public long created { get; set; }
        public string notes { get; set; }
        public ConfigClass config { get; set; }
        public CustomerClass customer { get; set; }
        public PaymentClass payment { get; set; }
        public BillClass bill { get; set; }
        /// <summary>
        /// This list is not initialised, so it stays null, not empty, when the JSON has no dishes.
        /// </summary>
        public List<DishClass> dishes { get; set; }
    }

    public class ConfigClass
    {
        public string service { get; set; }
        public string table { get; set; }
        public string destination { get; set; }
        public string date { get; set; }
        public string time { get; set; }
    }

    public class CustomerClass
    {
        public string name { get; set; }
        public string phone { get; set; }
        public string city { get; set; }
    }

    public class PaymentClass
    {
        public string method { get; set; }
        public string status { get; set; }
    }

    public class BillClass
    {
        /// <summary>
        /// Bill amounts are strings, so readers must parse them and handle null when a property is
        /// absent.
        /// </summary>
        public string discount { get; set; }
        public string tip { get; set; }
        public string total { get; set; }
        public List<FeeClass> fees { get; set; }
    }

    public class FeeClass
    {
        public string name { get; set; }
        /// <summary>
        /// The fee value is typed as decimal, so unlike the string amounts on the bill and the
        /// dishes it needs no parsing.
        /// </summary>
        public decimal value { get; set; }
    }

    public class DishClass
    {
        public string name { get; set; }
        /// <summary>
        /// Quantity and price are strings too, as is quantity on OptionClass.
        /// </summary>
        public string qty { get; set; }
        public string price { get; set; }
        public string notes { get; set; }
        public string unsync_food_name { get; set; }
        public List<OptionSetClass> option_sets { get; set; }
    }

    public class OptionSetClass
    {
        public string name { get; set; }
        public List<OptionClass> options { get; set; }
    }

    public class OptionClass
    {
        public string name { get; set; }
        public string quantity { get; set; }
    }
}
