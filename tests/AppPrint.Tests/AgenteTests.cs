using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RenteTra.PrintAgent;
using SkiaSharp;

namespace AppPrint.Tests;

[Collection("agente")]
public class AgenteTests(Agente agente)
{
    private readonly HttpClient _http = agente.Http;

    private async Task<JsonElement> Json(string url) => await _http.GetFromJsonAsync<JsonElement>(url);

    private async Task<(HttpStatusCode status, JsonElement corpo)> Post(string url, object corpo)
    {
        var r = await _http.PostAsJsonAsync(url, corpo);
        return (r.StatusCode, await r.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task Inicia_migrando_config_com_nota_de_atualizacao_e_instancia_unica()
    {
        var status = await Json("/status");
        Assert.True(status.GetProperty("online").GetBoolean());
        Assert.Equal("0.9.0", status.GetProperty("updatedAt").GetString());
        Assert.Contains("\"VersaoInstalada\": \"1.0.0\"", File.ReadAllText(AgentConfigStore.FilePath));
        Assert.True(File.Exists(Path.Combine(AgentConfigStore.LogDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log")));

        using var segunda = Agente.Iniciar();
        Assert.True(segunda.WaitForExit(15000));
        Assert.Equal(0, segunda.ExitCode);
        Assert.True((await _http.GetAsync("/status")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Painel_servido_na_raiz()
    {
        var r = await _http.GetAsync("/");
        Assert.Equal("text/html", r.Content.Headers.ContentType?.MediaType);
        Assert.Contains("wizardConcluido", await r.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Status_informa_motor_e_impressoras()
    {
        var status = await Json("/status");
        Assert.Equal("carregada", status.GetProperty("acbr").GetString());
        Assert.Equal(3, status.GetProperty("printers").GetInt32());
        Assert.Equal("AppPrint", status.GetProperty("branding").GetProperty("nome").GetString());
    }

    [Fact]
    public async Task Cadastra_lista_substitui_e_remove_impressoras()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/printers", new { nome = "" })).status);
        await Post("/printers", new { nome = "Balcao", porta = "TCP:127.0.0.1:9", colunas = 48 });
        await Post("/printers", new { nome = "balcao", porta = "TCP:127.0.0.1:9", colunas = 32 });

        var lista = await Json("/printers");
        Assert.Equal(JsonValueKind.Array, lista.GetProperty("portasDisponiveis").ValueKind);
        var balcao = Assert.Single(lista.GetProperty("printers").EnumerateArray(), p => p.GetProperty("nome").GetString()!.Equals("balcao", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(32, balcao.GetProperty("colunas").GetInt32());

        Assert.Equal(HttpStatusCode.OK, (await _http.DeleteAsync("/printers/Balcao")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.DeleteAsync("/printers/Balcao")).StatusCode);
    }

    [Fact]
    public async Task Imprime_escpos_com_copias_corte_e_gaveta()
    {
        var (status, corpo) = await Post("/print", new { content = "Cupom Olá\n", copias = 2, cut = true, drawer = true });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Caixa", corpo.GetProperty("printer").GetString());
        Assert.Equal("Cupom Ol\xA0\nCupom Ol\xA0\n\x1Bp\0\x19\xFA\x1DV\x01", agente.Caixa.Receber("Cupom"));
    }

    [Fact]
    public async Task Escpos_base64_respeita_encoding_e_troca_byte_nulo()
    {
        var latin1 = Convert.ToBase64String([(byte)'L', 0, (byte)'1', 0xE9]);
        var utf8 = Convert.ToBase64String(Encoding.UTF8.GetBytes("U8é"));
        await Post("/print", new { content = latin1, format = "base64", encoding = "latin1" });
        Assert.Equal("L01\x82", agente.Caixa.Receber("L01"));
        await Post("/print", new { content = utf8, format = "base64", encoding = "utf8" });
        Assert.Equal("U8\x82", agente.Caixa.Receber("U8"));
    }

    [Fact]
    public async Task Tags_sao_traduzidas_para_escpos()
    {
        await Post("/print", new { printer = "Cozinha", type = "tags", content = "<ce>Tag</ce></n></linha_simples>" });
        Assert.Equal("\x1B" + "a\x01Tag\x1B" + "a\0\n" + new string('-', 32) + "\n", agente.Cozinha.Receber("Tag"));
    }

    [Fact]
    public async Task Imagem_e_pdf_viram_raster_na_largura_do_perfil()
    {
        using var bmp = new SKBitmap(100, 50);
        bmp.Erase(SKColors.Black);
        var png = Convert.ToBase64String(bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        var pdf = new MemoryStream();
        using (var doc = SKDocument.CreatePdf(pdf))
        {
            doc.BeginPage(200, 100).DrawRect(10, 10, 100, 50, new SKPaint { Color = SKColors.Black });
            doc.EndPage();
        }

        Assert.Equal(HttpStatusCode.OK, (await Post("/print", new { printer = "Cozinha", type = "imagem", content = png })).status);
        var raster = agente.Cozinha.Receber("\x1B@\x1Dv0\0");
        Assert.StartsWith("\x1B@\x1Dv0\0\x30\0", raster);                       // 384 px = 48 bytes por linha
        Assert.Equal("\xFF\xFF", raster.Substring(12, 2));                          // imagem preta

        Assert.Equal(HttpStatusCode.OK, (await Post("/print", new { type = "pdf", content = Convert.ToBase64String(pdf.ToArray()) })).status);
        Assert.StartsWith("\x1B@\x1Dv0\0\x48\0", agente.Caixa.Receber("\x1B@\x1Dv0\0")); // 576 px = 72 bytes
    }

    [Fact]
    public async Task Print_recusa_sem_conteudo_sem_impressora_e_falha_apos_tentativas()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/print", new { content = "" })).status);

        await Post("/config", new { tentativas = 3 });
        var relogio = Stopwatch.StartNew();
        var (status, corpo) = await Post("/print", new { printer = "Fechada", content = "x" });
        await Post("/config", new { tentativas = 2 });
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("Fechada: Não foi possível abrir a porta TCP:127.0.0.1:", corpo.GetProperty("message").GetString());
        Assert.True(relogio.ElapsedMilliseconds >= 1000, "as 3 tentativas esperam 500 ms entre si");

        var impressoras = (await Json("/printers")).GetProperty("printers").EnumerateArray().ToList();
        foreach (var p in impressoras) await _http.DeleteAsync("/printers/" + p.GetProperty("nome").GetString());
        try { Assert.Equal(HttpStatusCode.Conflict, (await Post("/print", new { content = "x" })).status); }
        finally { foreach (var p in impressoras) await Post("/printers", p); }
    }

    [Fact]
    public async Task Pagina_de_teste_nos_dois_endpoints()
    {
        var estacao = (await Json("/config")).GetProperty("estacao").GetString()!;
        Assert.Equal(HttpStatusCode.NotFound, (await Post("/printers/Nenhuma/test", new { })).status);
        await Post("/printers/Cozinha/test", new { });
        Assert.Contains(estacao, agente.Cozinha.Receber("PAGINA DE TESTE"));
        var (status, corpo) = await Post("/test", new { printer = "Caixa" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains(estacao, agente.Caixa.Receber("PAGINA DE TESTE"));
    }

    [Fact]
    public async Task Gaveta_e_corte()
    {
        Assert.Equal(HttpStatusCode.OK, (await Post("/drawer", new { printer = "Cozinha" })).status);
        Assert.Equal("\x1Bp\0\x19\xFA", agente.Cozinha.Receber("\x1Bp"));
        Assert.Equal(HttpStatusCode.OK, (await Post("/cut", new { printer = "Cozinha" })).status);
        Assert.Equal("\x1DV\x01", agente.Cozinha.Receber("\x1DV"));
    }

    [Fact]
    public async Task Rotas_direcionam_documento_por_origem()
    {
        await _http.PutAsJsonAsync("/routes", new[]
        {
            new { documento = "pedido", origem = "erp", impressora = "Cozinha" },
            new { documento = "", origem = "todos", impressora = "Caixa" },
        });
        try
        {
            Assert.Single((await Json("/routes")).EnumerateArray());
            await Post("/print", new { doc = "pedido", origin = "erp", content = "Rota1" });
            agente.Cozinha.Receber("Rota1");
            await Post("/print", new { doc = "pedido", origin = "loja", content = "Rota2" });
            agente.Caixa.Receber("Rota2");
            await Post("/print", new { doc = "pedido", origin = "erp", printer = "Caixa", content = "Rota3" });
            agente.Caixa.Receber("Rota3");
        }
        finally { await _http.PutAsJsonAsync("/routes", Array.Empty<object>()); }
    }

    [Fact]
    public async Task Fila_reprocessa_falhas_e_limpa_resolvidos()
    {
        var porta = Impressora.PortaLivre();
        await Post("/printers", new { nome = "Volta", porta = $"TCP:127.0.0.1:{porta}", cortarPapel = false });
        var a = (await Post("/print", new { printer = "Volta", content = "FilaA" })).corpo.GetProperty("jobId").GetString()!;
        await Post("/print", new { printer = "Volta", content = "FilaB" });
        var falha = Assert.Single((await Json("/queue")).EnumerateArray(), j => j.GetProperty("id").GetString() == a);
        Assert.Equal("Falha", falha.GetProperty("status").GetString());
        Assert.Contains("Não foi possível abrir", falha.GetProperty("error").GetString());

        using var volta = new Impressora(porta);
        Assert.Equal(HttpStatusCode.OK, (await Post($"/queue/{Uri.EscapeDataString(a)}/retry", new { })).status);
        volta.Receber("FilaA");
        Assert.Equal(1, (await Post("/queue/process", new { })).corpo.GetProperty("reenfileirados").GetInt32());
        volta.Receber("FilaB");

        await _http.DeleteAsync("/printers/Volta");
        await _http.DeleteAsync("/queue");
        Assert.DoesNotContain((await Json("/queue")).EnumerateArray(), j => j.GetProperty("status").GetString() is "Concluído" or "Falha");
    }

    [Fact]
    public async Task Historico_lista_e_limpa()
    {
        var ok = (await Post("/print", new { content = "Hist" })).corpo.GetProperty("jobId").GetString();
        agente.Caixa.Receber("Hist");
        var falha = (await Post("/print", new { printer = "Fechada", content = "x" })).corpo.GetProperty("jobId").GetString();
        var historico = (await Json("/history")).EnumerateArray().ToList();
        Assert.Contains(historico, h => h.GetProperty("id").GetString() == ok && h.GetProperty("status").GetString() == "Concluído");
        Assert.Contains(historico, h => h.GetProperty("id").GetString() == falha && h.GetProperty("status").GetString() == "Falha");
        await _http.DeleteAsync("/history");
        Assert.Empty((await Json("/history")).EnumerateArray());
    }

    [Fact]
    public async Task Logs_limitados_por_n()
    {
        Assert.Equal(2, (await Json("/logs?n=2")).GetArrayLength());
    }

    [Fact]
    public async Task Config_altera_persiste_limita_e_pede_reinicio()
    {
        var antes = await Json("/config");
        var (_, corpo) = await Post("/config", new { token = "novo-token", timeoutImpressaoSeg = 500, tentativas = 0 });
        Assert.False(corpo.GetProperty("restart").GetBoolean());
        var depois = await Json("/config");
        Assert.Equal("novo-token", depois.GetProperty("token").GetString());
        Assert.Equal(120, depois.GetProperty("timeoutImpressaoSeg").GetInt32());
        Assert.Equal(1, depois.GetProperty("tentativas").GetInt32());
        var salvo = File.ReadAllText(AgentConfigStore.FilePath);
        Assert.Contains("\"Token\": \"dpapi:", salvo);
        Assert.DoesNotContain("novo-token", salvo);
        Assert.True((await Post("/config", new { porta = agente.Porta + 1 })).corpo.GetProperty("restart").GetBoolean());

        await Post("/config", new { token = "segredo", porta = agente.Porta, timeoutImpressaoSeg = antes.GetProperty("timeoutImpressaoSeg").GetInt32(), tentativas = 2 });

        // config.json com um campo ilegível: os padrões entram, mas o arquivo é guardado antes
        salvo = File.ReadAllText(AgentConfigStore.FilePath);
        try
        {
            File.WriteAllText(AgentConfigStore.FilePath, "{\"Porta\": \"9876\"}");
            Assert.Empty(AgentConfigStore.Load().Config.Impressoras);
            Assert.Equal("{\"Porta\": \"9876\"}", File.ReadAllText(AgentConfigStore.FilePath + ".invalido"));
        }
        finally
        {
            File.WriteAllText(AgentConfigStore.FilePath, salvo);
            File.Delete(AgentConfigStore.FilePath + ".invalido");
        }
    }

    [Fact]
    public async Task Guarda_de_acesso_cors_e_token()
    {
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/print");
        preflight.Headers.Add("Origin", "http://erp.exemplo");
        var r = await _http.SendAsync(preflight);
        Assert.Equal(HttpStatusCode.NoContent, r.StatusCode);
        Assert.Equal("true", r.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

        var semToken = new HttpRequestMessage(HttpMethod.Get, "/status");
        semToken.Headers.Add("Origin", "http://erp.exemplo");
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.SendAsync(semToken)).StatusCode);

        var comToken = new HttpRequestMessage(HttpMethod.Get, "/status");
        comToken.Headers.Add("Origin", "http://erp.exemplo");
        comToken.Headers.Add("X-Print-Token", "segredo");
        r = await _http.SendAsync(comToken);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal("http://erp.exemplo", r.Headers.GetValues("Access-Control-Allow-Origin").Single());

        // sem token exigido, uma origem estranha não recebe CORS nem acesso à rede privada
        await Post("/config", new { exigirToken = false });
        preflight = new HttpRequestMessage(HttpMethod.Options, "/config");
        preflight.Headers.Add("Origin", "http://erp.exemplo");
        r = await _http.SendAsync(preflight);
        await Post("/config", new { exigirToken = true });
        Assert.False(r.Headers.Contains("Access-Control-Allow-Origin"));
        Assert.False(r.Headers.Contains("Access-Control-Allow-Private-Network"));
    }

    [Fact]
    public async Task Le_status_e_info_da_impressora()
    {
        using var escuta = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        escuta.Start();
        var respostas = Task.Run(() =>
        {
            using var cli = escuta.AcceptTcpClient();
            var s = cli.GetStream();
            var cmd = new byte[3];
            for (var i = 0; i < 3; i++)
            {
                s.ReadExactly(cmd);                                      // DLE EOT n
                s.WriteByte(cmd[2] switch { 1 => 0x16, 4 => 0x72, _ => 0x12 }); // gaveta aberta; papel no fim
            }
        });
        var servico = new AcbrPrintService(AgentConfigStore.Load());
        servico.Inicializar();
        var perfil = new PrinterProfile { Porta = $"TCP:127.0.0.1:{((IPEndPoint)escuta.LocalEndpoint).Port}" };

        var status = JsonSerializer.Serialize(servico.LerStatus(perfil));
        Assert.Contains("\"flags\":[\"PapelVazio\",\"GavetaAberta\"]", status);
        await respostas;
        Assert.Contains("ppEscPosEpson", servico.InfoImpressora());
    }
}
