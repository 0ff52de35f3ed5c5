using KKMCommon.Messages;
using KKMLib.Logic.HttpServer;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel;

namespace Swagger.Controllers;

/// <summary>
/// Action routes join this prefix and the path base. For example, payment is reached at POST
/// /api-kkm/cashless/payment.
/// </summary>
[ApiController]
[DisplayName("CustomControllerName")]
[Route("cashless")]
public class CashlessController : ControllerBase
{
    /// <summary>
    /// Метод проведения банковской операции.
    /// </summary>
    /// <param name="payment">Объект типа PaymentData</param>
    /// <remarks>
    ///<br/>[Метод из сервиса - транзакция](http://127.0.0.1:12888/swagger/index.html?urls.primaryName=Service#/Cashless/ProcessPayment). 
    ///<br/> [Метод из очереди - транзакция](http://127.0.0.1:12888/swagger/index.html?urls.primaryName=Queue#/Cashless/Enqueue).<br/>
    /// Запрос: json 
    /// <pre><code>{
    /// // Type: SaleAndScan или Sale
    /// "type":"Sale",
    /// // Amount Сумма в копейках
    /// "amount":  100,
    /// // ExternalId - id операции в вашей системе. Можно не указывать, тогда в процессе сервер создаст уникальный айди.
    /// // "externalId": "62a72b41d8da2413ec0b4cfd",
    /// // Если у вашей кассы 2 кассовых аппарата (некоторые Атолы), то необходимо указывать NumDevice = 2.
    /// "numDevice": 1
    /// }
    ///</code></pre>
    /// </remarks>
    /// <response code="200">
    /// <br/> PaymentResponse — все безналичные операции транслируются асинхронно, поэтому в ответ на запуск операции мы сразу возвращаем реквест айди.
    /// </response>
    [HttpPost, Route("payment"), Consumes("application/json"), Produces("application/json")]
    public Response CashlessPayment([FromBody] ProcessPaymentRequest payment)
    {
        // The document takes the 200 schema from the declared return type. It therefore shows
        // Response, not the PaymentResponse instance built here.
        return new PaymentResponse();
    }

    /// <summary>
    /// Получить результат по операции.
    /// </summary>
    /// <param name="checkPayment">Идентификатор операции</param>
    /// <remarks>
    /// <br/>  [Метод из сервиса - проверка транзакции](http://127.0.0.1:12800/swagger/index.html?urls.primaryName=Service#/Cashless/ProcessCheck). 
    /// </remarks>
    /// <response code="200">
    /// <br/> PaymentResponse — все безналичные операции транслируются асинхронно, поэтому в ответ на запуск операции мы сразу возвращаем реквест айди.
    /// </response>
    [HttpPost, Route("checkPay"), Consumes("application/json"), Produces("application/json")]
    public PaymentCheckResponse CashlessCheck( [FromBody] CheckPaymentRequest checkPayment)
    {
         // Fixed sample values. The request body is never read, so every call gets this same
         // reply.
         return new PaymentCheckResponse
         {
             Success = true,
             InvalidAmount = false,
             Message = "text message",
             PaymentStatus = KKMLib.Models.EnumStatus.Ok,
             SendStatus = KKMLib.Models.EnumStatus.Ok
         };
         
    }

    /// <summary>
    /// Подключение устройства.
    /// </summary>

    /// <remarks>
    ///<br/>[Метод из сервиса - подключение](http://127.0.0.1:12800/swagger/index.html?urls.primaryName=Service#/Cashless/JoinPayment). 
    ///<br/>[Метод из очереди - подключение](http://127.0.0.1:12800/swagger/index.html?urls.primaryName=Queue#/Cashless/EnqueueJoinPayment).<br/>
    /// </remarks>
    /// <response code="200">
    /// <br/> PaymentResponse — все безналичные операции транслируются асинхронно, поэтому в ответ на запуск операции мы сразу возвращаем реквест айди.
    /// </response>
    [HttpPost, Route("joinPay"), Consumes("application/json"), Produces("application/json")]
    public PaymentResponse CashlessJoin()
    {
        // There is no body parameter, so the document shows no request schema even though the
        // action declares Consumes.
        return new PaymentResponse();
    }

    /// <summary>
    /// Метод проведения возврата средств по банковских операциям
    /// </summary>
    /// <param name="payment">Объект типа PaymentData</param>
    /// <remarks>
    /// <br/>[Метод из сервиса - возврат](http://127.0.0.1:12888/swagger/index.html?urls.primaryName=Service#/Cashless/ReturnPayment). 
    /// <br/>[Метод из очереди - возврат](http://127.0.0.1:12888/swagger/index.html?urls.primaryName=Queue#/Cashless/EnqueueReturn).<br/> 
    /// Запрос: json
    /// <pre><code>{
    /// // way - идентификатор пути платежа. ReturnPayment или Reversal
    /// "way":"ReturnPayment",
    /// // amount - Сумма в копейках
    /// "amount":  100,
    /// // externalId - id операции в вашей системе
    /// // "externalId": "62a72b41d8da2413ec0b4cfd",
    /// // actionId - Если формат платежного документа состоит из нескольких банковских операций - PurchaseWithCashback или ReversalPurchaseWithCashback.
    /// // "actionId": "62a72b41d8da2413ec0b4cfd",
    /// "numDevice": 1
    /// }
    ///</code></pre>
    /// </remarks>
    /// <response code="200">
    /// <br/> PaymentResponse — все безналичные операции транслируются асинхронно, поэтому в ответ на запуск операции мы сразу возвращаем реквест айди.
    /// </response>
    [HttpPost, Route("return"), Consumes("application/json"), Produces("application/json")]
    public Response CashlessReturn([FromBody] ProcessPaymentRequest payment)
    {
        // Message is not set here. If it stays null, NullValueHandling.Ignore leaves it out of the
        // JSON.
        return new Response
        {
            Success = true 
        };
    }

    /// <summary>
    /// Закрытие смены.
    /// </summary>

    /// <remarks>
    ///<br/>[Метод из сервиса - Закрытие смены](http://127.0.0.1:12000/swagger/index.html?urls.primaryName=Service#/Cashless/ProcessCloseShift). 
    ///<br/> [Метод из очереди - Закрытие смены](http://127.0.0.1:12000/swagger/index.html?urls.primaryName=Queue#/Cashless/EnqueueCloseShift).<br/>
    /// </remarks>
    /// <response code="200">
    /// <br/> PaymentResponse — все безналичные операции транслируются асинхронно, поэтому в ответ на запуск операции мы сразу возвращаем реквест айди.
    /// </response>
    [HttpPost, Route("closeShift"), Consumes("application/json"), Produces("application/json")]
    public Response CloseShift()
    {
        
        // The same fixed reply comes back whatever the device or shift state.
        return new Response
        {
            Success = true,
            Message = "text message"
        };
    }

    /// <summary>
    /// Запросить состояние платежного устройства
    /// </summary>
    /// <param name="request">UUID устройства. Не обязательное поле. При указании некорректного uuid будет ошибка.</param>
    /// <remarks>
    ///<br/>Получить состояние платежного устройства. Не обязательное поле UUID. При указании некорректного uuid будет ошибка.
    ///<br/>[Метод из сервиса - получить статистику](http://127.0.0.1:12800/swagger/index.html?urls.primaryName=Service#/Cashless/ProcessStat). 
    ///<br/>[Метод из очереди - получить статистику](http://127.0.0.1:12800/swagger/index.html?urls.primaryName=Queue#/Cashless/EnqueueStat).<br/>
    /// </remarks>
    /// <response code="200">
    /// <br/> PaymentResponse — все безналичные операции транслируются асинхронно, поэтому в ответ на запуск операции мы сразу возвращаем реквест айди.
    /// </response>
    [HttpPost, Route("stat"), Consumes("application/json"), Produces("application/json")]
    public Response GetStat([FromBody] PaymentDeviceStatisticRequest request)
    {
        // The uuid in the request is never checked here, so any value, including an incorrect one,
        // gets this success reply.
        return new Response
        {
            Success = true,
            Message = "text message"
        };
    }

    /// <summary>
    /// Если устройство подключено, то пакет передается в формате JSON. 
    /// В случае отсутствия подключения, виртуального устройства, ККМ-агент возвращает статус: { `success` : false} 
    /// Поля объекта ответа
    /// </summary>

    /// <remarks>
    ///<br/>Если устройство подключено, то пакет передается в формате JSON.
    ///<br/>В случае отсутствия подключения, виртуального устройства, ККМ-агент возвращает статус: { `success` : false }
    ///<br/>[Метод из сервиса - получить информацию](http://127.0.0.1:12800/swagger/index.html?urls.primaryName=Service#/Cashless/ProcessInfo). 
    ///<br/>[Метод из очереди - получить информацию](http://127.0.0.1:12800/swagger/index.html?urls.primaryName=Queue#/Cashless/EnqueueInfo).<br/>
    /// </remarks>
    /// <response code="200">
    /// <br/> CashlessInfoReponse.
    /// </response>
    [HttpPost, Route("info"), Consumes("application/json"), Produces("application/json")]
    public CashlessInfoReponse GetInfo()
    {
        // Only Success and DeviceType are set. Any member left null is omitted from the output.
        return new CashlessInfoReponse
        {
            Success = true,
            DeviceType = "name type device"
        };
    }
}
