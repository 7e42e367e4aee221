/*
 * What every test shares: one UI thread with its own message loop, as the programs have; the
 * server stand-in on a free localhost port with its own queue; and a fresh LocalApplicationData
 * for each test (Mono's registry lies under the HOME that testes.runsettings gives).
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class Ambiente : IDisposable
{
    internal const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// This is set once by the static constructor, and Em, Postar and every wait run their work
    /// through it, so controls are only touched on the thread that owns them.
    /// </summary>
    private static SynchronizationContext ui = null!;
    /// <summary>
    /// A new GUID per instance keeps each test's data, queue and confirmados folder apart from
    /// every other test.
    /// </summary>
    internal readonly string Pasta = Path.Combine(Path.GetTempPath(), "testes-" + Guid.NewGuid().ToString("N"));
    internal readonly ServidorPainel Servidor;
    internal readonly string Url, Fila, Confirmados;

    /// <summary>
    /// The background STA thread installs a WindowsFormsSynchronizationContext, signals, and then
    /// runs a message loop with no form, so the loop outlives every window. Waiting on pronto makes
    /// sure ui is assigned before any test posts to it.
    /// </summary>
    static Ambiente()
    {
        using var pronto = new ManualResetEventSlim();
        SynchronizationContext? contexto = null;
        Thread linha = new(() =>
        {
            SynchronizationContext.SetSynchronizationContext(contexto = new WindowsFormsSynchronizationContext());
            pronto.Set();
            Application.Run();
        }) { IsBackground = true };
        linha.SetApartmentState(ApartmentState.STA);
        linha.Start();
        pronto.Wait();
        ui = contexto!;
    }

    internal Ambiente()
    {
        // Mono takes LocalApplicationData from XDG_DATA_HOME, so folders the programs build from
        // it fall inside this test's Pasta.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Pasta, "dados"));
        // Windows always has the Run key; Mono's registry starts without it.
        Registry.CurrentUser.CreateSubKey(Run)!.Dispose();
        // Binding port 0 lets the system pick a free loopback port. Stopping the listener releases
        // that port so ServidorPainel can listen on it.
        TcpListener livre = new(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        Url = "http://localhost:" + porta;
        Fila = Path.Combine(Pasta, "fila");
        Confirmados = Path.Combine(Pasta, "confirmados");
        // The server puts confirmed files in a folder beside its queue, which here is
        // Pasta/confirmados, the same path as Confirmados.
        Servidor = new ServidorPainel(porta, Fila);
        Servidor.Iniciar();
    }

    public void Dispose()
    {
        // ToList copies OpenForms, because disposing a form removes it from that collection during
        // the loop. The timers are stopped first, including the one in a panel's embedded Janela,
        // so no tick runs on a disposed window. Setting sair lets a close go through instead of
        // hiding the window; Definir does nothing on forms that have no such field.
        Em(() =>
        {
            foreach (Form janela in Application.OpenForms.Cast<Form>().ToList())
            {
                if (janela is JanelaPainel painel && Campo<Janela>(painel, "impressao") is Janela embutida) Campo<Timer>(embutida, "timer").Stop();
                if (janela is Janela estacao) Campo<Timer>(estacao, "timer").Stop();
                Definir(janela, "sair", true);
                janela.Dispose();
            }
        });
        // The server stops only after the windows are gone, and then the whole folder is deleted
        // recursively.
        Servidor.Parar();
        if (Directory.Exists(Pasta)) Directory.Delete(Pasta, true);
    }

    /// <summary>
    /// Send blocks until acao has run on the UI thread. An exception from acao is caught there and
    /// rethrown on the caller, wrapped in TargetInvocationException with the original as its inner
    /// exception.
    /// </summary>
    internal static T Em<T>(Func<T> acao)
    {
        T resultado = default!;
        Exception? erro = null;
        ui.Send(_ => { try { resultado = acao(); } catch (Exception e) { erro = e; } }, null);
        if (erro != null) throw new TargetInvocationException(erro);
        return resultado;
    }

    /// <summary>
    /// The 0 is a dummy result, so actions can reuse the Func overload.
    /// </summary>
    internal static void Em(Action acao) => Em(() => { acao(); return 0; });

    /// <summary>For a click that opens a modal box: it runs later, on the UI thread.</summary>
    internal static void Postar(Action acao) => ui.Post(_ => acao(), null);

    /// <summary>
    /// The condition is checked on the UI thread every 50 ms. After 30 seconds this throws
    /// TimeoutException, with oQue as the message.
    /// </summary>
    internal static void Esperar(Func<bool> condicao, string oQue)
    {
        DateTime fim = DateTime.Now.AddSeconds(30);
        while (!Em(condicao))
        {
            if (DateTime.Now > fim) throw new TimeoutException(oQue);
            Thread.Sleep(50);
        }
    }

    /// <summary>Waits for a message box and closes it, returning its title.</summary>
    internal static string FecharCaixa()
    {
        Form? caixa = null;
        // A box is found by a form type name that contains "MessageBox". The condition stores the
        // match in caixa, so the form that was found is the one closed.
        Esperar(() => (caixa = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"))) != null, "caixa de mensagem");
        return Em(() => { string titulo = caixa!.Text; caixa.Close(); return titulo; });
    }

    /// <summary>
    /// The ! means a missing field throws NullReferenceException, and a wrong T throws
    /// InvalidCastException.
    /// </summary>
    internal static T Campo<T>(object objeto, string nome) => (T)objeto.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(objeto);

    /// <summary>
    /// Unlike Campo, a missing field is silently ignored here.
    /// </summary>
    internal static void Definir(object objeto, string nome, object valor) => objeto.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(objeto, valor);

    /// <summary>
    /// This walks the tree depth-first, listing a parent before its descendants, and it excludes
    /// raiz itself.
    /// </summary>
    internal static IEnumerable<T> Todos<T>(Control raiz) where T : Control =>
        raiz.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(Todos<T>(c)));

    /// <summary>
    /// Icon buttons have no text, so they are matched by AccessibleName. First throws when nothing
    /// matches.
    /// </summary>
    internal static Button Botao(Control raiz, string texto) => Todos<Button>(raiz).First(b => b.Text.Trim() == texto || b.AccessibleName == texto);

    internal static void Clicar(ToolStrip menu, string texto) => menu.Items.Cast<ToolStripItem>().First(i => i.Text == texto).PerformClick();

    internal static string? ValorRun(string nome)
    {
        using RegistryKey chave = Registry.CurrentUser.OpenSubKey(Run)!;
        // This returns null when the value is absent.
        return (string?)chave.GetValue(nome);
    }

    /// <summary>A job file in the stand-in's queue; it is handed out after the ones before it.</summary>
    internal void Trabalho(string nome, string papel = "80", int copias = 1, bool imagem = false)
    {
        // linhas holds a null entry among the strings, and papel, copias and imagem are written as
        // given.
        Directory.CreateDirectory(Fila);
        File.WriteAllText(Path.Combine(Fila, nome + ".json"), "{\"titulo\":\"Pedido " + nome + "\",\"linhas\":[\"PEDIDO " + nome + "\",\"1x Pizza grande margherita\",null,\"Total: R$ 59,90\"],\"configuracao\":{\"impressora\":\"Cozinha\",\"papel\":\"" + papel + "\",\"copias\":" + copias + ",\"renderizacao\":{\"imagem\":" + (imagem ? "true" : "false") + "},\"coleta_qr\":\"https://loja.example/coleta/" + nome + "\"}}");
        // The server hands out files by LastWriteTimeUtc and then by name. The pause makes the
        // call order the hand-out order: "texto" then "raster" become ids 1 and 2.
        Thread.Sleep(20);
    }

    /// <summary>The names in confirmados/, each "status-id-file".</summary>
    internal string[] Confirmacoes() => Directory.Exists(Confirmados) ? Directory.GetFiles(Confirmados).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];

    /// <summary>
    /// Each pairing issues a new token and invalidates the one a window holds.
    /// TokenRevogado_DerrubaConexaoEPendente relies on that.
    /// </summary>
    internal string Token() => (string)System.Threading.Tasks.Task.Run(() => Programa.Post(Url + "/api/v1/impressao-agente/vincular", null, new { codigo = Servidor.Codigo })).Result["token"];
}
