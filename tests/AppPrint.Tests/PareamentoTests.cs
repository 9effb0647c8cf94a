using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using RenteTra.PrintAgent;

namespace AppPrint.Tests;

/// <summary>O stand-in do ERP (stubs/erp/erp.cs), iniciado como o README manda.</summary>
public sealed class Erp : IDisposable
{
    public readonly string Url = $"http://127.0.0.1:{Impressora.PortaLivre()}";
    public readonly byte[] Logo = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg==");
    private readonly Process _processo;

    public Erp()
    {
        var logo = Path.GetTempFileName();
        File.WriteAllBytes(logo, Logo);
        _processo = Process.Start(new ProcessStartInfo("dotnet",
            ["run", "stubs/erp/erp.cs", "--", "--urls", Url, "--codigo", "111111", "--nome", "Loja Teste", "--logo", logo])
            { WorkingDirectory = Agente.Raiz })!;
        using var http = new HttpClient();
        for (var i = 0; i < 1200 && !_processo.HasExited; i++)
        {
            try { http.GetAsync(Url).Wait(); return; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("O ERP de teste não iniciou.");
    }

    public void Dispose() { _processo.Kill(true); _processo.WaitForExit(); }
}

[Collection("agente")]
public class PareamentoTests(Agente agente, Erp erp) : IClassFixture<Erp>
{
    private readonly HttpClient _http = agente.Http;

    [Fact]
    public async Task Pareia_e_despareia_com_o_erp()
    {
        var r = await _http.PostAsJsonAsync("/pair", new { servidorUrl = erp.Url + "/", codigo = "111111" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var status = await _http.GetFromJsonAsync<JsonElement>("/status");
        Assert.True(status.GetProperty("paired").GetBoolean());
        Assert.Equal("Loja Teste", status.GetProperty("branding").GetProperty("nome").GetString());
        Assert.Equal(erp.Url, (await _http.GetFromJsonAsync<JsonElement>("/config")).GetProperty("servidorUrl").GetString());
        Assert.Equal(erp.Logo, await _http.GetByteArrayAsync("/branding/logo"));

        var comTokenDaEstacao = new HttpRequestMessage(HttpMethod.Get, "/status");
        comTokenDaEstacao.Headers.Add("Origin", "http://erp.exemplo");
        comTokenDaEstacao.Headers.Add("X-Print-Token", AgentConfigStore.Load().Config.StationToken);
        Assert.Equal(HttpStatusCode.OK, (await _http.SendAsync(comTokenDaEstacao)).StatusCode);

        await _http.PostAsync("/unpair", null);
        status = await _http.GetFromJsonAsync<JsonElement>("/status");
        Assert.False(status.GetProperty("paired").GetBoolean());
        Assert.Equal("AppPrint", status.GetProperty("branding").GetProperty("nome").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("/branding/logo")).StatusCode);
    }

    [Fact]
    public async Task Pareamento_recusa_dados_faltando_codigo_invalido_e_servidor_ausente()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await _http.PostAsJsonAsync("/pair", new { servidorUrl = erp.Url })).StatusCode);

        var deOutraOrigem = new HttpRequestMessage(HttpMethod.Post, "/pair") { Content = JsonContent.Create(new { servidorUrl = erp.Url, codigo = "111111" }) };
        deOutraOrigem.Headers.Add("Origin", "http://erp.exemplo");
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.SendAsync(deOutraOrigem)).StatusCode);

        var r = await _http.PostAsJsonAsync("/pair", new { servidorUrl = erp.Url, codigo = "999999" });
        Assert.Equal(HttpStatusCode.BadGateway, r.StatusCode);
        Assert.Contains("ERP respondeu 404", (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

        r = await _http.PostAsJsonAsync("/pair", new { servidorUrl = $"http://127.0.0.1:{Impressora.PortaLivre()}", codigo = "111111" });
        Assert.Equal(HttpStatusCode.BadGateway, r.StatusCode);
        Assert.Contains("Falha ao contatar o ERP", (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        Assert.False((await _http.GetFromJsonAsync<JsonElement>("/status")).GetProperty("paired").GetBoolean());
    }
}
