using Jalnotia.Core.Logging.Panel;

// The standalone panel: every setting comes from the environment (see the README).
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddJalnotiaLogPanel(builder.Configuration);

var app = builder.Build();
app.MapJalnotiaLogs("/logs");
app.Run();
