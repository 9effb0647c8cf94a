/*
 * Builds and sends raw printer bytes. EscreverImagem turns a bitmap into GS v 0 raster blocks,
 * scaled by nearest-neighbour sampling and thresholded with a 4x4 ordered dither. Enviar picks the
 * transport from the profile's port string: TCP goes to a socket, COM to WinSerial, and anything
 * else to WinSpool as a spooler printer name. Transport failures in WinSpool and WinSerial surface
 * as AcbrException.
 */
using System.Drawing;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace RenteTra.PrintAgent;

/// <summary>Bitmap GS v 0 (imagem raster) — logotipo, cabeçalho e gráficos.</summary>
internal static class RasterPrint
{
    /// <summary>
    /// Threshold is value*16+8, giving a range of 8 to 248. A mid-grey luminance of 128 falls below
    /// the thresholds for values 8 to 15, so half the dots print.
    /// </summary>
    private static readonly byte[,] Bayer4 =
    {
        { 0, 8, 2, 10 }, { 12, 4, 14, 6 }, { 3, 11, 1, 9 }, { 15, 7, 13, 5 }
    };

    public static void EscreverImagem(Stream destino, SKBitmap bmp, int larguraAlvo)
    {
        // Keeps the aspect ratio: a 1000x500 image at width 576 becomes 288 rows.
        var altura = bmp.Width == larguraAlvo
            ? bmp.Height
            : Math.Max(1, (int)Math.Round(bmp.Height * (double)larguraAlvo / bmp.Width));
        // One bit per dot, rounded up: 576 dots take 72 bytes and 580 take 73.
        var bytesPorLinha = (larguraAlvo + 7) / 8;
        var linha = new byte[bytesPorLinha];
        // Splits tall images into blocks, so 1200 rows are sent as 512, 512 and 176.
        const int parte = 512; // altura máxima de cada bloco GS v 0
        for (var y = 0; y < altura; y += parte)
        {
            var alturaParte = Math.Min(parte, altura - y);
            // The header is GS 'v' '0', mode 0, then bytes per row and rows, each as little-endian
            // low and high bytes.
            destino.WriteByte(0x1D); destino.WriteByte((byte)'v'); destino.WriteByte(0x30); destino.WriteByte(0x00);
            destino.WriteByte((byte)(bytesPorLinha & 0xFF)); destino.WriteByte((byte)(bytesPorLinha >> 8));
            destino.WriteByte((byte)(alturaParte & 0xFF)); destino.WriteByte((byte)(alturaParte >> 8));
            for (var yy = y; yy < y + alturaParte; yy++)
            {
                // Bits are only ever ORed in, so the row must start cleared.
                Array.Clear(linha);
                var fonteY = Math.Min(bmp.Height - 1, yy * bmp.Height / altura);
                for (var xx = 0; xx < larguraAlvo; xx++)
                {
                    var fonteX = Math.Min(bmp.Width - 1, xx * bmp.Width / larguraAlvo);
                    var pix = bmp.GetPixel(fonteX, fonteY);
                    // Integer weights give a luminance from 0 to 255.
                    var lum = (pix.Red * 299 + pix.Green * 587 + pix.Blue * 114) / 1000;
                    // The leftmost dot is the most significant bit of each byte.
                    if (lum < Bayer4[yy & 3, xx & 3] * 16 + 8) linha[xx >> 3] |= (byte)(0x80 >> (xx & 7));
                }
                destino.Write(linha, 0, bytesPorLinha);
            }
        }
    }

    /// <summary>Envia raw a uma porta sem driver Windows: TCP (impressora de rede) ou COMn.</summary>
    public static void Enviar(PrinterProfile perfil, byte[] dados)
    {
        var porta = perfil.Porta ?? "";
        if (porta.StartsWith("TCP:", StringComparison.OrdinalIgnoreCase))
        {
            var host = porta[4..];
            var hp = host.Split(':');
            // The port defaults to 9100 when it is missing or not numeric.
            var p = hp.Length > 1 && int.TryParse(hp[1], out var np) ? np : 9100;
            using var cli = new TcpClient
            {
                SendTimeout = 15000,
                ReceiveTimeout = 15000
            };
            cli.Connect(hp[0], p);
            cli.GetStream().Write(dados, 0, dados.Length);
        }
        else if (porta.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
        {
            var partes = porta.Split(':');
            // "COM3:19200" opens COM3 at 19200 baud. Without a suffix the rate is 9600.
            var baud = partes.Length > 1 && int.TryParse(partes[1], out var nb) ? nb : 9600;
            WinSerial.Escrever(partes[0], baud, dados);
        }
        else
        {
            // The text after the first colon is the spooler name, so "USB:Caixa" sends to "Caixa".
            // Without a colon the whole string is used.
            var i = porta.IndexOf(':');
            WinSpool.Escrever(i >= 0 ? porta[(i + 1)..] : porta, dados); // USB: destino = nome do spooler
        }
    }
}

/// <summary>Raw direto ao spooler do Windows (winspool.drv), sem biblioteca externa.</summary>
internal static class WinSpool
{
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinterW(IntPtr hPrinter, int level, [In] DOCINFOW pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

    public static void Escrever(string nomeImpressora, byte[] dados)
    {
        if (!OpenPrinterW(nomeImpressora, out var h, IntPtr.Zero))
            throw new AcbrException($"Impressora '{nomeImpressora}' não encontrada ou sem acesso (erro {Marshal.GetLastWin32Error()}).");
        try
        {
            var doc = new DOCINFOW();
            // Level 1 with the RAW datatype makes the spooler pass the bytes through unchanged.
            if (!StartDocPrinterW(h, 1, doc)) throw new AcbrException("Falha ao iniciar documento na impressora '" + nomeImpressora + "'.");
            try
            {
                if (!StartPagePrinter(h)) throw new AcbrException("Falha ao iniciar página de impressão.");
                // A short write counts as a failure, even when the call reports success.
                if (!WritePrinter(h, dados, dados.Length, out var escritos) || escritos != dados.Length)
                    throw new AcbrException($"Envio incompleto à impressora ({escritos}/{dados.Length} bytes).");
                EndPagePrinter(h);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// Sequential Unicode layout matches DOC_INFO_1W's three string pointers, in the same order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DOCINFOW
    {
        public string pDocName = "AppPrint";
        public string? pOutputFile = null;
        public string pDatatype = "RAW";
    }

}

/// <summary>Raw direto a uma porta serial (COMn) na velocidade informada.</summary>
internal static class WinSerial
{
    public static void Escrever(string porta, int baud, byte[] dados)
    {
        try
        {
            // Disposing closes the port. Any open or write error is rethrown with the port name
            // attached.
            using var serial = new SerialPort(porta, baud) { WriteTimeout = 15000 };
            serial.Open();
            serial.Write(dados, 0, dados.Length);
        }
        catch (Exception ex)
        {
            throw new AcbrException($"Falha ao enviar à porta serial '{porta}': {ex.Message}");
        }
    }
}
