using KKMCommon.Messages;
using KKMCommon.Models;
using KKMLib.Logic;
using KKMLib.Logic.HttpServer;
using KKMLib.Models;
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
    // Card operations run one after another on this TaskQueue thread.
    private const string PaymentThreadId = "cashless";
    private readonly DeviceManager _DeviceManager;

    public CashlessController(DeviceManager deviceManager)
    {
        _DeviceManager = deviceManager;
    }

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
        return StartPaymentOperation(payment, () => _DeviceManager.CashlessPayment(payment));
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
        // Only the last operation is kept; an older or unknown id is not found.
        var operation = _DeviceManager.PaymentStatusLastOperation.GetCloneData();
        if (string.IsNullOrEmpty(checkPayment.RequestId) || operation.GetInfo() != checkPayment.RequestId)
        {
            return new PaymentCheckResponse
            {
                Success = false,
                Message = $"Операция {checkPayment.RequestId} не найдена"
            };
        }

        var response = operation.GetLastResponse();
        return new PaymentCheckResponse
        {
            Success = true,
            InvalidAmount = response != null && response.Amount != operation.GetAmount(),
            Message = response == null ? "" : (string.IsNullOrEmpty(response.ErrorMessage) ? response.Check ?? "" : response.ErrorMessage),
            PaymentStatus = operation.GetPaymentStatus(),
            SendStatus = operation.GetSendingStatus()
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
        _DeviceManager.UpdatePaymentDevice();
        return new PaymentResponse
        {
            Success = _DeviceManager.HasPaymentDevice
        };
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
        return StartPaymentOperation(payment, () => _DeviceManager.CashlessReturn(payment.Amount, payment.Info));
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
        if (!_DeviceManager.HasPaymentDevice)
        {
            return new Response
            {
                Success = false,
                Message = "Платежное устройство не подключено"
            };
        }
        // The slip is printed on the register, as DeviceManager.CloseShift does.
        var slip = _DeviceManager.ClosePaymentShift();
        if (!string.IsNullOrEmpty(slip))
        {
            _DeviceManager.PrintTextCheck(slip);
        }
        return new Response
        {
            Success = true,
            Message = slip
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
        if (!string.IsNullOrEmpty(request.Uuid) && !Guid.TryParse(request.Uuid, out _))
        {
            return new Response
            {
                Success = false,
                Message = $"Некорректный uuid устройства: {request.Uuid}"
            };
        }
        return new Response
        {
            Success = true,
            Message = _DeviceManager.PrintCashlessReport(false)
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
        if (!_DeviceManager.HasPaymentDevice)
        {
            return new CashlessInfoReponse
            {
                Success = false
            };
        }
        return new CashlessInfoReponse
        {
            Success = true,
            DeviceType = _DeviceManager.PaymentDeviceType.ToString()
        };
    }

    // Gives the operation its request id (externalId, or a new unique one) as the request's Info,
    // queues it and answers that id at once.
    private PaymentResponse StartPaymentOperation(ProcessPaymentRequest payment, Func<ProcessPaymentResponse> operation)
    {
        payment.Info = string.IsNullOrEmpty(payment.ExternalId) ? Guid.NewGuid().ToString() : payment.ExternalId;
        TaskQueue.AddTask(PaymentThreadId, () => RunPaymentOperation(operation));
        return new PaymentResponse
        {
            Success = true,
            RequestId = payment.Info
        };
    }

    // Runs a card operation on the queue's thread. An exception there would end the program, so it
    // is logged and the operation is marked failed.
    private bool RunPaymentOperation(Func<ProcessPaymentResponse> operation)
    {
        try
        {
            return operation().IsSuccess;
        }
        catch (Exception ex)
        {
            LoggerModel.Create(NLog.LogLevel.Error, $"Безналичная операция - ошибка: {ex}");
            _DeviceManager.PaymentStatusLastOperation.UpdatePaymentStatus(EnumStatus.Error);
            return false;
        }
    }
}
