/*
 * Bundles a type string, a data string that starts empty, an integer and an object.
 */
using System;

namespace KKMLib.Models
{
    public class RequestSample
    {
        public RequestSample()
        {
        }

        public string Type { get; set; }
        public string DataString { get; set; } = "";
        public int Info { get; set; }
        public Object DataObject { get; set; }
    }
}
