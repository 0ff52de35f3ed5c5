using KKMCommon.Messages;
using KKMLib.Logic;
using KKMLib.Logic.HttpServer;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel;

namespace Swagger.Controllers;

/// <summary>
/// Routes resolve to /api-kkm/print/check_by_fd and /api-kkm/print/service.
/// </summary>
[ApiController]
[DisplayName("CustomControllerName")]
[Route("print")]
public class PrintController : ControllerBase
{
    private readonly DeviceManager _DeviceManager;

    public PrintController(DeviceManager deviceManager)
    {
        _DeviceManager = deviceManager;
    }
   
    /// <summary>
    /// Печать чеков полного расчета
    /// </summary>
    /// <param name="request">Объект типа PrintCheckByFD</param>
    [HttpPost, Route("check_by_fd"), Consumes("application/json"), Produces("application/json")]
    public Response PrintCheckFfd([FromBody] PrintCheckByFD request)
    {
        _DeviceManager.ProcessCheckByFD(request);
        // new() is target-typed to Response from the method's return type.
        return new()
        {
            Success = true
        };
    }

    /// <summary>
    /// Печать служебного документа
    /// </summary>
    /// <param name="request">Объект типа PrintServiceCheckRequest</param>
    /// <remarks>
    /// <pre><code>{
    /// // docType - Типы служебных документов
    /// // PawnDocNum(Бумажная чек-лента закончиласьчек-лента)
    /// // CutDocNum(Критическая ошибка отрезчика)
    /// // CheckTail(Хвост чека)
    /// // OpenWaitingDate(Открытие зависшего чека)
    /// // ShortDateString(Короткая дата)
    /// // FullDateString(Длинная дата)
    /// // DataHeader(Запросить заготовку заголовка)
    /// // DataFooter(Запросить заготовку подвала)
    /// // DataFooterOffline(Запросить заготовку подвала офлайн-чека)
    /// "docType": "PawnDocNum"
    /// }
    /// </code></pre>
    /// </remarks>
    [HttpPost, Route("service"), Consumes("application/json"), Produces("application/json")]
    public Response GetService([FromBody] PrintServiceCheckRequest request)
    {
        _DeviceManager.ServiceCheckPrinter.Print(request.DocType, _DeviceManager);
        return new()
        {
            Success = true
        };
    }
}
