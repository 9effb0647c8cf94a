/*
 * Declares P/Invoke entry points into the native ACBr PosPrinter library, each using the C calling
 * convention and returning an int. POS_Inicializar is the only one taking the handle by reference,
 * so it writes the handle that every other call then takes by value. Calls that return text fill a
 * caller-supplied StringBuilder and pass its length by reference.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RenteTra.PrintAgent;

/// <summary>Entradas da biblioteca nativa ACBr PosPrinter (ACBrPosPrinter64.dll / libACBrPosPrinter64.so).</summary>
internal static class AcbrNative
{
    /// <summary>
    /// No extension is given, so .NET probes platform-specific file names such as
    /// ACBrPosPrinter64.dll or libACBrPosPrinter64.so.
    /// </summary>
    private const string Lib = "ACBrPosPrinter64";

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_Inicializar(ref IntPtr handle, string eArqConfig, string eChaveCrypt);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_Finalizar(IntPtr handle);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_Versao(IntPtr handle, StringBuilder buffer, ref int bufferLen);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_UltimoRetorno(IntPtr handle, StringBuilder buffer, ref int bufferLen);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_ConfigGravarValor(IntPtr handle, string eSessao, string eChave, string valor);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_Ativar(IntPtr handle);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_Desativar(IntPtr handle);

    /// <summary>
    /// Without MarshalAs, each bool is passed as a 4-byte Win32 BOOL, with nonzero meaning true.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_Imprimir(IntPtr handle, string eString, bool pulaLinha, bool decodificarTags, bool codificarPagina, int copias);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_AbrirGaveta(IntPtr handle);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_CortarPapel(IntPtr handle, bool parcial);

    /// <summary>
    /// status is passed by reference so the native call can write the printer status into the
    /// caller's variable.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_LerStatusImpressora(IntPtr handle, int tentativas, ref int status);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_LerInfoImpressora(IntPtr handle, StringBuilder buffer, ref int bufferLen);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int POS_AcharPortas(IntPtr handle, StringBuilder buffer, ref int bufferLen);
}
