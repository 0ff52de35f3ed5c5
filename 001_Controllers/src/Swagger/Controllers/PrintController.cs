using KKMCommon.Messages;
using KKMLib.Logic.HttpServer;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel;

namespace Swagger.Controllers;

/// <summary>
/// Routes resolve to /api-kkm/print/check_by_fd and /api-kkm/print/service. Both bind the same
/// PrintServiceCheckRequest type.
/// </summary>
[ApiController]
[DisplayName("CustomControllerName")]
[Route("print")]
public class PrintController : ControllerBase
{
   
    /// <summary>
    /// Печать чеков полного расчета
    /// </summary>
    /// <param name="request">Объект типа PrintServiceCheckRequest</param>
    [HttpPost, Route("check_by_fd"), Consumes("application/json"), Produces("application/json")]
    public Response PrintCheckFfd([FromBody] PrintServiceCheckRequest request)
    {
        // new() is target-typed to Response from the method's return type.
        return new()
        {
            Success = true
        };
    }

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
        // Fixed reply whatever docType is sent.
        return new()
        {
            Success = true
        };
    }
}
