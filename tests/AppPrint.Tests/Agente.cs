using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RenteTra.PrintAgent;

namespace AppPrint.Tests;

/// <summary>Impressora de teste: escuta em loopback e guarda o que cada conexão enviou.</summary>
public sealed class Impressora : IDisposable
{
    private readonly TcpListener _escuta;
    private readonly BlockingCollection<byte[]> _recebidos = new();

    public Impressora(int porta = 0)
    {
        _escuta = new TcpListener(IPAddress.Loopback, porta);
        _escuta.Start();
        _ = Aceitar();
    }

    public int Porta => ((IPEndPoint)_escuta.LocalEndpoint).Port;

    private async Task Aceitar()
    {
        while (true)
        {
            TcpClient cliente;
            try { cliente = await _escuta.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                using (cliente)
                {
                    var mem = new MemoryStream();
                    await cliente.GetStream().CopyToAsync(mem);
                    _recebidos.Add(mem.ToArray());
                }
            });
        }
    }

    /// <summary>Próximo envio (em Latin-1) que contém o marcador; descarta os que não contêm.</summary>
    public string Receber(string marcador)
    {
        while (_recebidos.TryTake(out var dados, 10000))
        {
            var texto = Encoding.Latin1.GetString(dados);
            if (texto.Contains(marcador)) return texto;
        }
        throw new TimeoutException($"A impressora não recebeu '{marcador}'.");
    }

    public static int PortaLivre()
    {
        using var l = new Impressora();
        return l.Porta;
    }

    public void Dispose() => _escuta.Stop();
}

/// <summary>Inicia o agente compilado (net10.0) como o usuário faz, com config.json vindo da pasta antiga
/// ("RenteTra Print", migrada na partida) e impressoras em loopback.</summary>
public sealed class Agente : IDisposable
{
    public static readonly string DirAntiga = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenteTra Print");
    public static readonly string Raiz = AcharRaiz();
    public static readonly string PastaAgente = Path.Combine(Raiz, "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0");

    public readonly Impressora Caixa = new(), Cozinha = new();
    public readonly int Porta = Impressora.PortaLivre();
    public readonly HttpClient Http;
    private readonly Process _processo;
    private readonly string? _configAnterior;
    private readonly bool _criouDirAntiga = !Directory.Exists(DirAntiga);

    public Agente()
    {
        if (File.Exists(AgentConfigStore.FilePath))
        {
            _configAnterior = File.ReadAllText(AgentConfigStore.FilePath);
            File.Delete(AgentConfigStore.FilePath);
        }
        var cfg = new AgentConfig { Porta = Porta, Token = "segredo", VersaoInstalada = "0.9.0" };
        cfg.Impressoras.Add(new PrinterProfile { Nome = "Caixa", Porta = $"TCP:127.0.0.1:{Caixa.Porta}", Padrao = true, CortarPapel = false });
        cfg.Impressoras.Add(new PrinterProfile { Nome = "Cozinha", Porta = $"TCP:127.0.0.1:{Cozinha.Porta}", Colunas = 32, CortarPapel = false });
        cfg.Impressoras.Add(new PrinterProfile { Nome = "Fechada", Porta = $"TCP:127.0.0.1:{Impressora.PortaLivre()}", CortarPapel = false });
        Directory.CreateDirectory(DirAntiga);
        File.WriteAllText(Path.Combine(DirAntiga, "config.json"), JsonSerializer.Serialize(cfg));

        _processo = Iniciar();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Porta}") };
        for (var i = 0; i < 300; i++)
        {
            try { if (Http.GetAsync("/status").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            if (_processo.HasExited) break;
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("O agente não respondeu em /status.");
    }

    public static Process Iniciar() =>
        Process.Start(new ProcessStartInfo("dotnet", "AppPrint.dll") { WorkingDirectory = PastaAgente })!;

    private static string AcharRaiz()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "src", "AppPrint.csproj"))) d = d.Parent!;
        return d.FullName;
    }

    public void Dispose()
    {
        if (!_processo.HasExited) { _processo.Kill(); _processo.WaitForExit(); }
        File.Delete(Path.Combine(DirAntiga, "config.json"));
        if (_criouDirAntiga) Directory.Delete(DirAntiga, true);
        if (_configAnterior != null) File.WriteAllText(AgentConfigStore.FilePath, _configAnterior);
        else File.Delete(AgentConfigStore.FilePath);
        Caixa.Dispose();
        Cozinha.Dispose();
    }
}

[CollectionDefinition("agente")]
public class ColecaoAgente : ICollectionFixture<Agente> { }
