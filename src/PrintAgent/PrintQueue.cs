/*
 * Takes print requests into an unbounded channel and prints them one at a time in a background
 * loop. Each job is tracked by Id in a concurrent dictionary, and finished jobs go into a history
 * capped at 300 entries, newest first. Enqueue and Retry write to the channel. ExecuteAsync reads
 * it, resolves destinations with ResolverPerfis, retries each destination, then sets Status,
 * records history and completes Done. History is guarded by _histSync, while counters and
 * snapshots read live job statuses.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;

namespace RenteTra.PrintAgent;

/// <summary>Fila FIFO com trabalhador; registro na impressora padrão ou nos destinos da rota.</summary>
public class PrintQueue : BackgroundService
{
    private const int MaxHistory = 300;
    private const int MaxJobsRetidos = 500;

    private readonly AgentConfigStore _store;
    private readonly AcbrPrintService _printer;
    /// <summary>
    /// The channel is unbounded, so TryWrite succeeds unless the writer is completed. A single
    /// reader keeps printing in arrival order.
    /// </summary>
    private readonly Channel<PrintJob> _channel = Channel.CreateUnbounded<PrintJob>();
    private readonly ConcurrentDictionary<string, PrintJob> _jobs = new();
    private readonly LinkedList<HistoryEntry> _history = new();
    private readonly object _histSync = new();

    public PrintQueue(AgentConfigStore store, AcbrPrintService printer)
    {
        _store = store;
        _printer = printer;
    }

    public PrintJob Enqueue(PrintRequest req)
    {
        // The Id is the time of day to the second plus a random number from 100 to 998, since Next
        // excludes its upper bound. An example is #143005-512.
        var job = new PrintJob
        {
            Id = "#" + DateTime.Now.ToString("HHmmss") + "-" + Random.Shared.Next(100, 999),
            Origin = string.IsNullOrWhiteSpace(req.Origin) ? "desconhecido" : req.Origin,
            Doc = string.IsNullOrWhiteSpace(req.Doc) ? "documento" : req.Doc,
            Request = req
        };
        _jobs[job.Id] = job;
        _channel.Writer.TryWrite(job);
        // Pruning runs after the insert, so the new job itself is counted against the limit.
        PodarJobs();
        LogBuffer.Add("info", $"[QUEUE] Documento {job.Doc} ({job.Origin}) adicionado à fila.");
        return job;
    }

    /// <summary>Evita crescimento indefinido: guarda no máx. 500 jobs, descartando os antigos já resolvidos.</summary>
    private void PodarJobs()
    {
        // Only resolved jobs are removed, oldest first, and only up to the excess over 500. With
        // 503 jobs of which 10 are resolved, the 3 oldest resolved are dropped. If too few are
        // resolved, the count stays above 500.
        if (_jobs.Count <= MaxJobsRetidos) return;
        var resolvidos = _jobs.Values.Where(j => j.Status == "Concluído" || j.Status == "Falha")
            .OrderBy(j => j.Recebido).Take(_jobs.Count - MaxJobsRetidos).ToList();
        foreach (var j in resolvidos) _jobs.TryRemove(j.Id, out _);
    }

    public IReadOnlyList<PrintJob> Snapshot() =>
        _jobs.Values.OrderByDescending(j => j.Recebido).Take(200).ToList();

    public PrintJob? Find(string id) => _jobs.TryGetValue(id, out var j) ? j : null;

    public int Pendentes => _jobs.Values.Count(j => j.Status is "Aguardando" or "Imprimindo");
    public int ImpressosHoje => ContarHoje("Concluído");
    public int FalhasHoje => ContarHoje("Falha");

    private int ContarHoje(string status)
    {
        // Matches the dd/MM/yyyy prefix that RegistrarHistorico writes, so only entries still
        // within the last 300 history records count. A retried job that fails and then succeeds
        // adds one entry per outcome.
        lock (_histSync)
            return _history.Count(h => h.Status == status && h.Horario.StartsWith(DateTime.Now.ToString("dd/MM/yyyy")));
    }

    /// <summary>Reimprime um job (histórico): recoloca na fila de saída.</summary>
    public bool Retry(string id)
    {
        // Refuses queued or printing jobs so the same job never sits in the channel twice. An Id
        // already pruned or cleared also returns false.
        if (!_jobs.TryGetValue(id, out var job) || job.Status is "Aguardando" or "Imprimindo") return false;
        job.Status = "Aguardando";
        job.Erro = "";
        _channel.Writer.TryWrite(job);
        return true;
    }

    /// <summary>Reenfileira todos os jobs em falha.</summary>
    public int ProcessarFalhas()
    {
        var n = 0;
        // ToList takes a snapshot first, because Retry changes the statuses the filter reads.
        foreach (var j in _jobs.Values.Where(j => j.Status == "Falha").ToList())
            if (Retry(j.Id)) n++;
        return n;
    }

    /// <summary>Remove da memória jobs já resolvidos (Concluído/Falha). Pendentes ficam intactos.</summary>
    public int Limpar()
    {
        var n = 0;
        // Pending jobs are kept so the worker can still finish them and complete Done.
        foreach (var j in _jobs.Values.Where(j => j.Status is "Concluído" or "Falha").ToList())
        {
            _jobs.TryRemove(j.Id, out _);
            n++;
        }
        return n;
    }

    public IReadOnlyList<HistoryEntry> History()
    {
        lock (_histSync) return _history.ToList();
    }

    public void LimparHistorico()
    {
        lock (_histSync) _history.Clear();
    }

    public PrinterProfile? ResolverPerfil(PrintRequest req) => ResolverPerfis(req).FirstOrDefault();

    /// <summary>Impressoras de destino do job: a explícita ou todas as da(s) rota(s) que casam com
    /// origem/documento; sem nenhuma rota, padrão (ou 1ª); impressora explícita válida vence a rota.</summary>
    public List<PrinterProfile> ResolverPerfis(PrintRequest req)
    {
        var cfg = _store.Config;
        if (!string.IsNullOrWhiteSpace(req.Printer))
        {
            // A named printer is matched ignoring case. An unknown name falls through to the route
            // lookup instead of failing.
            var porNome = cfg.Impressoras
                .FirstOrDefault(i => string.Equals(i.Nome, req.Printer, StringComparison.OrdinalIgnoreCase));
            if (porNome is not null) return new List<PrinterProfile> { porNome };
        }
        var destinos = cfg.Rotas
            .Where(r => string.Equals(r.Documento, req.Doc, StringComparison.OrdinalIgnoreCase)
                     && (r.Origem == "todos" || string.Equals(r.Origem, req.Origin, StringComparison.OrdinalIgnoreCase)))
            .Select(r => cfg.Impressoras.FirstOrDefault(i => string.Equals(i.Nome, r.Impressora, StringComparison.OrdinalIgnoreCase)))
            .Where(p => p is not null).Select(p => p!)
            .GroupBy(p => p.Nome, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .ToList();
        if (destinos.Count > 0) return destinos;
        // A printer flagged Padrao is used, otherwise the first one. With no printers at all the
        // list is empty, and ExecuteAsync turns that into a Falha.
        var fallback = cfg.Impressoras.FirstOrDefault(i => i.Padrao) ?? cfg.Impressoras.FirstOrDefault();
        return fallback is null ? new List<PrinterProfile>() : new List<PrinterProfile> { fallback };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var job in _channel.Reader.ReadAllAsync(stoppingToken))
        {
            job.Status = "Imprimindo";
            try
            {
                var destinos = ResolverPerfis(job.Request);
                if (destinos.Count == 0) throw new AcbrException("Nenhuma impressora cadastrada no agente.");
                job.Destino = string.Join(", ", destinos.Select(p => p.Nome));

                // Cada destino é tolerante a falha: imprime no que der e só marca Falha se nenhum funcionar.
                var tentativas = Math.Max(1, _store.Config.Tentativas);
                var erros = new List<string>();
                var impressas = new List<string>();
                foreach (var perfil in destinos)
                {
                    Exception? erro = null;
                    for (var t = 1; t <= tentativas; t++)   // retentativa configurável
                    {
                        try { _printer.Imprimir(job, perfil); erro = null; break; }
                        catch (Exception ex)
                        {
                            erro = ex;
                            if (t < tentativas) await Task.Delay(500, stoppingToken);
                        }
                    }
                    if (erro != null) erros.Add(perfil.Nome + ": " + erro.Message);
                    else impressas.Add(perfil.Nome);
                }
                // A partial success still throws, so the job ends as Falha with a message naming
                // where it did print. A later Retry sends it to every destination again.
                if (erros.Count > 0)
                    throw new AcbrException(impressas.Count == 0
                        ? string.Join(" | ", erros)
                        : "Impresso em " + string.Join(", ", impressas) + ", mas falhou em: " + string.Join(" | ", erros));
                job.Status = "Concluído";
                RegistrarHistorico(job);
                LogBuffer.Ok("PRINT", $"{job.Doc} enviado para {job.Destino} (origem: {job.Origin}).");
            }
            catch (Exception ex)
            {
                job.Status = "Falha";
                job.Erro = ex.Message;
                RegistrarHistorico(job);
                LogBuffer.Error("PRINT", "Falha ao imprimir " + job.Doc + ": " + ex.Message);
            }
            finally
            {
                // Runs on both paths, so callers awaiting Done always resume.
                job.Done.TrySetResult();
            }
        }
    }

    private void RegistrarHistorico(PrintJob job)
    {
        var entrada = new HistoryEntry
        {
            Id = job.Id,
            Horario = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"),
            Origin = job.Origin,
            Doc = job.Doc,
            Destino = job.Destino,
            Status = job.Status,
            Erro = job.Erro
        };
        lock (_histSync)
        {
            // Newest first with a cap of 300, so History() and ContarHoje only ever see the latest
            // 300 outcomes.
            _history.AddFirst(entrada);
            while (_history.Count > MaxHistory) _history.RemoveLast();
        }
    }
}
