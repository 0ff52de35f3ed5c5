/*
 * Groups an exchange name, a route string and an untyped data object.
 */
using System;

namespace KKMLib.Models
{
    public class RequestRabbit
    {
        public string Exchange { get; set; }
        public string Route { get; set; }
        public Object Data { get; set; }

        public RequestRabbit() { }
    }
}
