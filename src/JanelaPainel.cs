/*
 * Hosts the store's web panel in a WebView2 control, wrapped in a sidebar, a status bar and a tray
 * icon that stays alive when the window is closed. Startup runs in order: the constructor loads
 * preferences and builds the menus, and then Shown calls Iniciar. Iniciar creates the browser,
 * limits navigation to the saved server's origin and injects a script, so that page messages reach
 * Receber and become tray balloons through MostrarAviso. The server address, sound flag and
 * per-category notification switches are kept in one JSON file, written by Salvar and read by
 * Carregar. Local pages (address, help, printing) share one panel that covers the browser.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class JanelaPainel : Form
{
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new();
    private readonly Panel paginaLocal = new();
    private readonly NotifyIcon bandeja = new();
    /// <summary>
    /// Slots 0 to 3 hold the Painel, Impressão, Notificações and WhatsApp menus, in the order of
    /// the grupo numbers that MontarNavegacao passes to BotaoMenuLateral.
    /// </summary>
    private readonly ContextMenuStrip[] menusLateral = new ContextMenuStrip[4];
    private readonly ToolStripStatusLabel estado = new("Iniciando painel…");
    /// <summary>
    /// Notification switch for each category, all true until Carregar or a menu click changes them.
    /// Its keys must match the lists in TipoPermitido and nomesAviso, because both index it
    /// directly and a missing key throws.
    /// </summary>
    private readonly Dictionary<string, bool> avisos = new();
    private readonly Panel lateral = new();
    private readonly FlowLayoutPanel navegacaoLateral = new();
    /// <summary>
    /// Every sidebar button made by BotaoNavegacao, so that AlternarMenu can resize them all at
    /// once.
    /// </summary>
    private readonly List<Button> botoesNavegacao = new();
    private readonly List<Label> textosMarca = new();
    private bool menuRecolhido;
    /// <summary>
    /// sair tells a real exit apart from a close to the tray in FormClosing. destinoAviso is the
    /// page opened when the latest balloon is clicked. oculto makes Shown hide the window at
    /// startup.
    /// </summary>
    private Janela? impressao; private string servidor = "https://203.0.113.10"; private string destinoAviso = ""; private bool som = true; private bool sair; private bool oculto;
    private readonly string arquivo = Path.Combine(PainelLoja.Pasta, "preferencias.json");
    /// <summary>
    /// Gates page-supplied categories in Receber, so only the five keys seeded into avisos can ever
    /// be looked up.
    /// </summary>
    internal static bool TipoPermitido(string tipo) => Array.IndexOf(new[] { "pedidos", "totem", "reservas", "cadastros_lojas", "chamados" }, tipo) >= 0;
    internal static bool MesmaOrigem(string url, string baseUrl)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? address) && Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? baseAddress) && address.UserInfo == "" && address.Scheme == baseAddress.Scheme && address.Host == baseAddress.Host && address.Port == baseAddress.Port && (baseAddress.AbsolutePath.TrimEnd('/') == "" || address.AbsolutePath == baseAddress.AbsolutePath.TrimEnd('/') || address.AbsolutePath.StartsWith(baseAddress.AbsolutePath.TrimEnd('/') + "/", StringComparison.Ordinal));
    }
    /// <summary>
    /// preview builds the window for display only: it skips loading preferences, hides the browser
    /// behind a placeholder, keeps the tray icon invisible, and stops Shown from starting the
    /// browser.
    /// </summary>
    public JanelaPainel(bool escondido, bool preview = false)
    {
        oculto = escondido;
        Text = "Evsarel · Painel da loja";
        Width = 1360; Height = 900; MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10f);
        // Defaults every category to on, so Carregar only has to override the saved values.
        foreach (string tipo in new[] { "pedidos", "totem", "reservas", "cadastros_lojas", "chamados" }) avisos[tipo] = true;
        if (!preview) Carregar();
        BackColor = VisualDesktop.Fundo;
        ForeColor = VisualDesktop.Texto;
        Icon = VisualDesktop.Icone();
        web.Dock = DockStyle.Fill;
        Panel areaWeb = new() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(1) };
        areaWeb.Controls.Add(web);
        paginaLocal.Dock = DockStyle.Fill;
        paginaLocal.BackColor = Color.FromArgb(247, 250, 255);
        paginaLocal.Visible = false;
        // paginaLocal and web fill the same area, and the code switches between them through their
        // Visible flags.
        areaWeb.Controls.Add(paginaLocal);
        paginaLocal.BringToFront();
        Controls.Add(areaWeb);
        if (preview)
        {
            web.Visible = false;
            areaWeb.Controls.Add(new Label { Text = "Painel da loja\nO sistema aparece aqui após entrar com sua conta.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 18f), ForeColor = Color.Gray });
        }

        StatusStrip barra = new() { BackColor = VisualDesktop.Fundo, SizingGrip = false, Padding = new Padding(14, 3, 14, 3) };
        barra.Items.Add(estado);
        Controls.Add(barra);
        ToolStripMenuItem menu = new("Painel");
        menu.DropDownItems.Add("Início", null, (_, _) => Navegar("/painel"));
        menu.DropDownItems.Add("Endereço do sistema…", null, (_, _) => MostrarEndereco());
        ToolStripMenuItem iniciar = new("Iniciar com o Windows") { CheckOnClick = true };
        // Only reads the current-user Run key, to show whether auto-start is already registered
        // under this value name.
        using (RegistryKey? execucao = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            iniciar.Checked = execucao?.GetValue("PainelLojaWindows") != null;
        // Writes the quoted executable path with --oculto, so a Windows-launched copy starts
        // hidden. DeleteValue is called with false, so unchecking when no value exists does not
        // throw.
        iniciar.CheckedChanged += (_, _) =>
        {
            try
            {
                using RegistryKey chave = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
                if (iniciar.Checked) chave.SetValue("PainelLojaWindows", $"\"{Application.ExecutablePath}\" --oculto");
                else chave.DeleteValue("PainelLojaWindows", false);
            }
            catch { MessageBox.Show("Não foi possível alterar o início automático."); }
        };
        menu.DropDownItems.Add(iniciar);
        menu.DropDownItems.Add("Sair e parar o aplicativo", null, (_, _) => Encerrar());
        ToolStripMenuItem impressoes = new("Impressão");
        impressoes.DropDownItems.Add("Conexão deste computador…", null, (_, _) => AbrirImpressao());
        impressoes.DropDownItems.Add("Impressoras, setores e formato do cupom", null, (_, _) => Navegar("/configuracoes/impressao"));
        ToolStripMenuItem notificacoes = new("Notificações");
        ToolStripMenuItem audio;
        Dictionary<string, string> nomesAviso = new()
        {
            ["pedidos"] = "Pedidos",
            ["totem"] = "Pedidos do Totem",
            ["reservas"] = "Reservas",
            ["cadastros_lojas"] = "Cadastros de lojas (super admin)",
            ["chamados"] = "Chamados (suporte)",
        };
        // Each item's closure captures its own key and flips that entry, swaps the check icon
        // (green when on, grey when off) and saves right away.
        foreach (KeyValuePair<string, string> aviso in nomesAviso)
        {
            ToolStripMenuItem item = new(aviso.Value) { Image = VisualDesktop.Simbolo(avisos[aviso.Key] ? "check" : "check-off", avisos[aviso.Key] ? Color.FromArgb(66, 205, 137) : Color.FromArgb(145, 153, 166)) };
            item.Click += (_, _) =>
            {
                avisos[aviso.Key] = !avisos[aviso.Key];
                item.Image = VisualDesktop.Simbolo(avisos[aviso.Key] ? "check" : "check-off", avisos[aviso.Key] ? Color.FromArgb(66, 205, 137) : Color.FromArgb(145, 153, 166));
                Salvar();
            };
            notificacoes.DropDownItems.Add(item);
        }
        // audio is declared before being assigned so that its own click handler can update its
        // icon.
        audio = new ToolStripMenuItem("Som dos avisos") { Image = VisualDesktop.Simbolo(som ? "check" : "check-off", som ? Color.FromArgb(66, 205, 137) : Color.FromArgb(145, 153, 166)) };
        audio.Click += (_, _) => { som = !som; audio.Image = VisualDesktop.Simbolo(som ? "check" : "check-off", som ? Color.FromArgb(66, 205, 137) : Color.FromArgb(145, 153, 166)); Salvar(); };
        notificacoes.DropDownItems.Add(audio);
        notificacoes.DropDownItems.Add("Testar notificação do Windows", null, (_, _) => MostrarAviso("Teste do painel", "As notificações do aplicativo estão funcionando.", "/painel"));
        ToolStripMenuItem whatsapp = new("WhatsApp");
        whatsapp.DropDownItems.Add("Atendimento no sistema", null, (_, _) => Navegar("/whatsapp"));
        whatsapp.DropDownItems.Add("Clientes e histórico", null, (_, _) => Navegar("/clientes"));
        whatsapp.DropDownItems.Add("Abrir WhatsApp Web", null, (_, _) => AbrirWhatsApp());
        // MontarNavegacao runs before menusLateral is filled. This works only because the sidebar
        // buttons read the array when clicked, not when built.
        MontarNavegacao();
        // Styles the drop-downs while they still own their items. CriarMenuLateral then moves
        // those items into new context menus and styles those menus again.
        foreach (ToolStripMenuItem item in new[] { menu, impressoes, notificacoes, whatsapp }) VisualDesktop.Menu(item.DropDown);
        menusLateral[0] = CriarMenuLateral(menu);
        menusLateral[1] = CriarMenuLateral(impressoes);
        menusLateral[2] = CriarMenuLateral(notificacoes);
        menusLateral[3] = CriarMenuLateral(whatsapp);
        bandeja.Icon = Icon;
        bandeja.Text = "Evsarel · Painel da loja";
        bandeja.Visible = !preview;
        ContextMenuStrip menuBandeja = new();
        ToolStripItem abrirPainel = menuBandeja.Items.Add("Abrir painel", VisualDesktop.Simbolo("home", Color.WhiteSmoke), (_, _) => Restaurar());
        abrirPainel.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        menuBandeja.Items.Add("Abrir pedidos", VisualDesktop.Simbolo("orders", Color.WhiteSmoke), (_, _) => { Restaurar(); Navegar("/pedidos"); });
        menuBandeja.Items.Add("Impressão e estação", VisualDesktop.Simbolo("printer", Color.WhiteSmoke), (_, _) => AbrirImpressao());
        menuBandeja.Items.Add("Atendimento WhatsApp", VisualDesktop.Simbolo("whatsapp", Color.WhiteSmoke), (_, _) => { Restaurar(); Navegar("/whatsapp"); });
        menuBandeja.Items.Add(new ToolStripSeparator());
        menuBandeja.Items.Add("Sair e parar o aplicativo", VisualDesktop.Simbolo("exit", Color.WhiteSmoke), (_, _) => Encerrar());
        VisualDesktop.Menu(menuBandeja);
        bandeja.ContextMenuStrip = menuBandeja;
        bandeja.DoubleClick += (_, _) => Restaurar();
        // Opens the last notification's stored address when the balloon is clicked, in front of
        // any local page. Nothing happens before the browser exists or when no address was set.
        bandeja.BalloonTipClicked += (_, _) => { Restaurar(); if (destinoAviso != "" && web.CoreWebView2 != null) { paginaLocal.Visible = false; web.Visible = true; web.CoreWebView2.Navigate(destinoAviso); } };
        FormClosing += (_, e) =>
        {
            // Closing with the window's own close button hides it to the tray and cancels the
            // close. Encerrar sets sair first, so its Close, like a close for any reason other
            // than the user, falls through to remove the tray icon and dispose the printing
            // station.
            if (!sair && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                bandeja.BalloonTipIcon = ToolTipIcon.Info;
                bandeja.BalloonTipTitle = "O Evsarel continua aberto";
                bandeja.BalloonTipText = "O painel e a impressão seguem ativos ao lado do relógio. Clique no ícone para voltar ou use o botão direito para sair.";
                bandeja.ShowBalloonTip(5000);
                return;
            }
            bandeja.Visible = false;
            impressao?.Dispose();
        };
        // Runs Iniciar after the window is shown, so the hidden start still creates the browser
        // and the printing station.
        Shown += async (_, _) => { if (!preview) { if (oculto) Hide(); await Iniciar(); } };
        FormClosed += (_, _) => bandeja.Dispose();
    }
    /// <summary>
    /// Hands the tray context menu and a path to VisualDesktop.PreviaMenu, which works only on the
    /// tray menu built in the constructor.
    /// </summary>
    internal void PreviaMenu(string caminho) => VisualDesktop.PreviaMenu(bandeja.ContextMenuStrip!, caminho);
    /// <summary>
    /// Builds the top bar (collapse toggle, back, forward, reload) and the left sidebar. Docked
    /// controls are added after the browser area so that WinForms lays them out around it.
    /// </summary>
    private void MontarNavegacao()
    {
        ToolTip dicas = new();
        Panel cabecalho = new() { Dock = DockStyle.Top, Height = 58, BackColor = Color.FromArgb(57, 72, 98) };
        Button menu = BotaoCabecalho("menu", "Recolher menu", AlternarMenu, dicas); menu.Left = 10; menu.Top = 8; cabecalho.Controls.Add(menu);
        FlowLayoutPanel acoes = new() { Left = 58, Top = 8, Width = 140, Height = 44, WrapContents = false };
        // The history buttons do nothing until the browser exists or when there is no history in
        // that direction.
        acoes.Controls.Add(BotaoCabecalho("back", "Voltar", () => { if (web.CoreWebView2?.CanGoBack == true) web.CoreWebView2.GoBack(); }, dicas));
        acoes.Controls.Add(BotaoCabecalho("forward", "Avançar", () => { if (web.CoreWebView2?.CanGoForward == true) web.CoreWebView2.GoForward(); }, dicas));
        acoes.Controls.Add(BotaoCabecalho("refresh", "Atualizar", () => web.CoreWebView2?.Reload(), dicas));
        cabecalho.Controls.Add(acoes);
        cabecalho.Controls.Add(new Label { Text = "Evsarel", Left = 218, Top = 12, AutoSize = true, Font = new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor = Color.White });
        cabecalho.Controls.Add(new Label { Text = "PAINEL DA LOJA", Left = 304, Top = 24, AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(183, 197, 220) });
        Controls.Add(cabecalho);

        lateral.Dock = DockStyle.Left;
        lateral.Width = 244;
        lateral.BackColor = Color.FromArgb(57, 72, 98);
        lateral.Padding = new Padding(10);
        Label marca = new() { Text = "Evsarel", Left = 24, Top = 22, Width = 190, Height = 42, Font = new Font("Segoe UI", 23f, FontStyle.Bold), ForeColor = Color.White };
        lateral.Controls.Add(marca);
        textosMarca.Add(marca);
        Label area = new() { Text = "PAINEL DA LOJA", Left = 27, Top = 62, Width = 190, Height = 22, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(183, 197, 220) };
        lateral.Controls.Add(area);
        textosMarca.Add(area);
        navegacaoLateral.Left = 8;
        navegacaoLateral.Top = 108;
        navegacaoLateral.Width = 228;
        navegacaoLateral.Height = 410;
        navegacaoLateral.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        navegacaoLateral.FlowDirection = FlowDirection.TopDown;
        navegacaoLateral.WrapContents = false;
        navegacaoLateral.BackColor = Color.FromArgb(57, 72, 98);
        lateral.Controls.Add(navegacaoLateral);
        // Index 0 marks Painel as the active entry. The grupo numbers 0 to 3 select menusLateral
        // slots.
        navegacaoLateral.Controls.Add(BotaoMenuLateral("home", "Painel", 0, dicas, true));
        navegacaoLateral.Controls.Add(BotaoNavegacao("orders", "Pedidos", () => Navegar("/pedidos"), dicas, false));
        navegacaoLateral.Controls.Add(BotaoMenuLateral("printer", "Impressão", 1, dicas, false));
        navegacaoLateral.Controls.Add(BotaoMenuLateral("bell", "Notificações", 2, dicas, false));
        navegacaoLateral.Controls.Add(BotaoMenuLateral("whatsapp", "WhatsApp", 3, dicas, false));
        navegacaoLateral.Controls.Add(BotaoNavegacao("settings", "Endereço do sistema", () => MostrarEndereco(), dicas, false));
        Button ajuda = BotaoNavegacao("help", "Ajuda e suporte", () => MostrarAjuda(), dicas, false);
        // The help button sits outside the flow panel and is anchored to the bottom, so it stays
        // at the sidebar's foot as the window resizes.
        ajuda.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        lateral.Controls.Add(ajuda);
        ajuda.Top = lateral.Height - 130;
        Controls.Add(lateral);
    }
    /// <summary>
    /// Reuses the shared VisualDesktop button and then recolours it to the header's dark blue, with
    /// a white icon.
    /// </summary>
    private Button BotaoCabecalho(string icone, string texto, Action acao, ToolTip dica)
    {
        Button botao = VisualDesktop.Botao(icone, texto, acao, dica);
        botao.BackColor = Color.FromArgb(57, 72, 98); botao.Image = VisualDesktop.Simbolo(icone, Color.WhiteSmoke); botao.FlatAppearance.MouseOverBackColor = Color.FromArgb(75, 91, 119); botao.FlatAppearance.MouseDownBackColor = Color.FromArgb(79, 98, 132);
        return botao;
    }
    /// <summary>
    /// The label is stored without the two leading spaces in AccessibleName, so AlternarMenu can
    /// restore the text after collapsing. Every button is recorded in botoesNavegacao.
    /// </summary>
    private Button BotaoNavegacao(string icone, string texto, Action acao, ToolTip dica, bool ativo)
    {
        Button botao = new()
        {
            Width = 218, Height = 48, Text = "  " + texto, AccessibleName = texto, Image = VisualDesktop.Simbolo(icone, Color.FromArgb(225, 233, 246)), ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft,
            TextImageRelation = TextImageRelation.ImageBeforeText, Padding = new Padding(12, 0, 8, 0), FlatStyle = FlatStyle.Flat, BackColor = ativo ? Color.FromArgb(79, 98, 132) : Color.FromArgb(57, 72, 98),
            ForeColor = Color.FromArgb(240, 244, 250), Font = new Font("Segoe UI", 10f, ativo ? FontStyle.Bold : FontStyle.Regular), Cursor = Cursors.Hand
        };
        botao.FlatAppearance.BorderSize = 0;
        botao.FlatAppearance.MouseOverBackColor = Color.FromArgb(75, 91, 119);
        botao.Click += (_, _) => acao();
        dica.SetToolTip(botao, texto);
        botoesNavegacao.Add(botao);
        return botao;
    }
    /// <summary>
    /// Toggles between the full layout (sidebar 244, flow 228, buttons 218) and the icon-only
    /// layout (76, 54, 50). Collapsing clears the button text, centres the icons and hides the
    /// brand labels.
    /// </summary>
    internal void AlternarMenu()
    {
        menuRecolhido = !menuRecolhido;
        lateral.Width = menuRecolhido ? 76 : 244;
        navegacaoLateral.Width = menuRecolhido ? 54 : 228;
        foreach (Button botao in botoesNavegacao)
        {
            botao.Width = menuRecolhido ? 50 : 218;
            botao.Text = menuRecolhido ? "" : "  " + botao.AccessibleName;
            botao.TextImageRelation = menuRecolhido ? TextImageRelation.Overlay : TextImageRelation.ImageBeforeText;
            botao.ImageAlign = menuRecolhido ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
            botao.TextAlign = ContentAlignment.MiddleLeft;
            botao.Padding = menuRecolhido ? new Padding(0) : new Padding(12, 0, 8, 0);
        }
        foreach (Label texto in textosMarca) texto.Visible = !menuRecolhido;
    }
    /// <summary>
    /// botao is captured by the click action before it is assigned. This is sound because the
    /// action only runs on a click, after BotaoNavegacao has returned.
    /// </summary>
    private Button BotaoMenuLateral(string icone, string texto, int grupo, ToolTip dica, bool ativo)
    {
        Button? botao = null;
        Action acao = () =>
        {
            ContextMenuStrip menu = menusLateral[grupo];
            // A second click on the same button closes its open menu. Otherwise every sidebar menu
            // is closed first, so only one is open at a time.
            if (menu.Visible) { menu.Close(); return; }
            foreach (ContextMenuStrip outro in menusLateral)
                if (outro != null) outro.Close();
            // Opens the menu at the button's right edge, beside the sidebar.
            menu.Show(botao!, new Point(botao!.Width, 0));
        };
        botao = BotaoNavegacao(icone, texto, acao, dica, ativo);
        return botao;
    }
    /// <summary>
    /// Moves the items rather than copying them. Each item is taken out of its old collection
    /// before it is added, so taking index 0 each time empties the source and ends the loop.
    /// </summary>
    private ContextMenuStrip CriarMenuLateral(ToolStripMenuItem origem)
    {
        ContextMenuStrip menu = new();
        while (origem.DropDownItems.Count > 0) { ToolStripItem item = origem.DropDownItems[0]; origem.DropDownItems.RemoveAt(0); menu.Items.Add(item); }
        VisualDesktop.Menu(menu);
        return menu;
    }
    private void Encerrar() { sair = true; Close(); }
    private void Restaurar() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    /// <summary>
    /// Missing file: the defaults stay. Any read, parse or cast failure, including a missing
    /// "servidor" key, clears servidor, so Iniciar then asks for the address.
    /// </summary>
    private void Carregar()
    {
        try
        {
            if (!File.Exists(arquivo)) return;
            Dictionary<string, object> dados = PainelLoja.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(arquivo))!;
            servidor = Convert.ToString(dados["servidor"])!;
            if (dados.ContainsKey("som")) som = Convert.ToBoolean(dados["som"]);
            // Copies only the categories that already exist in avisos. Unknown saved keys are
            // ignored, and categories missing from the file stay on.
            if (dados.ContainsKey("avisos"))
            {
                Dictionary<string, object> salvos = (Dictionary<string, object>)dados["avisos"];
                foreach (string tipo in new List<string>(avisos.Keys))
                    if (salvos.ContainsKey(tipo)) avisos[tipo] = Convert.ToBoolean(salvos[tipo]);
            }
        }
        catch { servidor = ""; }
    }
    /// <summary>
    /// Writes the same three keys that Carregar reads back, with avisos as a nested object. A
    /// failure only shows a status message.
    /// </summary>
    private void Salvar()
    {
        try { Directory.CreateDirectory(PainelLoja.Pasta); File.WriteAllText(arquivo, PainelLoja.Json.Serialize(new { servidor, som, avisos })); }
        catch { estado.Text = "Não foi possível salvar as preferências."; }
    }
    /// <summary>
    /// An invalid saved address shows the address page and stops. Saving a valid address calls this
    /// method again.
    /// </summary>
    private async Task Iniciar()
    {
        if (!PainelLoja.UrlValida(servidor)) { MostrarEndereco(); estado.Text = "Informe o endereço do sistema para continuar."; return; }
        try
        {
            // Gives the panel its own WebView2 profile folder, separate from the perfil-whatsapp
            // profile used by AbrirWhatsApp, so cookies and logins are not shared.
            CoreWebView2Environment ambiente = await CoreWebView2Environment.CreateAsync(null, Path.Combine(PainelLoja.Pasta, "perfil-web"));
            await web.EnsureCoreWebView2Async(ambiente);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = true;
            // Cancels every navigation outside the server's origin. If a user starts one to an
            // HTTPS address without user info, it opens in the default browser instead.
            web.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (!MesmaOrigem(e.Uri, servidor))
                {
                    e.Cancel = true;
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? fora) && fora.Scheme == Uri.UriSchemeHttps && fora.UserInfo == "" && e.IsUserInitiated)
                        Process.Start(new ProcessStartInfo(fora.AbsoluteUri) { UseShellExecute = true });
                }
            };
            // Always marks popups as handled, so WebView2 never opens its own window. A user popup
            // to the same origin loads in the main view, and other HTTPS ones go to the default
            // browser.
            web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (!e.IsUserInitiated || !Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? abertura) || abertura.UserInfo != "") return;
                if (MesmaOrigem(e.Uri, servidor)) web.CoreWebView2.Navigate(e.Uri);
                else if (abertura.Scheme == Uri.UriSchemeHttps) Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
            };
            web.CoreWebView2.WebMessageReceived += (_, e) => Receber(e);
            web.CoreWebView2.NavigationCompleted += (_, e) => estado.Text = e.IsSuccess ? "Painel conectado · fechar a janela mantém o aplicativo na bandeja" : "Falha ao carregar. Confira a internet e o endereço do sistema.";
            // Awaited before the first navigation so that the login page already has it. The
            // injected function posts an object whose tipo is 'aviso', the shape Receber parses.
            _ = await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.pizzariaDesktop=true; window.pizzariaNotificarDesktop=function(e){window.chrome.webview.postMessage({tipo:'aviso',categoria:e.categoria,titulo:e.titulo,texto:e.texto,url:e.url});};");
            Navegar("/login");
            // The printing station is created only after the browser starts. Until then
            // MostrarImpressao refuses to open.
            impressao = new Janela(true, true);
            estado.Text = "Entre com a conta da loja. Configure a estação pelo menu Impressão.";
        }
        catch
        {
            estado.Text = "Não foi possível iniciar o navegador incorporado.";
            MessageBox.Show("Este aplicativo precisa do Microsoft Edge WebView2 Runtime. Use o instalador incluído ou instale pelo site oficial da Microsoft, e abra novamente.", "WebView2 necessário");
        }
    }
    /// <summary>
    /// Rebuilds the local page every time, filled with the current address. The save button's
    /// handler normalises and checks the typed text before storing it.
    /// </summary>
    private void MostrarEndereco()
    {
        LimparPaginaLocal();
        paginaLocal.Visible = true;
        web.Visible = false;
        paginaLocal.Controls.Add(new Label { Text = "Endereço do sistema", Left = 48, Top = 40, Width = 700, Height = 46, Font = new Font("Segoe UI", 25f, FontStyle.Bold), ForeColor = VisualDesktop.Texto });
        paginaLocal.Controls.Add(new Label { Text = "Conecte o aplicativo ao endereço central da plataforma Evsarel.", Left = 50, Top = 92, Width = 760, Height = 30, Font = new Font("Segoe UI", 12f), ForeColor = Color.FromArgb(105, 116, 135) });
        Panel caixa = new() { Left = 48, Top = 150, Width = Math.Max(480, paginaLocal.ClientSize.Width - 96), Height = 230, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.White, Padding = new Padding(24) };
        paginaLocal.Controls.Add(caixa);
        caixa.Controls.Add(new Label { Text = "URL da plataforma", Left = 24, Top = 24, Width = 500, Height = 28, Font = new Font("Segoe UI", 12f, FontStyle.Bold) });
        TextBox texto = new() { Left = 24, Top = 62, Width = caixa.Width - 48, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Text = servidor, Font = new Font("Segoe UI", 12f) };
        caixa.Controls.Add(texto);
        caixa.Controls.Add(new Label { Text = "Ex.: https://www.plataforma.example. Use o endereço central do sistema, não o domínio do cardápio da loja.", Left = 24, Top = 108, Width = caixa.Width - 48, Height = 50, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = Color.FromArgb(105, 116, 135) });
        Button salvarEndereco = new() { Text = "Salvar e conectar", Left = 24, Top = 165, Width = 190, Height = 40 };
        VisualDesktop.Principal(salvarEndereco); caixa.Controls.Add(salvarEndereco);
        salvarEndereco.Click += async (_, _) =>
        {
            string nova = texto.Text.Trim().TrimEnd('/');
            if (nova.EndsWith("/login") || nova.EndsWith("/painel")) nova = nova.Substring(0, nova.LastIndexOf('/'));
            if (!PainelLoja.UrlValida(nova)) { VisualDesktop.Aviso("Endereço inválido", "Informe um endereço HTTPS válido. HTTP só é permitido em localhost."); return; }
            servidor = nova; Salvar();
            paginaLocal.Visible = false; web.Visible = true;
            // If the browser already exists, it only goes to login on the new server. Otherwise
            // the first startup runs now.
            if (web.CoreWebView2 != null) Navegar("/login"); else await Iniciar();
        };
    }


    private void MostrarAjuda()
    {
        LimparPaginaLocal();
        paginaLocal.Visible = true;
        web.Visible = false;
        paginaLocal.Controls.Add(new Label { Text = "Ajuda e suporte", Left = 48, Top = 40, Width = 700, Height = 46, Font = new Font("Segoe UI", 25f, FontStyle.Bold), ForeColor = VisualDesktop.Texto });
        paginaLocal.Controls.Add(new Label { Text = "Precisa de ajuda com o painel ou com a impressão?", Left = 50, Top = 92, Width = 760, Height = 30, Font = new Font("Segoe UI", 12f), ForeColor = Color.FromArgb(105, 116, 135) });
        Panel caixa = new() { Left = 48, Top = 150, Width = Math.Max(480, paginaLocal.ClientSize.Width - 96), Height = 210, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.White, Padding = new Padding(24) };
        paginaLocal.Controls.Add(caixa);
        caixa.Controls.Add(new Label { Text = "Central de ajuda da Evsarel", Left = 24, Top = 24, Width = 600, Height = 32, Font = new Font("Segoe UI", 16f, FontStyle.Bold) });
        caixa.Controls.Add(new Label { Text = "Abra um chamado para falar com a equipe de suporte. O atendimento fica registrado na sua conta.", Left = 24, Top = 70, Width = caixa.Width - 48, Height = 50, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = Color.FromArgb(105, 116, 135) });
        Button abrir = new() { Text = "Abrir ajuda e suporte", Left = 24, Top = 140, Width = 210, Height = 40 };
        VisualDesktop.Principal(abrir); caixa.Controls.Add(abrir);
        abrir.Click += (_, _) => Navegar("/sistema/suporte");
    }

    /// <summary>
    /// Requires the printing station instance created by Iniciar, and then places that same
    /// instance inside a new white area that fills the local page.
    /// </summary>
    private void MostrarImpressao()
    {
        if (impressao == null) { VisualDesktop.Aviso("Painel inicializando", "Aguarde o aplicativo concluir a conexão e tente novamente."); return; }
        LimparPaginaLocal();
        paginaLocal.Visible = true;
        web.Visible = false;
        paginaLocal.Controls.Add(new Label { Text = "Impressão deste computador", Left = 48, Top = 30, Width = 800, Height = 46, Font = new Font("Segoe UI", 25f, FontStyle.Bold), ForeColor = VisualDesktop.Texto });
        paginaLocal.Controls.Add(new Label { Text = "Conecte esta estação à loja para receber comandas e imprimir localmente.", Left = 50, Top = 80, Width = 800, Height = 30, Font = new Font("Segoe UI", 12f), ForeColor = Color.FromArgb(105, 116, 135) });
        Panel area = new() { Left = 48, Top = 130, Width = Math.Max(480, paginaLocal.ClientSize.Width - 96), Height = Math.Max(300, paginaLocal.ClientSize.Height - 160), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.White };
        paginaLocal.Controls.Add(area);
        impressao.Incorporar(area);
    }
    /// <summary>
    /// Takes the printing station out of its current parent before clearing and disposing the old
    /// page. Controls.Clear on paginaLocal only removes its direct children, so without this step
    /// the kept instance would stay attached to the old area and be disposed with it.
    /// </summary>
    private void LimparPaginaLocal()
    {
        if (impressao != null && impressao.Parent != null) impressao.Parent.Controls.Remove(impressao);
        Control[] antigos = new Control[paginaLocal.Controls.Count];
        paginaLocal.Controls.CopyTo(antigos, 0);
        paginaLocal.Controls.Clear();
        foreach (Control antigo in antigos) antigo.Dispose();
    }
    private void Navegar(string caminho) { if (web.CoreWebView2 != null && PainelLoja.UrlValida(servidor)) { paginaLocal.Visible = false; web.Visible = true; web.CoreWebView2.Navigate(servidor.TrimEnd('/') + caminho); } }
    private void AbrirImpressao()
    {
        Restaurar();
        MostrarImpressao();
    }
    /// <summary>
    /// Ignores messages from any other origin. A message with missing keys or the wrong shape
    /// throws and is silently dropped.
    /// </summary>
    private void Receber(CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!MesmaOrigem(e.Source, servidor)) return;
        try
        {
            Dictionary<string, object> aviso = PainelLoja.Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson)!;
            if (Convert.ToString(aviso["tipo"]) != "aviso") return;
            string categoria = Convert.ToString(aviso["categoria"])!;
            string destino = Convert.ToString(aviso["url"])!;
            // The category is checked first, so the avisos lookup cannot throw. The target must be
            // an absolute address on the server's origin before any balloon is shown.
            if (!TipoPermitido(categoria) || !avisos[categoria] || !MesmaOrigem(destino, servidor)) return;
            MostrarAviso(Convert.ToString(aviso["titulo"])!, Convert.ToString(aviso["texto"])!, destino);
        }
        catch { }
    }
    private void MostrarAviso(string titulo, string texto, string url)
    {
        // Turns a relative path into a full address on the server, so the test notification's
        // "/painel" opens correctly on click.
        destinoAviso = url.StartsWith("/") ? servidor.TrimEnd('/') + url : url;
        // Cuts the title to 60 characters and the text to 240 before showing the balloon for 6000
        // ms.
        bandeja.BalloonTipTitle = titulo.Length > 60 ? titulo.Substring(0, 60) : titulo;
        bandeja.BalloonTipText = texto.Length > 240 ? texto.Substring(0, 240) : texto;
        bandeja.ShowBalloonTip(6000);
        if (som) SystemSounds.Asterisk.Play();
    }
    /// <summary>
    /// Opens a new separate window on every call. The window is shown before the browser starts, so
    /// a failed start can close it.
    /// </summary>
    private async void AbrirWhatsApp()
    {
        Form janela = new() { Text = "WhatsApp Web · atendimento", Width = 1100, Height = 800, StartPosition = FormStartPosition.CenterParent };
        Microsoft.Web.WebView2.WinForms.WebView2 navegador = new() { Dock = DockStyle.Fill };
        janela.Controls.Add(navegador);
        janela.Show(this);
        try
        {
            CoreWebView2Environment ambiente = await CoreWebView2Environment.CreateAsync(null, Path.Combine(PainelLoja.Pasta, "perfil-whatsapp"));
            await navegador.EnsureCoreWebView2Async(ambiente);
            navegador.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Allows navigation only to HTTPS pages on web.whatsapp.com and cancels everything
            // else. All popups are suppressed.
            navegador.CoreWebView2.NavigationStarting += (_, evento) => { if (!Uri.TryCreate(evento.Uri, UriKind.Absolute, out Uri? endereco) || endereco.Scheme != "https" || endereco.Host != "web.whatsapp.com") evento.Cancel = true; };
            navegador.CoreWebView2.NewWindowRequested += (_, evento) => evento.Handled = true;
            navegador.CoreWebView2.Navigate("https://web.whatsapp.com/");
        }
        catch { janela.Close(); MessageBox.Show("Não foi possível abrir o WhatsApp Web. Confira o WebView2 e a conexão."); }
    }
}
