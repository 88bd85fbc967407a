/*
 * Keeps the subscription records in memory behind one lock and rewrites the whole list as a JSON
 * SubscriptionFile after every successful change. The constructor loads once. Public reads return
 * clones. Mutations validate their input, edit the internal records, renumber SortOrder when order
 * changes and call SaveLocked before returning. Loading normalizes what it reads: it trims URLs
 * and ids, drops duplicate URLs, regenerates missing or clashing ids, maps kinds to their
 * canonical names, renumbers order and clears a current id that no longer matches a record. Saving
 * writes a temp file, copies the old main file to .bak, then moves the temp file over the main
 * file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ClashClient.Services
{
/// <summary>
/// 订阅仓库:把用户保存的订阅地址与元数据落盘到 JSON,是订阅管理的唯一真相源。
/// <para>
/// 订阅不只有一种形态——Clash 配置订阅、3x-ui / Xboard 面板订阅、本地配置文件都由
/// <see cref="SubscriptionEntry.Kind"/> 区分。仓库只存取与维护,不发起任何网络请求也不解析内容,
/// 追加(<see cref="Add(SubscriptionEntry)"/>)、编辑(<see cref="Update"/>)与删除(<see cref="Remove"/>)
/// 也只作用于这份本地仓库;真正的下载与解析由上层编排唯一入口负责,编辑
/// <see cref="SubscriptionEntry.Url"/> 不会触碰仓库外的任何数据。
/// </para>
/// 写入会先落到数据目录内的临时文件,成功后再覆盖到订阅文件,并把上一份保留一手 <c>.bak</c>
/// 备份,因此一次写失败不会留下损坏状态。读取时先尝试
/// 当前文件,失败再尝试备份;文件无法读取或 JSON 损坏时绝不抛出异常,退回为空仓库。
/// </summary>
public sealed class SubscriptionStore
{
    private const string FileName = "subscriptions.json";

    /// <summary>
    /// Names are written in camelCase and matched ignoring case on read, so differently cased
    /// property names in the file still bind. The same options are used for each array item during
    /// load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Every public member takes this lock. The helpers ending in Locked never take it themselves
    /// and expect the caller to hold it.
    /// </summary>
    private readonly object _gate = new();

    // 内部一律持有副本,对外只返回副本,调用方无法凭引用绕过仓库约束去修改内部集合。
    private List<SubscriptionEntry> _entries = new();

    /// <summary>
    /// An empty string means no current subscription is set. It may name a disabled record, and
    /// loading clears it when no record has that id.
    /// </summary>
    private string _currentId = string.Empty;

    /// <summary>
    /// Only rejects a blank path here. The directory is created on the first save, not at
    /// construction, so loading from a directory that does not exist simply leaves the store empty.
    /// </summary>
    public SubscriptionStore(string dataDirectory)
    {
        if (string.IsNullOrWhiteSpace(dataDirectory))
        {
            throw new System.ArgumentException("数据目录不能为空", nameof(dataDirectory));
        }

        DataDirectory = dataDirectory;
        FilePath = Path.Combine(dataDirectory, FileName);
        Load();
    }

    /// <summary>数据目录,文件都落在这一层。</summary>
    public string DataDirectory { get; }

    /// <summary>订阅仓库文件的完整路径。</summary>
    public string FilePath { get; }

    /// <summary>上一份订阅仓库的备份路径。</summary>
    private string BackupPath => FilePath + ".bak";

    /// <summary>订阅仓库的临时写入文件。</summary>
    private string TempPath => FilePath + ".tmp";

    /// <summary>仓库内的订阅数量。</summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count;
            }
        }
    }

    /// <summary>当前订阅的 <see cref="SubscriptionEntry.Id"/>;没有任何当前订阅时为空串。</summary>
    public string CurrentId
    {
        get
        {
            lock (_gate)
            {
                return _currentId;
            }
        }
    }

    /// <summary>
    /// 当前订阅副本;当前订阅缺失或已被移除时退回排序中的第一个启用订阅,没有订阅时为空。
    /// </summary>
    public SubscriptionEntry Current
    {
        get
        {
            lock (_gate)
            {
                // Falls back only when _currentId is blank or matches no record. A current record
                // that is disabled is still returned as is. For example, with no current id and
                // records [A disabled, B enabled], B is returned.
                var picked = FindLocked(_currentId) ?? FirstEnabledLocked();
                // Null when no record matches and no record is enabled.
                return picked?.Clone();
            }
        }
    }

    /// <summary>按排序顺序列出全部订阅的副本。</summary>
    public IReadOnlyList<SubscriptionEntry> List()
    {
        lock (_gate)
        {
            return SortedLocked().Select(e => e.Clone()).ToList();
        }
    }

    /// <summary>按排序顺序列出全部启用中的订阅副本。</summary>
    public IReadOnlyList<SubscriptionEntry> ListEnabled()
    {
        lock (_gate)
        {
            return SortedLocked().Where(e => e.Enabled).Select(e => e.Clone()).ToList();
        }
    }

    /// <summary>按 <see cref="SubscriptionEntry.Id"/> 返回订阅副本;不存在时返回 <c>null</c>,绝不抛出异常。</summary>
    public SubscriptionEntry Get(string id)
    {
        lock (_gate)
        {
            return FindLocked(id)?.Clone();
        }
    }

    /// <summary>
    /// 追加一条订阅并立即保存。地址按大小写不敏感去重;空 <see cref="SubscriptionEntry.Id"/>
    /// 或与已有订阅冲突时会重新生成,空 <see cref="SubscriptionEntry.Name"/> 回落为地址;
    /// <see cref="SubscriptionEntry.SortOrder"/> 会被改写为新追加位置。
    /// </summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="entry"/> 为 null。</exception>
    /// <exception cref="System.ArgumentException">地址为空白。</exception>
    /// <exception cref="System.InvalidOperationException">地址已经存在。</exception>
    public SubscriptionEntry Add(SubscriptionEntry entry)
    {
        System.ArgumentNullException.ThrowIfNull(entry);
        // The URL is trimmed before validation, so a URL of only spaces counts as empty and is
        // rejected before the lock is taken.
        var url = (entry.Url ?? string.Empty).Trim();
        if (url.Length == 0)
        {
            throw new System.ArgumentException("订阅地址不能为空", nameof(entry));
        }

        lock (_gate)
        {
            if (_entries.Any(e => SameUrl(e.Url, url)))
            {
                throw new System.InvalidOperationException("该订阅地址已存在");
            }

            // Works on a copy so the caller's object never becomes the internal record.
            var added = entry.Clone();
            added.Url = url;
            added.Kind = SubscriptionEntry.KindName(entry.KindOf);
            added.Name = (added.Name ?? string.Empty).Trim();
            if (added.Name.Length == 0)
            {
                added.Name = url;
            }

            // An empty id, or one matching an existing id ignoring case, is replaced with a fresh
            // Guid.
            if (added.Id.Length == 0 || FindLocked(added.Id) != null)
            {
                added.Id = NewId();
            }

            // SortOrder is kept at 0..n-1 in list order, so Count is the next free position: with
            // three records, the new one gets 2.
            added.SortOrder = _entries.Count;
            added.LastError = added.LastError ?? string.Empty;
            added.NodeCount = System.Math.Max(0, added.NodeCount);
            _entries.Add(added);
            SaveLocked();
            return added.Clone();
        }
    }

    /// <summary>以名称、类型与地址新建一条订阅并落盘,作用只限这份本地仓库,不触碰配置文件、内核或系统设置。</summary>
    public SubscriptionEntry Add(string name, SubscriptionKind kind, string url, bool enabled = true)
    {
        // No Id is supplied, so Add always generates one.
        return Add(new SubscriptionEntry
        {
            Name = name,
            Kind = SubscriptionEntry.KindName(kind),
            Url = url,
            Enabled = enabled,
        });
    }

    /// <summary>
    /// 按 <see cref="SubscriptionEntry.Id"/> 更新已有订阅并立即保存。可编辑项为名称、类型、地址、启用状态与拉取结果;
    /// <see cref="SubscriptionEntry.Id"/>、<see cref="SubscriptionEntry.SortOrder"/> 与
    /// <see cref="SubscriptionEntry.ProvidedBy"/> 保持不变。
    /// 改成与其它订阅重复的地址会被拒绝;编辑地址只是换一个下载源,既不触发下载也不触碰配置文件、内核或系统设置。
    /// </summary>
    /// <returns>找到并更新了一条订阅时为 <c>true</c>;不存在时为 <c>false</c>,不会抛出异常。</returns>
    /// <exception cref="System.ArgumentNullException"><paramref name="entry"/> 为 null。</exception>
    /// <exception cref="System.ArgumentException">地址为空白。</exception>
    /// <exception cref="System.InvalidOperationException">地址与另一条订阅重复。</exception>
    public bool Update(SubscriptionEntry entry)
    {
        System.ArgumentNullException.ThrowIfNull(entry);
        var url = (entry.Url ?? string.Empty).Trim();
        if (url.Length == 0)
        {
            throw new System.ArgumentException("订阅地址不能为空", nameof(entry));
        }

        lock (_gate)
        {
            var existing = FindLocked(entry.Id);
            if (existing == null)
            {
                return false;
            }

            // The record being edited is excluded by id, so changing only the case of its own URL
            // is allowed.
            if (_entries.Any(e => !SameId(e.Id, existing.Id) && SameUrl(e.Url, url)))
            {
                throw new System.InvalidOperationException("该订阅地址已存在");
            }

            // Id, SortOrder and ProvidedBy are not touched. The fetch-result fields below are
            // taken from the caller verbatim, so passing back a record obtained from Get keeps
            // them as they were.
            existing.Url = url;
            existing.Kind = SubscriptionEntry.KindName(entry.KindOf);
            existing.Name = (entry.Name ?? string.Empty).Trim();
            if (existing.Name.Length == 0)
            {
                existing.Name = url;
            }

            existing.Enabled = entry.Enabled;
            existing.LastFetchAt = entry.LastFetchAt;
            existing.LastError = entry.LastError ?? string.Empty;
            existing.NodeCount = System.Math.Max(0, entry.NodeCount);
            existing.LastUpdatedAt = entry.LastUpdatedAt;
            SaveLocked();
            return true;
        }
    }

    /// <summary>
    /// 按 <see cref="SubscriptionEntry.Id"/> 删除订阅并立即保存仓库。仅从这份本地仓库删除这一条记录,
    /// 不触碰配置文件、内核或系统设置。若删除的正是当前订阅,
    /// <see cref="CurrentId"/> 会被清空;其余订阅保持相对顺序并重排 <see cref="SubscriptionEntry.SortOrder"/>。
    /// </summary>
    /// <returns>找到并删除了一条订阅时为 <c>true</c>;不存在时为 <c>false</c>,不会抛出异常。</returns>
    public bool Remove(string id)
    {
        lock (_gate)
        {
            var existing = FindLocked(id);
            if (existing == null)
            {
                return false;
            }

            // Renumbering after removal closes the gap: [A0, B1, C2] with B removed becomes [A0,
            // C1].
            _entries.Remove(existing);
            if (SameId(_currentId, existing.Id))
            {
                // Clearing the id makes Current fall back to the first enabled record.
                _currentId = string.Empty;
            }

            NormalizeOrderLocked();
            SaveLocked();
            return true;
        }
    }

    /// <summary>
    /// 将订阅设为启用或禁用并立即保存仓库;禁用后它不再出现在 <see cref="ListEnabled"/> 中。
    /// 仅改这份本地记录,不触碰配置文件、内核或系统设置。
    /// </summary>
    /// <returns>找到并更新了一条订阅时为 <c>true</c>;不存在时为 <c>false</c>,不会抛出异常。</returns>
    public bool SetEnabled(string id, bool enabled)
    {
        lock (_gate)
        {
            var existing = FindLocked(id);
            if (existing == null)
            {
                return false;
            }

            // Order does not change, so no renumbering is needed.
            existing.Enabled = enabled;
            SaveLocked();
            return true;
        }
    }

    /// <summary>
    /// 将订阅移动到新的排序位置(从 0 开始),其余订阅保持相对顺序。越界下标会收敛到两端,
    /// <see cref="SubscriptionEntry.SortOrder"/> 会被重排并立即保存。只改显示顺序,
    /// 不会切换当前订阅 <see cref="CurrentId"/>。
    /// </summary>
    /// <returns>找到并移动了一条订阅时为 <c>true</c>;不存在时为 <c>false</c>,不会抛出异常。</returns>
    public bool Move(string id, int newIndex)
    {
        lock (_gate)
        {
            var existing = FindLocked(id);
            if (existing == null)
            {
                return false;
            }

            // Example: [A, B, C, D] with Move(A, 10) removes A, clamps 10 to 3 and gives [B, C, D,
            // A]. Move(D, -1) clamps to 0 and puts D first.
            var sorted = SortedLocked();
            sorted.Remove(existing);
            sorted.Insert(System.Math.Clamp(newIndex, 0, sorted.Count), existing);
            // _entries is replaced with the sorted list, so list order and SortOrder agree before
            // NormalizeOrderLocked renumbers.
            _entries = sorted;
            NormalizeOrderLocked();
            SaveLocked();
            return true;
        }
    }

    /// <summary>
    /// 按给定的 <see cref="SubscriptionEntry.Id"/> 顺序重排整份订阅(可包含禁用项),
    /// <see cref="SubscriptionEntry.SortOrder"/> 被重排并立即保存。仓库里有而列表未列出的订阅
    /// 依次排在后面;列表里找不到或重复的 Id 会被跳过。
    /// 只改显示顺序,不会切换当前订阅 <see cref="CurrentId"/>。
    /// </summary>
    /// <returns>列表中至少有一个 <see cref="SubscriptionEntry.Id"/> 被应用并落盘时为 <c>true</c>,
    /// 否则(包括 <paramref name="orderedIds"/> 为 null)为 <c>false</c>,不会抛出异常。</returns>
    public bool Reorder(IEnumerable<string> orderedIds)
    {
        if (orderedIds == null)
        {
            return false;
        }

        lock (_gate)
        {
            // Duplicates are tracked by each record's own id, ignoring case. With records [A, B,
            // C] and input ["c", "x", "C", "a"], "x" matches nothing, the second "C" is a repeat,
            // and the result is [C, A] followed by B.
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var reordered = new List<SubscriptionEntry>();
            foreach (var requested in orderedIds)
            {
                if (string.IsNullOrWhiteSpace(requested))
                {
                    continue;
                }

                var existing = FindLocked(requested);
                if (existing != null && seen.Add(existing.Id))
                {
                    reordered.Add(existing);
                }
            }

            // When no id matched, nothing changes and nothing is saved.
            if (reordered.Count == 0)
            {
                return false;
            }

            // Records not named in the input keep their existing relative order after the named
            // ones.
            reordered.AddRange(_entries.Where(e => !seen.Contains(e.Id)));
            _entries = reordered;
            NormalizeOrderLocked();
            SaveLocked();
            return true;
        }
    }

    /// <summary>
    /// 设置当前订阅并立即保存;传入空白 <paramref name="id"/> 可清空当前订阅。
    /// </summary>
    /// <returns>
    /// 设置空白 <paramref name="id"/> 或命中一条订阅时为 <c>true</c>;订阅不存在时为 <c>false</c>,
    /// 不会抛出异常。
    /// </returns>
    public bool SetCurrent(string id)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                _currentId = string.Empty;
                SaveLocked();
                return true;
            }

            var existing = FindLocked(id);
            if (existing == null)
            {
                return false;
            }

            // Stores the record's own id rather than the argument, so an argument with different
            // case or surrounding spaces still saves the canonical id.
            _currentId = existing.Id;
            SaveLocked();
            return true;
        }
    }

    /// <summary>
    /// 记录一次订阅抓取的结果:写入抓取到的节点数量、错误信息,并刷新抓取与最后更新时间。
    /// 抓取本身由编排入口在仓库外完成,这里只更新结果。
    /// </summary>
    /// <param name="id">订阅标识。</param>
    /// <param name="nodeCount">本次抓取得到的节点数量,负数按 0 处理。</param>
    /// <param name="error">为 null 时视为没有错误。</param>
    /// <param name="fetchedAt">抓取时间;为空时取当前本地时间。</param>
    /// <returns><paramref name="id"/> 命中一条订阅时为 <c>true</c>,否则为 <c>false</c>。</returns>
    public bool ReportFetch(string id, int nodeCount, string? error = null, System.DateTimeOffset? fetchedAt = null)
    {
        lock (_gate)
        {
            var existing = FindLocked(id);
            if (existing == null)
            {
                return false;
            }

            // Example: ReportFetch(id, -3) stores NodeCount 0 and LastError "". LastFetchAt may
            // come from the caller, but LastUpdatedAt is always the current time.
            existing.NodeCount = System.Math.Max(0, nodeCount);
            existing.LastError = error ?? string.Empty;
            existing.LastFetchAt = fetchedAt ?? System.DateTimeOffset.Now;
            existing.LastUpdatedAt = System.DateTimeOffset.Now;
            SaveLocked();
            return true;
        }
    }

    /// <summary>从数据文件重新读取仓库,丢弃内存中的全部改动。</summary>
    public void Reload()
    {
        lock (_gate)
        {
            // Each mutation already saves, so this mainly picks up edits made to the file from
            // outside, or drops state whose save never reached disk.
            LoadLocked();
        }
    }

    /// <summary>持久化保存当前仓库。</summary>
    public void Save()
    {
        lock (_gate)
        {
            // Saves even when nothing changed. Each save also copies the current main file to
            // .bak, so two saves in a row make .bak equal to the main file.
            SaveLocked();
        }
    }

    private void Load()
    {
        lock (_gate)
        {
            LoadLocked();
        }
    }

    /// <summary>
    /// 先读当前文件;当前文件解析失败时才视为损坏,留一份副本后尝试备份。没有任何有效文件
    /// 时仓库保持为空而不是抛出异常。
    /// </summary>
    private void LoadLocked()
    {
        // State is reset first, so every failing path below ends with an empty store.
        _entries = new List<SubscriptionEntry>();
        _currentId = string.Empty;
        // 上一次写入若在文件覆盖前中断,可能留下临时文件;它从未成功生效,直接清掉,
        // 绝不能当成订阅文件读回。
        try
        {
            // Only IOException is ignored here.
            if (File.Exists(TempPath))
            {
                File.Delete(TempPath);
            }
        }
        catch (IOException)
        {
            // 清理失败不影响读取,照常往下走。
        }

        if (TryLoadFile(FilePath))
        {
            return;
        }

        // The backup is tried only when the main file exists but could not be loaded. When the
        // main file is missing, the store stays empty. The failing file is copied to .bad before
        // .bak is read.
        if (File.Exists(FilePath))
        {
            TryBackupBadFile();
            TryLoadFile(BackupPath);
        }
    }

    /// <summary>
    /// Returns false when the file is missing, cannot be read, is blank, is not valid JSON or has
    /// an unsupported root shape.
    /// </summary>
    private bool TryLoadFile(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        string json;
        try
        {
            // IOException and UnauthorizedAccessException from the read become false, so the
            // caller can move on to the backup.
            json = ProtectedFile.ReadProtected(path);
        }
        catch (IOException)
        {
            return false;
        }
        catch (System.UnauthorizedAccessException)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            return ApplyDocumentLocked(document.RootElement);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts either a bare array, which carries no current id, or an object with a subscriptions
    /// array. Any other root fails before _entries is touched.
    /// </summary>
    private bool ApplyDocumentLocked(JsonElement root)
    {
        JsonElement collection;
        if (root.ValueKind == JsonValueKind.Array)
        {
            collection = root;
        }
        else if (root.ValueKind == JsonValueKind.Object)
        {
            if (root.TryGetProperty("currentId", out var currentProperty) &&
                currentProperty.ValueKind == JsonValueKind.String)
            {
                // This is read before the subscriptions check. If the object has no subscriptions
                // array, the load fails and the id is dropped again.
                _currentId = currentProperty.GetString() ?? string.Empty;
            }

            if (!root.TryGetProperty("subscriptions", out collection) ||
                collection.ValueKind != JsonValueKind.Array)
            {
                _currentId = string.Empty;
                return false;
            }
        }
        else
        {
            return false;
        }

        // Within one file the first occurrence of a URL wins, ignoring case. Ids are also compared
        // ignoring case: items with ids "a" and then "A" keep "a" and give the second item a new
        // Guid.
        var usedIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var seenUrls = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var item in collection.EnumerateArray())
        {
            SubscriptionEntry parsed;
            try
            {
                // A JsonException is caught per item, so one item with badly typed fields is
                // skipped instead of failing the whole load. A JSON null item deserializes to null
                // and is skipped too.
                parsed = JsonSerializer.Deserialize<SubscriptionEntry>(item.GetRawText(), JsonOptions);
            }
            catch (System.Text.Json.JsonException)
            {
                parsed = null;
            }

            if (parsed == null)
            {
                continue;
            }

            var url = (parsed.Url ?? string.Empty).Trim();
            if (url.Length == 0 || !seenUrls.Add(url))
            {
                continue;
            }

            var id = (parsed.Id ?? string.Empty).Trim();
            if (id.Length == 0 || !usedIds.Add(id))
            {
                id = NewId();
                usedIds.Add(id);
            }

            parsed.Id = id;
            parsed.Url = url;
            // 类型名规整化:未知或空白类型统一回落为 Clash 订阅。
            parsed.Kind = SubscriptionEntry.KindName(parsed.KindOf);
            parsed.Name = (parsed.Name ?? string.Empty).Trim();
            if (parsed.Name.Length == 0)
            {
                parsed.Name = url;
            }

            parsed.LastError = parsed.LastError ?? string.Empty;
            parsed.NodeCount = System.Math.Max(0, parsed.NodeCount);
            _entries.Add(parsed);
        }

        // OrderBy is stable, so ties keep file order. Stored orders [5, 2, 2] become the two
        // 2-records in file order, then the 5-record, renumbered 0, 1, 2.
        _entries = _entries.OrderBy(e => e.SortOrder).ToList();
        NormalizeOrderLocked();
        // 当前订阅若已不存在则清空,界面读到空串即代表没有当前订阅。
        if (_currentId.Length > 0 && FindLocked(_currentId) == null)
        {
            _currentId = string.Empty;
        }

        // An empty subscriptions array still counts as a successful load, so the backup is not
        // consulted.
        return true;
    }

    /// <summary>
    /// 把当前仓库编码为 JSON 字符串并写入临时文件;只有写入成功后,才备份上一份并覆盖数据文件。
    /// </summary>
    private void SaveLocked()
    {
        // Creates the directory so the first save works in a fresh location.
        if (!string.IsNullOrEmpty(DataDirectory))
        {
            Directory.CreateDirectory(DataDirectory);
        }

        // The read-only IsPanel, IsClash, IsFile and KindOf values are written out as well, but
        // System.Text.Json ignores them on read because they have no setters.
        var document = new SubscriptionFile
        {
            Version = 1,
            CurrentId = _currentId,
            Subscriptions = SortedLocked().Select(e => e.Clone()).ToList(),
        };
        var json = JsonSerializer.Serialize(document, JsonOptions);
        // When the temp write reports failure, the method returns without touching the main file
        // or the backup, and the in-memory change stays in place.
        if (!ProtectedFile.WriteProtected(TempPath, json))
        {
            return;
        }

        // 保留上一份订阅仓库作备份:主文件一旦坏掉,下次读取可退回这份最近一次好的副本。
        if (File.Exists(FilePath))
        {
            try
            {
                File.Copy(FilePath, BackupPath, overwrite: true);
            }
            catch (IOException)
            {
                // 备份失败不影响主文件写入,状态照常往下走。
            }
        }

        // The old main file was already copied to .bak above, so .bak holds the state before this
        // save.
        File.Move(TempPath, FilePath, overwrite: true);
    }

    /// <summary>数据文件读不出来时,最小限度地把坏文件保留一份供排查,失败被静默吞掉。</summary>
    private void TryBackupBadFile()
    {
        try
        {
            // Each failed load overwrites the previous .bad copy.
            File.Copy(FilePath, FilePath + ".bad", overwrite: true);
        }
        catch (IOException)
        {
            // 备份失败不影响读取,给出空仓库的结果即可。
        }
    }

    private List<SubscriptionEntry> SortedLocked()
    {
        // SortOrder is unique after every renumbering, so the id tie-break only decides order when
        // stored values tie.
        return _entries.OrderBy(e => e.SortOrder).ThenBy(e => e.Id, System.StringComparer.Ordinal).ToList();
    }

    /// <summary>首个启用订阅;启用订阅为空时 <c>null</c>。</summary>
    private SubscriptionEntry FirstEnabledLocked()
    {
        return SortedLocked().FirstOrDefault(e => e.Enabled);
    }

    /// <summary>
    /// Assigns each record its list position. Callers must first put _entries in display order,
    /// which every caller does.
    /// </summary>
    private void NormalizeOrderLocked()
    {
        for (var i = 0; i < _entries.Count; i++)
        {
            _entries[i].SortOrder = i;
        }
    }

    /// <summary>按 <see cref="SubscriptionEntry.Id"/> 查找订阅(大小写不敏感),不存在时 <c>null</c>。</summary>
    private SubscriptionEntry FindLocked(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // Surrounding spaces in the argument are ignored, and SameId compares ignoring case.
        var target = id.Trim();
        return _entries.FirstOrDefault(e => SameId(e.Id, target));
    }

    private static bool SameId(string left, string right)
    {
        // Null compares equal to an empty string.
        return string.Equals(left ?? string.Empty, right ?? string.Empty, System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameUrl(string left, string right)
    {
        return string.Equals(
            (left ?? string.Empty).Trim(),
            (right ?? string.Empty).Trim(),
            System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewId()
    {
        // 订阅的唯一键,随仓库落盘,重启后沿用。
        return System.Guid.NewGuid().ToString("N");
    }
}
}
