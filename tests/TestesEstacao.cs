/*
 * The printing station's jobs, through Janela as Programa.Main builds it, against the server
 * stand-in and the CUPS printer Cozinha.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;
using static Ambiente;

/// <summary>
/// xUnit creates a new instance for each Fact, so every test gets its own Ambiente: its own server,
/// port, queue and data folder.
/// </summary>
public sealed class TestesEstacao : IDisposable
{
    private readonly Ambiente a = new();
    public void Dispose() => a.Dispose();

    private static Janela Abrir(bool oculto = false) => Em(() => { Janela janela = new(oculto); janela.Show(); return janela; });
    private static string Status(Janela janela) => Em(() => Campo<Label>(janela, "status").Text);
    private static void EsperarStatus(Janela janela, string inicio) => Esperar(() => Campo<Label>(janela, "status").Text.StartsWith(inicio), inicio);
    /// <summary>
    /// Programa.Pasta lies under the test's folder, so this record never carries over between
    /// tests.
    /// </summary>
    private static string Pendente => Path.Combine(Programa.Pasta, "pendente.dat");

    /// <summary>
    /// The click only starts the pairing, so callers then wait on the status label rather than
    /// checking at once.
    /// </summary>
    private static void Vincular(Janela janela, string url, string codigo) => Em(() =>
    {
        Campo<TextBox>(janela, "endereco").Text = url;
        Campo<TextBox>(janela, "codigo").Text = codigo;
        Campo<Button>(janela, "vincular").PerformClick();
    });

    /// <summary>
    /// The connection is saved with a freshly paired token before the window opens, so the window
    /// starts connected without going through the form.
    /// </summary>
    private Janela Conectada()
    {
        Programa.Gravar("conexao.dat", new Dictionary<string, object> { { "url", a.Url }, { "token", a.Token() } });
        return Abrir();
    }

    /// <summary>
    /// There are three starts with oculto set. With no saved connection the window shows anyway;
    /// with a valid one it stays hidden and loads the address; with an unreadable file it shows
    /// with an error.
    /// </summary>
    [Fact]
    public void Inicio_OcultoSoQuandoHaConexaoSalva()
    {
        Janela semConexao = Abrir(true);
        Esperar(() => semConexao.Visible && semConexao.Created, "janela visível");
        Assert.Equal("Aguardando código de conexão.", Status(semConexao));
        Programa.Gravar("conexao.dat", new Dictionary<string, object> { { "url", a.Url }, { "token", a.Token() } });
        Janela comConexao = Abrir(true);
        Esperar(() => !comConexao.Visible, "janela oculta");
        Assert.Equal(a.Url, Em(() => Campo<TextBox>(comConexao, "endereco").Text));
        File.WriteAllText(Path.Combine(Programa.Pasta, "conexao.dat"), "{quebrado");
        Janela danificada = Abrir(true);
        Esperar(() => danificada.Visible && danificada.Created, "janela visível");
        Assert.Equal("Não foi possível abrir a conexão salva. Gere um novo código no painel.", Status(danificada));
    }

    [Fact]
    public void Vincular_GravaConexaoETokenDaLoja()
    {
        Janela janela = Abrir();
        // The address is given with a trailing slash, but the saved url must equal a.Url without
        // it. The 32-character token matches the server's 16 random bytes written in hex.
        Vincular(janela, a.Url + "/", a.Servidor.Codigo);
        EsperarStatus(janela, "Conectado à loja Pizzaria Teste.");
        Dictionary<string, object> conexao = Programa.Ler("conexao.dat");
        Assert.Equal(a.Url, conexao["url"]);
        Assert.Equal(32, ((string)conexao["token"]).Length);
    }

    /// <summary>
    /// The cases must run in this order. The pending record blocks the third attempt and is deleted
    /// before the fourth, so that one reaches the server, which answers 422 for a code of the right
    /// length that does not match. None of the attempts saves a connection.
    /// </summary>
    [Fact]
    public void Vincular_RecusaCadaCasoComSuaMensagem()
    {
        Janela janela = Abrir();
        Vincular(janela, "http://loja.example", a.Servidor.Codigo);
        EsperarStatus(janela, "Use HTTPS.");
        Vincular(janela, a.Url, "curto");
        EsperarStatus(janela, "Cole o código de 32 caracteres");
        Programa.Gravar("pendente.dat", new Dictionary<string, object> { { "id", 1 }, { "reserva", "r" }, { "status", "revisar" } });
        Vincular(janela, a.Url, a.Servidor.Codigo);
        EsperarStatus(janela, "Há um envio aguardando confirmação.");
        File.Delete(Pendente);
        Vincular(janela, a.Url, new string('0', 32));
        EsperarStatus(janela, "Não foi possível conectar.");
        Assert.Null(Programa.Ler("conexao.dat"));
    }

    /// <summary>
    /// Both jobs are confirmed as "enviada", with ids 1 and 2 in queue order. The printer list the
    /// window reports on its poll is exactly Cozinha.
    /// </summary>
    [Fact]
    public void Buscar_ImprimeNaCozinhaEConfirmaEnviada()
    {
        a.Trabalho("texto");
        a.Trabalho("raster", papel: "58", copias: 2, imagem: true);
        Janela janela = Abrir();
        Vincular(janela, a.Url, a.Servidor.Codigo);
        Esperar(() => a.Confirmacoes().Length == 2, "duas confirmações");
        Assert.Equal(new[] { "enviada-1-texto.json", "enviada-2-raster.json" }, a.Confirmacoes());
        Assert.Equal("[\"Cozinha\"]", a.Servidor.Impressoras);
        EsperarStatus(janela, "Comanda enviada à fila do Windows.");
        Assert.False(File.Exists(Pendente));
    }

    /// <summary>
    /// By this test's expectations, paper "57" and 4 copies are not printed but confirmed as
    /// "revisar".
    /// </summary>
    [Fact]
    public void Buscar_TrabalhoInvalidoConfirmadoComoRevisar()
    {
        a.Trabalho("papel", papel: "57");
        a.Trabalho("copias", copias: 4);
        Janela janela = Conectada();
        Esperar(() => a.Confirmacoes().Length == 2, "duas confirmações");
        Assert.Equal(new[] { "revisar-1-papel.json", "revisar-2-copias.json" }, a.Confirmacoes());
        EsperarStatus(janela, "Comanda precisa de revisão");
    }

    [Fact]
    public void Pendente_ConfirmadoAntesDeBuscarNovo()
    {
        a.Trabalho("anterior");
        string token = a.Token();
        // "anterior" is taken straight from the API as id 1, outside the window. Its id and
        // reservation then go into the pending record.
        Dictionary<string, object> trabalho = Programa.Objeto(System.Threading.Tasks.Task.Run(() => Programa.Post(a.Url + "/api/v1/impressao-agente/buscar", token, new { impressoras = new string[0] })).Result["trabalho"]);
        a.Trabalho("novo");
        Programa.Gravar("conexao.dat", new Dictionary<string, object> { { "url", a.Url }, { "token", token } });
        Programa.Gravar("pendente.dat", new Dictionary<string, object> { { "id", trabalho["id"] }, { "reserva", trabalho["reserva"] }, { "status", "enviada" } });
        Janela janela = Abrir();
        Esperar(() => a.Confirmacoes().Length == 1, "confirmação do pendente");
        Assert.Equal("enviada-1-anterior.json", a.Confirmacoes()[0]);
        EsperarStatus(janela, "Comanda enviada à fila do Windows.");
        // UltimoId still being 1 shows that the tick which confirmed the pending record fetched
        // nothing new; "novo" comes later as id 2.
        Assert.Equal(1, a.Servidor.UltimoId);
        Assert.False(File.Exists(Pendente));
        Esperar(() => a.Confirmacoes().Length == 2, "o novo, no tique seguinte");
    }

    [Fact]
    public void Pendente_409E404SaoFinais()
    {
        a.Trabalho("unico");
        Janela janela = Conectada();
        Esperar(() => a.Confirmacoes().Length == 1, "primeira confirmação");
        EsperarStatus(janela, "Comanda enviada à fila do Windows.");
        // The timer is stopped and started by hand so that each pending record gets its own ticks.
        Em(() => Campo<Timer>(janela, "timer").Stop());
        // Id 1 is already confirmed, so the server answers 409; id 99 is above UltimoId, so it
        // answers 404. In both cases the record must be deleted without a second confirmation.
        foreach (int id in new[] { 1, 99 })
        {
            Programa.Gravar("pendente.dat", new Dictionary<string, object> { { "id", id }, { "reserva", "outra" }, { "status", "enviada" } });
            Em(() => Campo<Timer>(janela, "timer").Start());
            Esperar(() => !File.Exists(Pendente), "registro apagado após " + id);
            Em(() => Campo<Timer>(janela, "timer").Stop());
        }
        Assert.Single(a.Confirmacoes());
    }

    [Fact]
    public void TokenRevogado_DerrubaConexaoEPendente()
    {
        Janela janela = Abrir();
        Vincular(janela, a.Url, a.Servidor.Codigo);
        EsperarStatus(janela, "Conectado à loja");
        Em(() => Campo<Timer>(janela, "timer").Stop());
        Programa.Gravar("pendente.dat", new Dictionary<string, object> { { "id", 1 }, { "reserva", "r" }, { "status", "enviada" } });
        // Pairing again revokes the window's token, so its next poll gets 401. The window must
        // then clear config and delete the pending record.
        a.Token();
        Em(() => Campo<Timer>(janela, "timer").Start());
        EsperarStatus(janela, "Conexão revogada.");
        Assert.False(File.Exists(Pendente));
        Assert.Null(Em(() => Campo<object>(janela, "config")));
    }

    [Fact]
    public void Instalar_CopiaERegistraDepoisDesativa()
    {
        Janela janela = Abrir();
        // The Run key exists because the Ambiente constructor creates it.
        Em(() => Botao(janela, "Instalar e iniciar com Windows").PerformClick());
        EsperarStatus(janela, "Instalado.");
        string copia = Path.Combine(Programa.Pasta, "PizzariaImpressao.exe");
        Assert.True(File.Exists(copia));
        Assert.Equal("\"" + copia + "\" --oculto", ValorRun("PizzariaImpressao"));
        Em(() => Botao(janela, "Desativar início automático").PerformClick());
        EsperarStatus(janela, "Início automático desativado.");
        Assert.Null(ValorRun("PizzariaImpressao"));
    }

    /// <summary>
    /// Closing only hides the window and keeps the timer running. The tray's "Abrir" shows it
    /// again. "Sair" is refused while ocupado is true and disposes the window once it is false.
    /// </summary>
    [Fact]
    public void Bandeja_FecharEscondeESairEsperaOEnvio()
    {
        Janela janela = Abrir();
        Esperar(() => janela.Visible, "janela visível");
        ContextMenuStrip menu = Em(() => Campo<NotifyIcon>(janela, "bandeja").ContextMenuStrip);
        Em(() => janela.Close());
        Assert.False(Em(() => janela.Visible || janela.IsDisposed));
        Assert.True(Em(() => Campo<Timer>(janela, "timer").Enabled));
        Em(() => Clicar(menu, "Abrir"));
        Assert.True(Em(() => janela.Visible));
        Em(() => { Definir(janela, "ocupado", true); Clicar(menu, "Sair e parar impressão"); });
        Assert.Equal("Aguarde o envio terminar para sair.", Status(janela));
        Assert.False(Em(() => janela.IsDisposed));
        Em(() => { Definir(janela, "ocupado", false); Clicar(menu, "Sair e parar impressão"); });
        Assert.True(Em(() => janela.IsDisposed));
    }
}
