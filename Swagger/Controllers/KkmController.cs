using KKMCommon.Messages;
using KKMCommon.Models;
using KKMLib;
using KKMLib.KKM;
using KKMLib.Logic;
using KKMLib.Logic.HttpServer;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel;

namespace Swagger.Controllers;

/// <summary>
/// Routes resolve under /api-kkm/kkm. GetInfo shares its method name with CashlessController, but
/// each controller's prefix gives it a separate path: /api-kkm/kkm/info here,
/// /api-kkm/cashless/info there.
/// </summary>
[ApiController]
[DisplayName("CustomControllerName")]
[Route("kkm")]
public class KkmController : ControllerBase
{
    private readonly DeviceManager _DeviceManager;

    public KkmController(DeviceManager deviceManager)
    {
        _DeviceManager = deviceManager;
    }

    /// <summary>
    /// Печать чека на ККМ
    /// </summary>
    /// <param name="kkmPrint">Объект типа KkmPrint</param>
    /// <remarks>
    ///<br/>[Метод из сервиса](http://127.0.0.1:12888/swagger/index.html?urls.primaryName=Service#/Kkm/ProcessPrintCheck). 
    ///<br/>[Метод из очереди](http://127.0.0.1:12888/swagger/index.html?urls.primaryName=Queue#/Kkm/EnqueuePrintCheck).<br/>
    /// <pre><code>{
    /// // check_type - Тип документа, обязательное поле Enum 1-7 (1 - чек прихода, 2 - чек расхода, 3 - чек возврата прихода, 4 - чек расхода, 5 - чек коррекции, 6 - не существует, 7-XReport)
    /// "check_type": 1,
    /// // data - Данные для печати, обязательное поле (массив объектов типа QueueProduct)
    /// // В итоге, сколько нужно ввести с клавиатуры, считается так: [summ]*[1/price] Например - 100 руб, при цене 5 руб за метр будет 20
    /// "data": [
    /// {
    /// "name": "name of product",
    /// // param_meas - integer 0-4 (0 – item, 1 – kg, 2 – sm(m, cm ect),3 - mk,  4 - l)
    /// "param_meas": 1,
    /// "quantity": 0.4,
    /// "price": 10,
    /// // num_nds - integer 1-7 (1-Omit_Vat(Не облагается), 2-Vat0(0%), 3-Vat10(10%), 4-Vat20(20%), 5-Vat110(расчетные ставки 1010), 6-Vat120(2020), 7-Vat20_120(цифровой))
    /// "num_nds": 1,
    /// "pay_type": 1,
    /// "data_type": 0
    /// },
    /// {
    /// "name": "name",
    /// "quantity": 0.01,
    /// "num_nds": 1,
    /// "pay_type": 2,
    /// "data_type": 1
    /// }
    /// ],
    /// // electro - данные для покупки электронной валюты
    /// //"electro": ,
    /// // host_id - id на нашем сервере, для синхронизации чеков
    /// "host_id": "0",
    /// // payload - Данные платежа или данные по безналу, не всегда обязательны
    /// "payload": {
    /// // src - Источник V1 V2 128(заказчик, оператор)
    /// "src": {
    /// "cashier_id": 0,
    /// "cashier_name": "name",
    /// "cashier_vat": "123456789084",
    /// "point_sale_address": "Sanct-Petersburg",
    /// "point_sale_name": "name2",
    /// "point_sale_number": "value",
    /// "workplace": 0
    /// },               
    /// // vals - Платежка
    /// "vals": {
    /// "sum": 0,
    /// // discount - скидка в рублях
    /// "discount": 1.03,
    /// "taxes": [
    /// {
    /// "payment_type": 0,
    /// "payment_object": 0,
    /// "tax_type": 2,
    /// "nsp": 0,
    /// "rate": 0,
    /// "tax_sum": 0,
    /// "allowed_sum": 0,
    /// "credited_sum": 0
    /// }
    /// ]
    /// },
    /// // opts - опции чека
    /// "opts": {
    /// "extra": {
    /// "vat_Correction_Type": 0,
    /// "nohead": false,
    /// "correction_id": 0,
    /// // Дата коррекции
    /// "correction_date": "19700101",
    /// // Здесь должна быть принтер_нейм (сейчас все принтеры)
    /// "atolPrinters": "value",
    /// // templater - Шаблон печати
    /// "templater": "comp"
    /// },
    /// // comments - комментарии выводимые внизу чека
    /// "comments": {
    /// "0": "value",
    /// "1": "value"
    /// },              
    /// "format": {
    /// "margintop": 0,
    /// "marginbottom": 0,
    /// "align": "center",
    /// "order": "",
    /// "head_title": "title",
    /// "body_title": "body title"
    /// }
    /// }
    /// }   
    /// }
    /// </code></pre>
    /// <br/> Ответ: json Response
    /// <pre><code>{
    ///  "success": true,
    /// "message": "text message"
    /// }</code></pre>
    /// </remarks>
    /// <response code="200">
    /// </response>
    [HttpPost, Route("check"), Consumes("application/json"), Produces("application/json")]
    public PrintCheckReponse PrintCheck([FromBody] KkmPrint kkmPrint)
    {
        try
        {
            // Fiscal data comes back for a fiscal receipt only; it is null for the other kinds.
            var fiscalData = _DeviceManager.ProcessKKmOrder(kkmPrint);
            return new PrintCheckReponse
            {
                Success = true,
                Message = "Чек напечатан",
                FiscalData = fiscalData
            };
        }
        catch (Exception ex)
        {
            LoggerModel.Create(NLog.LogLevel.Error, $"Печать чека - ошибка: {ex}");
            return new PrintCheckReponse
            {
                Success = false,
                Message = ex.Message
            };
        }
    }
    /// <summary>
    /// Печать отчета
    /// </summary>
    /// <param name="kkmReport">Объект типа PrintKkmReportMessage</param>
    /// <remarks>
    /// <br/>[Метод из сервиса](http://127.0.0.1:12888/swagger/index.html?urls.primaryName=Service#/Kkm/ProcessPrintReport).<br/> 
    /// Запрос:
    /// <pre>
    /// <code>
    /// {
    /// "repPrintType": "xReport",
    /// "numPrinting": 1
    /// }</code></pre>
    /// <br/> Ответ: 
    /// <pre><code>{
    ///    "success": true,
    ///    "message":"Отчет без гашения напечатан"
    /// }</code></pre>
    /// </remarks>
    [HttpPost, Route("report"), Consumes("application/json"), Produces("application/json")]
    public Response PrintReport([FromBody] PrintKkmReportMessage kkmReport)
    {
        bool closeSession;
        switch (kkmReport.RepPrintType)
        {
            case "xReport":
                closeSession = false;
                break;
            case "zReport":
                closeSession = true;
                break;
            default:
                return new Response
                {
                    Success = false,
                    Message = $"Неизвестный тип отчета: {kkmReport.RepPrintType}"
                };
        }
        for (int i = 0; i < kkmReport.NumPrinting; i++)
        {
            _DeviceManager.PrintKkmReport(closeSession, null);
        }
        return new Response
        {
            Success = true,
            Message = closeSession ? "Отчет с гашением напечатан" : "Отчет без гашения напечатан"
        };
    }

    /// <summary>
    /// Информация о кассе.
    /// </summary>

    /// <remarks>
    ///   Метод информации о кассе
    ///<br/>[Метод из сервиса - получить информацию о кассе](http://127.0.0.1:12888/swagger/index.html?urls.primaryName=Service#/Kkm/ProcessInfo). 
    ///<br/>[Метод из очереди - получить информацию о кассе](http://127.0.0.1:12888/swagger/index.html?urls.primaryName=Queue#/Kkm/EnqueueInfo).<br/>
    ///<br/> Ответ: json
    ///<pre><code>{
    /// "deviceType":"name kassa",
    ///  "connected": true,
    ///  "isOneShift": true,
    ///  "dateTime": "2023-11-22T19:23:36.232+05:00"
    ///},</code></pre>
    /// </remarks>
    [HttpPost, Route("info"), Consumes("application/json"), Produces("application/json")]
    public KkmInfoResponse GetInfo()
    {
        var connected = _DeviceManager.HasKkm;
        var info = connected ? _DeviceManager.GetKkmInfo() : null;
        return new KkmInfoResponse
        {
            DeviceType = info == null ? null : $"{(KKMDriverType)AppSettings.GlobalParameters.KkmDriver} {info.FirmwareVersion}",
            Connected = connected,
            // DeviceManager.CloseShift closes the register's shift and the terminal's together.
            IsOneShift = connected && _DeviceManager.HasPaymentDevice,
            DateTime = DateTimeOffset.Now
        };
    }
}
