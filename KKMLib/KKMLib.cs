/*
 * Declares the XML template choice, where each member carries the file name of its template in a
 * StringValue attribute, and two delegate types for callbacks that save a ParametersObject or show
 * a text notice.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Printing;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Drawing;
using NLog;
using KKMCommon;
using DrvFRLib;
using System.Security.Policy;
using System.Net.Sockets;
using System.Xml.Schema;
using System.IO.Ports;
using BarcodeLib;
using KKMCommon.Messages;
using System.Security.Cryptography.X509Certificates;
using Atol.Drivers10.Fptr;

using Point = System.Drawing.Point;
using StringAlignment = System.Drawing.StringAlignment;


namespace KKMLib
{
    public enum XmlTemplate
    {
        /// <summary>
        /// Undefined has the value zero, so an unset XmlTemplate falls back to xml-check.xml.
        /// </summary>
        [StringValue("xml-check.xml")]
        Undefined,
        [StringValue("xml-dubai.xml")]
        Dubai,
        [StringValue("xml-kz.xml")]
        Kazakhstan
    }

    public delegate void EventSaveParametersKKMLib(ParametersObject a_parameters);
    public delegate void EventShowNotifyKKMLib(string a_text);
}
