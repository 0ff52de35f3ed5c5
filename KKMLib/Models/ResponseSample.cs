/*
 * Holds four string properties, Id, Queue, UniqIdMessage and Data, each null until set.
 */
namespace KKMLib.Models
{
    public class ResponseSample
    {
        public ResponseSample()
        {
        }

        public string Id { get; set; }
        public string Queue { get; set; }
        public string UniqIdMessage { get; set; }
        public string Data { get; set; }
    }
}
