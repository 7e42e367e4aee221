/*
 * Writes a ticket as PNG through RenderizadorCupom.Previa, drawn by the same code that prints it.
 * Usage: PreviaCupom <trabalho.json> <cupom.png>. The job file has the server stand-in's format,
 * and configuracao and renderizacao are read the way Janela.Imprimir reads them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

internal static class PreviaCupom
{
    private static int Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("Uso: PreviaCupom <trabalho.json> <cupom.png>"); return 2; }
        var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        var trabalho = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]));
        var c = (Dictionary<string, object>)trabalho["configuracao"];
        var render = c.ContainsKey("renderizacao") ? (Dictionary<string, object>)c["renderizacao"] : new Dictionary<string, object>();
        string Texto(Dictionary<string, object> origem, string chave, string padrao) => origem.ContainsKey(chave) ? Convert.ToString(origem[chave]) : padrao;
        string[] linhas = ((ArrayList)trabalho["linhas"]).Cast<object>().Select(Convert.ToString).ToArray();
        RenderizadorCupom.Previa(args[1], (string)c["papel"], linhas, Texto(render, "fonte", "Consolas"),
            render.ContainsKey("peso") ? Convert.ToInt32(render["peso"]) : 400, Texto(render, "traco", "normal"), Texto(render, "logo", null),
            Texto(c, "coleta_qr", null), Texto(c, "cardapio_qr", null), Texto(c, "cliente_qr", null));
        Console.WriteLine("Cupom salvo em " + args[1]);
        return 0;
    }
}
