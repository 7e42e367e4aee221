/*
 * Stand-in for the WebView2 browser control, used where the Edge WebView2 runtime (a renderer)
 * can't be had. It holds only the members that the store panel calls. Navigate loads a page with
 * an HTTP GET from this machine only (localhost, 127.0.0.1) and shows its address and text; any
 * other address completes as failed and sends nothing. Whoever plays the page (a test or a run)
 * uses ClicarLink, PedirJanela and EnviarMensagem, the page's side of the real control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 controle;
        private readonly List<string> historico = new List<string>();
        private int atual = -1, cargas;

        internal CoreWebView2(WinForms.WebView2 controle) { this.controle = controle; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>The scripts that each page gets before its own.</summary>
        public List<string> Scripts { get; } = new List<string>();
        public string Source => atual < 0 ? "about:blank" : historico[atual];
        public bool CanGoBack => atual > 0;
        public bool CanGoForward => atual < historico.Count - 1;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult(Scripts.Count.ToString());
        }

        public void Navigate(string uri) => Ir(uri, false, atual + 1);
        public void GoBack() { if (CanGoBack) Ir(historico[atual - 1], false, atual - 1); }
        public void GoForward() { if (CanGoForward) Ir(historico[atual + 1], false, atual + 1); }
        public void Reload() { if (atual >= 0) Ir(historico[atual], false, atual); }

        /// <summary>The page's side: a user's click on a link.</summary>
        public void ClicarLink(string uri) => Ir(uri, true, atual + 1);

        /// <summary>The page's side: window.open, by the user or by a script.</summary>
        public void PedirJanela(string uri, bool usuario) =>
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = usuario });

        /// <summary>The page's side: window.chrome.webview.postMessage from the current page.</summary>
        public void EnviarMensagem(string json) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = json });

        /// <summary>
        /// Raises NavigationStarting and, unless it is cancelled, puts the address at posicao in
        /// the history (a new address drops the forward entries) and loads it.
        /// </summary>
        private void Ir(string uri, bool usuario, int posicao)
        {
            var inicio = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = usuario };
            NavigationStarting?.Invoke(this, inicio);
            if (inicio.Cancel) return;
            if (posicao == historico.Count || historico[posicao] != uri)
            {
                historico.RemoveRange(posicao, historico.Count - posicao);
                historico.Add(uri);
            }
            atual = posicao;
            Carregar(uri);
        }

        /// <summary>
        /// Loads after Navigate has returned, as the real control does. A newer navigation
        /// supersedes one still loading, whose result is dropped.
        /// </summary>
        private async void Carregar(string uri)
        {
            int carga = ++cargas;
            await Task.Yield();
            bool sucesso = false;
            string texto = "";
            try
            {
                Uri endereco = new Uri(uri);
                if (endereco.Host != "localhost" && endereco.Host != "127.0.0.1") throw new WebException("Fora desta máquina.");
                HttpWebRequest pedido = WebRequest.CreateHttp(endereco);
                HttpWebResponse resposta;
                try { resposta = (HttpWebResponse)await pedido.GetResponseAsync(); }
                catch (WebException e) when (e.Response != null) { resposta = (HttpWebResponse)e.Response; }
                using (resposta)
                using (StreamReader leitor = new StreamReader(resposta.GetResponseStream()))
                {
                    texto = Regex.Replace(await leitor.ReadToEndAsync(), "<[^>]*>", " ");
                    sucesso = (int)resposta.StatusCode < 400;
                }
            }
            catch (Exception e) { texto = e.Message; }
            if (carga != cargas) return;
            controle.Mostrar(uri, Regex.Replace(WebUtility.HtmlDecode(texto), @"\s+", " ").Trim());
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = sucesso });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2() { BackColor = Color.White; DoubleBuffered = true; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void Mostrar(string endereco, string texto)
        {
            Text = endereco + "\n\n" + texto;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(16, 16, Width - 32, Height - 32), Color.Black, TextFormatFlags.WordBreak);
        }
    }
}
