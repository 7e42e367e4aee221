/*
 * A Windows Forms window pairs this computer with the shop's web panel using a 32-character code,
 * then polls the server every four seconds for print jobs on the UI timer. Pairing saves the url
 * and token to "conexao.dat". Each poll sends the installed physical printers, and any job
 * returned is recorded in "pendente.dat" as "revisar" before printing, changed to "enviada" after
 * printing, and then confirmed to the server. The shared ocupado flag keeps pairing, polling and
 * quitting from overlapping. A leftover pending record is always confirmed before any new job is
 * fetched, so an uncertain print is reported rather than repeated.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class Janela : Form {
    private readonly TextBox endereco = new TextBox();
    private readonly TextBox codigo = new TextBox();
    private readonly Label status = new Label();
    private readonly Button vincular = new Button();
    private readonly NotifyIcon bandeja = new NotifyIcon();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private Dictionary<string, object> config;
    /// <summary>
    /// ocupado is true while a pairing or poll is running. sair is set only by the tray's exit item
    /// so FormClosing lets the close happen. oculto asks for the window to start hidden.
    /// </summary>
    private bool ocupado, sair, oculto;

    /// <summary>
    /// integrado hides the auto-start buttons and the tray icon and retitles the window, for use
    /// inside another window through Incorporar.
    /// </summary>
    public Janela(bool iniciarOculto, bool integrado = false) {
        oculto = iniciarOculto;
        Text = "Pizzaria • Impressão"; ClientSize = new Size(620, 380); MinimumSize = Size; Font = new Font("Segoe UI", 10); StartPosition = FormStartPosition.CenterScreen;
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 9 };
        Controls.Add(layout);
        layout.Controls.Add(new Label { Text = "Conecte a impressora da loja ao painel web", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        layout.Controls.Add(new Label { Text = "Endereço do sistema (ex.: https://sualoja.com.br)", AutoSize = true });
        endereco.Dock = DockStyle.Fill; layout.Controls.Add(endereco);
        layout.Controls.Add(new Label { Text = "Código gerado em Configurações → Impressora e comandas", AutoSize = true });
        codigo.Dock = DockStyle.Fill; codigo.MaxLength = 32; layout.Controls.Add(codigo);
        vincular.Text = "Conectar à loja"; vincular.AutoSize = true; layout.Controls.Add(vincular);
        vincular.Click += async (s, e) => await Vincular();
        FlowLayoutPanel acoes = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        Button instalar = new Button { Text = "Instalar e iniciar com Windows", AutoSize = true };
        Button remover = new Button { Text = "Desativar início automático", AutoSize = true };
        acoes.Controls.Add(instalar); acoes.Controls.Add(remover); layout.Controls.Add(acoes);
        if (integrado) { instalar.Visible = false; remover.Visible = false; Text = "Painel da loja • Conexão de impressão"; }
        instalar.Click += (s, e) => Instalar();
        remover.Click += (s, e) => { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) if (key != null) key.DeleteValue("PizzariaImpressao", false); Atualizar("Início automático desativado."); };
        status.AutoSize = true; status.MaximumSize = new Size(560, 100); layout.Controls.Add(status);
        layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(560, 55), Text = "Fechar esta janela mantém a impressão ativa ao lado do relógio. O computador precisa ficar ligado, conectado à internet e com a impressora instalada." });
        bandeja.Icon = SystemIcons.Application; bandeja.Text = "Pizzaria • Impressão"; bandeja.Visible = !integrado;
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Abrir", null, (s, e) => Abrir());
        // Exit is refused while ocupado so a job is not cut off between being recorded and being
        // confirmed.
        menu.Items.Add("Sair e parar impressão", null, (s, e) => { if (ocupado) { Atualizar("Aguarde o envio terminar para sair."); Abrir(); } else { sair = true; Close(); } });
        bandeja.ContextMenuStrip = menu; bandeja.DoubleClick += (s, e) => Abrir();
        // A user close only hides the window and leaves polling running. Any other close,
        // including the tray exit, removes the tray icon so it does not linger.
        FormClosing += (s, e) => { if (!sair && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } else bandeja.Visible = false; };
        // The window hides only when a saved connection exists, so a hidden start with no pairing
        // still shows the window for entering a code.
        Shown += (s, e) => { if (oculto && config != null) Hide(); };
        try {
            config = Programa.Ler("conexao.dat");
            if (config != null) endereco.Text = (string)config["url"];
            else Atualizar("Aguardando código de conexão.");
        } catch { Atualizar("Não foi possível abrir a conexão salva. Gere um novo código no painel."); }
        // Ticks run on the UI thread every 4000 ms. Buscar returns at once while unpaired or busy,
        // so slow requests never overlap.
        timer.Interval = 4000; timer.Tick += async (s, e) => await Buscar(); timer.Start();
    }
    /// <summary>
    /// Turns the form into a borderless child control that fills destino. Once placed there it is
    /// shown on purpose, so a hidden start no longer hides it.
    /// </summary>
    internal void Incorporar(Control destino) { oculto = false; TopLevel = false; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; Dock = DockStyle.Fill; destino.Controls.Add(this); Show(); BringToFront(); }
    private void Abrir() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    private void Atualizar(string texto) { status.Text = texto; }
    private async Task Vincular() {
        if (ocupado) return;
        string u = endereco.Text.Trim().TrimEnd('/'), c = codigo.Text.Trim();
        if (!Programa.UrlValida(u)) { Atualizar("Use HTTPS. HTTP é permitido somente em localhost para teste."); return; }
        if (c.Length != 32) { Atualizar("Cole o código de 32 caracteres gerado no painel."); return; }
        string pendente = Path.Combine(Programa.Pasta, "pendente.dat");
        // A pending confirmation must reach the server and token that issued it, so switching
        // stores is blocked until it is cleared.
        if (File.Exists(pendente)) { Atualizar("Há um envio aguardando confirmação. Reconecte ao servidor anterior antes de trocar a loja."); return; }
        ocupado = true; vincular.Enabled = false;
        try {
            var r = await Programa.Post(u + "/api/v1/impressao-agente/vincular", null, new { codigo = c });
            // The token from the response replaces any previous connection. It is saved before the
            // code box is cleared.
            config = new Dictionary<string, object> { { "url", u }, { "token", r["token"] } };
            Programa.Gravar("conexao.dat", config); codigo.Clear(); Atualizar("Conectado à loja " + r["loja"] + ". Selecione a impressora no painel.");
        } catch { Atualizar("Não foi possível conectar. Confira o endereço, a internet e a validade do código."); }
        finally { ocupado = false; vincular.Enabled = true; }
    }
    private void Instalar() {
        try {
            Directory.CreateDirectory(Programa.Pasta);
            string destino = Path.Combine(Programa.Pasta, "PizzariaImpressao.exe");
            // The copy happens only when the program is not already running from the destination,
            // and it overwrites an older copy there. If that file is in use, the copy throws into
            // the catch below.
            if (!String.Equals(Application.ExecutablePath, destino, StringComparison.OrdinalIgnoreCase)) File.Copy(Application.ExecutablePath, destino, true);
            // The path is quoted so folders with spaces work, and --oculto makes logon starts open
            // hidden.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) key.SetValue("PizzariaImpressao", "\"" + destino + "\" --oculto");
            Atualizar("Instalado. A impressão iniciará automaticamente quando você entrar no Windows.");
        } catch { Atualizar("Não foi possível instalar. Feche outra cópia do programa e tente novamente."); }
    }
    private async Task Buscar() {
        if (ocupado || config == null) return;
        ocupado = true; vincular.Enabled = false;
        try {
            // A record left by an earlier tick or an earlier run is confirmed first, and this tick
            // fetches nothing new.
            var saved = Programa.Ler("pendente.dat");
            if (saved != null) { await Confirmar(saved); return; }
            List<string> fisicas = new List<string>();
            // Virtual printers are filtered out by lowercase name fragments, so "Microsoft Print
            // to PDF" and "Fax" are both excluded.
            foreach (string nome in PrinterSettings.InstalledPrinters) {
                string n = nome.ToLowerInvariant();
                if (!n.Contains("print to pdf") && !n.Contains("xps") && !n.Contains("onenote") && !n.Contains("fax")) fisicas.Add(nome);
            }
            var r = await Programa.Post((string)config["url"] + "/api/v1/impressao-agente/buscar", (string)config["token"], new { impressoras = fisicas });
            Atualizar(fisicas.Count > 0 ? "Conectado • aguardando comandas • " + DateTime.Now.ToString("HH:mm:ss") : "Conectado, mas nenhuma impressora física foi encontrada no Windows.");
            // A null trabalho means there is no job waiting.
            if (r["trabalho"] != null) {
                var job = Programa.Objeto(r["trabalho"]);
                var estado = new Dictionary<string, object> { { "id", job["id"] }, { "reserva", job["reserva"] }, { "status", "revisar" } };
                // The record is written as "revisar" before printing. If printing throws or the
                // process dies, only a review status is ever reported, and the job is not printed
                // again.
                Programa.Gravar("pendente.dat", estado);
                // Printing runs on a pool thread to keep the window responsive. The status becomes
                // "enviada" only after Imprimir returns without throwing.
                try { await Task.Run(() => Imprimir(job)); estado["status"] = "enviada"; Programa.Gravar("pendente.dat", estado); }
                catch { Atualizar("Envio não confirmado. Confira a impressora e a fila no painel."); }
                // Confirmation runs whether or not printing succeeded. If it fails, the file stays
                // and the next tick retries it.
                await Confirmar(estado);
            }
        } catch (WebException e) {
            var res = e.Response as HttpWebResponse;
            // A 401 means the token was revoked. The connection is dropped, and the pending file
            // is deleted because it can no longer be confirmed. The restarted timer does nothing
            // until a new pairing.
            if (res != null && res.StatusCode == HttpStatusCode.Unauthorized) {
                timer.Stop(); config = null; Atualizar("Conexão revogada. Confira a fila no painel e gere outro código.");
                string pendente = Path.Combine(Programa.Pasta, "pendente.dat");
                if (File.Exists(pendente)) File.Delete(pendente);
                timer.Start();
            } else Atualizar("Sem comunicação com o servidor. Tentando novamente; nenhum envio será repetido.");
            if (res != null) res.Dispose();
        } catch { Atualizar("Falha local ou de comunicação. Confira o Windows e o painel. Envio incerto não será repetido."); }
        finally { ocupado = false; vincular.Enabled = true; }
    }
    /// <summary>
    /// Sends the saved reservation and status for the job. A 409 or 404 reply is treated as final,
    /// like success. Any other error is rethrown to Buscar and leaves the file for a retry.
    /// </summary>
    private async Task Confirmar(Dictionary<string, object> pendente) {
        try {
            await Programa.Post((string)config["url"] + "/api/v1/impressao-agente/" + pendente["id"] + "/confirmar", (string)config["token"], new { reserva = pendente["reserva"], status = pendente["status"] });
        } catch (WebException e) {
            var res = e.Response as HttpWebResponse;
            if (res == null || (res.StatusCode != HttpStatusCode.Conflict && res.StatusCode != HttpStatusCode.NotFound)) throw;
            res.Dispose();
        }
        // The record is deleted only after the server accepted it or answered 409 or 404.
        File.Delete(Path.Combine(Programa.Pasta, "pendente.dat"));
        Atualizar((string)pendente["status"] == "enviada" ? "Comanda enviada à fila do Windows." : "Comanda precisa de revisão no painel. Confira antes de reenviar.");
    }
    private static void Imprimir(Dictionary<string, object> job) {
        Dictionary<string, object> c = Programa.Objeto(job["configuracao"]);
        string papel = (string)c["papel"]; int copias = Convert.ToInt32(c["copias"]);
        // Allowed values are 1 to 3 copies and paper "58", "80" or "A4". Anything else throws, so
        // Buscar confirms the job as "revisar".
        if (copias < 1 || copias > 3 || (papel != "58" && papel != "80" && papel != "A4")) throw new InvalidDataException();
        ArrayList linhas = (ArrayList)job["linhas"];
        // renderizacao is optional. Missing keys fall back to Consolas, weight 400, "normal"
        // stroke, no image and no logo. A missing QR key passes null.
        Dictionary<string, object> render = c.ContainsKey("renderizacao") ? Programa.Objeto(c["renderizacao"]) : new Dictionary<string, object>();
        string[] itens = new string[linhas.Count];
        for (int i = 0; i < linhas.Count; i++) itens[i] = Convert.ToString(linhas[i]);
        RenderizadorCupom.Imprimir((string)c["impressora"], papel, copias, (string)job["titulo"], itens, render.ContainsKey("fonte") ? Convert.ToString(render["fonte"]) : "Consolas", render.ContainsKey("peso") ? Convert.ToInt32(render["peso"]) : 400, render.ContainsKey("traco") ? Convert.ToString(render["traco"]) : "normal", render.ContainsKey("imagem") && Convert.ToBoolean(render["imagem"]), render.ContainsKey("logo") ? Convert.ToString(render["logo"]) : null, c.ContainsKey("coleta_qr") ? Convert.ToString(c["coleta_qr"]) : null, c.ContainsKey("cardapio_qr") ? Convert.ToString(c["cardapio_qr"]) : null, c.ContainsKey("cliente_qr") ? Convert.ToString(c["cliente_qr"]) : null);
    }
}

/// <summary>
/// Starts the printing station and keeps its files (conexao.dat, pendente.dat) as JSON objects in
/// Pasta. It also holds the address rule and the JSON requests to the shop's server.
/// </summary>
internal static class Programa {
    /// <summary>The limit lets through a job whose logo holds up to 6,000,000 characters.</summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    internal static string Pasta { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PizzariaImpressao"); } }

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.Run(new Janela(Array.IndexOf(args, "--oculto") >= 0));
    }
    /// <summary>null when the file doesn't exist; a damaged file throws.</summary>
    internal static Dictionary<string, object> Ler(string nome) {
        string caminho = Path.Combine(Pasta, nome);
        return File.Exists(caminho) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(caminho)) : null;
    }
    internal static void Gravar(string nome, Dictionary<string, object> dados) {
        Directory.CreateDirectory(Pasta);
        File.WriteAllText(Path.Combine(Pasta, nome), Json.Serialize(dados));
    }
    internal static Dictionary<string, object> Objeto(object valor) { return (Dictionary<string, object>)valor; }
    /// <summary>An absolute https address, or http on this computer only.</summary>
    internal static bool UrlValida(string url) {
        Uri uri;
        return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));
    }
    /// <summary>
    /// Posts corpo as JSON and returns the reply's object. An HTTP error status surfaces as the
    /// WebException whose Response holds that status.
    /// </summary>
    internal static async Task<Dictionary<string, object>> Post(string url, string token, object corpo) {
        HttpWebRequest pedido = (HttpWebRequest)WebRequest.Create(url);
        pedido.Method = "POST"; pedido.ContentType = "application/json; charset=utf-8";
        if (token != null) pedido.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
        byte[] dados = Encoding.UTF8.GetBytes(Json.Serialize(corpo));
        using (Stream envio = await pedido.GetRequestStreamAsync()) await envio.WriteAsync(dados, 0, dados.Length);
        using (WebResponse resposta = await pedido.GetResponseAsync())
        using (StreamReader leitor = new StreamReader(resposta.GetResponseStream(), Encoding.UTF8))
            return Json.Deserialize<Dictionary<string, object>>(await leitor.ReadToEndAsync());
    }
}
