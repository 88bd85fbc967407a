/*
 * Builds the plugin manager window entirely in code. It has three parts: installed plugins with
 * their per-plugin controls, the repository list with install and update buttons, and a settings
 * form. Checkbox and slider changes write straight to PluginStateStore and then call onChanged.
 * Enabling, uninstalling, installing and rescanning go through RunAsync, which runs one operation
 * at a time with the content disabled and puts the result in the status bar. Uninstall and update
 * stop the host first and rescan afterwards even when they fail. Every rescan redraws both lists,
 * and plugin actions get a host snapshot taken at click time.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ClashClient.Plugins;
using ClashClient.Services;

namespace ClashClient;

/// <summary>
/// 「管理插件…」窗口：已装插件的开关、能力、钩子、权限和功能按钮；插件仓库的安装、更新、卸载；
/// 以及插件相关的设置（停用外部插件、启动时检查更新、仓库地址、仓库代理）。
/// </summary>
public sealed class PluginsWindow : Window
{
    private readonly PluginHost _host;
    private readonly PluginInstaller _installer;
    private readonly string _pluginRoot;
    private readonly PluginProxySettings _proxy;
    private readonly AppSettings _settings;
    private readonly PluginStateStore _state;
    private readonly string _dataDirectory;
    /// <summary>
    /// Called after any change to plugin features, hooks, grants or the set of loaded plugins.
    /// </summary>
    private readonly Action _onChanged;
    /// <summary>
    /// Asked for the current host state each time a plugin action runs.
    /// </summary>
    private readonly Func<PluginHostSnapshot> _snapshotProvider;
    // 窗口关掉后，还在跑的插件功能调用随之取消。
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Holds everything inside the scroll viewer. RunAsync disables only this panel, so the status
    /// line and the Close button, which sit outside it, stay usable.
    /// </summary>
    private readonly StackPanel _root = new() { Margin = new Thickness(20) };
    private readonly StackPanel _installed = new();
    private readonly StackPanel _repo = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _externalOff = new() { Content = "停用外部插件，只用内置功能（重启客户端后生效）", Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox _autoCheck = new() { Content = "启动时检查插件更新", Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBox _repoUrl = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly CheckBox _proxyOn = new() { Content = "经代理访问插件仓库", Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBox _proxyAddress = new() { Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// The last fetched repository index; it stays null until the first successful refresh, and
    /// RenderRepo shows a prompt meanwhile.
    /// </summary>
    private PluginIndex? _index;
    /// <summary>
    /// Set by RunAsync while an operation runs; any further request in that time is dropped.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Both lists are drawn from the host's current Plugins, so opening the window shows the last
    /// scan without scanning again.
    /// </summary>
    public PluginsWindow(PluginHost host, PluginInstaller installer, string pluginRoot, PluginProxySettings proxy,
        AppSettings settings, PluginStateStore state, string dataDirectory, Action onChanged,
        Func<PluginHostSnapshot> snapshotProvider)
    {
        _host = host;
        _installer = installer;
        _pluginRoot = pluginRoot;
        _proxy = proxy;
        _settings = settings;
        _state = state;
        _dataDirectory = dataDirectory;
        _onChanged = onChanged;
        _snapshotProvider = snapshotProvider;

        Title = "插件";
        Width = 620;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = (Brush)FindResource("BgBrush");

        Build();
        RenderInstalled();
        RenderRepo();
        // Cancelling stops action calls that are still running; operations run through RunAsync do
        // not take this token and run to the end.
        Closed += (_, _) => _cts.Cancel();
    }

    private void Build()
    {
        _root.Children.Add(Section("已安装的插件", 0));
        _root.Children.Add(Hint("插件目录：" + _pluginRoot));
        var folderButtons = Row(HorizontalAlignment.Left);
        folderButtons.Children.Add(Ghost("打开插件目录", (_, _) => OpenPluginFolder()));
        // The count is _host.Plugins.Count, which includes disabled and failed plugins, not the
        // number that started.
        folderButtons.Children.Add(Ghost("重新扫描", async (_, _) => await RunAsync("正在扫描插件目录…", "扫描失败", async () =>
        {
            await RescanAsync();
            return $"扫描完成，共 {_host.Plugins.Count} 个插件。";
        }), 10));
        _root.Children.Add(folderButtons);
        _installed.Margin = new Thickness(0, 10, 0, 0);
        _root.Children.Add(_installed);

        _root.Children.Add(Section("插件仓库", 18));
        _root.Children.Add(Ghost("刷新列表", async (_, _) => await FetchIndexAsync(), 0, 6));
        _repo.Margin = new Thickness(0, 10, 0, 0);
        _root.Children.Add(_repo);

        _root.Children.Add(Section("插件设置", 18));
        _externalOff.IsChecked = _settings.ExternalPluginsDisabled;
        _autoCheck.IsChecked = _settings.PluginAutoCheckUpdates;
        _repoUrl.Text = _settings.PluginRepoUrl ?? string.Empty;
        _root.Children.Add(_externalOff);
        _root.Children.Add(_autoCheck);
        _root.Children.Add(Hint("插件仓库地址（索引文件的网址）"));
        _root.Children.Add(_repoUrl);
        _proxyOn.IsChecked = _proxy.Enabled;
        _proxyAddress.Text = _proxy.Address;
        _root.Children.Add(_proxyOn);
        _root.Children.Add(Hint("代理地址，如 http://127.0.0.1:7890（不写协议按 http）"));
        _root.Children.Add(_proxyAddress);
        _root.Children.Add(Ghost("保存设置", (_, _) =>
        {
            // Saving only stores the form; it neither rescans nor restarts plugins.
            if (ApplySettings())
                SetStatus("设置已保存。", false);
        }, 0, 10));

        // IsCancel lets Escape close the window too.
        var close = new Button { Content = "关闭", MinWidth = 84, IsCancel = true };
        close.Click += (_, _) => Close();
        var bottom = new DockPanel { Margin = new Thickness(20, 0, 20, 16) };
        DockPanel.SetDock(close, Dock.Right);
        bottom.Children.Add(close);
        _status.Foreground = (Brush)FindResource("MutedBrush");
        bottom.Children.Add(_status);

        var layout = new DockPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        layout.Children.Add(bottom);
        // The bottom bar is docked first, so it keeps its height and the scroll viewer takes the
        // rest; with MaxHeight 720, a long list scrolls instead of growing the window.
        layout.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _root });
        Content = layout;
    }

    // 设置和仓库代理一起写盘；取仓库前也先存一次，用的就是框里现在的值。
    private bool ApplySettings()
    {
        _settings.ExternalPluginsDisabled = _externalOff.IsChecked == true;
        _settings.PluginAutoCheckUpdates = _autoCheck.IsChecked == true;
        _settings.PluginRepoUrl = _repoUrl.Text.Trim();
        _proxy.Enabled = _proxyOn.IsChecked == true;
        _proxy.Address = _proxyAddress.Text.Trim();
        // The proxy save catches and logs its own errors, so the return value depends only on
        // whether the app settings were saved.
        _proxy.Save(_dataDirectory, App.Log);
        try
        {
            _settings.Save();
            return true;
        }
        catch (Exception ex)
        {
            App.Log("插件设置保存失败：" + ex.Message);
            SetStatus("设置保存失败：" + ex.Message, true);
            return false;
        }
    }

    private void RenderInstalled()
    {
        _installed.Children.Clear();
        var plugins = _host.Plugins.ToList();
        if (plugins.Count == 0)
        {
            _installed.Children.Add(Hint("还没有插件。可以从下面的插件仓库安装，或手动放进插件目录后点「重新扫描」。"));
            return;
        }
        // Each plugin, including disabled and failed ones, gets its own card.
        foreach (var plugin in plugins)
            _installed.Children.Add(Card(BuildPluginPanel(plugin)));
    }

    private StackPanel BuildPluginPanel(LoadedPlugin plugin)
    {
        var manifest = plugin.Manifest;
        var id = manifest.Id;
        var name = NameOf(manifest);
        var panel = new StackPanel();

        var head = new DockPanel();
        var uninstall = Ghost("卸载", async (_, _) => await UninstallAsync(id, name), 10);
        // Right-docked children are added first: Uninstall ends up rightmost, the Enable box sits
        // to its left, and the title fills the rest.
        DockPanel.SetDock(uninstall, Dock.Right);
        head.Children.Add(uninstall);
        var enabled = new CheckBox { Content = "启用", IsChecked = plugin.Enabled, VerticalAlignment = VerticalAlignment.Center };
        enabled.Click += async (_, _) =>
        {
            // By the time Click fires the box has already toggled, so IsChecked holds the new
            // state.
            var on = enabled.IsChecked == true;
            await RunAsync(on ? "正在启用…" : "正在停用…", "切换失败", async () =>
            {
                // Saved before the rescan so the scan sees the new switch. If the rescan throws,
                // the saved switch stays and RunAsync redraws the list from stored state.
                _state.SetEnabled(id, on);
                // 插件宿主按开关决定拉不拉起插件进程，所以改完要重新扫描。
                await RescanAsync();
                return $"已{(on ? "启用" : "停用")}「{name}」。";
            });
        };
        DockPanel.SetDock(enabled, Dock.Right);
        head.Children.Add(enabled);
        head.Children.Add(new TextBlock { Text = $"{name}  {manifest.Version}", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(head);

        var about = id + (string.IsNullOrWhiteSpace(manifest.Author) ? "" : " · 作者 " + manifest.Author);
        panel.Children.Add(Hint(about));
        if (!string.IsNullOrWhiteSpace(manifest.Description))
            panel.Children.Add(Hint(manifest.Description));
        if (plugin.LastError is not null)
            panel.Children.Add(Hint("出错：" + plugin.LastError, "DangerBrush"));

        // Read once per render; each handler writes through _state and does not update this
        // object.
        var features = _state.Features(id);
        var capabilities = manifest.ResolveCapabilities();
        if (capabilities.Count > 0)
        {
            panel.Children.Add(SubLabel("能力（鼠标停在上面看说明）"));
            var wrap = new WrapPanel();
            foreach (var capability in capabilities)
            {
                // Capabilities that are not implemented are shown disabled and unchecked, whatever
                // their stored switch says.
                var implemented = PluginCapabilityNames.IsImplemented(capability);
                var box = new CheckBox
                {
                    Content = PluginCapabilityNames.Label(capability) + (implemented ? "" : "（暂不支持）"),
                    ToolTip = PluginCapabilityNames.Describe(capability),
                    IsChecked = implemented && features.IsEnabled(capability),
                    IsEnabled = implemented,
                    Margin = new Thickness(0, 4, 14, 0)
                };
                box.Click += (_, _) =>
                {
                    // A feature change needs no rescan; the owner is only notified.
                    _state.SetFeatureEnabled(id, capability, box.IsChecked == true);
                    _onChanged();
                    // 功能按钮跟着「功能」能力显隐。
                    if (capability == PluginCapability.Actions)
                        RenderInstalled();
                };
                wrap.Children.Add(box);
            }
            panel.Children.Add(wrap);
        }

        if (manifest.Hooks.Count > 0)
        {
            panel.Children.Add(SubLabel("钩子"));
            var wrap = new WrapPanel();
            foreach (var raw in manifest.Hooks)
            {
                // Hook names that the parser does not recognise get no checkbox.
                if (!PluginHookNames.TryParse(raw, out var hook))
                    continue;
                // Stored under the canonical wire name, not the raw string from the manifest.
                var wire = PluginHookNames.ToWire(hook);
                // Every hook other than the two connect events is labelled as the disconnect one;
                // the enum has exactly three members.
                var box = new CheckBox
                {
                    Content = hook switch { PluginHookEvent.ConnectBefore => "连接前", PluginHookEvent.ConnectAfter => "连接后", _ => "断开时" },
                    IsChecked = features.IsHookEnabled(wire, manifest),
                    Margin = new Thickness(0, 4, 14, 0)
                };
                box.Click += (_, _) =>
                {
                    _state.SetHookEnabled(id, wire, box.IsChecked == true, manifest);
                    _onChanged();
                };
                wrap.Children.Add(box);
            }
            panel.Children.Add(wrap);
        }

        BuildPermissions(panel, manifest);

        // Action buttons appear only when the plugin is enabled, its Actions feature is on and the
        // manifest lists actions.
        if (plugin.Enabled && features.IsEnabled(PluginCapability.Actions) && manifest.Actions.Count > 0)
        {
            panel.Children.Add(SubLabel("功能"));
            // One result line per plugin, hidden until an action runs; every action of the plugin
            // writes into it.
            var result = Hint("");
            result.Visibility = Visibility.Collapsed;
            foreach (var spec in manifest.Actions)
                panel.Children.Add(BuildAction(plugin, spec.ToAction(), result));
            panel.Children.Add(result);
        }
        return panel;
    }

    private void BuildPermissions(StackPanel panel, PluginManifest manifest)
    {
        var id = manifest.Id;
        // The handlers below reread the stored grant rather than capturing this one, so a level
        // change and a permission change made in the same render don't overwrite each other.
        var grant = _state.PermissionsOf(id);
        panel.Children.Add(SubLabel("权限级别"));
        var level = grant.Level;
        var levelText = Hint(PluginAccessLevels.Label(level));
        levelText.Margin = new Thickness(10, 0, 0, 0);
        levelText.VerticalAlignment = VerticalAlignment.Center;
        // Three positions, 0 to 2, that snap to ticks; Stop and FromStop convert between an access
        // level and a position.
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 2,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            TickPlacement = TickPlacement.BottomRight,
            Width = 160,
            Value = PluginAccessLevels.Stop(level)
        };
        // The initial Value is set before this handler is attached, so building the slider saves
        // nothing. Each later snap saves right away and updates the label in place without a
        // redraw.
        slider.ValueChanged += (_, _) =>
        {
            var chosen = PluginAccessLevels.FromStop(slider.Value);
            levelText.Text = PluginAccessLevels.Label(chosen);
            _state.SavePermissions(id, _state.PermissionsOf(id).WithLevel(chosen), manifest.Permissions);
            _onChanged();
        };
        var row = Row(HorizontalAlignment.Left);
        row.Children.Add(slider);
        row.Children.Add(levelText);
        panel.Children.Add(row);

        // Only the permissions this manifest declares get a checkbox, in the order of
        // PluginPermissions.All.
        foreach (var permission in PluginPermissions.All.Where(manifest.DeclaresPermission))
        {
            var box = new CheckBox
            {
                Content = PluginPermissions.Label(permission),
                IsChecked = grant.Allows(permission),
                Margin = new Thickness(0, 6, 0, 0)
            };
            box.Click += (_, _) =>
            {
                _state.SavePermissions(id, _state.PermissionsOf(id).WithPermission(permission, box.IsChecked == true), manifest.Permissions);
                _onChanged();
            };
            panel.Children.Add(box);
            // A permission that does not apply on Windows still gets its checkbox, with a note
            // added to its description.
            var describe = Hint(PluginPermissions.Describe(permission)
                + (PluginPermissions.AppliesToWindows(permission) ? "" : "（Windows 上不适用）"));
            describe.Margin = new Thickness(20, 2, 0, 0);
            panel.Children.Add(describe);
        }
    }

    private UIElement BuildAction(LoadedPlugin plugin, PluginAction action, TextBlock result)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        // A toggle action becomes a CheckBox so its checked state can be the input; every other
        // kind becomes a button.
        ButtonBase trigger = action.Kind == PluginActionKind.Toggle
            ? new CheckBox { Content = action.Title }
            : new Button { Content = action.Title, MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Left, Style = (Style)FindResource("GhostButton") };
        trigger.Click += async (_, _) => await RunActionAsync(plugin, action, trigger, result);
        panel.Children.Add(trigger);
        if (action.Description.Length > 0)
            panel.Children.Add(Hint(action.Description));
        return panel;
    }

    private async Task RunActionAsync(LoadedPlugin plugin, PluginAction action, ButtonBase trigger, TextBlock result)
    {
        var toggle = trigger as CheckBox;
        // 开关型动作把点过之后的状态交给插件；没执行成就拨回去。
        void Revert()
        {
            if (toggle is not null)
                toggle.IsChecked = toggle.IsChecked != true;
        }

        // A toggle sends "true" or "false" for its state after the click; a button sends an empty
        // string unless the prompt below supplies text.
        var input = toggle is null ? string.Empty : toggle.IsChecked == true ? "true" : "false";
        if (action.Confirm && MessageBox.Show(this,
                action.ConfirmText.Length > 0 ? action.ConfirmText : $"确定要执行「{action.Title}」吗？",
                action.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // Declining the confirmation flips a toggle back and sends nothing to the plugin.
            Revert();
            return;
        }
        if (action.Kind == PluginActionKind.Prompt)
        {
            var text = AskInput(action);
            // A cancelled prompt just returns. A Prompt action is a button, never a toggle, so
            // there is nothing to flip back.
            if (text is null)
                return;
            input = text;
        }

        // Only this trigger is disabled. Action runs bypass RunAsync, so other actions and window
        // operations stay available meanwhile.
        trigger.IsEnabled = false;
        ShowResult(result, $"正在执行「{action.Title}」…", "MutedBrush");
        // Built at click time, so the plugin sees the host's current state.
        var snapshot = PluginRegistry.BuildHostSnapshotObject(_snapshotProvider());
        var outcome = await PluginRegistry.InvokeOnPluginAsync(plugin, action.Id, input, snapshot, _cts.Token);
        // Enabled again whatever the outcome; a failed outcome also flips a toggle back.
        trigger.IsEnabled = true;
        if (!outcome.Ok)
            Revert();
        App.Log($"插件 {plugin.Manifest.Id} 功能 {action.Id}：{(outcome.Ok ? "成功" : "失败")} {outcome.Message}");
        // A message from the plugin, if there is one, replaces the default text, shown in the
        // success or danger colour.
        ShowResult(result,
            outcome.Message.Length > 0 ? outcome.Message : $"「{action.Title}」已执行。",
            outcome.Ok ? "SuccessBrush" : "DangerBrush");
    }

    private void ShowResult(TextBlock result, string text, string brush)
    {
        result.Text = text;
        result.Foreground = (Brush)FindResource(brush);
        result.Visibility = Visibility.Visible;
    }

    private string? AskInput(PluginAction action)
    {
        // A modal child of this window. ShowDialog blocks until OK sets DialogResult, or until
        // Cancel or Escape closes the dialog.
        var dialog = new Window
        {
            Title = action.Title,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = (Brush)FindResource("BgBrush")
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = action.Description.Length > 0 ? action.Description : "请输入：", TextWrapping = TextWrapping.Wrap });
        if (action.Placeholder.Length > 0)
            panel.Children.Add(Hint(action.Placeholder));
        var input = new TextBox { Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(input);
        var buttons = Row(HorizontalAlignment.Right);
        buttons.Margin = new Thickness(0, 16, 0, 0);
        buttons.Children.Add(new Button { Content = "取消", MinWidth = 84, IsCancel = true });
        var ok = new Button { Content = "确定", MinWidth = 84, IsDefault = true, Margin = new Thickness(10, 0, 0, 0), Style = (Style)FindResource("Primary") };
        ok.Click += (_, _) => dialog.DialogResult = true;
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.Loaded += (_, _) => input.Focus();
        // Returns null only on cancel; a blank entry confirmed with OK comes back as an empty
        // string.
        return dialog.ShowDialog() == true ? input.Text : null;
    }

    private async Task UninstallAsync(string id, string name)
    {
        if (MessageBox.Show(this, $"确定卸载「{name}」吗？插件目录会被删除，它的开关和权限设置也一并清除。",
                "卸载插件", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await RunAsync("正在卸载…", "卸载失败", async () =>
        {
            // Windows 上运行中的插件程序所在目录删不掉：先停掉插件进程，删完（成败都）重新扫描再拉起。
            await _host.DisposeAsync();
            // If deleting the folder throws, Forget is skipped, the rescan still runs, and the
            // exception reaches RunAsync, which shows it in the status line.
            try { _installer.Uninstall(id); _state.Forget(id); }
            finally { await RescanAsync(); }
            App.Log("插件已卸载：" + id);
            return $"已卸载「{name}」。";
        });
    }

    private async Task FetchIndexAsync()
    {
        // A failed settings save stops the fetch before any network access.
        if (!ApplySettings())
            return;
        var repoUrl = _settings.PluginRepoUrl;
        if (string.IsNullOrWhiteSpace(repoUrl))
        {
            SetStatus("先在下面的「插件设置」里填写插件仓库地址。", true);
            return;
        }
        await RunAsync("正在读取插件仓库…", "读取插件仓库失败", async () =>
        {
            // Each fetch gets a new PluginFetcher that shares the same _proxy object, so any
            // change the fetcher makes to it is written by the save below.
            _index = await _installer.FetchIndexAsync(repoUrl, new PluginFetcher(_proxy, App.Log));
            // 取仓库时代理设置可能被改过，取完存一次。
            _proxy.Save(_dataDirectory, App.Log);
            RenderRepo();
            return $"仓库里有 {_index.Plugins.Count} 个插件。";
        });
    }

    private void RenderRepo()
    {
        _repo.Children.Clear();
        if (_index is null)
        {
            _repo.Children.Add(Hint("点「刷新列表」读取插件仓库，可在这里安装和更新插件。"));
            return;
        }
        if (_index.Plugins.Count == 0)
        {
            _repo.Children.Add(Hint("仓库里还没有插件。"));
            return;
        }
        // Compared against the host's current Plugins, so a plugin counts as installed only if the
        // last scan found it, disabled or failed ones included.
        var updates = PluginUpdateChecker.Compare(_host, _index);
        foreach (var entry in _index.Plugins)
        {
            var name = string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name;
            var installed = _host.Plugins.FirstOrDefault(p => p.Manifest.Id == entry.Id);
            var update = updates.FirstOrDefault(u => u.Id == entry.Id);

            var panel = new DockPanel();
            // Not installed gives Install. Installed with a newer repository version gives Update.
            // Otherwise the button reads Installed and is disabled. Whether a click means update
            // is fixed when the list is drawn.
            var button = Ghost(installed is null ? "安装" : update is not null ? "更新" : "已安装",
                async (_, _) => await InstallAsync(entry, name, installed is not null), 10);
            button.IsEnabled = installed is null || update is not null;
            button.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(button, Dock.Right);
            panel.Children.Add(button);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = $"{name}  {entry.Version}", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (update is not null)
                text.Children.Add(Hint($"已安装 {update.InstalledVersion}，可更新到 {update.RepoVersion}", "AccentBrush"));
            if (!string.IsNullOrWhiteSpace(entry.Description))
                text.Children.Add(Hint(entry.Description));
            panel.Children.Add(text);
            _repo.Children.Add(Card(panel));
        }
    }

    private async Task InstallAsync(PluginIndexEntry entry, string name, bool isUpdate)
    {
        var verb = isUpdate ? "更新" : "安装";
        await RunAsync($"正在{verb}「{name}」…", verb + "失败", async () =>
        {
            // 更新要替换目录：同卸载，先停插件进程，换完（成败都）重新扫描。
            if (isUpdate) await _host.DisposeAsync();
            try { await _installer.InstallAsync(entry, new PluginFetcher(_proxy, App.Log)); }
            catch when (isUpdate) { await RescanAsync(); throw; }
            // Saved again, as after an index fetch, because the download used the same proxy
            // settings object.
            _proxy.Save(_dataDirectory, App.Log);
            await RescanAsync();
            App.Log($"插件已{verb}：{entry.Id} {entry.Version}");
            return $"已{verb}「{name}」{entry.Version}。";
        });
    }

    /// <summary>重新扫描插件目录，刷新两张列表，并告诉主窗口插件有变化。</summary>
    private async Task RescanAsync()
    {
        // 扫描会拉起插件进程，放到后台线程，别卡住窗口。
        await Task.Run(() => _host.ScanAsync(TimeSpan.FromSeconds(5)));
        // The await resumes on the UI thread, so the redraws and the notification run there.
        RenderInstalled();
        RenderRepo();
        _onChanged();
    }

    /// <summary>一次只做一件事：期间窗口内容变灰，做完把结果或错误写到底部状态栏。</summary>
    private async Task RunAsync(string doing, string failed, Func<Task<string>> work)
    {
        // A request that arrives while an operation is running is dropped without any message.
        if (_busy)
            return;
        _busy = true;
        _root.IsEnabled = false;
        SetStatus(doing, false);
        try
        {
            // Whatever text the work returns becomes the status; an exception goes to the catch
            // below instead.
            SetStatus(await work(), false);
        }
        catch (Exception ex)
        {
            App.Log($"插件管理：{failed}：{ex.Message}");
            SetStatus($"{failed}：{ex.Message}", true);
            // Redraws so controls such as a just-clicked Enable box match the stored state again
            // after a failure.
            RenderInstalled();
        }
        finally
        {
            _busy = false;
            // Runs on success and on failure, so the window never stays greyed out.
            _root.IsEnabled = true;
        }
    }

    private void SetStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = (Brush)FindResource(error ? "DangerBrush" : "MutedBrush");
    }

    private void OpenPluginFolder()
    {
        try
        {
            Directory.CreateDirectory(_pluginRoot);
            // The path is quoted so a folder with spaces reaches explorer.exe as one argument;
            // CreateDirectory above makes sure the folder exists to open.
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{_pluginRoot}\"", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.Log("打开插件目录失败：" + ex.Message);
            SetStatus("打开插件目录失败：" + ex.Message, true);
        }
    }

    /// <summary>
    /// A missing or blank name falls back to the id.
    /// </summary>
    private static string NameOf(PluginManifest manifest) => string.IsNullOrWhiteSpace(manifest.Name) ? manifest.Id : manifest.Name;

    private static TextBlock Section(string text, double top)
        => new() { Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, top, 0, 0) };

    private static TextBlock SubLabel(string text)
        => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) };

    /// <summary>
    /// The brush argument is a resource key looked up when the TextBlock is created.
    /// </summary>
    private TextBlock Hint(string text, string brush = "MutedBrush")
        => new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            Foreground = (Brush)FindResource(brush),
            Margin = new Thickness(0, 4, 0, 0)
        };

    private Button Ghost(string text, RoutedEventHandler click, double left = 0, double top = 0)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 84,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(left, top, 0, 0),
            Style = (Style)FindResource("GhostButton")
        };
        button.Click += click;
        return button;
    }

    private static StackPanel Row(HorizontalAlignment alignment)
        => new() { Orientation = Orientation.Horizontal, HorizontalAlignment = alignment, Margin = new Thickness(0, 6, 0, 0) };

    /// <summary>
    /// Border and background come from the window's resources, so cards follow the app's theme
    /// brushes.
    /// </summary>
    private Border Card(UIElement child) => new()
    {
        Padding = new Thickness(12),
        Margin = new Thickness(0, 0, 0, 8),
        CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(1),
        BorderBrush = (Brush)FindResource("BorderBrush2"),
        Background = (Brush)FindResource("SurfaceBrush"),
        Child = child
    };
}
