using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenteTra.PrintAgent;

/// <summary>Campo string persistido cifrado com DPAPI (escopo da máquina).</summary>
public class DpapiStringConverter : JsonConverter<string>
{
    /// <summary>
    /// Values without this prefix are returned as is, so a plaintext value in the file is accepted
    /// and encrypted on the next save.
    /// </summary>
    private const string Prefix = "dpapi:";
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        if (string.IsNullOrEmpty(raw) || !raw.StartsWith(Prefix)) return raw;
        // With machine scope, a file copied from another computer fails to decrypt. The field then
        // reads as an empty string instead of failing the whole load.
        try
        {
            var protegido = Convert.FromBase64String(raw[Prefix.Length..]);
            var limpo = ProtectedData.Unprotect(protegido, null, DataProtectionScope.LocalMachine);
            return System.Text.Encoding.UTF8.GetString(limpo);
        }
        catch { return ""; }
    }
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        // Null and empty are written as a plain "" without encryption.
        if (string.IsNullOrEmpty(value)) { writer.WriteStringValue(""); return; }
        var protegido = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine);
        writer.WriteStringValue(Prefix + Convert.ToBase64String(protegido));
    }
}

public class PrinterProfile
{
    public string Nome { get; set; } = "Caixa Principal";
    public string Modelo { get; set; } = "ppEscPosEpson";
    public string Porta { get; set; } = "USB";
    public int Colunas { get; set; } = 48;
    public string PaginaCodigo { get; set; } = "pc850";
    public bool Padrao { get; set; }
    public bool CortarPapel { get; set; } = true;
    public bool AbrirGaveta { get; set; }
}

public class PrintRoute
{
    public string Documento { get; set; } = "cupom";
    public string Origem { get; set; } = "todos";
    public string Impressora { get; set; } = "";
}

public class BrandingInfo
{
    public string Nome { get; set; } = "AppPrint";
    public string Sub { get; set; } = "";
    public string CorPrimaria { get; set; } = "#14183E";
    public string LogoBase64 { get; set; } = "";
    public string Suporte { get; set; } = "";
    public string Contato { get; set; } = "";
}

public class AgentConfigStore
{
    /// <summary>
    /// Under CommonApplicationData, so every user of the machine shares one config.
    /// </summary>
    public static readonly string Dir     = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AppPrint");
    private static readonly string DirAntiga = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenteTra Print");
    public static readonly string FilePath  = Path.Combine(Dir, "config.json");
    public static readonly string IniPath   = Path.Combine(Dir, "posprinter.ini");
    public static readonly string LogDir    = Path.Combine(Dir, "logs");

    public AgentConfig Config { get; private set; }
    public static string? AtualizadoDe { get; set; }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Instances come only from Load.
    /// </summary>
    private AgentConfigStore(AgentConfig cfg) { Config = cfg; }

    public static AgentConfigStore Load()
    {
        Directory.CreateDirectory(Dir);
        Directory.CreateDirectory(LogDir);

        // migração do nome antigo ("RenteTra Print" → "AppPrint"): copia o
        // config.json da pasta antiga se o da nova pasta ainda não existir.
        if (!File.Exists(FilePath) && Directory.Exists(DirAntiga))
        {
            // Migration errors are ignored. The copy happens only when the new folder has no
            // config yet.
            try
            {
                var antigo = Path.Combine(DirAntiga, "config.json");
                if (File.Exists(antigo)) File.Copy(antigo, FilePath, overwrite: true);
            }
            catch { }
        }

        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var cfg  = JsonSerializer.Deserialize<AgentConfig>(json, JsonOpts);
                // A null result, such as a file containing just "null", falls through to defaults
                // and overwrites the file.
                if (cfg is not null) return new AgentConfigStore(cfg);
            }
        }
        catch (Exception ex)
        {
            // arquivo ilegível: guarda uma cópia antes de gravar os padrões por cima dele
            File.Copy(FilePath, FilePath + ".invalido", overwrite: true);
            LogBuffer.Warn("CONFIG", $"config.json ilegível ({ex.Message}); cópia guardada em config.json.invalido, padrões carregados.");
        }

        // Defaults are saved immediately so the generated token persists across restarts.
        var store = new AgentConfigStore(new AgentConfig());
        store.Save();
        return store;
    }

    public void Save()
    {
        // Writing to .tmp and then moving it over means config.json is replaced whole and never
        // left half-written.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Config, JsonOpts));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
