/*
 * Round-trips AppSettings through settings.json in a temp directory unique to each test instance;
 * xUnit builds one instance per test, and Dispose removes the directory. The tests cover
 * remembered credentials and UI choices surviving a reload, clearing of a stored password,
 * defaults for a missing or unparsable file, and ForcePopupState honouring popup memory written
 * through the settings object. Each reload calls Load with the same directory, so it sees what the
 * previous Save wrote there.
 */
using System.Text;
using ClashClient.Models;
using ClashClient.Services;
using Xunit;

namespace ClashClient.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps separate tests and runs apart. Nothing creates the directory up
    /// front, because Load and Save are expected to cope without it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cc-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The check is needed because CodeLoginStoresNoPasswordAndClearsTheOldOne never saves, so
        // its directory may not exist.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    // MainWindow：登录成功 → PersistCredentials → SaveSettings；下次启动 Load → ApplySettingsToUi / TryAutoLoginAsync。
    [Fact]
    public void RememberedAccountAndChoicesSurviveRestart_PasswordOnlyWhereDpapiProtectsIt()
    {
        const string password = "Secret-Pw-123";
        var settings = AppSettings.Load(_dir);
        settings.RememberAccount = true;
        settings.RememberedEmail = "user@example.com";
        // SetPassword reports whether the password could be protected and stored. That result
        // drives the later expectations for HasPassword, CanAutoLogin and GetPassword.
        var stored = settings.SetPassword(password);
        settings.AutoLogin = true;
        settings.Mode = ProxyMode.Global;
        settings.Connection = ConnectionModes.ToStorage(ConnectionMode.Tun);
        settings.SelectedNode = "香港 01";
        settings.CloseBehavior = CloseBehavior.Exit;
        settings.StartWithWindows = true;
        settings.PluginRepoUrl = "https://repo.example/index.json";
        settings.PluginAutoCheckUpdates = false;
        settings.ExternalPluginsDisabled = true;
        settings.WindowWidth = 800;
        // A negative left position must survive as a real value. Top is never set and must reload
        // as the int.MinValue "unset" value.
        settings.WindowLeft = -20;
        settings.Save();

        // 没有 DPAPI（Linux 上抛 PlatformNotSupportedException）就不存密码。
        Assert.Equal(OperatingSystem.IsWindows(), stored);
        // The raw file must contain neither the plain password nor its Base64 form, so encoding
        // alone would not pass.
        var file = File.ReadAllText(Path.Combine(_dir, "settings.json"));
        Assert.DoesNotContain(password, file);
        Assert.DoesNotContain(Convert.ToBase64String(Encoding.UTF8.GetBytes(password)), file);

        var loaded = AppSettings.Load(_dir);
        Assert.Equal("user@example.com", loaded.RememberedEmail);
        Assert.True(loaded.RememberAccount && loaded.AutoLogin);
        Assert.Equal(stored, loaded.HasPassword);
        Assert.Equal(stored, loaded.CanAutoLogin());
        Assert.Equal(stored ? password : string.Empty, loaded.GetPassword());
        Assert.Equal(ProxyMode.Global, loaded.Mode);
        Assert.Equal(ConnectionMode.Tun, ConnectionModes.Parse(loaded.Connection));
        Assert.Equal("香港 01", loaded.SelectedNode);
        Assert.Equal(CloseBehavior.Exit, loaded.CloseBehavior);
        Assert.True(loaded.StartWithWindows && loaded.ExternalPluginsDisabled);
        Assert.False(loaded.PluginAutoCheckUpdates);
        Assert.Equal("https://repo.example/index.json", loaded.PluginRepoUrl);
        // Width comes back as a double; the position fields stay ints.
        Assert.Equal((800d, -20, int.MinValue), (loaded.WindowWidth, loaded.WindowLeft, loaded.WindowTop));

        // 退出登录：密码清掉、自动登录关掉。
        loaded.ProtectedPassword = string.Empty;
        loaded.AutoLogin = false;
        loaded.Save();
        // Emptying ProtectedPassword directly is enough for HasPassword to read false after a
        // reload.
        var afterLogout = AppSettings.Load(_dir);
        Assert.False(afterLogout.HasPassword || afterLogout.CanAutoLogin());
    }

    [Fact]
    public void CodeLoginStoresNoPasswordAndClearsTheOldOne()
    {
        var settings = AppSettings.Load(_dir);
        // A non-empty ProtectedPassword is set first so the test can see SetPassword with an empty
        // string report success and clear it.
        settings.ProtectedPassword = "AQID";
        Assert.True(settings.SetPassword(string.Empty));
        Assert.False(settings.HasPassword);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void MissingOrBrokenFileGivesDefaults(string? content)
    {
        // Null means no file at all; otherwise the text is written as-is, here truncated JSON.
        if (content != null)
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "settings.json"), content);
        }

        var settings = AppSettings.Load(_dir);
        // Expected defaults are tray on close, rule mode and system proxy connection.
        Assert.Equal((CloseBehavior.Tray, ProxyMode.Rule, ConnectionMode.SystemProxy),
            (settings.CloseBehavior, settings.Mode, ConnectionModes.Parse(settings.Connection)));
        Assert.Equal((int.MinValue, int.MinValue), (settings.WindowLeft, settings.WindowTop));
        Assert.False(settings.CanAutoLogin());
        // Saving the defaults and reloading must keep int.MinValue rather than turning it into
        // zero.
        settings.Save();
        Assert.Equal(int.MinValue, AppSettings.Load(_dir).WindowLeft);
    }

    // 旧版把弹窗已读记录放在 settings.json：没有 popup-state.json 时 ForcePopupState 从设置接过来，不重弹。
    [Fact]
    public void LegacyPopupMemoryInSettingsKeepsPopupFromShowingAgain()
    {
        var settings = AppSettings.Load(_dir);
        var popup = new ForcePopupPayload { Active = true, Id = "notice-7", ShowMode = "once_ever" };
        // Remember writes the once_ever popup into the settings object along with version 1.0.0. A
        // newer version still must not show it again, so for this mode the memory is not tied to
        // the version.
        ForcePopupDecision.Remember(popup, settings, "1.0.0");
        settings.Save();

        // ForcePopupState receives freshly reloaded settings, so the memory it honours must have
        // passed through settings.json. A popup with a different id still shows.
        var state = ForcePopupState.Load(_dir, AppSettings.Load(_dir));
        Assert.False(state.ShouldShow(popup, "2.0.0"));
        Assert.True(state.ShouldShow(new ForcePopupPayload { Active = true, Id = "notice-8", ShowMode = "once_ever" }, "2.0.0"));
    }
}
