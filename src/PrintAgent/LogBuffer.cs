/*
 * Keeps the newest 500 log entries in memory, newest first, and appends each one to a text file
 * per day. Add is the only writer; Info, Ok, Warn and Error prefix a tag and map to the levels
 * info, good, warn and bad. Latest copies entries under the same lock Add uses.
 */
namespace RenteTra.PrintAgent;

/// <summary>Buffer de log circular (últimas N entradas) alimentado para o painel via /logs.</summary>
public static class LogBuffer
{
    private const int Max = 500;
    private static readonly LinkedList<Entry> Items = new();
    private static readonly object Sync = new();

    public static void Add(string nivel, string texto)
    {
        var e = new Entry(DateTime.Now.ToString("HH:mm:ss"), nivel, texto);
        lock (Sync)
        {
            // Inserting at the head and trimming the tail keeps the newest entries first, so
            // Latest(n) taking from the front returns the n most recent. The 501st entry evicts
            // the oldest one.
            Items.AddFirst(e);
            while (Items.Count > Max) Items.RemoveLast();
        }
        // Persistência em disco: sobrevive a reinicializações.
        try
        {
            // The file write runs outside the lock. Any I/O error is swallowed, so the in-memory
            // entry is kept even when the disk write fails.
            var arq = Path.Combine(AgentConfigStore.LogDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            File.AppendAllText(arq, $"{e.Horario} [{nivel}] {texto}{Environment.NewLine}");
        }
        catch { }
    }

    public static void Info(string tag, string texto)  => Add("info", $"[{tag}] {texto}");
    public static void Ok(string tag, string texto)    => Add("good", $"[{tag}] {texto}");
    public static void Warn(string tag, string texto)  => Add("warn", $"[{tag}] {texto}");
    public static void Error(string tag, string texto) => Add("bad",  $"[{tag}] {texto}");

    public static List<Entry> Latest(int n = 100)
    {
        lock (Sync) return Items.Take(n).ToList();
    }

    public sealed record Entry(string Horario, string Nivel, string Texto);
}
