/*
 * A modal dialog that edits a Settings object in place. The constructor lays the controls out top
 * to bottom with one running y position, then LoadValues copies the current settings into them.
 * Nothing is written back until Save, so Cancel or closing leaves the object unchanged. The owner
 * supplies TestPrint and TestBell before showing the form, and reads a DialogResult of OK to know
 * the settings changed. The guard flag keeps the auto-accept confirmation from appearing while
 * code, rather than the user, sets the values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObraNor
{
    internal class SettingsForm : Form
    {
        /// <summary>
        /// Shared with the caller: Save overwrites its fields directly, so the caller sees the new
        /// values once the dialog returns OK.
        /// </summary>
        private readonly Settings st;
        private readonly ComboBox cmbPrinter = new ComboBox();
        private readonly ComboBox cmbPaper = new ComboBox();
        private readonly Label lblPrintRes = Brand.Lbl();
        private readonly CheckBox chkAutoPrint = new CheckBox();
        private readonly CheckBox chkAutoAccept = new CheckBox();
        private readonly NumericUpDown numMin = new NumericUpDown();
        private readonly CheckBox chkSound = new CheckBox();
        private readonly CheckBox chkVol = new CheckBox();
        private readonly CheckBox chkAuto = new CheckBox();
        private readonly CheckBox chkAwake = new CheckBox();
        private readonly Button btnOk;
        private readonly Button btnCancel;
        private readonly Button btnTestBon;
        private readonly Button btnRefresh;
        private readonly Button btnBell;
        /// <summary>
        /// True while code, not the user, changes the auto-accept box, so OnAutoAcceptChanged
        /// returns without asking.
        /// </summary>
        private bool guard;

        /// <summary>
        /// Called with the chosen printer name and 58 or 80; a null result counts as success, and
        /// any other string is shown as the failure reason.
        /// </summary>
        public Func<string, int, string> TestPrint;  // printer, mm -> null of fout
        /// <summary>
        /// Optional; when it is unset, the bell test button does nothing.
        /// </summary>
        public Action TestBell;

        public SettingsForm(Settings st)
        {
            this.st = st;
            // Automatic scaling is off; every position and size is passed through Brand.S instead.
            AutoScaleMode = AutoScaleMode.None;
            Text = "Jalsator - instellingen";
            Name = "JalsatorInstellingen";
            Font = Brand.F(10, false);
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Brand.S(640), Brand.S(640));
            try
            {
                // If the icon cannot be loaded, the empty catch keeps the default form icon.
                // Icon.FromHandle does not own the handle: the form gets a copy, then the handle goes.
                using (Bitmap ico = Brand.Res("icon64.png"))
                {
                    IntPtr h = ico.GetHicon();
                    using (Icon tmp = Icon.FromHandle(h)) Icon = (Icon)tmp.Clone();
                    Brand.DestroyIcon(h);
                }
            }
            catch { }
            // x is the left margin and w the content width; y moves down after each row, and Head
            // advances it through its ref parameter.
            int x = Brand.S(20), w = Brand.S(600); int y = Brand.S(14);

            Head("Bonprinter (USB, Windows-printer)", x, ref y, w);
            AddLabel("Printer", x, y + 4, Brand.S(80));
            cmbPrinter.Name = "cmbPrinter";
            cmbPrinter.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPrinter.SetBounds(x + Brand.S(90), y, Brand.S(380), Brand.S(28));
            btnRefresh = new Button { Text = "Vernieuwen", Name = "btnVernieuwen" };
            btnRefresh.SetBounds(x + Brand.S(480), y - 1, Brand.S(120), Brand.S(30));
            // Rebuilds the list while keeping the current choice; Selected strips the not-found
            // marker first, so a missing printer is found and marked again rather than listed
            // twice.
            btnRefresh.Click += (s, e) => FillPrinters(Selected());
            Controls.Add(cmbPrinter); Controls.Add(btnRefresh);
            y += Brand.S(40);

            AddLabel("Papier", x, y + 4, Brand.S(80));
            cmbPaper.Name = "cmbPapier";
            cmbPaper.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPaper.Items.Add("80 mm"); cmbPaper.Items.Add("58 mm");
            cmbPaper.SetBounds(x + Brand.S(90), y, Brand.S(120), Brand.S(28));
            Controls.Add(cmbPaper);
            btnTestBon = Brand.Btn("Testbon afdrukken", false);
            btnTestBon.Name = "btnTestbon";
            btnTestBon.Font = Brand.F(10, true);
            btnTestBon.SetBounds(x + Brand.S(230), y - Brand.S(3), Brand.S(220), Brand.S(34));
            btnTestBon.Click += (s, e) => DoTestPrint();
            Controls.Add(btnTestBon);
            y += Brand.S(40);

            lblPrintRes.Name = "lblPrintUitslag";
            lblPrintRes.SetBounds(x, y, w, Brand.S(40)); lblPrintRes.ForeColor = Brand.Ink;
            Controls.Add(lblPrintRes);
            y += Brand.S(44);

            chkAutoPrint.Name = "chkAutoBon";
            chkAutoPrint.Text = "Bon automatisch afdrukken na acceptatie";
            chkAutoPrint.SetBounds(x, y, w, Brand.S(26));
            Controls.Add(chkAutoPrint);
            y += Brand.S(40);

            Head("Bestellingen", x, ref y, w);
            chkAutoAccept.Name = "chkAutoAccepteren";
            chkAutoAccept.Text = "Bestellingen automatisch accepteren (standaard UIT)";
            chkAutoAccept.Font = Brand.F(10, true); chkAutoAccept.ForeColor = Brand.Red;
            chkAutoAccept.SetBounds(x, y, w, Brand.S(26));
            Controls.Add(chkAutoAccept);
            // Raised for every change, including those made by LoadValues, which is why the
            // handler checks guard.
            chkAutoAccept.CheckedChanged += (s, e) => { OnAutoAcceptChanged(); };
            y += Brand.S(30);
            Label nota = Brand.Lbl();
            nota.Text = "Elke betaalde bestelling wordt dan meteen geaccepteerd, zonder dat iemand kijkt of jullie die kunnen maken.";
            nota.ForeColor = Brand.Red; nota.SetBounds(x + Brand.S(22), y, w - Brand.S(22), Brand.S(40));
            Controls.Add(nota);
            y += Brand.S(44);
            AddLabel("Klaar over (minuten), als de bestelling zelf geen tijd heeft", x + Brand.S(22), y + 3, Brand.S(430));
            numMin.Name = "numMinuten";
            numMin.Minimum = 5; numMin.Maximum = 240; numMin.Increment = 5;
            numMin.SetBounds(x + Brand.S(460), y, Brand.S(80), Brand.S(26));
            Controls.Add(numMin);
            y += Brand.S(44);

            Head("Geluid en Windows", x, ref y, w);
            chkSound.Name = "chkBel";
            chkSound.Text = "Bel laten klinken bij een nieuwe bestelling (herhaalt tot geaccepteerd)";
            chkSound.SetBounds(x, y, Brand.S(500), Brand.S(26));
            Controls.Add(chkSound);
            btnBell = new Button { Text = "Test de bel", Name = "btnTestBel" };
            btnBell.SetBounds(x + Brand.S(500), y - 1, Brand.S(100), Brand.S(28));
            btnBell.Click += (s, e) => { if (TestBell != null) TestBell(); };
            Controls.Add(btnBell);
            y += Brand.S(30);
            chkVol.Name = "chkVolume";
            chkVol.Text = "Windows-geluid aanzetten (en niet te zacht) bij een bestelling";
            chkVol.SetBounds(x, y, w, Brand.S(26));
            Controls.Add(chkVol);
            y += Brand.S(30);
            chkAuto.Name = "chkAutostart"; chkAuto.Text = "Automatisch starten met Windows";
            chkAuto.SetBounds(x, y, w, Brand.S(26));
            Controls.Add(chkAuto);
            y += Brand.S(30);
            chkAwake.Name = "chkSlaap"; chkAwake.Text = "Slaapstand voorkomen zolang de app draait";
            chkAwake.SetBounds(x, y, w, Brand.S(26));
            Controls.Add(chkAwake);
            y += Brand.S(44);

            btnOk = Brand.Btn("Opslaan", true);
            btnOk.Name = "btnOpslaan";
            btnOk.SetBounds(w + x - Brand.S(260), y, Brand.S(120), Brand.S(40));
            btnCancel = Brand.Btn("Annuleren", false);
            btnCancel.Name = "btnAnnuleren";
            btnCancel.SetBounds(w + x - Brand.S(130), y, Brand.S(130), Brand.S(40));
            Button video = Brand.Btn("Uitleg bekijken (video)", false);
            video.Name = "btnUitleg";
            video.SetBounds(x, y, Brand.S(230), Brand.S(40));
            video.Click += (s, e) => Cfg.OpenUitleg();
            Controls.Add(video);
            btnOk.Click += (s, e) => Save();
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnOk); Controls.Add(btnCancel);
            // Enter triggers Opslaan and Escape triggers Annuleren.
            AcceptButton = btnOk; CancelButton = btnCancel;
            // The height follows from the last row: the y the buttons landed on plus Brand.S(60)
            // below them.
            ClientSize = new Size(ClientSize.Width, y + Brand.S(60));
            // Runs last, after every control exists and the auto-accept handler is attached, so
            // guard must cover it.
            LoadValues(st);
        }

        /// <summary>
        /// Adds a bold section heading at y and moves y down by Brand.S(32), so the next row starts
        /// below it.
        /// </summary>
        private Label Head(string text, int x, ref int y, int w)
        {
            Label l = Brand.Lbl();
            l.Text = text;
            l.Font = Brand.F(12, true); l.ForeColor = Brand.Ink;
            l.SetBounds(x, y, w, Brand.S(26));
            Controls.Add(l); y += Brand.S(32);
            return l;
        }

        private void AddLabel(string text, int x, int y, int w)
        {
            Label l = Brand.Lbl(); l.Text = text;
            l.SetBounds(x, y, w, Brand.S(24)); Controls.Add(l);
        }

        /// <summary>
        /// Returns an empty string when nothing is selected, and removes the " (niet gevonden)"
        /// marker so the saved name is the plain printer name.
        /// </summary>
        private string Selected()
        {
            if (cmbPrinter.SelectedItem == null) return "";
            return cmbPrinter.SelectedItem.ToString().Replace(" (niet gevonden)", "");
        }

        /// <summary>
        /// Lists the printers from RawPrinter.List and selects keep. A name missing from the list
        /// is added with a marker: a missing "Bar" gives the entry "Bar (niet gevonden)", which is
        /// then selected. Names starting with RawPrinter.FilePrefix are added without the marker.
        /// An empty keep leaves nothing selected (index -1).
        /// </summary>
        private void FillPrinters(string keep)
        {
            cmbPrinter.Items.Clear();
            var names = RawPrinter.List();
            foreach (string n in names) cmbPrinter.Items.Add(n);
            if (!string.IsNullOrEmpty(keep) && !names.Contains(keep) && !keep.StartsWith(RawPrinter.FilePrefix))
                cmbPrinter.Items.Add(keep + " (niet gevonden)");
            if (!string.IsNullOrEmpty(keep) && keep.StartsWith(RawPrinter.FilePrefix)) cmbPrinter.Items.Add(keep);
            int idx = string.IsNullOrEmpty(keep) ? -1 : cmbPrinter.FindStringExact(keep);
            // Falls back to the marked entry when the plain name was not in the list.
            if (idx < 0 && !string.IsNullOrEmpty(keep)) idx = cmbPrinter.FindStringExact(keep + " (niet gevonden)");
            cmbPrinter.SelectedIndex = idx;
        }

        private void LoadValues(Settings s)
        {
            guard = true;
            FillPrinters(s.Printer);
            // Only 58 maps to the second entry; any other stored width shows as 80 mm.
            cmbPaper.SelectedIndex = s.PaperMm == 58 ? 1 : 0;
            chkAutoPrint.Checked = s.AutoPrint;
            chkAutoAccept.Checked = s.AutoAccept;
            // Clamped because NumericUpDown throws when Value lies outside Minimum and Maximum; a
            // stored 0 shows as 5 and a stored 300 as 240.
            numMin.Value = Math.Max(5, Math.Min(240, s.DefaultMinutes));
            chkSound.Checked = s.Sound; chkVol.Checked = s.RaiseVolume;
            chkAuto.Checked = s.AutoStart; chkAwake.Checked = s.KeepAwake;
            guard = false;
        }

        /// <summary>
        /// Tests with the printer and paper currently chosen in the dialog, not the saved settings,
        /// so a choice can be tried before saving.
        /// </summary>
        private void DoTestPrint()
        {
            string p = Selected();
            int mm = cmbPaper.SelectedIndex == 1 ? 58 : 80;
            string err = TestPrint != null ? TestPrint(p, mm) : "niet beschikbaar";
            lblPrintRes.ForeColor = err == null ? Brand.Green : Brand.Red;
            lblPrintRes.Text = err == null
                ? "Testbon is naar de printer gestuurd. Komt er niets uit? Controleer kabel, stroom en papier."
                : "Testbon mislukt: " + err;
        }

        /// <summary>
        /// Asks for confirmation only when the user switches auto-accept on; switching it off needs
        /// no question.
        /// </summary>
        private void OnAutoAcceptChanged()
        {
            if (guard) return;
            if (!chkAutoAccept.Checked) return;
            bool ok = Brand.Ask(
                "Weet je zeker dat je AUTOMATISCH ACCEPTEREN wilt aanzetten?\r\n\r\n" +
                "- Elke betaalde bestelling wordt meteen geaccepteerd, ook als niemand kijkt, de keuken dicht is of iets op is.\r\n" +
                "- De klant krijgt dan direct bericht dat de bestelling wordt gemaakt, met de tijd die je hieronder kiest.\r\n" +
                "- Weigeren en terugbetalen kan daarna alleen nog handmatig in het portaal.\r\n" +
                "- Het logboek van het portaal laat zien dat de app dit deed (apparaat: JalsatorWindows ... AUTO).\r\n\r\n" +
                "Alleen aanzetten als de zaak open is en iemand de bonnen oppakt.",
                "Automatisch accepteren aanzetten?", this);
            // On refusal the box is unchecked again with guard set, so this handler returns at
            // once for that change.
            if (!ok) { guard = true; chkAutoAccept.Checked = false; guard = false; }
        }

        /// <summary>
        /// Copies every control back into st and closes with OK; a printer marked as not found is
        /// stored under its plain name.
        /// </summary>
        private void Save()
        {
            // Read before the overwrite below, so a change from off to on can be told apart from
            // staying on.
            bool wasOn = st.AutoAccept;
            st.Printer = Selected();
            st.PaperMm = cmbPaper.SelectedIndex == 1 ? 58 : 80;
            st.AutoPrint = chkAutoPrint.Checked;
            // AutoAcceptSince is set only on that off-to-on change; staying on or turning off
            // keeps the earlier value.
            st.AutoAccept = chkAutoAccept.Checked;
            // vanaf het moment aanzetten; wat al openstond blijft staan
            if (st.AutoAccept && !wasOn) st.AutoAcceptSince = Bon.ToEpoch(DateTime.Now);
            // Always within 5 to 240 because of the limits set on numMin.
            st.DefaultMinutes = (int)numMin.Value;
            st.Sound = chkSound.Checked; st.RaiseVolume = chkVol.Checked;
            st.AutoStart = chkAuto.Checked; st.KeepAwake = chkAwake.Checked;
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Saves an image of the whole window, frame included, as a PNG at path; the bitmap is
        /// sized from Width and Height, which give the outer size.
        /// </summary>
        public void TestShot(string path)
        {
            using (Bitmap bmp = new Bitmap(Width, Height))
            {
                DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, Width, Height));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
