using System;
using System.Threading;
#if WINDOWS
using System.Windows.Forms;
#endif
using RenteTra.PrintAgent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

static class Program
{
    private static Mutex? _mutex;

    [STAThread]
    static int Main(string[] args)
    {
        _mutex = new Mutex(true, @"AppPrint_SingleInstance", out bool criado);
        if (!criado)
        {
            // já está rodando: abre o painel da instância existente
            try
            {
                var s = AgentConfigStore.Load();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"http://localhost:{s.Config.Porta}") { UseShellExecute = true });
            }
            catch { }
            return 0;
        }

        // necessário para usar código de páginas 850/1252/Latin1/UTF-8 nos comandos ESC/POS
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        var store = AgentConfigStore.Load();
        var cfg = store.Config;

        LogBuffer.Info("SYSTEM", $"Estação identificada: {cfg.Estacao}.");

        var versaoAtual = typeof(Api).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        if (cfg.VersaoInstalada != versaoAtual)
        {
            if (!string.IsNullOrEmpty(cfg.VersaoInstalada))
            {
                AgentConfigStore.AtualizadoDe = cfg.VersaoInstalada;
                LogBuffer.Ok("SYSTEM", $"Agente atualizado: v{cfg.VersaoInstalada} → v{versaoAtual}.");
            }
            cfg.VersaoInstalada = versaoAtual;
            store.Save();
        }

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });

        var host = cfg.SomenteLocalhost ? $"http://127.0.0.1:{cfg.Porta}" : $"http://0.0.0.0:{cfg.Porta}";
        builder.WebHost.UseUrls(host);

        builder.Logging.ClearProviders();
        builder.Services.AddSingleton(store);
        builder.Services.AddSingleton(_ => store.Config);
        builder.Services.AddSingleton<AcbrPrintService>();
        builder.Services.AddSingleton<PrintQueue>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<PrintQueue>());

        var app = builder.Build();
        Api.Map(app, store);

        // Inicializa o motor de impressão antes de aceitar conexões
        var printService = app.Services.GetRequiredService<AcbrPrintService>();
        printService.Inicializar();

        app.StartAsync().Wait();
        LogBuffer.Ok("SERVICE", $"Servidor local iniciado em {(cfg.SomenteLocalhost ? "localhost" : "0.0.0.0")}:{cfg.Porta}.");

        var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();

#if WINDOWS
        ApplicationConfiguration.Initialize();
        using var ctx = new TrayContext(store, lifetime);

        if (!cfg.IniciarMinimizado || ctx.PrecisaWizard)
            ctx.AbrirPainel();

        Application.Run(ctx);
#else
        app.WaitForShutdown();
#endif

        app.StopAsync().Wait();
        app.DisposeAsync().AsTask().Wait();

        _mutex.ReleaseMutex();
        return 0;
    }
}

#if WINDOWS
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
#endif
