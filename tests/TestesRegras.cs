/*
 * The rules the jobs rest on: addresses, the saved files, the server's error status, the panel's
 * origin and category checks, the QR codes and the ticket's layout and checks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

public sealed class TestesRegras : IDisposable
{
    private readonly Ambiente a = new();
    public void Dispose() => a.Dispose();

    [Theory]
    [InlineData("https://loja.example", true)]
    [InlineData("http://localhost:5080", true)]
    [InlineData("http://loja.example", false)]
    [InlineData("/login", false)]
    [InlineData("ftp://loja.example", false)]
    public void UrlValida_HttpsOuHttpSoEmLocalhost(string url, bool valida) => Assert.Equal(valida, PainelLoja.UrlValida(url));

    [Fact]
    public void Ler_AusenteENuloDanificadoLanca()
    {
        Assert.Null(Programa.Ler("conexao.dat"));
        Directory.CreateDirectory(Programa.Pasta);
        File.WriteAllText(Path.Combine(Programa.Pasta, "conexao.dat"), "{danificado");
        Assert.ThrowsAny<Exception>(() => Programa.Ler("conexao.dat"));
    }

    [Fact]
    public void Post_StatusDeErroChegaComoWebException()
    {
        var erro = Assert.Throws<WebException>(() => Task.Run(() => Programa.Post(a.Url + "/api/v1/impressao-agente/buscar", "errado", new { })).GetAwaiter().GetResult());
        Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)erro.Response).StatusCode);
    }

    [Theory]
    [InlineData("https://loja.example/painel", "https://loja.example", true)]
    [InlineData("https://loja.example/app/pedidos", "https://loja.example/app", true)]
    [InlineData("https://loja.example/aplicativo", "https://loja.example/app", false)]
    [InlineData("http://loja.example/painel", "https://loja.example", false)]
    [InlineData("https://loja.example:8443/painel", "https://loja.example", false)]
    [InlineData("https://outra.example/painel", "https://loja.example", false)]
    [InlineData("https://user@loja.example/painel", "https://loja.example", false)]
    public void MesmaOrigem_EsquemaHostPortaECaminho(string url, string servidor, bool mesma) => Assert.Equal(mesma, JanelaPainel.MesmaOrigem(url, servidor));

    [Fact]
    public void TipoPermitido_SoAsCincoCategorias()
    {
        Assert.True(new[] { "pedidos", "totem", "reservas", "cadastros_lojas", "chamados" }.All(JanelaPainel.TipoPermitido));
        Assert.False(JanelaPainel.TipoPermitido("Pedidos"));
    }

    [Theory]
    [InlineData("loja.example/coleta")]
    [InlineData("ftp://loja.example/coleta")]
    [InlineData("https://user:senha@loja.example/coleta")]
    [InlineData("https://loja.example/")]
    public void QrEncoder_RecusaEnderecoInvalido(string url)
    {
        if (url.EndsWith("/")) url += new string('a', 2049 - url.Length);
        Assert.Throws<InvalidDataException>(() => QrEncoder.Codificar(url));
    }

    [Fact]
    public void QrEncoder_LadoComMargemEModulos()
    {
        var qr = QrEncoder.Codificar("https://loja.example/coleta/1");
        using Bitmap imagem = QrEncoder.Gerar("https://loja.example/coleta/1", 3);
        Assert.Equal((qr.Size + 8) * 3, imagem.Width);
        Assert.Equal(qr.GetModule(0, 0), imagem.GetPixel(4 * 3, 4 * 3).R == 0);
        Assert.Null(QrEncoder.Gerar("", 3));
    }

    /// <summary>The preview's height in lines: (height / 2 − 130) / the line pitch.</summary>
    private int Linhas(params string[] linhas)
    {
        string png = Path.Combine(a.Pasta, Guid.NewGuid() + ".png");
        Directory.CreateDirectory(a.Pasta);
        RenderizadorCupom.Previa(png, "58", linhas, "Consolas", 400, "normal", null);
        using Font fonte = RenderizadorCupom.CriarFonte("Consolas", "58", 400);
        using Bitmap imagem = new(png);
        return (int)Math.Round((imagem.Height / 2 - 130) / (fonte.GetHeight(100f) + 2f));
    }

    [Fact]
    public void Quebrar_EspacoDepoisDoTercoOuCorteDuro()
    {
        using Font fonte = RenderizadorCupom.CriarFonte("Consolas", "58", 400);
        using Bitmap medida = new(228, 100);
        medida.SetResolution(100f, 100f);
        using Graphics g = Graphics.FromImage(medida);
        int cabe = Enumerable.Range(1, 200).Last(n => g.MeasureString(new string('x', n), fonte, int.MaxValue, StringFormat.GenericTypographic).Width <= 228 - 25);
        Assert.Equal(1, Linhas(new string('x', cabe)));
        Assert.Equal(2, Linhas(null, ""));
        Assert.Equal(2, Linhas("x " + new string('x', 2 * cabe - 2)));
        Assert.Equal(3, Linhas(new string('x', cabe / 2) + " " + new string('x', 2 * cabe - cabe / 2 - 1)));
    }

    [Fact]
    public void Previa_CadaQrAcrescentaSeuBlocoELogoTemLimite()
    {
        string png = Path.Combine(a.Pasta, "cupom.png");
        Directory.CreateDirectory(a.Pasta);
        int Altura(params string[] qrs)
        {
            RenderizadorCupom.Previa(png, "80", new[] { "PEDIDO 1" }, "Consolas", 400, "normal", null, qrs[0], qrs[1], qrs[2]);
            using Bitmap imagem = new(png);
            return imagem.Height;
        }
        int sem = Altura(null, null, null), um = Altura(null, "https://loja.example/cardapio", null);
        Assert.True(um > sem);
        Assert.Equal(3 * (um - sem), Altura("https://loja.example/c/1", "https://loja.example/cardapio", "https://loja.example/p/1") - sem);
        Assert.Throws<InvalidDataException>(() => Altura(null, null, "ftp://loja.example/p/1"));
        Assert.Throws<InvalidDataException>(() => RenderizadorCupom.Previa(png, "80", new[] { "x" }, "Consolas", 400, "normal", new string('A', 6000004)));
    }

    [Fact]
    public void Imprimir_RecusaPapelCopiasEImpressoraInexistente()
    {
        void Imprimir(string impressora, string papel, int copias) => RenderizadorCupom.Imprimir(impressora, papel, copias, "T", new[] { "x" }, "Consolas", 400, "normal", false, null);
        Assert.Throws<InvalidDataException>(() => Imprimir("Cozinha", "57", 1));
        Assert.Throws<InvalidDataException>(() => Imprimir("Cozinha", "80", 4));
        // Windows reports the unknown printer as invalid; Mono already throws on its name.
        Assert.ThrowsAny<Exception>(() => Imprimir("Inexistente", "80", 1));
    }
}
