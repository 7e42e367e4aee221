/*
 * Lays out and draws order tickets for printing and for PNG previews. Quebrar splits the caller's
 * lines to the usable width, and Desenhar then fills one page area with the logo, the lines and
 * the QR sections. The ref index and the "already drawn" flags carry progress from page to page.
 * Imprimir keeps that state in locals shared across PrintPage events and asks for more pages until
 * everything is drawn. Previa sizes a single tall bitmap from the same measurements, so one
 * Desenhar call must finish the whole ticket.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;

/// <summary>Gera prévia e impressão de cupons com logo, texto e QRs.</summary>
public static class RenderizadorCupom
{
    /// <summary>Usa a família instalada com o nome digitado; desconhecida usa Consolas.</summary>
    public static Font CriarFonte(string familia, string papel, int peso)
    {
        // Installed families are compared case-insensitively, and any name that matches switches
        // to the caller's family.
        bool existe = false;
        using (var instalada = new InstalledFontCollection())
            foreach (FontFamily f in instalada.Families)
                if (string.Equals(f.Name, familia, StringComparison.OrdinalIgnoreCase)) existe = true;
        string nome = existe ? familia : "Consolas";
        float tamanho = papel == "A4" ? 10f : 7f;
        // The size is in points: 10 on A4 and 7 on the 58 and 80 mm rolls. Weights from 600 up
        // pick the bold style, and any lower weight picks regular.
        return new Font(nome, tamanho, peso >= 600 ? FontStyle.Bold : FontStyle.Regular);
    }

    /// <summary>Decodifica a logo em base64.</summary>
    static Image Logo(string base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        if (base64.Length > 6000000) throw new InvalidDataException("Logo muito grande.");
        // Image.FromStream needs its stream kept open, so the image is copied into a new Bitmap.
        // The copy no longer depends on the MemoryStream that is disposed here.
        using (var ms = new MemoryStream(Convert.FromBase64String(base64)))
        using (Image original = Image.FromStream(ms))
            return new Bitmap(original);
    }

    /// <summary>Quebras preferem espaço antes do fim da largura do papel.</summary>
    static List<string> Quebrar(Graphics g, string[] linhas, Font fonte, float largura)
    {
        var r = new List<string>();
        foreach (string original in linhas)
        {
            // A null line becomes an empty string. The do-while still emits it once, so null and
            // empty input lines show up as blank lines.
            string s = original ?? "";
            do
            {
                int n = s.Length;
                while (n > 1 && g.MeasureString(s.Substring(0, n), fonte, int.MaxValue, StringFormat.GenericTypographic).Width > largura) n--;
                if (n < s.Length)
                {
                    // The search looks backward from the last character that fits. A break after a
                    // space is used only past the first third of the fitting run. With n = 30, a
                    // space at 20 gives n = 21, but a space at 5 (not above 10) leaves a hard cut
                    // at 30.
                    int sp = s.LastIndexOf(' ', n - 1, n);
                    if (sp > n / 3) n = sp + 1;
                }
                // Backing off by one keeps a surrogate pair from being split across two lines.
                if (n < s.Length && n > 1 && char.IsHighSurrogate(s[n - 1])) n--;
                r.Add(s.Substring(0, n));
                s = s.Substring(n);
            } while (s.Length > 0);
        }
        return r;
    }

    /// <summary>Quebra páginas; o mesmo método serve a prévia, o raster e a impressão WinForms.</summary>
    static void Desenhar(Graphics g, RectangleF area, List<string> linhas, Font fonte, string traco, int peso,
        Image logo, Image qr, Image qrCardapio, ref int indice, ref bool logoSaiu, ref bool qrSaiu,
        ref bool cardapioSaiu, Image qrCliente = null, bool[] clienteSaiu = null)
    {
        // The line pitch is the font height at 100 dpi plus 2 units of spacing. The same pitch is
        // used by DesenharQr and by the height estimate in Previa.
        float altura = fonte.GetHeight(100f) + 2f;
        float y = area.Top;
        // Throwing here stops a page too small for even one line, which would otherwise keep
        // printing empty pages forever.
        if (area.Height < altura || area.Width < 20f) throw new InvalidDataException("Papel sem área útil.");
        g.TextRenderingHint = traco == "fino" ? TextRenderingHint.AntiAliasGridFit : TextRenderingHint.SingleBitPerPixelGridFit;
        if (!logoSaiu && logo != null)
        {
            // The logo is limited to 100 wide and 80 high, and the width is then recomputed to
            // keep the aspect ratio. A 400×200 logo becomes 100×50, while a 100×400 one becomes
            // 20×80.
            float w = Math.Min(area.Width, 100f), h = Math.Min(80f, w * logo.Height / logo.Width);
            w = h * logo.Width / logo.Height;
            if (h + altura > area.Height) throw new InvalidDataException("Papel sem espaço para a logo.");
            g.DrawImage(logo, area.Left + (area.Width - w) / 2f, y, w, h); y += h + 5f;
        }
        // This is set even when there is no logo, so later pages never try to draw one.
        logoSaiu = true;
        while (indice < linhas.Count && y + altura <= area.Bottom)
        {
            string s = linhas[indice++];
            g.DrawString(s, fonte, Brushes.Black, area.Left, y, StringFormat.GenericTypographic);
            // Faux bold and heavy strokes come from drawing the text again slightly to the right:
            // 0.12 units for weight 500, and 0.3 units for "forte" or weights from 900 up.
            if (traco == "forte" || peso >= 900 || peso == 500) g.DrawString(s, fonte, Brushes.Black, area.Left + (peso == 500 ? .12f : .3f), y, StringFormat.GenericTypographic);
            y += altura;
        }
        // A missing image counts as already drawn, so it cannot hold the page loop open.
        if (qr == null) qrSaiu = true;
        if (qrCardapio == null) cardapioSaiu = true;
        // QR é seção própria, desenhada só depois de todas as linhas.
        if (indice == linhas.Count)
        {
            // The sections are placed in a fixed order: pickup, then menu, then customer. Each
            // waits until the one before it has been placed. A section that does not fit returns
            // false and moves to the next page. The customer flag is a one-element array because
            // ref parameters cannot have default values.
            if (!qrSaiu) qrSaiu = DesenharQr(g, area, fonte, qr, "Coleta do entregador", ref y);
            if (qrSaiu && !cardapioSaiu) cardapioSaiu = DesenharQr(g, area, fonte, qrCardapio, "Cardápio da loja", ref y);
            if (qrSaiu && cardapioSaiu && clienteSaiu != null && !clienteSaiu[0]) clienteSaiu[0] = DesenharQr(g, area, fonte, qrCliente, "Acompanhar e avaliar", ref y);
        }
    }

    static bool DesenharQr(Graphics g, RectangleF area, Font fonte, Image qr, string legenda, ref float y)
    {
        // The block height is s + h + 16: 6 above the caption, the caption itself, 4 more before
        // the image, the square of side s, and 6 after it.
        float h = fonte.GetHeight(100f) + 2f, s = Math.Min(area.Width, 170f), total = s + h + 16f;
        // A section larger than a whole page area throws instead of being deferred forever.
        if (total > area.Height) throw new InvalidDataException("Papel sem espaço para QR.");
        if (y + total > area.Bottom) return false;
        float w = g.MeasureString(legenda, fonte, int.MaxValue, StringFormat.GenericTypographic).Width;
        g.DrawString(legenda, fonte, Brushes.Black, area.Left + Math.Max(0f, (area.Width - w) / 2f), y + 6f, StringFormat.GenericTypographic);
        InterpolationMode m = g.InterpolationMode; PixelOffsetMode o = g.PixelOffsetMode;
        // Nearest-neighbour sampling with half-pixel offset keeps module edges sharp when the
        // bitmap is scaled up to side s. The previous modes are restored afterwards.
        g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(qr, new RectangleF(area.Left + (area.Width - s) / 2f, y + h + 10f, s, s), new RectangleF(0, 0, qr.Width, qr.Height), GraphicsUnit.Pixel);
        g.InterpolationMode = m; g.PixelOffsetMode = o; y += total;
        return true;
    }

    /// <summary>Imprime o cupom na impressora indicada, com 1 a 3 cópias.</summary>
    public static void Imprimir(string impressora, string papel, int copias, string titulo, string[] linhas,
        string familia, int peso, string traco, bool imagem, string logoBase64, string coletaQr = null,
        string cardapioQr = null, string clienteQr = null)
    {
        // Paper must be "58", "80" or "A4", and the copy count is limited to 1–3, which also makes
        // the later cast to short exact.
        if (copias < 1 || copias > 3 || (papel != "58" && papel != "80" && papel != "A4"))
            throw new InvalidDataException("Papel ou cópias inválidos.");
        using (PrintDocument doc = new PrintDocument())
        using (Font fonte = CriarFonte(familia, papel, peso))
        using (Image arquivoLogo = Logo(logoBase64)) 
        using (Bitmap arquivoQrCliente = QrEncoder.Gerar(clienteQr, 4))
        using (Bitmap arquivoQrCardapio = QrEncoder.Gerar(cardapioQr, 4))
        using (Bitmap arquivoQr = QrEncoder.Gerar(coletaQr))
        {
            doc.PrinterSettings.PrinterName = impressora;
            if (!doc.PrinterSettings.IsValid) throw new InvalidDataException("Impressora inválida.");
            doc.PrinterSettings.Copies = (short)copias;
            doc.DocumentName = titulo;
            // Sem diálogo de progresso na UI.
            doc.PrintController = new StandardPrintController();
            doc.DefaultPageSettings.Margins = new Margins(12, 12, 12, 12);
            // Roll width goes from millimetres to hundredths of an inch, the unit PaperSize uses:
            // 80 mm gives 315 and 58 mm gives 228.
            doc.DefaultPageSettings.PaperSize = papel == "A4" ? new PaperSize("A4", 827, 1169)
                : new PaperSize("Comanda", (int)Math.Round(int.Parse(papel) / 25.4 * 100d), 1100);
            bool[] clienteSaiu = new bool[] { arquivoQrCliente == null };
            // These captured locals are the progress shared by every PrintPage call and must start
            // fresh for each Print.
            int indice = 0; bool logoSaiu = false, qrSaiu = arquivoQr == null, cardapioSaiu = arquivoQrCardapio == null;
            List<string> quebradas = null;
            doc.PrintPage += delegate(object s, PrintPageEventArgs e)
            {
                if (imagem)
                {
                    // Raster em cerca de 203dpi a partir das margens em centésimos de polegada.
                    using (var bmp = new Bitmap((int)Math.Ceiling(e.MarginBounds.Width * 2.03f),
                                               (int)Math.Ceiling(e.MarginBounds.Height * 2.03f)))
                    {
                        // At 100 dpi a point-sized font maps to the same hundredth-of-inch units
                        // as MarginBounds. The 2.03 scale then brings the bitmap close to 203
                        // pixels per inch.
                        bmp.SetResolution(100f, 100f);
                        using (Graphics gb = Graphics.FromImage(bmp))
                        {
                            gb.Clear(Color.White);
                            gb.ScaleTransform(2.03f, 2.03f);
                            // Wrapping happens once, on the first page. Width minus 1 keeps a
                            // small margin against rounding in the measurements.
                            if (quebradas == null) quebradas = Quebrar(gb, linhas, fonte, e.MarginBounds.Width - 1);
                            Desenhar(gb, new RectangleF(0, 0, e.MarginBounds.Width, e.MarginBounds.Height),
                                quebradas, fonte, traco, peso, arquivoLogo, arquivoQr, arquivoQrCardapio, ref indice, ref logoSaiu,
                                ref qrSaiu, ref cardapioSaiu, arquivoQrCliente, clienteSaiu);
                        }
                        e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
                        // The raster is shrunk back into the margin bounds with nearest-neighbour
                        // sampling, so it keeps hard black-and-white edges.
                        e.Graphics.DrawImage(bmp, e.MarginBounds);
                    }
                }
                else
                {
                    if (quebradas == null) quebradas = Quebrar(e.Graphics, linhas, fonte, e.MarginBounds.Width - 1);
                    Desenhar(e.Graphics, e.MarginBounds, quebradas, fonte, traco, peso, arquivoLogo, arquivoQr,
                        arquivoQrCardapio, ref indice, ref logoSaiu, ref qrSaiu, ref cardapioSaiu, arquivoQrCliente, clienteSaiu);
                }
                // Printing continues while any wrapped line or any pending QR section remains.
                e.HasMorePages = indice < quebradas.Count || !qrSaiu || !cardapioSaiu || !clienteSaiu[0];
            };
            doc.Print();
        }
    }

    /// <summary>Prévia PNG em 100dpi com escala 2x, usando o mesmo Desenhar da impressão.</summary>
    public static void Previa(string arquivo, string papel, string[] linhas, string familia, int peso,
        string traco, string logoBase64, string coletaQr = null, string cardapioQr = null, string clienteQr = null)
    {
        // Width is in pixels at 100 dpi: A4 counts as 210 mm, giving 827, and any other paper must
        // parse as a whole number of millimetres. The 100-high bitmap below is only used to
        // measure the wrap.
        int largura = (int)Math.Round((papel == "A4" ? 210 : int.Parse(papel)) / 25.4 * 100d);
        using (Font fonte = CriarFonte(familia, papel, peso))
        using (Image logo = Logo(logoBase64))
        using (Bitmap qrCliente = QrEncoder.Gerar(clienteQr, 4))
        using (Bitmap qrCardapio = QrEncoder.Gerar(cardapioQr, 4))
        using (Bitmap qr = QrEncoder.Gerar(coletaQr, 4))
        using (var bmp = new Bitmap(largura, 100))
        {
            bmp.SetResolution(100f, 100f);
            // Width minus 25 equals the drawing area width (largura − 24) minus the same 1 used
            // when printing.
            List<string> quebradas; using (Graphics g = Graphics.FromImage(bmp)) quebradas = Quebrar(g, linhas, fonte, largura - 25);
            int alturaCupom = (int)Math.Ceiling(quebradas.Count * (fonte.GetHeight(100f) + 2f) + 130f);
            // Each QR adds exactly the block height from DesenharQr: s + (GetHeight + 2) + 16.
            if (qrCliente != null) alturaCupom += (int)Math.Ceiling(Math.Min(largura - 24, 170f) + fonte.GetHeight(100f) + 18f);
            if (qrCardapio != null) alturaCupom += (int)Math.Ceiling(Math.Min(largura - 24, 170f) + fonte.GetHeight(100f) + 18f);
            if (qr != null) alturaCupom += (int)Math.Ceiling(Math.Min(largura - 24, 170f) + fonte.GetHeight(100f) + 18f);
            using (var b = new Bitmap(largura * 2, alturaCupom * 2))
            {
                b.SetResolution(100f, 100f);
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.White); g.ScaleTransform(2f, 2f);
                    bool[] clienteSaiu = new bool[] { qrCliente == null };
                    int i = 0; bool logoSaiu = false, qrSaiu = qr == null, cardapioSaiu = qrCardapio == null;
                    Desenhar(g, new RectangleF(12, 12, largura - 24, alturaCupom - 24), quebradas, fonte, traco, peso, logo, qr, qrCardapio, ref i, ref logoSaiu, ref qrSaiu, ref cardapioSaiu, qrCliente, clienteSaiu);
                    // The height is estimated for a single page, so anything left over means the
                    // estimate was too small, and the preview throws instead of saving a cut-off
                    // image.
                    if (i != quebradas.Count || !qrSaiu || !cardapioSaiu || !clienteSaiu[0]) throw new InvalidDataException("Prévia incompleta.");
                }
                b.Save(arquivo, ImageFormat.Png);
            }
        }
    }
}
