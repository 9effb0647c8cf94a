/*
 * Drives receipt printing in two ways. Text, ESC/POS and tag jobs go through the native ACBr
 * PosPrinter library. Image and PDF jobs are rasterized with SkiaSharp and PDFtoImage and sent as
 * raw bytes by RasterPrint. Inicializar must run first: it writes a default INI when none exists
 * and records in EstadoDll whether a library session could be opened, which EnsureLoaded then
 * checks for every native operation. Each operation opens its own short-lived Session, applies the
 * printer profile, activates the port and disposes the session when it finishes.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using SkiaSharp;
using PDFtoImage;

namespace RenteTra.PrintAgent;

/// <summary>
/// Carries printer-engine errors as readable messages, either text built here or the library's
/// last-return message.
/// </summary>
public class AcbrException : Exception
{
    public AcbrException(string msg) : base(msg) { }
}

/// <summary>Serviço de impressão usando a DLL nativa do ACBr (PosPrinter).</summary>
public class AcbrPrintService
{
    private readonly AgentConfigStore _store;
    /// <summary>
    /// Set only when Inicializar opened a session and read the version; it stays false after any
    /// failure, so EnsureLoaded blocks later native calls.
    /// </summary>
    private bool _inicializado;

    /// <summary>
    /// Holds "nao-carregada", "carregada", "dll-ausente", "arquitetura-invalida" or "erro";
    /// EnsureLoaded chooses its message from the "dll-ausente" case.
    /// </summary>
    public string EstadoDll { get; private set; } = "nao-carregada";
    public string VersaoDll { get; private set; } = "";

    public AcbrPrintService(AgentConfigStore store)
    {
        _store = store;
    }

    /// <summary>Deve ser chamado antes de qualquer operação; gera o INI e verifica a DLL.</summary>
    public void Inicializar()
    {
        // Failures are logged and kept in EstadoDll instead of being rethrown, so startup goes on
        // and raster printing, which needs no library, still works.
        try
        {
            EnsureIni();

            // Testa se a DLL existe e pode ser inicializada
            using (var session = new Session())
                VersaoDll = session.ReadString(AcbrNative.POS_Versao);
            EstadoDll = "carregada";
            _inicializado = true;
            LogBuffer.Ok("PRINT", $"Motor de impressão carregado (v{VersaoDll}).");
        }
        catch (DllNotFoundException)
        {
            EstadoDll = "dll-ausente";
            LogBuffer.Error("PRINT", "Biblioteca de impressão não encontrada. Instale o componente de impressão na pasta do agente.");
        }
        catch (BadImageFormatException)
        {
            EstadoDll = "arquitetura-invalida";
            LogBuffer.Error("PRINT", "Arquitetura incorreta da biblioteca de impressão — use a build MT x64.");
        }
        catch (Exception ex)
        {
            EstadoDll = "erro";
            LogBuffer.Error("PRINT", "Falha ao inicializar o motor de impressão: " + ex.Message);
        }
    }

    private void EnsureIni()
    {
        const string iniTemplate = "[Principal]\nLogNivel=0\n\n[PosPrinter]\nModelo=ppEscPosEpson\nPorta=USB\nPaginaDeCodigo=pc850\nColunasFonteNormal=48\nControlePorta=1\nTraduzirTags=0\nIgnorarTags=0\nLinhasEntreCupons=0\nArqLog=";
        // An existing INI is left untouched; the template only supplies defaults for a first run,
        // and AplicarPerfil sets the profile keys again in each session.
        if (!File.Exists(AgentConfigStore.IniPath))
            File.WriteAllText(AgentConfigStore.IniPath, iniTemplate, Encoding.UTF8);
    }

    private void EnsureLoaded()
    {
        if (!_inicializado)
            throw new AcbrException(EstadoDll == "dll-ausente"
                ? "Biblioteca de impressão não encontrada na pasta do agente."
                : "Biblioteca de impressão não inicializada.");
    }

    public void Imprimir(PrintJob job, PrinterProfile perfil)
    {
        var req = job.Request;
        var tipo = (req.Type ?? "escpos").ToLowerInvariant();
        // Image and PDF jobs return here before EnsureLoaded, so they print even when the native
        // library is missing.
        if (tipo is "imagem" or "pdf") { ImprimirRaster(job, perfil, tipo); return; }
        EnsureLoaded();

        using var session = new Session();
        // The profile must be applied before Ativar, and it resets TraduzirTags to 0, which is why
        // the tags override below comes after it.
        session.AplicarPerfil(perfil);

        // Ativa tradução de tags no ACBr quando tipo=tags
        if (tipo == "tags")
            session.Config("TraduzirTags", "1", "PosPrinter");

        session.Ativar();

        // A zero or negative copy count becomes a single copy.
        var copias = Math.Max(1, req.Copias);
        if (tipo == "tags")
        {
            // Tag jobs skip the base64 and null-byte handling below and send Content unchanged.
            session.CheckRet(AcbrNative.POS_Imprimir(session.Handle, req.Content, false, true, true, copias));
        }
        else
        {
            var conteudo = req.Content;
            if (string.Equals(req.Format, "base64", StringComparison.OrdinalIgnoreCase))
            {
                // Base64 content is decoded to bytes and read as UTF-8 only when Encoding is
                // "utf8" in any letter case. Anything else, including null, falls back to Latin-1,
                // which maps each byte to one char.
                var encoding = string.Equals(req.Encoding, "utf8", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8 : Encoding.Latin1;
                var bytes = Convert.FromBase64String(req.Content);
                conteudo = encoding.GetString(bytes);
            }
            // Byte nulo (0x00) dentro do .NET trunca a string na borda P/Invoke (vira '\0' terminador) e
            // o resto do conteúdo some — substitui por '0' (tipicamente parte de valores "0,00").
            if (conteudo.Contains('\0'))
            {
                conteudo = conteudo.Replace('\0', '0');
                LogBuffer.Info("PRINT", $"Job {job.Id}: byte(s) nulo(s) substituídos por '0' no conteúdo ESC/POS.");
            }
            session.CheckRet(AcbrNative.POS_Imprimir(session.Handle, conteudo, false, false, true, copias));
        }

        // Drawer and cut run after printing on the same activated session and fire when either the
        // request or the profile asks for them.
        if (req.Drawer || perfil.AbrirGaveta)
            session.CheckRet(AcbrNative.POS_AbrirGaveta(session.Handle));

        if (req.Cut || perfil.CortarPapel)
            session.CheckRet(AcbrNative.POS_CortarPapel(session.Handle, true));
    }

    /// <summary>Imprime um job raster (imagem/pdf).</summary>
    private void ImprimirRaster(PrintJob job, PrinterProfile perfil, string tipo)
    {
        var req        = job.Request;
        // Width follows the profile's column count: 32 columns or fewer gives 384 dots, and
        // anything wider, such as 48, gives 576.
        var larguraPx  = perfil.Colunas <= 32 ? 384 : 576;
        var copias     = Math.Max(1, req.Copias);
        var bitmaps    = new List<SKBitmap>();
        try
        {
            if (tipo == "pdf")
            {
                var pdf      = Convert.FromBase64String(req.Content);
                var paginas  = Conversion.GetPageCount(pdf);
                LogBuffer.Info("PRINT", $"Job {job.Id}: PDF {pdf.Length} bytes, {paginas} página(s) → raster {larguraPx}px.");
                var opts = new RenderOptions(
                    Dpi: 203, Width: larguraPx, Height: null,
                    WithAnnotations: false, WithFormFill: false, WithAspectRatio: true,
                    Rotation: PdfRotation.Rotate0,
                    AntiAliasing: PdfAntiAliasing.All,
                    BackgroundColor: SKColors.White,
                    Bounds: null, UseTiling: false, DpiRelativeToBounds: false,
                    Grayscale: true);
                // Each PDF page is rendered to its own grayscale bitmap at the paper width,
                // keeping the aspect ratio so the height follows the page.
                for (var i = 0; i < paginas; i++)
                    bitmaps.Add(Conversion.ToImage(pdf, page: i, password: null, options: opts));
            }
            else
            {
                // Decode returning null becomes an AcbrException; malformed base64 makes Convert
                // throw FormatException before that.
                var bmp = SKBitmap.Decode(Convert.FromBase64String(req.Content))
                    ?? throw new AcbrException("Imagem inválida ou formato não suportado (use PNG/JPEG).");
                bitmaps.Add(bmp);
            }

            using var mem = new MemoryStream();
            mem.Write(new byte[] { 0x1B, 0x40 });                                  // reset
            // Copies repeat the whole page set, so 2 copies of a 3-page PDF print pages
            // 1,2,3,1,2,3, all in one byte stream.
            for (var c = 0; c < copias; c++)
                foreach (var bmp in bitmaps)
                    RasterPrint.EscreverImagem(mem, bmp, larguraPx);
            mem.Write(new byte[] { 0x1B, 0x64, 0x06 });                            // avança 6 linhas
            if (req.Drawer || perfil.AbrirGaveta)
                mem.Write(new byte[] { 0x1B, 0x70, 0, 25, 250 });
            if (req.Cut || perfil.CortarPapel)
                mem.Write(new byte[] { 0x1D, 0x56, 0 });                           // GS V cut

            var bytes = mem.ToArray();
            LogBuffer.Info("PRINT", $"Job {job.Id}: enviando {bytes.Length} bytes raster para {perfil.Porta}.");
            // The stream goes to the printer through RasterPrint, bypassing the ACBr session
            // entirely.
            RasterPrint.Enviar(perfil, bytes);
        }
        finally
        {
            // Bitmaps are released whether rendering, encoding or sending succeeds or throws.
            foreach (var b in bitmaps) b.Dispose();
        }
    }

    public void AcionarGaveta(PrinterProfile perfil)
    {
        EnsureLoaded();
        using var session = new Session();
        session.AplicarPerfil(perfil);
        session.Ativar();
        session.CheckRet(AcbrNative.POS_AbrirGaveta(session.Handle));
    }

    public void CortarPapel(PrinterProfile perfil)
    {
        EnsureLoaded();
        using var session = new Session();
        session.AplicarPerfil(perfil);
        session.Ativar();
        session.CheckRet(AcbrNative.POS_CortarPapel(session.Handle, true));
    }

    public object LerStatus(PrinterProfile perfil)
    {
        EnsureLoaded();
        using var session = new Session();
        session.AplicarPerfil(perfil);
        session.Ativar();
        var st = 0;
        // The status comes back through st; CheckRet throws before decoding if the call failed.
        session.CheckRet(AcbrNative.POS_LerStatusImpressora(session.Handle, 3, ref st));
        return new { status = st, flags = DecodificarStatus(st) };
    }

    /// <summary>
    /// Maps each set bit i of the status word to nomes[i]. For example, 6 (bits 1 and 2) gives
    /// PapelPouco and PapelVazio. Bits beyond index 8 are ignored, and a zero word yields only
    /// Desconhecido.
    /// </summary>
    private static string[] DecodificarStatus(int s)
    {
        var nomes = new[] { "Normal", "PapelPouco", "PapelVazio", "Offline", "GavetaAberta", "Imprimindo", "ErroLeitura", "TampaAberta", "Erro" };
        var lista = new List<string>();
        for (var i = 0; i < nomes.Length; i++)
            if ((s & (1 << i)) != 0) lista.Add(nomes[i]);
        return lista.Count == 0 ? new[] { "Desconhecido" } : lista.ToArray();
    }

    public string AcharPortas()
    {
        EnsureLoaded();
        using var session = new Session();
        return session.ReadString(AcbrNative.POS_AcharPortas);
    }

    public string InfoImpressora()
    {
        EnsureLoaded();
        using var session = new Session();
        return session.ReadString(AcbrNative.POS_LerInfoImpressora);
    }

    // ── sessão de impressão ──────────────────────────────────────────────────

    private sealed class Session : IDisposable
    {
        /// <summary>
        /// Native handle owned by this session, valid from a successful constructor until Dispose
        /// finalizes it.
        /// </summary>
        internal readonly IntPtr Handle;
        private bool _ativado;

        public Session()
        {
            var h = IntPtr.Zero;
            var ret = AcbrNative.POS_Inicializar(ref h, AgentConfigStore.IniPath, "");
            // A nonzero code and a zero handle both count as failure, so no Session exists without
            // a usable handle.
            if (ret != 0 || h == IntPtr.Zero)
                throw new AcbrException($"Motor de impressão retornou código {ret} ao criar sessão.");
            Handle = h;
        }

        public void CheckRet(int ret)
        {
            if (ret == 0) return;
            // On failure the library's last-return text becomes the exception message; if that
            // text is blank, the numeric code is used instead.
            var msg = ReadString(AcbrNative.POS_UltimoRetorno);
            throw new AcbrException(string.IsNullOrWhiteSpace(msg) ? $"Motor de impressão retornou código {ret}" : msg);
        }

        public string ReadString(BufFn fn)
        {
            // Offers 0x2000 (8192) characters of buffer capacity and passes that length by
            // reference to the native function, which fills buf.
            var len = 0x2000;
            var buf = new StringBuilder(len);
            fn(Handle, buf, ref len);
            return buf.ToString();
        }

        public void Config(string chave, string valor, string sessao = "PosPrinter")
        {
            CheckRet(AcbrNative.POS_ConfigGravarValor(Handle, sessao, chave, valor));
        }

        public void AplicarPerfil(PrinterProfile p)
        {
            Config("Modelo",             p.Modelo);
            Config("Porta",              p.Porta);
            Config("ColunasFonteNormal", p.Colunas.ToString());
            Config("PaginaDeCodigo",     p.PaginaCodigo);
            // These keys are written on every session, so each job starts from the same settings
            // whatever an earlier job set.
            Config("ControlePorta",      "1");
            Config("TraduzirTags",       "0");
            Config("CortaPapel",         "0");

            // Ajuste para porta USB — número de bytes por envio, intervalo entre pacotes e timeout
            if (p.Porta.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
            {
                Config("SendBytesCount",    "128", "PosPrinter_Device");
                Config("SendBytesInterval", "50",  "PosPrinter_Device");
                Config("Timeout",           "10",  "PosPrinter_Device");
            }
        }

        public void Ativar()
        {
            CheckRet(AcbrNative.POS_Ativar(Handle));
            _ativado = true;
        }

        public void Dispose()
        {
            // Deactivates only after a successful Ativar, then always finalizes the handle. Native
            // errors here are swallowed so cleanup never masks the exception that ended the job.
            if (_ativado) { try { AcbrNative.POS_Desativar(Handle); } catch { } }
            try { AcbrNative.POS_Finalizar(Handle); } catch { }
        }
    }

    /// <summary>
    /// Shape shared by the native string-returning calls: the callee writes into buffer and gets
    /// its capacity in bufferLen.
    /// </summary>
    private delegate int BufFn(IntPtr handle, StringBuilder buffer, ref int bufferLen);
}
