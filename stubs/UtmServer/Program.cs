// Stand-in for the EGAIS UTM (the transport module on the shop's machine): takes a ChequeV4 cheque
// POSTed to /xml as multipart field xml_file and answers an <A> receipt built from it.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

// Handles one request at a time in an endless loop: it takes the cheque from a POST to /xml, logs
// its Kassa, Shift, Number and Date, and answers with a random url and a SHA-256 hash of the
// received text as sign; any exception while reading or parsing gives status 400 with an error
// element instead.
var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
var listener = new HttpListener();
listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
listener.Start();
Console.WriteLine($"УТМ: слушаю {prefix}");

while (true)
{
    var context = listener.GetContext();
    string answer;
    int status = 200;
    try
    {
        if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath.TrimEnd('/') != "/xml")
            throw new InvalidOperationException("ожидается POST /xml");
        var document = ReadXmlFile(context.Request);
        XNamespace ck = "http://fsrar.ru/WEGAIS/ChequeV4";
        var xml = XDocument.Parse(document);
        string Field(string name) => xml.Descendants(ck + name).FirstOrDefault()?.Value
            ?? throw new InvalidOperationException($"в чеке нет элемента {name}");
        var kassa = Field("Kassa");
        var shift = Field("Shift");
        var number = Field("Number");
        var date = Field("Date");
        Console.WriteLine($"УТМ: чек Kassa={kassa} Shift={shift} Number={number} Date={date}");
        Console.WriteLine(document);
        var sign = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document)));
        answer = new XElement("A", new XElement("url", Guid.NewGuid().ToString()), new XElement("sign", sign), new XElement("ver", 2)).ToString(SaveOptions.DisableFormatting);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"УТМ: ошибка: {ex.Message}");
        status = 400;
        answer = new XElement("A", new XElement("error", ex.Message), new XElement("ver", 2)).ToString(SaveOptions.DisableFormatting);
    }
    Console.WriteLine($"УТМ: ответ {status}: {answer}");
    var bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.StatusCode = status;
    context.Response.ContentType = "text/xml; charset=utf-8";
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
}

// Takes the xml_file part of a multipart/form-data body.
static string ReadXmlFile(HttpListenerRequest request)
{
    var boundary = request.ContentType?.Split(';').Select(p => p.Trim())
        .FirstOrDefault(p => p.StartsWith("boundary="))?.Substring(9).Trim('"')
        ?? throw new InvalidOperationException("ожидается multipart/form-data");
    using var reader = new System.IO.StreamReader(request.InputStream, Encoding.UTF8);
    var body = reader.ReadToEnd();
    foreach (var part in body.Split("--" + boundary))
    {
        var split = part.IndexOf("\r\n\r\n");
        if (split < 0 || !part.Substring(0, split).Replace("\"", "").Contains("name=xml_file"))
            continue;
        return part.Substring(split + 4).TrimEnd('\r', '\n');
    }
    throw new InvalidOperationException("в запросе нет поля xml_file");
}
