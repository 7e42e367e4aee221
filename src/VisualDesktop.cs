/*
 * The store panel's shared look: window colours, the icon, the menus' dark style, the header's
 * icon buttons and a picture of a menu for the preview. The symbols' art is not part of the
 * program, so Simbolo draws one blank placeholder mark in the colour it is given.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

internal static class VisualDesktop
{
    internal static readonly Color Fundo = Color.FromArgb(241, 245, 251);
    internal static readonly Color Texto = Color.FromArgb(31, 41, 58);
    private static readonly Color Escuro = Color.FromArgb(57, 72, 98), Realce = Color.FromArgb(79, 98, 132), Claro = Color.FromArgb(240, 244, 250);

    internal static Icon Icone() => SystemIcons.Application;

    /// <summary>A placeholder mark, the same round shape for every name, in the given colour.</summary>
    internal static Image Simbolo(string nome, Color cor)
    {
        Bitmap imagem = new(20, 20);
        using Graphics g = Graphics.FromImage(imagem);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using Brush pincel = new SolidBrush(cor);
        g.FillEllipse(pincel, 4, 4, 12, 12);
        return imagem;
    }

    /// <summary>Dark like the sidebar, with light text.</summary>
    internal static void Menu(ToolStrip menu)
    {
        menu.Renderer = new ToolStripProfessionalRenderer(new Cores());
        menu.BackColor = Escuro;
        menu.ForeColor = Claro;
        foreach (ToolStripItem item in menu.Items) item.ForeColor = Claro;
    }

    internal static Button Botao(string icone, string texto, Action acao, ToolTip dica)
    {
        Button botao = new() { Width = 40, Height = 40, FlatStyle = FlatStyle.Flat, Image = Simbolo(icone, Texto), BackColor = Fundo, Cursor = Cursors.Hand, AccessibleName = texto };
        botao.FlatAppearance.BorderSize = 0;
        botao.Click += (_, _) => acao();
        dica.SetToolTip(botao, texto);
        return botao;
    }

    internal static void Principal(Button botao)
    {
        botao.FlatStyle = FlatStyle.Flat;
        botao.FlatAppearance.BorderSize = 0;
        botao.BackColor = Color.FromArgb(37, 99, 235);
        botao.ForeColor = Color.White;
        botao.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        botao.Cursor = Cursors.Hand;
    }

    internal static void Aviso(string titulo, string texto) => MessageBox.Show(texto, titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>Draws the menu's items, with their symbols and separators, into a PNG.</summary>
    internal static void PreviaMenu(ContextMenuStrip menu, string caminho)
    {
        const int largura = 280, linha = 32, separador = 9;
        int altura = 8;
        foreach (ToolStripItem item in menu.Items) altura += item is ToolStripSeparator ? separador : linha;
        using Bitmap imagem = new(largura, altura + 8);
        using (Graphics g = Graphics.FromImage(imagem))
        {
            g.Clear(Escuro);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            int y = 8;
            foreach (ToolStripItem item in menu.Items)
            {
                if (item is ToolStripSeparator) { using Pen traco = new(Realce); g.DrawLine(traco, 12, y + separador / 2, largura - 12, y + separador / 2); y += separador; continue; }
                if (item.Image != null) g.DrawImage(item.Image, 12, y + (linha - item.Image.Height) / 2);
                using Brush pincel = new SolidBrush(Claro);
                g.DrawString(item.Text, item.Font, pincel, 42, y + (linha - item.Font.Height) / 2);
                y += linha;
            }
        }
        imagem.Save(caminho, ImageFormat.Png);
    }

    private sealed class Cores : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Escuro;
        public override Color ImageMarginGradientBegin => Escuro;
        public override Color ImageMarginGradientMiddle => Escuro;
        public override Color ImageMarginGradientEnd => Escuro;
        public override Color MenuBorder => Realce;
        public override Color MenuItemBorder => Realce;
        public override Color MenuItemSelected => Realce;
        public override Color SeparatorDark => Realce;
    }
}
