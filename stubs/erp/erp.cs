// Stand-in do ERP: só o endpoint de pareamento do agente de impressão. App .NET baseada em arquivo:
//   dotnet run stubs/erp/erp.cs -- --urls http://127.0.0.1:5080 --codigo 123456 --nome "Loja" --logo logo.png
// POST /api/print-agent/pair {code, estacao}: um código recebido (--codigo, vários separados por vírgula)
// e ainda não usado responde {station_token, estacao, branding} com um token novo; outro código: 404.
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false

using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var cfg = app.Configuration;
var codigos = new HashSet<string>((cfg["codigo"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
var logo = string.IsNullOrEmpty(cfg["logo"]) ? "" : Convert.ToBase64String(File.ReadAllBytes(cfg["logo"]!));

app.MapPost("/api/print-agent/pair", (PedidoPareamento pedido) =>
{
    lock (codigos)
        if (!codigos.Remove(pedido.Code ?? ""))
            return Results.NotFound(new { message = "Código de pareamento inválido ou já utilizado." });
    return Results.Json(new
    {
        station_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
        estacao = pedido.Estacao,
        branding = new { nome = cfg["nome"] ?? "ERP", sub = cfg["sub"] ?? "", corPrimaria = cfg["cor"] ?? "#14183E", logoBase64 = logo },
    });
});

app.Run();

record PedidoPareamento(string? Code, string? Estacao);
