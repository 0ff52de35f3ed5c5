/*
 * Empty class: it has only a parameterless constructor and no data.
 */
namespace KKMLib.Models
{
    public class SocketFormatData
    {
        public SocketFormatData()
        {
        }
    }
}
