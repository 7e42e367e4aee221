/*
 * The store panel's jobs, through JanelaPainel as PainelLoja.Main builds it, with preferencias.json
 * on the server stand-in and the page played through the WebView2 stand-in.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Ambiente;
using WebView2 = Microsoft.Web.WebView2.WinForms.WebView2;

public sealed class TestesPainel : IDisposable
{
    private readonly Ambiente a = new();
    public void Dispose() => a.Dispose();

    /// <summary>
    /// The file the panel reads its server address, sound and notice choices from, as
    /// Inicio_LePreferenciasEVaiAoLogin shows.
    /// </summary>
    private static string Preferencias => Path.Combine(PainelLoja.Pasta, "preferencias.json");
    private static CoreWebView2 Navegador(JanelaPainel p) => Em(() => Campo<WebView2>(p, "web").CoreWebView2);
    /// <summary>
    /// grupo indexes the sidebar menus as the tests use them: 0 holds Início and Iniciar com o
    /// Windows, 1 the printing settings, 2 the notices and sound, 3 the customer service items.
    /// </summary>
    private static ContextMenuStrip Menu(JanelaPainel p, int grupo) => Em(() => Campo<ContextMenuStrip[]>(p, "menusLateral")[grupo]);
    private static ContextMenuStrip Bandeja(JanelaPainel p) => Em(() => Campo<NotifyIcon>(p, "bandeja").ContextMenuStrip);
    private static void EsperarPagina(JanelaPainel p, string caminho) => Esperar(() => Campo<WebView2>(p, "web").Text.Contains("Página " + caminho), caminho);

    private JanelaPainel Abrir(string preferencias = null, bool oculto = false)
    {
        Directory.CreateDirectory(PainelLoja.Pasta);
        File.WriteAllText(Preferencias, preferencias ?? "{\"servidor\":\"" + a.Url + "\"}");
        // The panel is shown even when oculto is set, so a hidden result means the constructor's
        // flag wins over Show.
        JanelaPainel painel = Em(() => { JanelaPainel p = new(oculto); p.Show(); return p; });
        if (preferencias == null) EsperarPagina(painel, "/login");
        return painel;
    }

    [Fact]
    public void Inicio_LePreferenciasEVaiAoLogin()
    {
        // Explicit preferences skip Abrir's wait, so the test waits for /login itself.
        JanelaPainel painel = Abrir("{\"servidor\":\"" + a.Url + "\",\"som\":false,\"avisos\":{\"pedidos\":false}}");
        EsperarPagina(painel, "/login");
        Esperar(() => Campo<ToolStripStatusLabel>(painel, "estado").Text.StartsWith("Painel conectado"), "barra de estado");
        Assert.False(Em(() => Campo<bool>(painel, "som")));
        Assert.False(Em(() => Campo<Dictionary<string, bool>>(painel, "avisos")["pedidos"]));
        JanelaPainel oculto = Abrir(oculto: true);
        Assert.False(Em(() => oculto.Visible));
    }

    [Fact]
    public void Endereco_ArquivoDanificadoPedeEnderecoQueRecusaHttpESalvaSemLogin()
    {
        // Unreadable JSON leads to the local address page, and the browser is never created.
        JanelaPainel painel = Abrir("{danificado");
        Esperar(() => Campo<Panel>(painel, "paginaLocal").Visible, "página do endereço");
        Assert.Null(Navegador(painel));
        TextBox texto = Em(() => Todos<TextBox>(Campo<Panel>(painel, "paginaLocal")).Single());
        Em(() => texto.Text = "http://loja.example");
        Postar(() => Botao(painel, "Salvar e conectar").PerformClick());
        // The refused address leaves the damaged file unchanged.
        Assert.Equal("Endereço inválido", FecharCaixa());
        Assert.Equal("{danificado", File.ReadAllText(Preferencias));
        Em(() => { texto.Text = a.Url + "/login/"; Botao(painel, "Salvar e conectar").PerformClick(); });
        EsperarPagina(painel, "/login");
        // The saved address is a.Url even though a.Url + "/login/" was typed, so the path and
        // trailing slash are removed before saving.
        Assert.Equal(a.Url, PainelLoja.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Preferencias))["servidor"]);
    }

    [Fact]
    public void Navegacao_MenusHistoricoEOutrasOrigens()
    {
        JanelaPainel painel = Abrir();
        CoreWebView2 web = Navegador(painel);
        // Each step waits for the page text and then checks that Source holds the full address and
        // not only the path.
        void Ir(Action clique, string caminho) { Em(clique); EsperarPagina(painel, caminho); Assert.Equal(a.Url + caminho, Em(() => web.Source)); }
        Ir(() => Botao(painel, "Pedidos").PerformClick(), "/pedidos");
        Ir(() => Clicar(Menu(painel, 0), "Início"), "/painel");
        Ir(() => Clicar(Menu(painel, 1), "Impressoras, setores e formato do cupom"), "/configuracoes/impressao");
        Assert.Contains(a.Servidor.Codigo, Em(() => Campo<WebView2>(painel, "web").Text));
        Ir(() => Clicar(Menu(painel, 3), "Atendimento no sistema"), "/whatsapp");
        Ir(() => Clicar(Menu(painel, 3), "Clientes e histórico"), "/clientes");
        Ir(() => Clicar(Bandeja(painel), "Abrir pedidos"), "/pedidos");
        // History after the earlier steps ends …/clientes, /pedidos, so Voltar gives /clientes,
        // Avançar returns to /pedidos and Atualizar stays on it.
        Ir(() => Botao(painel, "Voltar").PerformClick(), "/clientes");
        Ir(() => Botao(painel, "Avançar").PerformClick(), "/pedidos");
        Ir(() => Botao(painel, "Atualizar").PerformClick(), "/pedidos");
        // A window.open by the user to the panel's own origin opens in the panel itself.
        Ir(() => web.PedirJanela(a.Url + "/clientes", true), "/clientes");
        Em(() => web.PedirJanela(a.Url + "/painel", false));
        Em(() => web.Navigate("http://127.0.0.1:1/painel"));
        // The default browser takes a user's click to an outside https address; here no program
        // answers for it, and only the cancelled navigation is seen.
        Em(() => { try { web.ClicarLink("https://fora.example/"); } catch (System.ComponentModel.Win32Exception) { } });
        // None of the script's window.open, the other-origin Navigate or the outside link changed
        // Source. In the stub only a cancelled NavigationStarting keeps the history as it was.
        Assert.Equal(a.Url + "/clientes", Em(() => web.Source));
        // Help is a local page that hides the browser, and its button goes back to the browser at
        // /sistema/suporte.
        Em(() => Botao(painel, "Ajuda e suporte").PerformClick());
        Assert.True(Em(() => Campo<Panel>(painel, "paginaLocal").Visible));
        Ir(() => Botao(painel, "Abrir ajuda e suporte").PerformClick(), "/sistema/suporte");
        // Closing only hides the panel, and a tray item both navigates and shows the window again.
        Em(() => painel.Close());
        Ir(() => Clicar(Bandeja(painel), "Atendimento WhatsApp"), "/whatsapp");
        Assert.True(Em(() => painel.Visible));
    }

    [Fact]
    public void Avisos_MensagemDaPaginaViraBalaoFiltradoPorCategoria()
    {
        JanelaPainel painel = Abrir();
        NotifyIcon bandeja = Em(() => Campo<NotifyIcon>(painel, "bandeja"));
        string Balao(string categoria, string url)
        {
            // The title is cleared first, so "" afterwards means that no balloon was shown.
            Em(() => bandeja.BalloonTipTitle = "");
            Em(() => Navegador(painel).EnviarMensagem("{\"tipo\":\"aviso\",\"categoria\":\"" + categoria + "\",\"titulo\":\"" + new string('T', 70) + "\",\"texto\":\"" + new string('x', 300) + "\",\"url\":\"" + url + "\"}"));
            return Em(() => bandeja.BalloonTipTitle);
        }
        // A 70-character title comes back as 60 characters, and a 300-character text as 240.
        Assert.Equal(new string('T', 60), Balao("pedidos", a.Url + "/pedidos"));
        Assert.Equal(240, Em(() => bandeja.BalloonTipText.Length));
        Em(() => Botao(painel, "Ajuda e suporte").PerformClick());
        // Raises the balloon's click, which must open its url in the browser even while the help
        // page is in front.
        Em(() => typeof(NotifyIcon).GetMethod("OnBalloonTipClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(bandeja, new object[] { EventArgs.Empty }));
        EsperarPagina(painel, "/pedidos");
        Assert.True(Em(() => Campo<WebView2>(painel, "web").Visible));
        Assert.Equal("", Balao("desconhecida", a.Url + "/pedidos"));
        Assert.Equal("", Balao("totem", "https://fora.example/pedidos"));
        // Turns off Totem notices and the sound, so the totem message below gives no balloon.
        Em(() => Clicar(Menu(painel, 2), "Pedidos do Totem"));
        Em(() => Clicar(Menu(painel, 2), "Som dos avisos"));
        Assert.Equal("", Balao("totem", a.Url + "/pedidos"));
        Em(() => Clicar(Menu(painel, 2), "Testar notificação do Windows"));
        Assert.Equal("Teste do painel", Em(() => bandeja.BalloonTipTitle));
        // A new panel reads the saved choices: sound and totem are off and pedidos stays on, so
        // each toggle is written to the preferences.
        JanelaPainel outra = Em(() => new JanelaPainel(false));
        Assert.False(Em(() => Campo<bool>(outra, "som") || Campo<Dictionary<string, bool>>(outra, "avisos")["totem"]));
        Assert.True(Em(() => Campo<Dictionary<string, bool>>(outra, "avisos")["pedidos"]));
    }

    [Fact]
    public void Impressao_EstacaoEmbutidaApareceVinculaEImprime()
    {
        // With an empty server address, the printing item only warns that the panel is still
        // starting.
        JanelaPainel antes = Abrir("{\"servidor\":\"\"}");
        Postar(() => Clicar(Bandeja(antes), "Impressão e estação"));
        Assert.Equal("Painel inicializando", FecharCaixa());
        // Stores a connection for the station ahead of time, through Programa.Gravar.
        Programa.Gravar("conexao.dat", new Dictionary<string, object> { { "url", a.Url }, { "token", a.Token() } });
        JanelaPainel painel = Abrir();
        Em(() => Clicar(Menu(painel, 1), "Conexão deste computador…"));
        Janela estacao = Em(() => Campo<Janela>(painel, "impressao"));
        // The station window counts as embedded once it has a parent inside the panel.
        Esperar(() => estacao.Visible && estacao.Parent != null, "estação visível");
        Em(() => { Campo<TextBox>(estacao, "codigo").Text = a.Servidor.Codigo; Campo<Button>(estacao, "vincular").PerformClick(); });
        Esperar(() => Campo<Label>(estacao, "status").Text.StartsWith("Conectado à loja"), "vínculo pela estação embutida");
        a.Trabalho("painel");
        Esperar(() => a.Confirmacoes().Length == 1, "trabalho impresso");
        Assert.Equal("enviada-1-painel.json", a.Confirmacoes()[0]);
        Em(() => { Botao(painel, "Pedidos").PerformClick(); painel.Close(); });
        Em(() => Clicar(Bandeja(painel), "Impressão e estação"));
        // After the panel is closed, the tray item shows the panel again with the station on the
        // local page.
        Assert.True(Em(() => painel.Visible && estacao.Visible && Campo<Panel>(painel, "paginaLocal").Visible));
    }

    [Fact]
    public void IniciarComWindows_GravaELimpaOValorRun()
    {
        JanelaPainel painel = Abrir();
        Em(() => Clicar(Menu(painel, 0), "Iniciar com o Windows"));
        // The Run value is the quoted executable path followed by --oculto, the flag
        // PainelLoja.Main passes on as the hidden start.
        Assert.Equal("\"" + Application.ExecutablePath + "\" --oculto", ValorRun("PainelLojaWindows"));
        JanelaPainel outra = Em(() => new JanelaPainel(false));
        // A new panel shows the item as checked, so its state is read back from the Run value.
        Assert.True(Em(() => ((ToolStripMenuItem)Campo<ContextMenuStrip[]>(outra, "menusLateral")[0].Items.Cast<ToolStripItem>().First(i => i.Text == "Iniciar com o Windows")).Checked));
        Em(() => Clicar(Menu(painel, 0), "Iniciar com o Windows"));
        Assert.Null(ValorRun("PainelLojaWindows"));
    }

    [Fact]
    public void MenuLateral_RecolheEExpande()
    {
        JanelaPainel painel = Abrir();
        Em(() => Botao(painel, "Recolher menu").PerformClick());
        // Collapsed, the sidebar is 76 wide and the buttons lose their labels; expanded, it is 244
        // wide and the labels get two leading spaces.
        Assert.Equal(76, Em(() => Campo<Panel>(painel, "lateral").Width));
        Assert.Equal("", Em(() => Botao(painel, "Pedidos").Text));
        Em(() => Botao(painel, "Recolher menu").PerformClick());
        Assert.Equal(244, Em(() => Campo<Panel>(painel, "lateral").Width));
        Assert.Equal("  Pedidos", Em(() => Botao(painel, "Pedidos").Text));
    }

    [Fact]
    public void WhatsApp_JanelaPropriaSoParaWebWhatsapp()
    {
        JanelaPainel painel = Abrir();
        Em(() => Clicar(Menu(painel, 3), "Abrir WhatsApp Web"));
        Form janela = Em(() => Application.OpenForms.Cast<Form>().Single(f => f.Text == "WhatsApp Web · atendimento"));
        CoreWebView2 web = Em(() => Todos<WebView2>(janela).Single().CoreWebView2);
        // In the stub a load outside this machine fails, but Source is already set before loading,
        // so the wait still ends.
        Esperar(() => web.Source == "https://web.whatsapp.com/", "WhatsApp Web");
        Em(() => web.Navigate(a.Url + "/painel"));
        // The WhatsApp window refuses any other address, and refusing it does not close the
        // window.
        Assert.Equal("https://web.whatsapp.com/", Em(() => web.Source));
        Assert.False(Em(() => janela.IsDisposed));
    }

    [Fact]
    public void Fechar_VaiParaBandejaESairEncerra()
    {
        JanelaPainel painel = Abrir();
        Em(() => painel.Close());
        Assert.False(Em(() => painel.Visible || painel.IsDisposed));
        // Closing hides the window to the tray and shows a balloon that says where the icon is.
        Assert.Contains("ao lado do relógio", Em(() => Campo<NotifyIcon>(painel, "bandeja").BalloonTipText));
        Em(() => Clicar(Bandeja(painel), "Sair e parar o aplicativo"));
        Assert.True(Em(() => painel.IsDisposed));
    }

    [Fact]
    public void Previa_JanelaSemNavegadorEPngDoMenu()
    {
        string png = Path.Combine(a.Pasta, "menu.png");
        using Process previa = Process.Start(new ProcessStartInfo("mono", "PainelLoja.exe --previa \"" + png + "\"") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory })!;
        // The process writes the PNG before its window runs, so the test waits for a non-empty
        // file and then stops the process.
        Esperar(() => File.Exists(png) && new FileInfo(png).Length > 0, "PNG do menu");
        previa.Kill();
        // VisualDesktop.PreviaMenu gives 8 pixels above and below, 32 for each item and 9 for each
        // separator, so 160 pixels needs at least four items; five items give 176.
        using (Bitmap imagem = new(png)) Assert.True(imagem.Height >= 5 * 32);
        JanelaPainel janela = Em(() => new JanelaPainel(false, true));
        // The preview constructor leaves both the tray icon and the browser hidden.
        Assert.False(Em(() => Campo<NotifyIcon>(janela, "bandeja").Visible || Campo<WebView2>(janela, "web").Visible));
    }
}
