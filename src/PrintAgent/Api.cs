/*
 * Exposes the print agent's local HTTP API on an ASP.NET Core WebApplication. Map registers one
 * middleware that sets CORS and Chrome private-network headers and enforces the localhost-only and
 * token rules, then the static panel files, then the JSON endpoints. Endpoints read and change the
 * AgentConfig taken from the store once at mapping time, and persist changes with store.Save().
 * Print jobs go through the PrintQueue from the service container; /print and /test wait on the
 * job's Done task up to a timeout before answering 202 or the final result. Drawer, cut, pairing
 * and autostart act directly on the printer service, the ERP server and the current user's Run
 * registry key.
 */
using Microsoft.Win32;

namespace RenteTra.PrintAgent;

public static class Api
{
    /// <summary>
    /// Shared serializer options: camelCase names for every response and for reading request
    /// bodies, so TimeoutImpressaoSeg travels as timeoutImpressaoSeg.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };

    /// <summary>
    /// The middleware registered first runs before the static file handler and every endpoint
    /// handler registered after it.
    /// </summary>
    public static void Map(WebApplication app, AgentConfigStore store)
    {
        // Every handler below closes over this same variable, so a change made by one request is
        // seen by later requests.
        var cfg = store.Config;

        // CORS + navegador de rede privada (Chrome PNA) + guarda de token.
        app.Use(async (ctx, next) =>
        {
            var origin = ctx.Request.Headers.Origin.ToString();
            // Só libera CORS/PNA ao próprio painel, ao ERP pareado ou, com token exigido, a quem a guarda abaixo cobra o token.
            var origemPermitida = cfg.ExigirToken || string.IsNullOrEmpty(origin)
                || origin == $"http://localhost:{cfg.Porta}" || origin == $"http://127.0.0.1:{cfg.Porta}" || origin == $"http://[::1]:{cfg.Porta}"
                || Uri.TryCreate(cfg.ServidorUrl, UriKind.Absolute, out var erp) && origin == erp.GetLeftPart(UriPartial.Authority);
            // With no Origin the wildcard is sent; otherwise the caller's origin is echoed back,
            // which is why Vary: Origin is always added so caches keep per-origin responses apart.
            if (origemPermitida) ctx.Response.Headers["Access-Control-Allow-Origin"] = string.IsNullOrEmpty(origin) ? "*" : origin;
            ctx.Response.Headers["Vary"] = "Origin";

            // Preflights end here with 204 and never reach the localhost or token checks, since
            // browsers send them without custom headers such as X-Print-Token.
            if (HttpMethods.IsOptions(ctx.Request.Method))
            {
                var acrh = ctx.Request.Headers["Access-Control-Request-Headers"].ToString();
                ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET,POST,PUT,DELETE,OPTIONS";
                // Echoing the requested header names lets the browser send X-Print-Token and
                // Content-Type on the real request; '*' is used when none were listed.
                ctx.Response.Headers["Access-Control-Allow-Headers"] = string.IsNullOrEmpty(acrh) ? "*" : acrh;
                if (origemPermitida) ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }

            if (origemPermitida) ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";

            var origemRemota = ctx.Connection.RemoteIpAddress;
            // A missing remote address counts as not local, so with SomenteLocalhost on such a
            // request gets 403.
            var ehLocal = origemRemota != null && System.Net.IPAddress.IsLoopback(origemRemota);
            if (cfg.SomenteLocalhost && !ehLocal)
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                await ctx.Response.WriteAsJsonAsync(new { message = "Agente configurado para aceitar somente localhost." });
                return;
            }

            var path = ctx.Request.Path.Value ?? "/";
            // Panel traffic is a GET on the root or on any path containing a dot, such as static
            // assets, except paths starting with /pair. Example: GET /app.js is panel, GET /status
            // and POST / are not.
            var ehPainel = HttpMethods.IsGet(ctx.Request.Method) && (path == "/" || path.Contains('.') && !path.StartsWith("/pair"));
            // Same machine means no Origin header, or an origin beginning with the agent's own
            // loopback address and port.
            var ehMesmaMaquina = string.IsNullOrEmpty(origin) || origin.StartsWith($"http://localhost:{cfg.Porta}") || origin.StartsWith($"http://127.0.0.1:{cfg.Porta}") || origin.StartsWith($"http://[::1]:{cfg.Porta}");
            // Both must hold: a loopback connection from a page served elsewhere still needs the
            // token.
            var origemConfiavel = ehLocal && ehMesmaMaquina;
            if (cfg.ExigirToken && !ehPainel && !origemConfiavel)
            {
                var token = ctx.Request.Headers["X-Print-Token"].ToString();
                // Either the locally configured token or the station token stored by /pair is
                // accepted; an absent or empty header is always rejected.
                if (string.IsNullOrEmpty(token) || token != cfg.Token && token != cfg.StationToken)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await ctx.Response.WriteAsJsonAsync(new { message = "Token inválido ou ausente." });
                    return;
                }
            }

            // Panel assets and /logs are left out so that reading the log does not add entries to
            // it.
            if (cfg.RegistrarRequisicoes && !ehPainel && path != "/logs")
            {
                LogBuffer.Add("info", $"[HTTP] {ctx.Request.Method} {path} de {origemRemota}{(origin.Length > 0 ? " (origin " + origin + ")" : "")}");
            }
            await next();
        });

        // UseDefaultFiles must come before UseStaticFiles: it rewrites the root path to the
        // default document, which UseStaticFiles then serves.
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = ctx =>
            {
                // Disabling caching makes the browser refetch panel files on every load, so
                // updated panel files appear without a forced refresh.
                ctx.Context.Response.Headers["Cache-Control"] = "no-cache, no-store";
                ctx.Context.Response.Headers["Pragma"] = "no-cache";
            },
        });

        // GetRequiredService throws here if either service is not registered.
        var queue = app.Services.GetRequiredService<PrintQueue>();
        var printer = app.Services.GetRequiredService<AcbrPrintService>();

        app.MapGet("/status", () => Results.Json(new
        {
            online = true,
            version = typeof(Api).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
            station = cfg.Estacao,
            acbr = printer.EstadoDll,
            acbrVersion = printer.VersaoDll,
            printers = cfg.Impressoras.Count,
            pending = queue.Pendentes,
            printedToday = queue.ImpressosHoje,
            failedToday = queue.FalhasHoje,
            paired = !string.IsNullOrEmpty(cfg.StationToken),
            updatedAt = AgentConfigStore.AtualizadoDe,
            // Identidade visual (o front aplica cores/nome/logo sem rebuild).
            branding = cfg.Branding,
        }, Json));

        app.MapGet("/printers", () =>
        {
            string[] portas;
            // AcharPortas returns one port per line; blank lines are dropped and entries trimmed,
            // so "COM1\r\nUSB001\n" gives [COM1, USB001]. Any failure yields an empty list instead
            // of an error response.
            try { portas = printer.AcharPortas().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries); }
            catch { portas = Array.Empty<string>(); }
            return Results.Json(new { printers = cfg.Impressoras, portasDisponiveis = portas }, Json);
        });

        app.MapPost("/printers", async (HttpContext ctx) =>
        {
            var novo = await ctx.Request.ReadFromJsonAsync<PrinterProfile>(Json);
            if (novo == null || string.IsNullOrWhiteSpace(novo.Nome))
                return Results.BadRequest(new { message = "Informe o nome da impressora." });

            // Upsert by name, ignoring case: posting 'Caixa' replaces an existing 'CAIXA' entry
            // and moves it to the end of the list.
            var existente = cfg.Impressoras.FirstOrDefault(i => string.Equals(i.Nome, novo.Nome, StringComparison.OrdinalIgnoreCase));
            if (existente != null) cfg.Impressoras.Remove(existente);
            cfg.Impressoras.Add(novo);
            // Keeps the default exclusive: when the new profile is marked default, or is the only
            // one, every Padrao is rewritten so only it is true; otherwise existing flags stay as
            // they were.
            if (novo.Padrao || cfg.Impressoras.Count == 1)
                foreach (var i in cfg.Impressoras) i.Padrao = i == novo;
            store.Save();
            LogBuffer.Ok("PRINTERS", $"Impressora '{novo.Nome}' cadastrada ({novo.Modelo} • {novo.Porta}).");
            return Results.Json(new { ok = true }, Json);
        });

        app.MapDelete("/printers/{nome}", (string nome) =>
        {
            // No default is reassigned on delete; removing the default printer leaves none marked,
            // and ResolverPerfilBasico then falls back to the first profile.
            var alvo = cfg.Impressoras.FirstOrDefault(i => string.Equals(i.Nome, nome, StringComparison.OrdinalIgnoreCase));
            if (alvo == null) return Results.NotFound(new { message = "Impressora não encontrada." });
            cfg.Impressoras.Remove(alvo);
            store.Save();
            return Results.Json(new { ok = true }, Json);
        });

        app.MapPost("/printers/{nome}/test", (string nome) =>
        {
            var alvo = cfg.Impressoras.FirstOrDefault(i => string.Equals(i.Nome, nome, StringComparison.OrdinalIgnoreCase));
            if (alvo == null) return Results.NotFound(new { message = "Impressora não encontrada." });
            // Unlike /test, this returns right after enqueueing, so the reply carries the job's
            // status at that moment.
            var job = queue.Enqueue(new PrintRequest
            {
                Origin = "teste-local",
                Doc = "Página de teste",
                Printer = alvo.Nome,
                Type = "tags",
                Content = TextoTeste(cfg, alvo.Colunas),
                Cut = alvo.CortarPapel,
            });
            return Results.Json(new { jobId = job.Id, status = job.Status }, Json);
        });

        app.MapGet("/routes", () => Results.Json(cfg.Rotas, Json));
        app.MapPut("/routes", async (HttpContext ctx) =>
        {
            var novas = await ctx.Request.ReadFromJsonAsync<List<PrintRoute>>(Json);
            if (novas == null) return Results.BadRequest(new { message = "Payload inválido." });
            // Routes lacking a document or a printer name are dropped, and the filtered list
            // replaces the previous routes entirely.
            cfg.Rotas = novas.Where(r => !string.IsNullOrWhiteSpace(r.Documento) && !string.IsNullOrWhiteSpace(r.Impressora)).ToList();
            store.Save();
            return Results.Json(new { ok = true }, Json);
        });

        app.MapPost("/print", async (HttpContext ctx) =>
        {
            var req = await ctx.Request.ReadFromJsonAsync<PrintRequest>(Json);
            if (req == null || string.IsNullOrWhiteSpace(req.Content))
                return Results.BadRequest(new { message = "Payload inválido: informe content." });
            // 409 is returned before anything is enqueued when no printer is configured.
            if (cfg.Impressoras.Count == 0)
                return Results.Json(new { message = "Nenhuma impressora cadastrada no agente." }, statusCode: StatusCodes.Status409Conflict);

            var job = queue.Enqueue(req);
            LogBuffer.Add("info", $"[PRINT] Requisição recebida de {job.Origin}.");

            // The wait is at least 5 seconds even if the stored timeout is lower; a job still
            // unfinished then is answered with 202 and its id, and the job is not cancelled here.
            var timeout = TimeSpan.FromSeconds(Math.Max(5, cfg.TimeoutImpressaoSeg));
            // WhenAny returns whichever task finishes first; comparing it with job.Done.Task tells
            // completion from timeout.
            var concluiu = await Task.WhenAny(job.Done.Task, Task.Delay(timeout)) == job.Done.Task;
            if (!concluiu)
                return Results.Json(new { jobId = job.Id, status = job.Status }, statusCode: StatusCodes.Status202Accepted);
            // Success is recognised only by the exact status text 'Concluído'; any other finished
            // status becomes 500 with the job's error.
            return job.Status == "Concluído"
                ? Results.Json(new { jobId = job.Id, status = job.Status, printer = job.Destino }, Json)
                : Results.Json(new { jobId = job.Id, status = job.Status, message = job.Erro }, statusCode: StatusCodes.Status500InternalServerError);
        });

        app.MapPost("/drawer", async (HttpContext ctx) =>
        {
            // A missing or malformed body still gets here, and an absent printer name falls back
            // to the default profile.
            var req = await LerBody(ctx);
            var pp = ResolverPerfilBasico(store, req?.Printer);
            if (pp == null) return Results.Json(new { message = "Nenhuma impressora cadastrada." }, statusCode: StatusCodes.Status409Conflict);
            // Runs directly against the printer, outside the queue; any exception becomes 500 with
            // its message.
            try { printer.AcionarGaveta(pp); LogBuffer.Ok("GAVETA", $"Gaveta acionada em {pp.Nome}."); return Results.Json(new { ok = true }, Json); }
            catch (Exception ex) { return Results.Json(new { message = ex.Message }, statusCode: StatusCodes.Status500InternalServerError); }
        });

        app.MapPost("/cut", async (HttpContext ctx) =>
        {
            var req = await LerBody(ctx);
            var pp = ResolverPerfilBasico(store, req?.Printer);
            if (pp == null) return Results.Json(new { message = "Nenhuma impressora cadastrada." }, statusCode: StatusCodes.Status409Conflict);
            // Same resolution and error handling as /drawer, sending only the cut command.
            try { printer.CortarPapel(pp); return Results.Json(new { ok = true }, Json); }
            catch (Exception ex) { return Results.Json(new { message = ex.Message }, statusCode: StatusCodes.Status500InternalServerError); }
        });

        app.MapPost("/test", async (HttpContext ctx) =>
        {
            var req = await LerBody(ctx);
            var pp = ResolverPerfilBasico(store, req?.Printer);
            if (pp == null) return Results.Json(new { message = "Nenhuma impressora cadastrada." }, statusCode: StatusCodes.Status409Conflict);
            var job = queue.Enqueue(new PrintRequest
            {
                Origin = "teste-local",
                Doc = "Página de teste",
                Printer = pp.Nome,
                Type = "tags",
                Content = TextoTeste(cfg, pp.Colunas),
                Cut = pp.CortarPapel,
            });
            // Same wait as /print, but using TimeoutImpressaoSeg as stored, without the 5-second
            // floor.
            var done = await Task.WhenAny(job.Done.Task, Task.Delay(TimeSpan.FromSeconds(cfg.TimeoutImpressaoSeg))) == job.Done.Task;
            if (!done) return Results.Json(new { jobId = job.Id, status = job.Status }, statusCode: StatusCodes.Status202Accepted);
            return job.Status == "Concluído"
                ? Results.Json(new { jobId = job.Id, status = job.Status }, Json)
                : Results.Json(new { message = job.Erro }, statusCode: StatusCodes.Status500InternalServerError);
        });

        // Only the time of day of Recebido is sent, formatted as HH:mm:ss.
        app.MapGet("/queue", () => Results.Json(queue.Snapshot().Select(j => new
        {
            j.Id,
            at = j.Recebido.ToString("HH:mm:ss"),
            j.Origin,
            j.Doc,
            destination = j.Destino,
            j.Status,
            error = j.Erro,
        }), Json));

        // A false result from Retry covers both an unknown id and a job already being processed;
        // both map to 404.
        app.MapPost("/queue/{id}/retry", (string id) => queue.Retry(id)
            ? Results.Json(new { ok = true }, Json)
            : Results.NotFound(new { message = "Job não encontrado ou já em processamento." }));

        // Answers with the count of failed jobs put back in the queue; DELETE /queue answers with
        // the count removed.
        app.MapPost("/queue/process", () => Results.Json(new { reenfileirados = queue.ProcessarFalhas() }, Json));
        app.MapDelete("/queue", () => Results.Json(new { removidos = queue.Limpar() }, Json));

        app.MapGet("/history", () => Results.Json(queue.History(), Json));
        app.MapDelete("/history", () => { queue.LimparHistorico(); return Results.Json(new { ok = true }, Json); });

        // n defaults to 100 when the query omits it; /logs?n=20 passes 20 to LogBuffer.Latest.
        app.MapGet("/logs", (int? n) => Results.Json(LogBuffer.Latest(n ?? 100), Json));

        // The configured token is echoed, but the station token is reported only as the paired
        // flag.
        app.MapGet("/config", () => Results.Json(new
        {
            cfg.Estacao, cfg.Porta, cfg.SomenteLocalhost, cfg.ExigirToken, cfg.Token, cfg.ServidorUrl,
            paired = !string.IsNullOrEmpty(cfg.StationToken),
            cfg.IniciarComWindows, cfg.IniciarMinimizado, cfg.WizardConcluido,
            cfg.RegistrarRequisicoes, cfg.TimeoutImpressaoSeg, cfg.Tentativas,
            cfg.Branding,
        }, Json));

        app.MapPost("/config", async (HttpContext ctx) =>
        {
            // Read as raw JSON values so only keys present are applied; a body of {"porta":9100}
            // changes nothing else.
            var body = await ctx.Request.ReadFromJsonAsync<Dictionary<string, System.Text.Json.JsonElement>>(Json);
            if (body == null) return Results.BadRequest();
            bool portaMudou = false, bindMudou = false;
            // Each helper applies a key only when its JSON kind matches, so "porta":"9100" is
            // ignored. numero uses GetInt32, which throws for fractions or values beyond int
            // range.
            void texto(string k, Action<string> aplicar) { if (body.TryGetValue(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String) aplicar(v.GetString()!); }
            void booleano(string k, Action<bool> aplicar) { if (body.TryGetValue(k, out var v) && v.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False) aplicar(v.GetBoolean()); }
            void numero(string k, Action<int> aplicar) { if (body.TryGetValue(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number) aplicar(v.GetInt32()); }

            texto("estacao", v => cfg.Estacao = v);
            // The restart flag in the reply reports a change of port or of the localhost-only
            // setting.
            numero("porta", v => { portaMudou = v != cfg.Porta; cfg.Porta = v; });
            booleano("somenteLocalhost", v => { bindMudou = v != cfg.SomenteLocalhost; cfg.SomenteLocalhost = v; });
            booleano("exigirToken", v => cfg.ExigirToken = v);
            // A blank token is ignored, so the current token cannot be cleared through this
            // endpoint.
            texto("token", v => { if (!string.IsNullOrWhiteSpace(v)) cfg.Token = v; });
            // The registry entry is changed at once, before the config is saved below.
            booleano("iniciarComWindows", v => { cfg.IniciarComWindows = v; AplicarAutostart(v); });
            booleano("iniciarMinimizado", v => cfg.IniciarMinimizado = v);
            booleano("wizardConcluido", v => cfg.WizardConcluido = v);
            booleano("registrarRequisicoes", v => cfg.RegistrarRequisicoes = v);
            // Clamped: 2 becomes 5 and 300 becomes 120 seconds; attempts are kept within 1 to 5.
            numero("timeoutImpressaoSeg", v => cfg.TimeoutImpressaoSeg = Math.Clamp(v, 5, 120));
            numero("tentativas", v => cfg.Tentativas = Math.Clamp(v, 1, 5));
            // Branding is replaced as a whole object, not merged field by field.
            if (body.TryGetValue("branding", out var b) && b.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var bi = System.Text.Json.JsonSerializer.Deserialize<BrandingInfo>(b, Json);
                if (bi != null) cfg.Branding = bi;
            }
            store.Save();
            return Results.Json(new { ok = true, restart = portaMudou | bindMudou }, Json);
        });

        // Pareamento com o sistema ERP: informa o link do servidor + o código
        // que o ERP exibe no painel. O agente obtém o token de estação e o branding.
        app.MapPost("/pair", async (HttpContext ctx) =>
        {
            var body = await ctx.Request.ReadFromJsonAsync<Dictionary<string, System.Text.Json.JsonElement>>(Json);
            // GetString throws for values that are neither strings nor null, and this runs before
            // the try below.
            var servidor = body?.TryGetValue("servidorUrl", out var s) == true ? s.GetString() : null;
            var codigo = body?.TryGetValue("codigo", out var c) == true ? c.GetString() : null;
            if (string.IsNullOrWhiteSpace(servidor) || string.IsNullOrWhiteSpace(codigo))
                return Results.BadRequest(new { message = "Informe servidorUrl e codigo." });
            try
            {
                // A short-lived client with a 15-second limit; a timeout or network error ends in
                // the catch as 502.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // Trailing slashes are trimmed, so a server URL typed with a final slash still
                // gives a single slash before api/print-agent/pair.
                var resp = await http.PostAsJsonAsync(servidor.TrimEnd('/') + "/api/print-agent/pair",
                    new { code = codigo, estacao = cfg.Estacao });
                var json = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    return Results.Json(new { message = $"ERP respondeu {(int)resp.StatusCode}: {json}" }, statusCode: StatusCodes.Status502BadGateway);
                var data = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);
                // station_token is required: a missing property makes GetProperty throw
                // KeyNotFoundException, caught as 502; a JSON null stores an empty string.
                cfg.StationToken = data.GetProperty("station_token").GetString() ?? "";
                // The stored URL is also what the middleware uses to allow the ERP's origin for
                // CORS.
                cfg.ServidorUrl = servidor.TrimEnd('/');
                if (data.TryGetProperty("branding", out var b))
                {
                    var bi = System.Text.Json.JsonSerializer.Deserialize<BrandingInfo>(b, Json);
                    if (bi != null) cfg.Branding = bi;
                }
                if (data.TryGetProperty("estacao", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String)
                    cfg.Estacao = e.GetString()!;
                // Saved once, after every field from the reply has been applied.
                store.Save();
                LogBuffer.Ok("PAIR", $"Estação pareada com {cfg.ServidorUrl} ({cfg.Branding.Nome}).");
                return Results.Json(new { ok = true, branding = cfg.Branding }, Json);
            }
            catch (Exception ex)
            {
                return Results.Json(new { message = "Falha ao contatar o ERP: " + ex.Message }, statusCode: StatusCodes.Status502BadGateway);
            }
        });

        app.MapPost("/unpair", () =>
        {
            // Clearing the station token leaves only cfg.Token valid, and clearing the URL removes
            // the ERP origin from the CORS allowance.
            cfg.StationToken = "";
            cfg.ServidorUrl = "";
            cfg.Branding = new BrandingInfo();
            store.Save();
            return Results.Json(new { ok = true }, Json);
        });

        // Logo do tenant, servido a partir do branding salvo.
        app.MapGet("/branding/logo", () =>
        {
            // Sent as image/png whatever the stored bytes are; invalid base64 gives 404 instead of
            // an error.
            if (string.IsNullOrEmpty(cfg.Branding.LogoBase64)) return Results.NotFound();
            try { return Results.Bytes(Convert.FromBase64String(cfg.Branding.LogoBase64), "image/png"); }
            catch { return Results.NotFound(); }
        });
    }

    /// <summary>
    /// An empty or malformed body yields an empty PrintRequest instead of throwing, so drawer, cut
    /// and test work with no body; a JSON null body yields null, which callers handle with ?.
    /// </summary>
    static async Task<PrintRequest?> LerBody(HttpContext ctx)
    {
        try { return await ctx.Request.ReadFromJsonAsync<PrintRequest>(Json); }
        catch { return new PrintRequest(); }
    }

    /// <summary>
    /// Picks the named profile ignoring case, else the one marked Padrao, else the first; null only
    /// when no printer exists. An unknown name falls back instead of failing.
    /// </summary>
    static PrinterProfile? ResolverPerfilBasico(AgentConfigStore store, string? nome)
    {
        var c = store.Config;
        if (!string.IsNullOrWhiteSpace(nome))
        {
            var escolhida = c.Impressoras.FirstOrDefault(i => string.Equals(i.Nome, nome, StringComparison.OrdinalIgnoreCase));
            if (escolhida != null) return escolhida;
        }
        return c.Impressoras.FirstOrDefault(i => i.Padrao) ?? c.Impressoras.FirstOrDefault();
    }

    /// <summary>
    /// Builds a receipt-style test page in the tag markup sent with Type 'tags'; colunas is the
    /// line width used to right-align amounts.
    /// </summary>
    static string TextoTeste(AgentConfig cfg, int colunas = 48)
    {
        // Pads so the right text ends at column w: LR("Item A", "1 x 9,90", 48) is 6 + 34 spaces +
        // 8 = 48 characters. When the combined length reaches w, the two are joined with no gap.
        static string LR(string esq, string dir, int w)
        {
            if (esq.Length + dir.Length < w)
                return esq + new string(' ', w - esq.Length - dir.Length) + dir;
            return esq + dir;
        }
        return "</linha_dupla>"
            + "<ce><e>APPPRINT</e></ce></n><ce>" + cfg.Estacao + "</ce></n><ce>PAGINA DE TESTE</ce></n>"
            + "</linha_simples>"
            + $"Data: {DateTime.Now:dd/MM/yyyy HH:mm:ss}</n>"
            + "Acentos: á é í ó ú â ê ô ç ã õ</n>"
            + LR("Item A", "1 x 9,90", colunas) + "</n>"
            + LR("Item B", "2 x 5,00", colunas) + "</n>"
            + "</linha_simples>" + "<c>" + LR("Total", "R$ 19,90", colunas) + "</c></n>"
            + "</n><ce>Obrigado!</ce></n></n></n>";
    }

    /// <summary>
    /// Adds or removes an AppPrint value under the current user's Run key, quoting the path so
    /// spaces survive. If the process path is unknown, enabling removes the entry instead;
    /// DeleteValue with false does not throw when the value is absent, and registry errors are only
    /// logged.
    /// </summary>
    static void AplicarAutostart(bool ativo)
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (run == null) return;
            if (ativo && Environment.ProcessPath != null) run.SetValue("AppPrint", $"\"{Environment.ProcessPath}\"");
            else run.DeleteValue("AppPrint", false);
        }
        catch (Exception ex) { LogBuffer.Warn("CONFIG", "Não foi possível ajustar autostart: " + ex.Message); }
    }
}
