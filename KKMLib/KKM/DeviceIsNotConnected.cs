/*
 * Exception carrying a fixed message that asks the user to check the cash register connection.
 */
using System;

namespace KKMLib.KKM
{
    public class DeviceIsNotConnected : Exception
    {
        public DeviceIsNotConnected()
            : base("Проверьте подключение кассового оборудования или обратитесь к системному администратору")
        {
        }
    }
}
