using Microsoft.OpenApi.Models;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using System.Reflection;
using KKMLib;
using KKMLib.Logic;
using NLog;

// KKMLib and KKMCommon log through NLog (LoggerModel); their entries go to the console.
LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(NLog.LogLevel.Debug).WriteToConsole());

var builder = WebApplication.CreateBuilder(args);

// Bodies go through Newtonsoft instead of System.Text.Json; AddSwaggerGenNewtonsoftSupport below
// makes the generated schemas follow the same serializer.
builder.Services.AddControllers().AddNewtonsoftJson(options =>
{
    options.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
    // Null properties are left out of every response, so members that stay null never appear as
    // JSON nulls.
    options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
    options.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver
    {
        IgnoreSerializableAttribute = true
    };

});

builder.Services.AddEndpointsApiExplorer();

// One device manager for the program; the controllers get it by constructor injection. It is
// created after the settings are bound (below, once the app is built).
builder.Services.AddSingleton(_ =>
{
    var deviceManager = new DeviceManager();
    deviceManager.Init();
    deviceManager.SetAgent(new Agent());
    return deviceManager;
});

builder.Services.AddSwaggerGen(c =>
{
    // Wraps $ref properties in allOf so that a description on a property pointing to another
    // schema is kept.
    c.UseAllOfToExtendReferenceSchemas();
    var xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
    var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
    c.IncludeXmlComments(xmlPath);

    // Request and response types come from KKMLib and KKMCommon, so their XML files must sit
    // beside the assembly for those summaries to show.
    xmlFile = $"KKMLib.xml";
    xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
    c.IncludeXmlComments(xmlPath);

    xmlFile = $"KKMCommon.xml";
    xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
    c.IncludeXmlComments(xmlPath);

    c.SwaggerDoc("v1", new OpenApiInfo
    {
        Title = "KKM agent api",
        Version = "v1",
        Description = "Здесь\r\nпредставлены все конечные точки для взаимодействия с ККМ-агентом. У методов, которые повторяют функционал\r\nчерез Сервис/Очередь будет соответствующая пометка. Любая конечная точка имеет host: ***http://127.0.0.1:12888/*** \r\nили ***https://127.0.0.1:22888/***"
    });
    c.UseAllOfToExtendReferenceSchemas();
})
    .AddSwaggerGenNewtonsoftSupport();

var app = builder.Build();

// The library reads its settings from AppSettings.GlobalParameters; they must be there before
// DeviceManager is created.
app.Configuration.GetSection("GlobalParameters").Bind(AppSettings.GlobalParameters);
app.Services.GetRequiredService<DeviceManager>();

// Must come before UseRouting so that /api-kkm is stripped from the path before routes are
// matched.
app.UsePathBase("/api-kkm");

app.UseRouting();

app.UseSwagger((c =>
{
    // With the path base this is served at /api-kkm/swagger/v1/swagger.json; the "v1" segment must
    // match the SwaggerDoc name.
    c.RouteTemplate = "swagger/{documentName}/swagger.json";

}));
app.UseSwaggerUI( (c =>
{
    
    // The browser requests this URL as written, so it has to include the path base.
    c.SwaggerEndpoint("/api-kkm/swagger/v1/swagger.json", "KKM agent api V1");
    // An empty prefix puts the UI at /api-kkm/ itself.
    c.RoutePrefix = String.Empty;
    c.DocumentTitle = "KKM agent api";
} ));

app.UseAuthorization();
app.MapControllers();


app.Run();

public partial class Program { }
