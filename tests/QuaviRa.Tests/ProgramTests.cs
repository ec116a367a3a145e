/*
 * Tests the QuaviRa configuration flow: the setup and login forms, the main window shortcut, and
 * AppConfig saving, loading and password checks. The static constructor points XDG_DATA_HOME at a
 * fresh temporary folder so that every test shares one config file path, and the instance
 * constructor clears that file before each test, which is why parallel runs are disabled. Tests
 * reach private controls through reflection, and Answering runs a click while a timer closes
 * message boxes and records their captions. Results are then checked through those captions and
 * through a reloaded AppConfig.
 */
using QuaviRa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    // Mono reads XDG_DATA_HOME at each call, so the tests work on a config file in a temporary
    // folder, which each test starts by emptying.
    private static readonly string ConfigFile;

    /// <summary>
    /// The variable must be set before GetFolderPath so that ConfigFile lands under the new folder;
    /// the "N" format gives 32 hex digits with no dashes, so each run gets its own folder name.
    /// </summary>
    static ProgramTests()
    {
        var dir = Path.Combine(Path.GetTempPath(), "quavira-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        ConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaviRa", "config.dat");
    }

    public ProgramTests()
    {
        // xUnit builds a new instance for every test, so each one starts without a config file;
        // ConfigFormRefusesAndSavesNothing relies on this to prove nothing was written.
        if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
    }

    /// <summary>
    /// The null-forgiving GetField makes a wrong field name throw NullReferenceException, and a
    /// wrong type T throws InvalidCastException.
    /// </summary>
    private static T Field<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    private static void Fill(Form form, params (string field, string text)[] values)
    {
        foreach (var (field, text) in values) Field<TextBox>(form, field).Text = text;
    }

    /// <summary>
    /// Runs act while a timer closes each MessageBox, whose captions it returns, and hands each
    /// other form that opens to onForm once. onForm runs after the tick, since Mono does not tick
    /// a timer again while its handler runs, and a MessageBox that onForm opens must be answered.
    /// </summary>
    private static List<string> Answering(Action act, Action<Form>? onForm = null)
    {
        var captions = new List<string>();
        // Forms already open before act, including the form under test, are marked as handled so
        // the timer leaves them alone.
        var handled = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        using var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Add returns false for a form seen on an earlier tick, so each form is closed or
                // handed on only once even though ticks repeat every 50 ms.
                if (!handled.Add(form)) continue;
                if (form.GetType().DeclaringType == typeof(MessageBox)) { captions.Add(form.Text); form.Close(); }
                else if (onForm != null) form.BeginInvoke(new Action(() => onForm(form)));
            }
        };
        timer.Start();
        // Ticks only arrive while a message loop runs, such as the modal loop of a MessageBox
        // shown inside act; the timer is disposed on return, so no captions are collected
        // afterwards.
        act();
        return captions;
    }

    private static List<string> SaveForm(bool isFirstSetup, string url, string password, string confirm)
    {
        using var form = new ConfigForm(isFirstSetup);
        form.Show();
        Fill(form, ("txtUrl", url), ("txtPassword", password), ("txtConfirmPassword", confirm));
        // Returns the captions, for example "QUAVIRA" on a successful save or "Erreur" on a
        // refusal.
        return Answering(() => Field<Button>(form, "btnSave").PerformClick());
    }

    private static void SaveConfig(string url, string password)
    {
        // Writes state straight through AppConfig, without any form, for tests that need an
        // existing configuration.
        var config = new AppConfig();
        config.SetUrl(url);
        config.SetPassword(password);
        config.Save();
    }

    [Fact]
    public void FirstSetupStoresTheUrlAndThePassword()
    {
        // The surrounding spaces in the URL must be trimmed off by the time it is saved.
        Assert.Equal(new[] { "QUAVIRA" }, SaveForm(true, " https://compta.example.com ", "secret1", "secret1"));

        var config = AppConfig.Load();
        Assert.True(config.IsConfigured);
        Assert.Equal("https://compta.example.com", config.GetUrl());
        Assert.True(config.CheckPassword("secret1"));
        Assert.False(config.CheckPassword("secret2"));
    }

    [Fact]
    public void ReconfigurationKeepsAnEmptyPasswordAndReplacesATypedOne()
    {
        SaveConfig("https://old.example.com", "old-pass");
        // Only constructing the form, without Show, is enough for it to prefill the URL from the
        // saved config.
        using (var form = new ConfigForm(false))
            Assert.Equal("https://old.example.com", Field<TextBox>(form, "txtUrl").Text);

        // An empty password and confirmation on reconfiguration keep the old password while the
        // URL changes.
        SaveForm(false, "http://new.example.com", "", "");
        Assert.Equal("http://new.example.com", AppConfig.Load().GetUrl());
        Assert.True(AppConfig.Load().CheckPassword("old-pass"));

        SaveForm(false, "http://new.example.com", "new-pass", "new-pass");
        Assert.True(AppConfig.Load().CheckPassword("new-pass"));
        Assert.False(AppConfig.Load().CheckPassword("old-pass"));
    }

    [Fact]
    public void LoginTakesOnlyTheStoredPassword()
    {
        SaveConfig("https://compta.example.com", "secret1");
        using var login = new LoginConfigForm();
        login.Show();

        Fill(login, ("txtPassword", "wrong"));
        // A wrong password shows one "Erreur" box, leaves Authenticated false and clears the
        // password box.
        Assert.Equal(new[] { "Erreur" }, Answering(() => Field<Button>(login, "btnLogin").PerformClick()));
        Assert.False(login.Authenticated);
        Assert.Equal("", Field<TextBox>(login, "txtPassword").Text);

        Fill(login, ("txtPassword", "secret1"));
        Field<Button>(login, "btnLogin").PerformClick();
        Assert.True(login.Authenticated);
    }

    [Fact]
    public void CtrlShiftPOnTheMainWindowLeadsToTheConfigurationForm()
    {
        SaveConfig("https://compta.example.com", "secret1");
        using var main = new MainForm();
        main.Show();
        var opened = new List<Type>();

        Answering(() =>
        {
            // An empty Message is enough because only the key data is examined here; login and
            // then configuration forms reach onForm in turn.
            var msg = new Message();
            typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(main, new object[] { msg, Keys.Control | Keys.Shift | Keys.P });
        }, form =>
        {
            opened.Add(form.GetType());
            if (form is LoginConfigForm) { Fill(form, ("txtPassword", "secret1")); Field<Button>(form, "btnLogin").PerformClick(); }
            // Only the URL is filled, so the empty password keeps the stored one, as the
            // reconfiguration test shows.
            if (form is ConfigForm) { Fill(form, ("txtUrl", "https://other.example.com")); Field<Button>(form, "btnSave").PerformClick(); }
        });

        Assert.Equal(new[] { typeof(LoginConfigForm), typeof(ConfigForm) }, opened);
        Assert.Equal("https://other.example.com", AppConfig.Load().GetUrl());
    }

    [Theory]
    [InlineData("", "secret1", "secret1")]
    [InlineData("ftp://compta.example.com", "secret1", "secret1")]
    [InlineData("https://compta.example.com", "", "")]
    [InlineData("https://compta.example.com", "abc", "abc")]
    [InlineData("https://compta.example.com", "secret1", "secret2")]
    public void ConfigFormRefusesAndSavesNothing(string url, string password, string confirm)
    {
        // Each row breaks one rule: an empty URL, a non-http scheme, an empty password, a
        // three-character password, or a confirmation that does not match.
        Assert.Equal(new[] { "Erreur" }, SaveForm(true, url, password, confirm));
        Assert.False(File.Exists(ConfigFile));
    }

    [Fact]
    public void CheckPasswordAcceptsALegacyHashForItsPasswordOnly()
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The legacy format is Base64 of SHA-256 over "QuaviRa:" followed by the password, stored
        // without the pbkdf2 prefix.
        var legacy = Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("QuaviRa:secret1")));
        var config = new AppConfig { PasswordHash = legacy };
        Assert.True(config.CheckPassword("secret1"));
        Assert.False(config.CheckPassword("secret2"));
    }

    [Theory]
    [InlineData("pbkdf2$1000$not-base64!$AAAA")]
    [InlineData("pbkdf2$0$AAAAAAAAAAAAAAAAAAAAAA==$AAAA")]
    [InlineData("pbkdf2$many$AAAAAAAAAAAAAAAAAAAAAA==$AAAA")]
    [InlineData("pbkdf2$1000$AAAAAAAAAAAAAAAAAAAAAA==$")]
    [InlineData("")]
    public void CheckPasswordRefusesMalformedOrEmptyHashes(string stored)
    {
        // Each row spoils one part of pbkdf2$iterations$salt$hash: a salt that is not Base64, zero
        // or non-numeric iterations, an empty hash, or nothing at all; CheckPassword must return
        // false rather than throw.
        var config = new AppConfig { PasswordHash = stored };
        Assert.False(config.CheckPassword(""));
        Assert.False(config.CheckPassword("secret1"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("{\"EncryptedUrl\":\"abc\"}")]
    [InlineData("{\"PasswordHash\":\"abc\"}")]
    public void LoadGivesAnUnconfiguredConfig(string? content)
    {
        // A null row leaves no file at all; the others write invalid JSON, a JSON null, or an
        // object carrying only one of the two fields.
        if (content != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
            File.WriteAllText(ConfigFile, content);
        }
        Assert.False(AppConfig.Load().IsConfigured);
    }
}
