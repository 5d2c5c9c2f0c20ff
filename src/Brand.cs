/*
 * Holds the application's look in one place: brand colours, the Segoe UI font, button styles, DPI
 * scaling of pixel sizes and 32×32 notification icons drawn from an embedded logo. It also keeps
 * warning windows on top and asks yes/no questions. In test mode, Ask can be answered from an
 * environment variable without showing a dialog. The static DPI factor is worked out once, on the
 * first call to S.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ObraNor
{
    // huisstijl: kleuren, lettertype, knoppen en iconen
    static class Brand
    {
        /// <summary>
        /// Brand colours: Ink for text and hover, Green for primary buttons, Red and Orange for the
        /// error and alarm icon marks, Soft for the hover on secondary buttons.
        /// </summary>
        public static readonly Color Ink = ColorTranslator.FromHtml("#0E3B2E");
        public static readonly Color Green = ColorTranslator.FromHtml("#1F6F54");
        public static readonly Color Gold = ColorTranslator.FromHtml("#FFB627");
        public static readonly Color Red = ColorTranslator.FromHtml("#C62828");
        public static readonly Color Orange = ColorTranslator.FromHtml("#EA580C");
        public static readonly Color Soft = ColorTranslator.FromHtml("#F2F7F4");

        public enum IconKind { Normal, Alarm, Error }

        // afbeelding uit de resources (embedded in de exe)
        public static Bitmap Res(string name)
        {
            // A missing resource gives an empty 8×8 bitmap, not an exception. The picture is
            // copied into a new Bitmap because GDI+ images need their stream for their whole life,
            // and this stream is closed when the using block ends.
            using (System.IO.Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return new Bitmap(8, 8);
                using (Image im = Image.FromStream(s)) return new Bitmap(im);
            }
        }

        // vaste pixelmaten schalen mee met de Windows-DPI (96 dpi = 1). Vaste pixels op een hogere-DPI
        // scherm worden anders veel kleiner; dit schaalt mee met het Windows-beeldschermformaat.
        static float scale = 0;
        /// <summary>
        /// The factor is read once from the screen's horizontal DPI and never drops below 1.
        /// Example: 144 dpi gives 1.5, so S(20) = 30. If the DPI cannot be read, the factor is 1.
        /// </summary>
        public static int S(int v)
        {
            if (scale == 0)
            {
                try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f; }
                catch { scale = 1; }
                if (scale < 1) scale = 1;
            }
            return (int)Math.Round(v * scale);
        }
        public static Label Lbl() { return new Label { AutoSize = false }; }
        public static Font F(float size, bool bold) { return new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point); }

        /// <summary>
        /// Primary: green with white text and no border. Otherwise: white with a 2-pixel Ink
        /// border. Both keep flat style so the hover colours set here are used.
        /// </summary>
        public static Button Btn(string text, bool primary)
        {
            Button b = new Button();
            b.Text = text;
            b.Font = F(11, true);
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            if (primary)
            {
                b.BackColor = Green; b.ForeColor = Color.White; b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Ink;
            }
            else
            {
                b.BackColor = Color.White; b.ForeColor = Ink;
                b.FlatAppearance.BorderColor = Ink; b.FlatAppearance.BorderSize = 2;
                b.FlatAppearance.MouseOverBackColor = Soft;
            }
            return b;
        }

        // meldingsicoon: het logo, met een klok-badge, of een rode !
        public static Icon MakeIcon(IconKind kind)
        {
            using (Bitmap bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.Clear(Color.Transparent);
                if (kind == IconKind.Error)
                {
                    using (Brush r = new SolidBrush(Red)) g.FillEllipse(r, 1, 1, 30, 30);
                    using (Font f = new Font("Segoe UI", 19, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (Brush w = new SolidBrush(Color.White))
                    {
                        StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        g.DrawString("!", f, w, new RectangleF(0, 1, 32, 32), sf);
                    }
                }
                else
                {
                    // The logo is scaled to 32×32. An alarm icon adds an orange dot with a white
                    // ring at the bottom right, so it still shows on a dark logo.
                    using (Bitmap logo = Res("icon64.png")) g.DrawImage(logo, new Rectangle(0, 0, 32, 32));
                    if (kind == IconKind.Alarm)
                    {
                        using (Brush w = new SolidBrush(Color.White)) g.FillEllipse(w, 14, 14, 18, 18);
                        using (Brush o = new SolidBrush(Orange)) g.FillEllipse(o, 16, 16, 14, 14);
                    }
                }
                // Icon.FromHandle heeft het handvat nodig tot het klaar is met kopiëren, daarna verwijderen
                IntPtr h = bmp.GetHicon();
                Icon tmp = Icon.FromHandle(h);
                // The clone owns its own copy, so the returned icon stays valid after the
                // temporary icon and the GDI handle are destroyed.
                Icon copy = (Icon)tmp.Clone();
                tmp.Dispose();
                DestroyIcon(h);
                return copy;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")] internal static extern bool DestroyIcon(IntPtr h);

        // waarschuwingen op de voorgrond
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        public static void KeepOnTop(Form f)
        {
            // SetWindowPos with HWND_TOPMOST keeps the window above other topmost windows without
            // moving, resizing or activating it (0x0040 shows it). Errors are ignored, because
            // staying on top is only a convenience.
            try { f.TopMost = true; SetWindowPos(f.Handle, new IntPtr(-1) /*HWND_TOPMOST*/, 0, 0, 0, 0, 0x0002 | 0x0001 | 0x0010 /*NOMOVE|NOSIZE|NOACTIVATE*/ | 0x0040); }
            catch { }
        }

        // toepassingsbrede ja/nee-vraag. Met 'parent' staat de vraag boven dat venster; zonder ouder boven een
        // onzichtbaar formulier midden op het scherm. In testmodus komt het antwoord uit
        // JALSATOR_TEST_ANTWOORD ("ja" = ja, anders nee); zonder die variabele wordt het echt gevraagd.
        public static bool Ask(string text, string title, IWin32Window parent)
        {
            if (Cfg.TestMode)
            {
                string auto = Environment.GetEnvironmentVariable("JALSATOR_TEST_ANTWOORD");
                if (auto != null)
                {
                    bool ja = auto == "ja";
                    Log.W("[test] vraag '" + title + "' automatisch beantwoord met " + (ja ? "ja" : "nee"));
                    return ja;
                }
            }
            // No is the default button, so a stray Enter never says yes.
            if (parent != null)
                return MessageBox.Show(parent, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            using (Form owner = new Form())
            {
                // The helper owner is an invisible 1×1 topmost form in the centre of the screen,
                // so the question shows on top even without an app window. The using block
                // disposes it once the answer is back.
                owner.TopMost = true;
                owner.ShowInTaskbar = false;
                owner.StartPosition = FormStartPosition.CenterScreen;
                owner.FormBorderStyle = FormBorderStyle.None;
                owner.Size = new Size(1, 1);
                owner.Opacity = 0;
                owner.Show();
                return MessageBox.Show(owner, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
        }
    }
}
