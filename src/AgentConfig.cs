using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace RenteTra.PrintAgent;

public class AgentConfig
{
    /// <summary>Nome identificador desta estação.</summary>
    public string Estacao { get; set; } = Environment.MachineName;
    public int Porta { get; set; } = 9876;
    public bool SomenteLocalhost { get; set; } = true;
    public bool ExigirToken { get; set; } = true;
    /// <summary>
    /// Token and StationToken go through DpapiStringConverter when serialized; Token defaults to a
    /// fresh GUID written as 32 hex digits without hyphens.
    /// </summary>
    [JsonConverter(typeof(DpapiStringConverter))]
    public string Token { get; set; } = Guid.NewGuid().ToString("N");

    [JsonConverter(typeof(DpapiStringConverter))]
    public string StationToken { get; set; } = "";

    public string ServidorUrl { get; set; } = "";

    public bool IniciarComWindows { get; set; } = false;

    /// <summary>
    /// When false, startup opens the panel; it also opens while the wizard is still pending.
    /// </summary>
    public bool IniciarMinimizado { get; set; } = true;

    /// <summary>Primeira execução: o wizard ainda não foi concluído — mostra configuração guiada.</summary>
    public bool WizardConcluido { get; set; } = false;

    public string VersaoInstalada { get; set; } = "";

    public bool RegistrarRequisicoes { get; set; } = true;

    public int TimeoutImpressaoSeg { get; set; } = 20;
    public int Tentativas { get; set; } = 2;

    public List<PrinterProfile> Impressoras { get; set; } = new();
    public List<PrintRoute> Rotas { get; set; } = new();
    public BrandingInfo Branding { get; set; } = new();
}
