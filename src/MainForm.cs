/*
 * Runs the setup wizard window. Five pages (welcome, terms, progress, done, error) share one area
 * between a fixed header and a footer button bar, and ShowPage swaps the visible page and uses
 * Place to lay out that page's footer buttons. Accepting the terms enables Install, which starts a
 * background thread running the engine. The engine's stage, percent and final-result callbacks are
 * marshalled to the UI thread through Ui, and the result selects the done, terms or error page.
 * While installing, both Cancel and the window's close button are blocked so the install is not
 * left half done.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PrecastQuote.Setup
{
    /// <summary>
    /// Fixed 640x440 dialog laid out with absolute coordinates: header from 0 to 84, page area from
    /// 84 to 372, footer from 372 to 440.
    /// </summary>
    internal sealed class MainForm : Form
    {
        // Nötr kimlik renkleri.
        private static readonly Color Brand = Color.FromArgb(31, 78, 121);
        private static readonly Color Muted = Color.FromArgb(85, 95, 107);

        /// <summary>
        /// Receives the same Logger whose file path the error page reports and the Open Log button
        /// opens.
        /// </summary>
        private readonly InstallEngine engine;
        private readonly Logger log = new Logger();

        // Sayfa kapsayıcıları
        private readonly Panel pageWelcome = NewPage("pageWelcome");
        private readonly Panel pageTerms = NewPage("pageTerms");
        private readonly Panel pageProgress = NewPage("pageProgress");
        private readonly Panel pageDone = NewPage("pageDone");
        private readonly Panel pageError = NewPage("pageError");
        /// <summary>
        /// Page currently shown. It is null only before the first ShowPage call, which is why
        /// ShowPage checks it before hiding.
        /// </summary>
        private Panel current;

        // Düğmeler (alt çubukta durur; her sayfa kendi düğmelerini Place ile dizer).
        private readonly Button btnNext = NewButton("btnNext", "İleri >");
        private readonly Button btnBack = NewButton("btnBack", "< Geri");
        private readonly Button btnInstall = NewButton("btnInstall", "Kur");
        private readonly Button btnCancel = NewButton("btnCancel", "İptal");
        private readonly Button btnOpen = NewButton("btnOpen", "PrecastQuote’u Aç");
        private readonly Button btnClose = NewButton("btnClose", "Kapat");
        private readonly Button btnRetry = NewButton("btnRetry", "Tekrar Dene");
        private readonly Button btnCopy = NewButton("btnCopy", "Ayrıntıları Kopyala");
        private readonly Button btnLog = NewButton("btnLog", "Günlüğü Aç");

        // Koşullar
        private readonly CheckBox chkAccept = new CheckBox();
        private readonly TextBox txtTerms = new TextBox();

        // Kurulum
        private readonly Label lblStage = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Label lblProgressNote = new Label();
        /// <summary>
        /// Set and cleared on the UI thread only, and checked by StartInstall so a second click
        /// cannot start another worker.
        /// </summary>
        private bool installing;
        /// <summary>
        /// Reset when an install starts and set when its result arrives. OnFormClosing blocks
        /// closing only while installing is set and this is not.
        /// </summary>
        private volatile bool installDone;
        /// <summary>
        /// Set by BuildWelcome when the account check returns a message. While set, ShowPage keeps
        /// Next disabled on the welcome page.
        /// </summary>
        private bool guardBlocked;

        // Bitiş / Hata
        private readonly Label lblErrorSummary = new Label();
        private readonly TextBox txtErrorDetail = new TextBox();
        private readonly Label lblDoneText = new Label();
        private readonly Label lblLeftover = new Label();

        public MainForm()
        {
            engine = new InstallEngine(log);

            // Wider than the 138-pixel default to fit its longer caption. Place reads each
            // button's Width, so the footer layout adjusts to it.
            btnOpen.Width = 170;

            // Yazı ölçeği (%125/%150) yerleşimi kaydırmasın.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            // The title gets a prototype tag when the terms are not approved, and a single-account
            // tag when UatOnlyUser is non-empty. Either tag, both or none may appear.
            Text = "PrecastQuote Kurulumu" + (BuildInfo.TermsApproved ? "" : " [PROTOTİP]") +
                (String.IsNullOrEmpty(BuildInfo.UatOnlyUser) ? "" : " [yalnız " + BuildInfo.UatOnlyUser + "]");
            Name = "PrecastQuoteInstaller";
            ClientSize = new Size(640, 440);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5F);
            BackColor = Color.White;

            // A missing resource gives a null stream and leaves the default icon. Any failure
            // while decoding the icon is ignored the same way.
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                {
                    if (s != null)
                    {
                        Icon = new Icon(s);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Each Build method adds its own panel to the form. ShowPage must run after
            // BuildFooter because it searches Controls for the footer panel to place its buttons.
            BuildHeader();
            BuildWelcome();
            BuildTerms();
            BuildProgress();
            BuildDone();
            BuildError();
            BuildFooter();

            ShowPage(pageWelcome);

            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// Every page uses the same bounds. It starts at y=84 under the header and is 288 high, so
        /// it ends at 372, where the footer begins. Pages start hidden until ShowPage shows one.
        /// </summary>
        private static Panel NewPage(string name)
        {
            return new Panel
            {
                Name = name,
                Location = new Point(0, 84),
                Size = new Size(640, 288),
                Visible = false,
                BackColor = Color.White,
            };
        }

        /// <summary>
        /// All buttons share one size, and Place lays them out from their actual Width.
        /// </summary>
        private static Button NewButton(string name, string text)
        {
            return new Button
            {
                Name = name,
                Text = text,
                Size = new Size(138, 32),
                FlatStyle = FlatStyle.System,
            };
        }

        /// <summary>
        /// AutoSize is off, so the text wraps inside the fixed box given by the caller rather than
        /// resizing the label.
        /// </summary>
        private static Label NewLabel(string text, int x, int y, int width, int height, float size, FontStyle style, Color color)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, height),
                Font = new Font("Segoe UI", size, style),
                ForeColor = color,
                AutoSize = false,
            };
        }

        private void BuildHeader()
        {
            Panel header = new Panel { Name = "header", Location = new Point(0, 0), Size = new Size(640, 84), BackColor = Color.FromArgb(243, 246, 250) };

            PictureBox logo = new PictureBox { Name = "logo", Location = new Point(22, 12), Size = new Size(60, 60), SizeMode = PictureBoxSizeMode.Zoom };
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
                {
                    if (s != null)
                    {
                        using (Bitmap src = new Bitmap(s))
                        {
                            // The source is redrawn onto a 128x128 bitmap with high-quality
                            // settings, and Zoom mode then fits that bitmap into the 60x60 box.
                            // The source bitmap is disposed; the canvas is kept because the
                            // PictureBox still displays it.
                            Bitmap canvas = new Bitmap(128, 128);
                            using (Graphics g = Graphics.FromImage(canvas))
                            {
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.SmoothingMode = SmoothingMode.HighQuality;
                                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                g.DrawImage(src, 0, 0, 128, 128);
                            }
                            logo.Image = canvas;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Görsel yoksa başlık şeridi yine de anlaşılır kalır.
            }

            header.Controls.Add(logo);

            Label title = NewLabel("PrecastQuote", 96, 14, 300, 32, 18F, FontStyle.Bold, Brand);
            title.Name = "lblProduct";
            header.Controls.Add(title);

            Label sub = NewLabel("Sürüm " + BuildInfo.Version + "  ·  " + BuildInfo.Publisher, 96, 48, 480, 24, 9F, FontStyle.Regular, Muted);
            sub.Name = "lblVersionPublisher";
            header.Controls.Add(sub);

            Controls.Add(header);
        }

        private void BuildWelcome()
        {
            Label title = NewLabel("PrecastQuote kurulumuna hoş geldiniz", 28, 14, 540, 30, 14F, FontStyle.Bold, Color.Black);
            title.Name = "lblWelcomeTitle";
            pageWelcome.Controls.Add(title);

            // Read once here only for display. The welcome text does not change later.
            string root = InstallEngine.InstallRoot();

            StringBuilder body = new StringBuilder();
            body.AppendLine("Yayıncı: " + BuildInfo.Publisher);
            body.AppendLine("Sürüm: " + BuildInfo.Version);
            body.AppendLine();
            body.AppendLine("PrecastQuote yalnızca bu kullanıcı hesabına kurulur; yönetici izni gerekmez.");
            body.AppendLine("Kurulum konumu: " + root);
            // The paragraph about replacing an existing install is added only when the engine
            // reports an existing install.
            if (InstallEngine.IsAlreadyInstalled())
            {
                body.AppendLine();
                body.AppendLine(
                    "Bu bilgisayarda PrecastQuote zaten kurulu. Kurulum, kurulu sürümün yerine " +
                    "geçer; projeleriniz, teklifleriniz ve lisansınız ayrı bir klasörde " +
                    "(%APPDATA%\\PrecastQuote) saklanır ve kurulumdan etkilenmez.");
            }

            Label text = NewLabel(body.ToString(), 28, 54, 584, 142, 10F, FontStyle.Regular, Color.Black);
            text.Name = "lblWelcomeBody";
            pageWelcome.Controls.Add(text);

            // A null result means the account may install. Any message is shown in red under the
            // body text and sets guardBlocked, so the wizard cannot go past this page.
            string guard = InstallEngine.CheckAllowedAccount();
            if (guard != null)
            {
                Label g = NewLabel(guard, 28, 204, 584, 76, 10F, FontStyle.Bold, Color.FromArgb(176, 42, 31));
                g.Name = "lblGuard";
                pageWelcome.Controls.Add(g);
                g.BringToFront();
                guardBlocked = true;
            }

            Controls.Add(pageWelcome);
        }

        private void BuildTerms()
        {
            Label title = NewLabel("Kurulum koşulları", 28, 8, 300, 26, 12F, FontStyle.Bold, Color.Black);
            title.Name = "lblTermsTitle";
            pageTerms.Controls.Add(title);

            Label version = NewLabel("Koşullar sürümü: " + BuildInfo.TermsVersion, 372, 12, 240, 20, 9F, FontStyle.Regular, Muted);
            version.Name = "lblTermsVersion";
            version.TextAlign = ContentAlignment.MiddleRight;
            pageTerms.Controls.Add(version);

            txtTerms.Name = "txtTerms";
            txtTerms.Multiline = true;
            txtTerms.ReadOnly = true;
            txtTerms.ScrollBars = ScrollBars.Vertical;
            txtTerms.BackColor = Color.White;
            txtTerms.Location = new Point(28, 40);
            // The box is 192 high when the terms are approved. Otherwise it is 146 high, ending at
            // 40+146=186, so the prototype banner fits at y=192 without overlap.
            txtTerms.Size = new Size(584, BuildInfo.TermsApproved ? 192 : 146);
            txtTerms.Text = LoadTerms();
            pageTerms.Controls.Add(txtTerms);

            if (!BuildInfo.TermsApproved)
            {
                Label note = NewLabel(
                    "PROTOTİP: Bu metin onaylı kurulum koşulları DEĞİLDİR. Sürümde yalnız " +
                    "Web/Account ekibinin onayladığı metin kullanılır.",
                    28, 192, 584, 44, 9F, FontStyle.Bold, Color.FromArgb(176, 42, 31));
                note.Name = "lblPrototypeBanner";
                pageTerms.Controls.Add(note);
            }

            chkAccept.Name = "chkAccept";
            chkAccept.Text = "Okudum, kabul ediyorum";
            chkAccept.Checked = false;
            chkAccept.AutoSize = true;
            chkAccept.Location = new Point(28, 248);
            // Keeps Install in step with the box while the terms page is open. ShowPage also
            // resets Install from Checked whenever the page is shown again.
            chkAccept.CheckedChanged += delegate { btnInstall.Enabled = chkAccept.Checked; };
            pageTerms.Controls.Add(chkAccept);

            Controls.Add(pageTerms);
        }

        /// <summary>
        /// Returns a short message instead of throwing when the resource is missing or unreadable.
        /// Line endings are first collapsed to LF and then expanded to CRLF, so the multiline
        /// TextBox breaks lines for either style. For example, "a\nb\r\nc" becomes "a\r\nb\r\nc".
        /// </summary>
        private static string LoadTerms()
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("terms.txt"))
                {
                    if (s == null)
                    {
                        return "Koşullar metni bulunamadı.";
                    }
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    {
                        return r.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
                    }
                }
            }
            catch (Exception)
            {
                return "Koşullar metni okunamadı.";
            }
        }

        private void BuildProgress()
        {
            Label title = NewLabel("PrecastQuote kuruluyor", 28, 14, 540, 30, 14F, FontStyle.Bold, Color.Black);
            title.Name = "lblProgressTitle";
            pageProgress.Controls.Add(title);

            lblStage.Name = "lblStage";
            lblStage.Location = new Point(28, 70);
            lblStage.Size = new Size(584, 24);
            lblStage.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            lblStage.Text = "Ön kontroller yapılıyor";
            pageProgress.Controls.Add(lblStage);

            progress.Name = "progress";
            progress.Location = new Point(28, 104);
            progress.Size = new Size(584, 22);
            progress.Style = ProgressBarStyle.Marquee;   // Çıkarım aşamasında gerçek yüzdeye döner.
            progress.MarqueeAnimationSpeed = 30;
            pageProgress.Controls.Add(progress);

            lblProgressNote.Name = "lblProgressNote";
            lblProgressNote.Location = new Point(28, 140);
            lblProgressNote.Size = new Size(584, 100);
            lblProgressNote.ForeColor = Muted;
            lblProgressNote.Text = "";
            pageProgress.Controls.Add(lblProgressNote);

            Controls.Add(pageProgress);
        }

        private void BuildDone()
        {
            Label title = NewLabel("PrecastQuote kuruldu", 28, 14, 540, 30, 14F, FontStyle.Bold, Color.FromArgb(30, 123, 58));
            title.Name = "lblDoneTitle";
            pageDone.Controls.Add(title);

            lblDoneText.Name = "lblDoneText";
            lblDoneText.Location = new Point(28, 58);
            lblDoneText.Size = new Size(584, 110);
            lblDoneText.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            lblDoneText.Text = "PrecastQuote " + BuildInfo.Version + " bu kullanıcı hesabına kuruldu." +
                "\r\n\r\nUygulamayı şimdi açabilirsiniz. İlk açılışta etkinleştirme ekranı gelir: \"" +
                BuildInfo.TrialLabel + "\" ile demoyu başlatabilir veya mevcut lisans dosyanızı seçebilirsiniz.";
            pageDone.Controls.Add(lblDoneText);

            lblLeftover.Name = "lblLeftover";
            lblLeftover.Location = new Point(28, 176);
            lblLeftover.Size = new Size(584, 96);
            lblLeftover.ForeColor = Color.FromArgb(138, 90, 0);
            lblLeftover.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            // Stays hidden until OnFinished receives non-empty notes with a successful result.
            lblLeftover.Visible = false;
            pageDone.Controls.Add(lblLeftover);

            Controls.Add(pageDone);
        }

        private void BuildError()
        {
            Label title = NewLabel("Kurulum tamamlanamadı", 28, 8, 540, 30, 14F, FontStyle.Bold, Color.FromArgb(176, 42, 31));
            title.Name = "lblErrorTitle";
            pageError.Controls.Add(title);

            lblErrorSummary.Name = "lblErrorSummary";
            lblErrorSummary.Location = new Point(28, 44);
            lblErrorSummary.Size = new Size(584, 72);
            lblErrorSummary.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            pageError.Controls.Add(lblErrorSummary);

            txtErrorDetail.Name = "txtErrorDetail";
            txtErrorDetail.Multiline = true;
            txtErrorDetail.ReadOnly = true;
            txtErrorDetail.ScrollBars = ScrollBars.Vertical;
            txtErrorDetail.BackColor = Color.FromArgb(247, 247, 247);
            txtErrorDetail.Font = new Font("Consolas", 8.5F, FontStyle.Regular);
            txtErrorDetail.Location = new Point(28, 120);
            txtErrorDetail.Size = new Size(584, 120);
            pageError.Controls.Add(txtErrorDetail);

            Label support = NewLabel("Destek: " + BuildInfo.SupportEmail + " — yukarıdaki ayrıntıları ve günlük dosyasını ekleyin.", 28, 248, 584, 24, 9F, FontStyle.Regular, Muted);
            support.Name = "lblSupport";
            pageError.Controls.Add(support);

            Controls.Add(pageError);
        }

        private void BuildFooter()
        {
            Panel footer = new Panel { Name = "footer", Location = new Point(0, 372), Size = new Size(640, 68), BackColor = Color.FromArgb(243, 246, 250) };
            Controls.Add(footer);

            // Her sayfa "Place" ile yönetilir; çubukta hepsi bir kenarda yığılı durur.
            Button[] all = new Button[] { btnBack, btnNext, btnInstall, btnCancel, btnOpen, btnClose, btnRetry, btnCopy, btnLog };
            // Every button starts hidden at y=18 with x=0. Only ShowPage, through Place, decides
            // which ones appear and where.
            foreach (Button b in all)
            {
                b.Location = new Point(0, 18);
                b.Visible = false;
                footer.Controls.Add(b);
            }

            // Install and Retry share StartInstall, so both pass the same guard on the running
            // flag and the accept box.
            btnNext.Click += delegate { ShowPage(pageTerms); };
            btnBack.Click += delegate { ShowPage(pageWelcome); };
            btnInstall.Click += delegate { StartInstall(); };
            btnRetry.Click += delegate { StartInstall(); };
            btnCancel.Click += delegate { Close(); };
            btnClose.Click += delegate { Close(); };
            btnOpen.Click += delegate { OpenApp(); };
            btnCopy.Click += delegate { CopyDetails(); };
            btnLog.Click += delegate { OpenLog(); };
        }

        /// <summary>
        /// Hides the previous page, hides every footer button, and then shows and enables only the
        /// buttons that belong to the new page. Because of this, buttons from one page never carry
        /// over to the next.
        /// </summary>
        private void ShowPage(Panel page)
        {
            if (current != null)
            {
                current.Visible = false;
            }
            current = page;
            page.Visible = true;

            // The footer is a local variable in BuildFooter rather than a field, so it is found
            // here by its Name.
            foreach (Control c in Controls)
            {
                Panel p = c as Panel;
                if (p != null && p.Name == "footer")
                {
                    foreach (Control b in p.Controls)
                    {
                        b.Visible = false;
                    }
                }
            }

            // The progress page disables Cancel, so every other page enables it again.
            btnCancel.Enabled = true;
            if (page == pageWelcome)
            {
                Place(btnNext, btnCancel);
                btnNext.Enabled = !guardBlocked;
            }
            else if (page == pageTerms)
            {
                Place(btnBack, btnInstall, btnCancel);
                btnInstall.Enabled = chkAccept.Checked;
                // Clears any selection in the read-only terms box and moves focus to the accept
                // box.
                txtTerms.Select(0, 0);
                ActiveControl = chkAccept;
            }
            else if (page == pageProgress)
            {
                Place(btnCancel);
                btnCancel.Enabled = false;
            }
            else if (page == pageDone)
            {
                Place(btnOpen, btnClose);
            }
            else if (page == pageError)
            {
                Place(btnCopy, btnLog, btnRetry, btnClose);
            }
        }

        /// <summary>
        /// Lays buttons out right to left from x=620, leaving an 8-pixel gap between them, so the
        /// last argument sits furthest right. For example, Place(btnNext, btnCancel) puts Cancel at
        /// 620-138=482 and Next at 474-138=336. With Place(btnOpen, btnClose), Close is at 482 and
        /// the 170-wide Open is at 474-170=304.
        /// </summary>
        private void Place(params Button[] buttons)
        {
            // Çubuk 640 piksel: düğmeleri sağ kenarda 8 piksel boşluklu diz.
            int x = 620;
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                x -= buttons[i].Width;
                buttons[i].Location = new Point(x, 18);
                buttons[i].Visible = true;
                x -= 8;
            }
        }

        private void StartInstall()
        {
            // Retry from the error page passes this check because the accept box keeps its state
            // after the terms page is left.
            if (installing || !chkAccept.Checked)
            {
                return;
            }
            installing = true;
            installDone = false;

            ShowPage(pageProgress);
            lblStage.Text = "Ön kontroller yapılıyor";
            lblProgressNote.Text = "";
            progress.Style = ProgressBarStyle.Marquee;

            // The engine runs on its own thread so the window keeps painting and handling input.
            // IsBackground means the thread does not keep the process alive after the form closes.
            Thread worker = new Thread(delegate ()
            {
                // Both callbacks and the final result come from the worker thread, so each one is
                // wrapped in Ui before it touches any control.
                InstallResult result = engine.Run(
                    delegate (Stage stage, string text)
                    {
                        Ui(delegate { OnStage(stage, text); });
                    },
                    delegate (int percent)
                    {
                        Ui(delegate { OnExtractPercent(percent); });
                    });

                Ui(delegate { OnFinished(result); });
            });
            worker.IsBackground = true;
            worker.Start();
        }

        private void Ui(Action action)
        {
            // Pencere kapanmış veya tutamacı yoksa BeginInvoke hata fırlatıp kurulum iş
            // parçacığını öldürürdü; bu durumda çağrı sessizce atlanır.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                // BeginInvoke only queues the action and does not wait for it, so the worker
                // continues while the UI updates.
                BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Runs on the UI thread. Extract switches the bar to a determinate 0–100 scale and Install
        /// switches it back to marquee. Verify changes only the note, and any other stage updates
        /// only the stage label.
        /// </summary>
        private void OnStage(Stage stage, string text)
        {
            lblStage.Text = text;
            if (stage == Stage.Extract)
            {
                progress.Style = ProgressBarStyle.Continuous;
                progress.Minimum = 0;
                progress.Maximum = 100;
                progress.Value = 0;
                lblProgressNote.Text = "Kurulum dosyaları doğrulanarak geçici klasöre hazırlanıyor.";
            }
            else if (stage == Stage.Install)
            {
                progress.Style = ProgressBarStyle.Marquee;
                progress.MarqueeAnimationSpeed = 30;
                lblProgressNote.Text = "Bu aşamanın süresi önceden ölçülemez; birkaç dakika sürebilir. Lütfen bu pencereyi kapatmayın.";
            }
            else if (stage == Stage.Verify)
            {
                lblProgressNote.Text = "Kurulan dosyalar denetleniyor.";
            }
        }

        private void OnExtractPercent(int percent)
        {
            if (progress.Style == ProgressBarStyle.Continuous)
            {
                // Clamped to the bar's range, so 130 shows as 100 and -5 as 0. The bar is moved
                // only in Continuous style, so a percent that arrives after Install has switched
                // to marquee leaves the bar alone.
                progress.Value = Math.Max(0, Math.Min(100, percent));
            }
            lblStage.Text = "Kurulum dosyaları hazırlanıyor (%" + percent + ")";
        }

        private void OnFinished(InstallResult result)
        {
            // Both flags are updated before any page change, so closing the window is allowed
            // again whatever the outcome.
            installing = false;
            installDone = true;

            if (result.Success)
            {
                lblLeftover.Text = result.Notes ?? "";
                lblLeftover.Visible = !String.IsNullOrEmpty(result.Notes);
                ShowPage(pageDone);
                return;
            }

            if (result.Cancelled)
            {
                // Cancelling returns to the terms page with the accept box still checked, so
                // Install is ready to use again.
                ShowPage(pageTerms);
                return;
            }

            lblErrorSummary.Text = result.Summary;

            StringBuilder detail = new StringBuilder();
            detail.AppendLine("Aşama: " + result.Stage + "   Sürüm: " + BuildInfo.Version);
            if (!String.IsNullOrEmpty(result.Detail))
            {
                detail.AppendLine(result.Detail);
            }
            if (log.FilePath != null)
            {
                detail.AppendLine("Günlük: " + log.FilePath);
            }
            // Uses the same LF-to-CRLF normalization as LoadTerms, so every detail line shows on
            // its own row in the multiline box.
            txtErrorDetail.Text = detail.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");

            ShowPage(pageError);
            // This must follow ShowPage, because Place has just made Retry visible. Setting
            // Visible here overrides that, and Retry keeps the position Place gave it.
            btnRetry.Visible = result.CanRetry;
            // The path is set even if no line was ever written, so the file's existence is also
            // checked before Open Log is enabled.
            btnLog.Enabled = (log.FilePath != null && File.Exists(log.FilePath));
        }

        /// <summary>
        /// Covers the title-bar close button and every Close call, including Cancel, which ShowPage
        /// has already disabled during the install.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Kurulum dosyaları yazılırken pencerenin kapanması yarım kurulum bırakır.
            if (installing && !installDone)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Kurulum sürüyor. Yarım kalmaması için tamamlanmasını bekleyin.",
                    "PrecastQuote Kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// On success the launch is logged and the wizard closes. On failure the engine's error
        /// text is logged and shown, and the form stays open so the user can close it.
        /// </summary>
        private void OpenApp()
        {
            string error;
            if (InstallEngine.LaunchInstalledApp(out error))
            {
                log.Log("Uygulama açıldı (Update.exe --processStart).");
                Close();
                return;
            }
            log.Log("Uygulama açılamadı: " + error);
            MessageBox.Show(this,
                "PrecastQuote açılamadı. Başlat menüsünden veya masaüstündeki kısayoldan açabilirsiniz." +
                "\r\n\r\n" + error, "PrecastQuote Kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void CopyDetails()
        {
            try
            {
                // SetText can throw when the clipboard cannot be opened, so the catch tells the
                // user to copy the text by hand.
                Clipboard.SetText(lblErrorSummary.Text + "\r\n\r\n" + txtErrorDetail.Text);
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Panoya kopyalanamadı; ayrıntıyı elle seçip kopyalayın.", "PrecastQuote Kurulumu");
            }
        }

        private void OpenLog()
        {
            try
            {
                if (log.FilePath != null)
                {
                    // The path is wrapped in quotes so a temp folder path with spaces reaches
                    // Notepad as one argument. Launch failures are ignored.
                    Process.Start(new ProcessStartInfo("notepad.exe", "\"" + log.FilePath + "\"") { UseShellExecute = false });
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
