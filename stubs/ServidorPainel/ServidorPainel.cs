/*
 * Stand-in for the shop's web panel, the server that hands out print jobs to the printing station.
 * It listens on http://localhost:<porta>/ (first argument, 5080 when none) and hands out the *.json
 * job files of a queue folder (second argument, "fila" when none), oldest first. It makes a random
 * 32-character pairing code at start; pairing with it gives a new token that replaces the earlier
 * one. A confirmed job's file moves into confirmados/ beside the queue, named with its status. Any
 * other GET answers a small page named after its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class ServidorPainel
{
    private readonly HttpListener ouvinte = new HttpListener();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    private readonly string fila;
    /// <summary>
    /// Jobs handed out, by id: the file and its reservation. A confirmed one is removed, and its file
    /// has left the queue.
    /// </summary>
    private readonly Dictionary<int, string[]> entregues = new Dictionary<int, string[]>();
    private readonly object trava = new object();
    private string token;

    public string Codigo { get; } = Aleatorio();
    public string Loja { get; } = "Pizzaria Teste";
    /// <summary>The printers of the latest poll, as JSON.</summary>
    public string Impressoras { get; private set; }
    /// <summary>The id of the latest job handed out; 0 before the first.</summary>
    public int UltimoId { get; private set; }

    public ServidorPainel(int porta, string fila)
    {
        this.fila = Path.GetFullPath(fila);
        Directory.CreateDirectory(this.fila);
        ouvinte.Prefixes.Add("http://localhost:" + porta + "/");
    }

    public static void Main(string[] args)
    {
        var servidor = new ServidorPainel(args.Length > 0 ? int.Parse(args[0]) : 5080, args.Length > 1 ? args[1] : "fila");
        servidor.Iniciar();
        Console.WriteLine("Loja: " + servidor.Loja + " · código de conexão: " + servidor.Codigo);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Iniciar()
    {
        ouvinte.Start();
        new Thread(() =>
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = ouvinte.GetContext(); } catch { return; }
                try { lock (trava) Responder(contexto); }
                catch (Exception e) { Console.WriteLine(e.Message); contexto.Response.Abort(); }
            }
        }) { IsBackground = true }.Start();
    }

    public void Parar() { ouvinte.Close(); }

    private static string Aleatorio()
    {
        byte[] bytes = new byte[16];
        using (var gerador = RandomNumberGenerator.Create()) gerador.GetBytes(bytes);
        return string.Concat(bytes.Select(b => b.ToString("x2")));
    }

    private void Responder(HttpListenerContext contexto)
    {
        HttpListenerRequest pedido = contexto.Request;
        string caminho = pedido.Url.AbsolutePath.TrimEnd('/');
        if (pedido.HttpMethod != "POST") { Pagina(contexto, caminho); return; }
        Dictionary<string, object> corpo;
        using (var leitor = new StreamReader(pedido.InputStream, Encoding.UTF8))
            corpo = json.DeserializeObject(leitor.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
        const string api = "/api/v1/impressao-agente/";
        if (caminho == api + "vincular")
        {
            if (!corpo.ContainsKey("codigo") || (string)corpo["codigo"] != Codigo) { Enviar(contexto, 422, new { erro = "Código inválido." }); return; }
            token = Aleatorio();
            Console.WriteLine("Computador conectado; o token anterior deixa de valer.");
            Enviar(contexto, 200, new { token, loja = Loja });
            return;
        }
        if (token == null || pedido.Headers["Authorization"] != "Bearer " + token) { Enviar(contexto, 401, new { erro = "Token inválido." }); return; }
        if (caminho == api + "buscar") { Buscar(contexto, corpo); return; }
        string[] partes = caminho.Substring(Math.Min(caminho.Length, api.Length)).Split('/');
        int id;
        if (!caminho.StartsWith(api) || partes.Length != 2 || partes[1] != "confirmar" || !int.TryParse(partes[0], out id)) { Enviar(contexto, 404, new { erro = "Rota desconhecida." }); return; }
        if (id < 1 || id > UltimoId) { Enviar(contexto, 404, new { erro = "Trabalho desconhecido." }); return; }
        string[] trabalho;
        if (!entregues.TryGetValue(id, out trabalho) || !corpo.ContainsKey("reserva") || (string)corpo["reserva"] != trabalho[1])
        {
            Enviar(contexto, 409, new { erro = "Reserva inválida ou trabalho já confirmado." });
            return;
        }
        string status = Convert.ToString(corpo.ContainsKey("status") ? corpo["status"] : "revisar");
        string confirmados = Path.Combine(Path.GetDirectoryName(fila), "confirmados");
        Directory.CreateDirectory(confirmados);
        File.Move(trabalho[0], Path.Combine(confirmados, status + "-" + id + "-" + Path.GetFileName(trabalho[0])));
        entregues.Remove(id);
        Console.WriteLine("Trabalho " + id + " confirmado: " + status);
        Enviar(contexto, 200, new { });
    }

    private void Buscar(HttpListenerContext contexto, Dictionary<string, object> corpo)
    {
        string lista = json.Serialize(corpo.ContainsKey("impressoras") ? corpo["impressoras"] : null);
        if (lista != Impressoras) Console.WriteLine("Impressoras: " + (Impressoras = lista));
        string arquivo = new DirectoryInfo(fila).GetFiles("*.json").OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name)
            .Select(f => f.FullName).FirstOrDefault(f => !entregues.Values.Any(t => t[0] == f));
        if (arquivo == null) { Enviar(contexto, 200, new { trabalho = (object)null }); return; }
        var trabalho = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(arquivo, Encoding.UTF8));
        int id = ++UltimoId;
        string reserva = Aleatorio();
        entregues[id] = new[] { arquivo, reserva };
        Console.WriteLine("Trabalho " + id + " entregue: " + Path.GetFileName(arquivo));
        Enviar(contexto, 200, new { trabalho = new { id, reserva, titulo = trabalho["titulo"], linhas = trabalho["linhas"], configuracao = trabalho["configuracao"] } });
    }

    private void Pagina(HttpListenerContext contexto, string caminho)
    {
        string nome = WebUtility.HtmlEncode(caminho == "" ? "/" : caminho);
        string extra = caminho == "/configuracoes/impressao" ? "<p>Código de conexão: " + Codigo + "</p>" : "";
        byte[] dados = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + nome + "</title></head><body><h1>Página " + nome + "</h1>" + extra + "</body></html>");
        contexto.Response.ContentType = "text/html; charset=utf-8";
        contexto.Response.OutputStream.Write(dados, 0, dados.Length);
        contexto.Response.Close();
    }

    private void Enviar(HttpListenerContext contexto, int status, object resposta)
    {
        byte[] dados = Encoding.UTF8.GetBytes(json.Serialize(resposta));
        contexto.Response.StatusCode = status;
        contexto.Response.ContentType = "application/json; charset=utf-8";
        contexto.Response.OutputStream.Write(dados, 0, dados.Length);
        contexto.Response.Close();
    }
}
