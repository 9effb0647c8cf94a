using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RenteTra.PrintAgent;

/// <summary>Janela única do agente — hospeda o painel HTML dentro de um WebView2 embutido.</summary>
public class PainelForm : Form
{
    private readonly WebView2 _web;
    private readonly string _url;

    /// <summary>Runtime WebView2 instalado? Em máquinas sem ele retorna false.</summary>
    public static bool WebView2Disponivel()
    {
        try
        {
            // A null folder queries the installed runtime. Either an exception or an empty version
            // string counts as "not available".
            var v = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
            return !string.IsNullOrEmpty(v);
        }
        catch { return false; }
    }

    public PainelForm(string url)
    {
        _url = url;
        Text = "AppPrint";
        Width = 1200;
        Height = 780;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 600);

        // Mesmo ícone do executável
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? SystemIcons.Application; }
        catch { Icon = SystemIcons.Application; }

        _web = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_web);

        // Navegação restrita ao próprio agente (mesma origem): qualquer desvio volta ao painel.
        var origin = new Uri(_url).GetLeftPart(UriPartial.Authority);
        // Checks by prefix against scheme, host and port of the start URL. A null Source becomes
        // "", which never matches, so the view returns to _url.
        _web.SourceChanged += (_, _) =>
        {
            var atual = _web.Source?.ToString() ?? "";
            if (!atual.StartsWith(origin, StringComparison.OrdinalIgnoreCase))
                try { _web.Source = new Uri(_url); } catch { }
        };
    }

    /// <summary>
    /// This is an async void override, so every failure must be caught inside. Nothing may escape
    /// to the message loop.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            // Perfil de usuário separado (não usa o do Edge) — nada interfere no navegador do usuário.
            var dataDir = Path.Combine(AgentConfigStore.Dir, "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            // This must run before Source is assigned. Setting Source first starts an implicit
            // initialization with the default environment instead of the dedicated profile folder.
            await _web.EnsureCoreWebView2Async(env);
            _web.Source = new Uri(_url);
        }
        catch
        {
            // Falha ao iniciar o runtime: fecha o painel silenciosamente.
            Close();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Fechar a janela só esconde — o agente continua rodando.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }
}
