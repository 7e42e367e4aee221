/*
 * Turns a URL into a QR bitmap for the ticket renderer. Codificar checks the URL and builds the
 * symbol. Gerar paints the dark modules black on white, framed by a quiet border MargemModulos
 * modules wide. An empty URL makes Gerar return null, which the renderer reads as no QR to print.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Net.Codecrete.QrCodeGenerator;

/// <summary>Codifica e desenha uma URL validada como QR.</summary>
public static class QrEncoder
{
    public const int MargemModulos = 4;

    /// <summary>Valida a coleta e cria um QR de versão 1 a 40, nível M, máscara automática.</summary>
    public static QrCode Codificar(string url)
    {
        Uri uri;
        // Only absolute http or https URLs of at most 2048 characters, with no user info, pass
        // this check; any other input throws rather than producing a code.
        if (string.IsNullOrWhiteSpace(url) || url.Length > 2048
            || !Uri.TryCreate(url, UriKind.Absolute, out uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidDataException("URL de coleta inválida.");
        }
        byte[] dados = System.Text.Encoding.UTF8.GetBytes(url);
        // One character can take several UTF-8 bytes, so the encoded byte count is checked
        // separately from the character count.
        if (dados.Length > 2048) throw new InvalidDataException("URL de coleta muito grande.");
        // Builds one byte-mode segment with medium error correction, allowing versions 1 to 40,
        // automatic mask selection and no boosting of the correction level.
        return QrCode.EncodeBinary(dados, QrCode.Ecc.Medium, false);
    }

    /// <summary>Gera bitmap em 203dpi com silêncio de 4 módulos. 4px em 203dpi ≈ 0,5mm.</summary>
    public static Bitmap Gerar(string url, int pixelsPorModulo = 4)
    {
        if (string.IsNullOrEmpty(url)) return null;
        if (pixelsPorModulo < 1 || pixelsPorModulo > 16) throw new InvalidDataException("Escala QR inválida.");
        QrCode qr = Codificar(url);
        // This is the side in pixels, with the quiet zone on both edges: a 21-module symbol at 4
        // px per module gives (21 + 2·4) · 4 = 116.
        int total = (qr.Size + MargemModulos * 2) * pixelsPorModulo;
        var bmp = new Bitmap(total, total, PixelFormat.Format24bppRgb);
        bmp.SetResolution(203f, 203f);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            for (int y = 0; y < qr.Size; y++)
                for (int x = 0; x < qr.Size; x++)
                    if (qr.GetModule(x, y))
                        g.FillRectangle(Brushes.Black,
                            (x + MargemModulos) * pixelsPorModulo, (y + MargemModulos) * pixelsPorModulo,
                            pixelsPorModulo, pixelsPorModulo);
        }
        return bmp;
    }
}
