/*
 * Starts the store panel. Its preferences and browser profiles live in Pasta. With --previa
 * <arquivo.png> it builds the preview window instead, writes the tray menu's picture to that file
 * and shows the window.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class PainelLoja
{
    internal static string Pasta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PainelLoja");
    internal static JavaScriptSerializer Json => Programa.Json;
    internal static bool UrlValida(string url) => Programa.UrlValida(url);

    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        int previa = Array.IndexOf(args, "--previa");
        if (previa < 0 || previa + 1 >= args.Length) { Application.Run(new JanelaPainel(Array.IndexOf(args, "--oculto") >= 0)); return; }
        JanelaPainel janela = new(false, true);
        janela.PreviaMenu(args[previa + 1]);
        Application.Run(janela);
    }
}
