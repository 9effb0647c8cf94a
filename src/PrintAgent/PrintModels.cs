/*
 * Data shapes for a print request as received, the job the queue tracks for it, and the flattened
 * record kept in history. Defaults fill any field a request omits. PrintQueue.Enqueue also
 * replaces a blank Origin or Doc.
 */
using System.Text.Json.Serialization;

namespace RenteTra.PrintAgent;

public class PrintRequest
{
    public string Origin { get; set; } = "desconhecido";
    public string Station { get; set; } = "";
    public string Printer { get; set; } = "";
    public string Doc { get; set; } = "cupom";
    public string Type { get; set; } = "escpos";
    public string Content { get; set; } = "";
    /// <summary>
    /// With base64, Content carries encoded bytes rather than text.
    /// </summary>
    public string Format { get; set; } = "text"; // text | base64 (para pdf)
    public string Encoding { get; set; } = "cp1252";
    public int Copias { get; set; } = 1;
    public bool Cut { get; set; }
    public bool Drawer { get; set; }
}

public class PrintJob
{
    public string Id { get; set; } = "";
    public DateTime Recebido { get; set; } = DateTime.Now;
    public string Origin { get; set; } = "";
    public string Doc { get; set; } = "";
    public string Destino { get; set; } = "";
    public string Status { get; set; } = "Aguardando";   // Aguardando | Imprimindo | Concluído | Falha
    public string Erro { get; set; } = "";
    public PrintRequest Request { get; set; } = new();

    /// <summary>
    /// Done is left out of JSON. The queue worker completes it after every print attempt, success
    /// or failure. RunContinuationsAsynchronously stops awaiting code from running inline on the
    /// worker's thread.
    /// </summary>
    [JsonIgnore]
    public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public class HistoryEntry
{
    public string Id { get; set; } = "";
    public string Horario { get; set; } = "";
    public string Origin { get; set; } = "";
    public string Doc { get; set; } = "";
    public string Destino { get; set; } = "";
    public string Status { get; set; } = "";
    public string Erro { get; set; } = "";
}
