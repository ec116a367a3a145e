/*
 * Opens a configured web address in an embedded browser window. On launch, AppConfig.Load reads a
 * JSON file from the local application data folder. If the URL or the password hash is missing, a
 * first-setup ConfigForm must be saved before MainForm opens; otherwise the process exits.
 * AppConfig keeps the URL AES-encrypted and base64-encoded, and stores the password as a salted
 * PBKDF2 string while still accepting an older unsalted SHA-256 form. In MainForm, Ctrl+Shift+P
 * opens LoginConfigForm, and only a correct password leads to ConfigForm, whose save makes the
 * browser navigate to the reloaded URL.
 */
using QuaviRa;
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // This must run before any window is created, which is why Main calls Initialize before
        // anything else.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Load returns an empty AppConfig when the file is missing or cannot be parsed, so a
        // damaged file also leads to first setup.
        if (!AppConfig.Load().IsConfigured)
        {
            using var setup = new ConfigForm(true);
            setup.ShowDialog();
            // Closing the setup dialog without saving leaves ConfigSaved false, and the program
            // ends without showing MainForm.
            if (!setup.ConfigSaved) return;
        }
        Application.Run(new MainForm());
    }
}

namespace QuaviRa
{
    public class AppConfig
    {
        /// <summary>
        /// Decrypt can only read EncryptedUrl values made with these same Key and IV bytes, so
        /// changing either makes GetUrl throw on existing config files.
        /// </summary>
        private static readonly byte[] Key = System.Text.Encoding.UTF8.GetBytes("REPLACE_WITH_KEY");
        private static readonly byte[] IV = System.Text.Encoding.UTF8.GetBytes("REPLACE_WITH_IV_");

        private static string ConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaviRa", "config.dat");

        public string EncryptedUrl { get; set; } = "";
        public string PasswordHash { get; set; } = "";

        public static AppConfig Load()
        {
            try
            {
                // A file containing JSON null deserializes to null, so the ?? still yields a
                // usable empty config.
                if (File.Exists(ConfigPath))
                    return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
            }
            catch {}
            return new AppConfig();
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigPath)!;
            // File.WriteAllText does not create folders, so the folder and any missing parents are
            // created first.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // System.Text.Json also writes the get-only IsConfigured property, but Load ignores it
            // because it has no setter.
            var json = JsonSerializer.Serialize(this);
            File.WriteAllText(ConfigPath, json);
        }

        public bool IsConfigured => !string.IsNullOrEmpty(EncryptedUrl) && !string.IsNullOrEmpty(PasswordHash);

        /// <summary>
        /// An empty EncryptedUrl returns "" without decrypting; bad base64 or padding throws from
        /// Decrypt, and GetUrl does not catch it.
        /// </summary>
        public string GetUrl() => string.IsNullOrEmpty(EncryptedUrl) ? "" : Decrypt(EncryptedUrl);
        public void SetUrl(string url) => EncryptedUrl = Encrypt(url);
        public void SetPassword(string password) => PasswordHash = HashPassword(password);
        public bool CheckPassword(string password) => VerifyPassword(password, PasswordHash);

        private const int PasswordIterations = 600000;
        private const int PasswordSaltSize = 16;
        private const int PasswordHashSize = 32;

        private static string Encrypt(string text)
        {
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = Key; aes.IV = IV;
            using var enc = aes.CreateEncryptor();
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            var encrypted = enc.TransformFinalBlock(bytes, 0, bytes.Length);
            return Convert.ToBase64String(encrypted);
        }

        private static string Decrypt(string cipher)
        {
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = Key; aes.IV = IV;
            using var dec = aes.CreateDecryptor();
            var bytes = Convert.FromBase64String(cipher);
            var decrypted = dec.TransformFinalBlock(bytes, 0, bytes.Length);
            return System.Text.Encoding.UTF8.GetString(decrypted);
        }

        /// <summary>
        /// A fresh 16-byte random salt is drawn on each call, so hashing the same password twice
        /// gives different strings. The result has the form pbkdf2$600000$salt$hash.
        /// </summary>
        private static string HashPassword(string password)
        {
            var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(PasswordSaltSize);
            var hash = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, PasswordIterations, System.Security.Cryptography.HashAlgorithmName.SHA256).GetBytes(PasswordHashSize);
            return "pbkdf2$" + PasswordIterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        private static string LegacyHashPassword(string password)
        {
            // This older form is base64(SHA-256(prefix + password)) with no salt, so the same
            // password always gives the same string.
            var bytes = System.Text.Encoding.UTF8.GetBytes("QuaviRa:" + password);
            var hash = System.Security.Cryptography.SHA256.HashData(bytes);
            return Convert.ToBase64String(hash);
        }

        private static bool VerifyPassword(string password, string stored)
        {
            if (string.IsNullOrEmpty(stored)) return false;
            // Base64 never contains '$', so a well-formed PBKDF2 string splits into exactly four
            // parts. Any other string falls through to the legacy comparison below.
            var parts = stored.Split('$');
            if (parts.Length == 4 && parts[0] == "pbkdf2")
            {
                try
                {
                    // The iteration count is read from the stored string rather than from
                    // PasswordIterations, so hashes saved with another count still verify.
                    if (!int.TryParse(parts[1], out var iterations) || iterations <= 0) return false;
                    var salt = Convert.FromBase64String(parts[2]);
                    var expected = Convert.FromBase64String(parts[3]);
                    // An empty expected hash would make GetBytes produce zero bytes, and two empty
                    // arrays would compare equal.
                    if (expected.Length == 0) return false;
                    var actual = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, iterations, System.Security.Cryptography.HashAlgorithmName.SHA256).GetBytes(expected.Length);
                    // FixedTimeEquals returns false when the lengths differ.
                    return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, expected);
                }
                catch (FormatException)
                {
                    return false;
                }
            }
            // Both sides are compared as the UTF-8 bytes of their base64 text, so only an exact
            // legacy string matches.
            var legacy = System.Text.Encoding.UTF8.GetBytes(LegacyHashPassword(password));
            var storedBytes = System.Text.Encoding.UTF8.GetBytes(stored);
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(legacy, storedBytes);
        }
    }

    // ===================== Config Form =====================
    public class ConfigForm : Form
    {
        private TextBox txtUrl = null!, txtPassword = null!, txtConfirmPassword = null!;
        private Button btnSave = null!;
        /// <summary>
        /// When true, a password is required. When false, an empty password keeps the existing
        /// PasswordHash.
        /// </summary>
        private readonly bool isFirstSetup;
        private readonly AppConfig config;
        public bool ConfigSaved { get; private set; }

        public ConfigForm(bool isFirstSetup)
        {
            this.isFirstSetup = isFirstSetup;
            // The loaded config is modified and written back by BtnSave_Click, which is how an
            // unchanged password hash survives a save.
            this.config = AppConfig.Load();
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = isFirstSetup ? "QUAVIRA - Configuration initiale" : "QUAVIRA - Configuration";
            Size = new System.Drawing.Size(750, 650);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(245, 245, 250);
            Font = new System.Drawing.Font("Segoe UI", 10);
            try { string iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "icon.ico"); if (File.Exists(iconPath)) Icon = new System.Drawing.Icon(iconPath); } catch {}

            // Header
            var header = new Panel { Dock = DockStyle.Top, Height = 120, BackColor = System.Drawing.Color.FromArgb(79, 70, 229) };
            try {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var stream = asm.GetManifestResourceStream("QuaviRa.Resources.splash-logo.png");
                if (stream != null) { var pb = new PictureBox { Image = System.Drawing.Image.FromStream(stream), SizeMode = PictureBoxSizeMode.Zoom, Size = new System.Drawing.Size(220, 55), Location = new System.Drawing.Point(30, 15), BackColor = System.Drawing.Color.Transparent }; header.Controls.Add(pb); }
            } catch {}
            var titleLabel = new Label { Text = isFirstSetup ? "Configuration initiale" : "Configuration", Font = new System.Drawing.Font("Segoe UI", 22, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.White, AutoSize = true, Location = new System.Drawing.Point(28, 72), BackColor = System.Drawing.Color.Transparent };
            header.Controls.Add(titleLabel);
            Controls.Add(header);

            // Card
            var card = new Panel { Size = new System.Drawing.Size(660, 400), Location = new System.Drawing.Point(40, 145), BackColor = System.Drawing.Color.White };
            card.Paint += (s, e) => {
                var rect = new System.Drawing.Rectangle(0, 0, card.Width - 1, card.Height - 1);
                using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(220, 220, 230), 1); using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                e.Graphics.FillRectangle(brush, rect); e.Graphics.DrawRectangle(pen, rect);
            };
            Controls.Add(card);

            int y = 30, p = 35;
            int w = 590; // card width 660 - padding 35*2

            var urlLabel = new Label { Text = "URL de l'application", Font = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(50, 50, 60), AutoSize = true, Location = new System.Drawing.Point(p, y) };
            card.Controls.Add(urlLabel);
            y += 30;
            var urlHint = new Label { Text = "Entrez l'adresse web complete de votre instance QUAVIRA", Font = new System.Drawing.Font("Segoe UI", 9), ForeColor = System.Drawing.Color.FromArgb(140, 140, 150), AutoSize = true, Location = new System.Drawing.Point(p, y) };
            card.Controls.Add(urlHint);
            y += 28;
            txtUrl = new TextBox { Location = new System.Drawing.Point(p, y), Size = new System.Drawing.Size(w, 36), Font = new System.Drawing.Font("Segoe UI", 13), BorderStyle = BorderStyle.FixedSingle };
            if (!isFirstSetup && config.IsConfigured) txtUrl.Text = config.GetUrl();
            card.Controls.Add(txtUrl);
            y += 55;

            // Separator
            var sep = new Panel { Size = new System.Drawing.Size(w, 1), Location = new System.Drawing.Point(p, y), BackColor = System.Drawing.Color.FromArgb(230, 230, 240) };
            card.Controls.Add(sep);
            y += 20;

            var passLabel = new Label { Text = isFirstSetup ? "Mot de passe administrateur" : "Nouveau mot de passe", Font = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(50, 50, 60), AutoSize = true, Location = new System.Drawing.Point(p, y) };
            card.Controls.Add(passLabel);
            y += 30;
            var passHint = new Label { Text = isFirstSetup ? "Ce mot de passe protege l'acces a la configuration" : "Laissez vide pour conserver le mot de passe actuel", Font = new System.Drawing.Font("Segoe UI", 9), ForeColor = System.Drawing.Color.FromArgb(140, 140, 150), AutoSize = true, Location = new System.Drawing.Point(p, y) };
            card.Controls.Add(passHint);
            y += 28;

            // Two password fields side by side
            int halfW = (w - 20) / 2;
            txtPassword = new TextBox { Location = new System.Drawing.Point(p, y), Size = new System.Drawing.Size(halfW, 36), UseSystemPasswordChar = true, Font = new System.Drawing.Font("Segoe UI", 13), BorderStyle = BorderStyle.FixedSingle };
            card.Controls.Add(txtPassword);
            txtConfirmPassword = new TextBox { Location = new System.Drawing.Point(p + halfW + 20, y), Size = new System.Drawing.Size(halfW, 36), UseSystemPasswordChar = true, Font = new System.Drawing.Font("Segoe UI", 13), BorderStyle = BorderStyle.FixedSingle };
            card.Controls.Add(txtConfirmPassword);

            y += 60;
            // Save button
            btnSave = new Button { Text = "Enregistrer la configuration", Size = new System.Drawing.Size(w, 50), Location = new System.Drawing.Point(p, y), BackColor = System.Drawing.Color.FromArgb(79, 70, 229), ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 13, System.Drawing.FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += BtnSave_Click;
            card.Controls.Add(btnSave);

            // Footer
            var footer = new Label { Text = "QUAVIRA v3.0 — RALDELIO WORLD", Font = new System.Drawing.Font("Segoe UI", 9), ForeColor = System.Drawing.Color.FromArgb(160, 160, 170), AutoSize = true, Location = new System.Drawing.Point(40, 560) };
            Controls.Add(footer);
            var hint = new Label { Text = "Raccourci : Ctrl+Shift+P", Font = new System.Drawing.Font("Segoe UI", 9), ForeColor = System.Drawing.Color.FromArgb(160, 160, 170), AutoSize = true };
            hint.Location = new System.Drawing.Point(700 - hint.PreferredWidth - 40, 560);
            Controls.Add(hint);

            AcceptButton = btnSave;
        }

        private void BtnSave_Click(object? sender, EventArgs e)
        {
            var url = txtUrl.Text.Trim();
            if (string.IsNullOrEmpty(url)) { ShowError("L'URL est obligatoire."); txtUrl.Focus(); return; }
            if (!url.StartsWith("http://") && !url.StartsWith("https://")) { ShowError("L'URL doit commencer par http:// ou https://"); txtUrl.Focus(); return; }

            var pwd = txtPassword.Text;
            var confirm = txtConfirmPassword.Text;
            if (isFirstSetup && string.IsNullOrEmpty(pwd)) { ShowError("Le mot de passe est obligatoire."); txtPassword.Focus(); return; }
            if (!string.IsNullOrEmpty(pwd))
            {
                // The length and match checks run only when a password was typed, so on an edit
                // "abc" is rejected but an empty field is allowed.
                if (pwd.Length < 4) { ShowError("Le mot de passe doit contenir au moins 4 caracteres."); txtPassword.Focus(); return; }
                if (pwd != confirm) { ShowError("Les mots de passe ne correspondent pas."); txtConfirmPassword.Focus(); return; }
            }

            config.SetUrl(url);
            if (!string.IsNullOrEmpty(pwd))
                config.SetPassword(pwd);
            config.Save();
            // Main and ProcessCmdKey read this after ShowDialog returns to decide whether to
            // continue or to reload.
            ConfigSaved = true;
            MessageBox.Show("Configuration enregistree avec succes.", "QUAVIRA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        private void ShowError(string msg) => MessageBox.Show(msg, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // ===================== Login Form =====================
    public class LoginConfigForm : Form
    {
        private TextBox txtPassword = null!;
        private Button btnLogin = null!;
        public bool Authenticated { get; private set; }

        public LoginConfigForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "QUAVIRA - Authentification";
            Size = new System.Drawing.Size(500, 320);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(245, 245, 250);
            Font = new System.Drawing.Font("Segoe UI", 10);
            try { string iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "icon.ico"); if (File.Exists(iconPath)) Icon = new System.Drawing.Icon(iconPath); } catch {}

            // Header
            var header = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = System.Drawing.Color.FromArgb(79, 70, 229) };
            var titleLabel = new Label { Text = "Acces Configuration", Font = new System.Drawing.Font("Segoe UI", 18, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.White, AutoSize = true, Location = new System.Drawing.Point(28, 24), BackColor = System.Drawing.Color.Transparent };
            header.Controls.Add(titleLabel);
            Controls.Add(header);

            // Card
            var card = new Panel { Size = new System.Drawing.Size(420, 160), Location = new System.Drawing.Point(35, 100), BackColor = System.Drawing.Color.White };
            card.Paint += (s, e) => {
                var rect = new System.Drawing.Rectangle(0, 0, card.Width - 1, card.Height - 1);
                using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(220, 220, 230), 1);
                e.Graphics.DrawRectangle(pen, rect);
            };
            Controls.Add(card);

            var pwdLabel = new Label { Text = "Mot de passe administrateur", Font = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(50, 50, 60), AutoSize = true, Location = new System.Drawing.Point(25, 25) };
            card.Controls.Add(pwdLabel);
            txtPassword = new TextBox { Location = new System.Drawing.Point(25, 58), Size = new System.Drawing.Size(370, 36), UseSystemPasswordChar = true, Font = new System.Drawing.Font("Segoe UI", 13), BorderStyle = BorderStyle.FixedSingle };
            card.Controls.Add(txtPassword);
            btnLogin = new Button { Text = "Valider", Size = new System.Drawing.Size(370, 45), Location = new System.Drawing.Point(25, 105), BackColor = System.Drawing.Color.FromArgb(79, 70, 229), ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnLogin.FlatAppearance.BorderSize = 0;
            btnLogin.Click += BtnLogin_Click;
            card.Controls.Add(btnLogin);

            AcceptButton = btnLogin;
        }

        private void BtnLogin_Click(object? sender, EventArgs e)
        {
            // Reloading from disk on each click means the check uses the latest saved hash.
            var config = AppConfig.Load();
            if (config.CheckPassword(txtPassword.Text))
            {
                Authenticated = true;
                Close();
            }
            else
            {
                MessageBox.Show("Mot de passe incorrect.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A wrong password keeps the dialog open; closing the window leaves Authenticated
                // false.
                txtPassword.Clear();
                txtPassword.Focus();
            }
        }
    }

    // ===================== Main Form =====================
    public class MainForm : Form
    {
        private WebBrowser browser = null!;

        public MainForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "QUAVIRA";
            Size = new System.Drawing.Size(1200, 800);
            StartPosition = FormStartPosition.CenterScreen;
            browser = new WebBrowser { Dock = DockStyle.Fill };
            Controls.Add(browser);
            browser.Navigate(AppConfig.Load().GetUrl());
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only the exact Ctrl+Shift+P combination is handled here; every other key goes to the
            // base handler. Returning true marks the keystroke as handled.
            if (keyData != (Keys.Control | Keys.Shift | Keys.P)) return base.ProcessCmdKey(ref msg, keyData);
            using var login = new LoginConfigForm();
            login.ShowDialog(this);
            if (!login.Authenticated) return true;
            using var config = new ConfigForm(false);
            config.ShowDialog(this);
            // ConfigForm saved its own AppConfig instance, so the file is reloaded to get the new
            // URL.
            if (config.ConfigSaved) browser.Navigate(AppConfig.Load().GetUrl());
            return true;
        }
    }
}
