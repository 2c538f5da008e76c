using System;
using System.Collections.Generic;
using System.Linq;

namespace MQTTClientDriver
{
    [Serializable]
    public class MQTTNode
    {
        public int ConnectionId { get; set; } //Connection the node connects to.
        public int Id { get; set; }
        public String Address //This should just return the paramters from ConnectionId and Id.
        {
            // Computed, not stored; having no setter, XmlSerializer skips it. ConnectionId 2, Id 5
            // gives "N2S5".
            get
            {
                return "N" + this.ConnectionId.ToString() + "S" + this.Id.ToString();
            }
        }
        public List<MQTTProperty> PropertyList = new List<MQTTProperty>();
    }
}
