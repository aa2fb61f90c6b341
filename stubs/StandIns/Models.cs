// Records kept by the stand-in servers (tickets, products, entities), as tests read them back.
using System.Collections.Generic;

namespace StandIns
{
    public class StandInTicket
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Department { get; set; }
        public string User { get; set; }
        public string Terminal { get; set; }
        public List<StandInEntityRef> Entities { get; set; } = new List<StandInEntityRef>();
        public Dictionary<string, string> States { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, decimal> Calculations { get; set; } = new Dictionary<string, decimal>();
        public List<StandInOrderLine> Orders { get; set; } = new List<StandInOrderLine>();
        public List<string> Commands { get; set; } = new List<string>();
    }

    public class StandInEntityRef
    {
        public string EntityType { get; set; }
        public string Name { get; set; }
    }

    public class StandInOrderLine
    {
        public string Name { get; set; }
        public string MenuItemName { get; set; }
        public string Portion { get; set; }
        public string Note { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        public Dictionary<string, string> States { get; set; } = new Dictionary<string, string>();
    }

    public class StandInProduct
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string GroupCode { get; set; }
        public Dictionary<string, decimal> Portions { get; set; } = new Dictionary<string, decimal>();
    }

    public class StandInEntity
    {
        public string EntityType { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> CustomData { get; set; } = new Dictionary<string, string>();
    }
}
