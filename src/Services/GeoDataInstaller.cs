/*
 * Copies missing GEO database files into the kernel data directory from a folder next to the
 * program, without downloading anything. EnsureInstalled picks the source folder once. It then
 * skips any target that is already large enough, and otherwise checks the source file's size and
 * copies it through a temporary file.
 */
using System;
using System.IO;

namespace ClashClient.Services;

/// <summary>
/// 数据目录缺 GEO 库时，从程序目录补进去（只迁移、不下载）。优先用
/// <c>{exe}\geo\</c>；没有才回退到 <c>{exe}\vendor\geo\</c>。
/// </summary>
public static class GeoDataInstaller
{
    /// <summary>
    /// Minimum sizes are 4 MiB for geoip.metadb and 1 MiB for geosite.dat. A smaller file on either
    /// side counts as absent or broken.
    /// </summary>
    private static readonly (string Name, string Source, long MinBytes)[] Items =
    {
        // 以字节数判定真实性，避免把同名的小占位文件当成好文件迁进数据目录。
        ("geoip.metadb", "geoip.metadb", 4 * 1024 * 1024),
        ("geosite.dat", "geosite.dat", 1024 * 1024)
    };

    /// <summary>缺失则复制；返回是否做了复制（日志用）；源也不齐时抛错说清楚。</summary>
    public static bool EnsureInstalled(string kernelDataDirectory)
    {
        if (ConfigEngine.HasGeoData(kernelDataDirectory))
        {
            return false;
        }

        Directory.CreateDirectory(kernelDataDirectory);
        string source = ResolveSourceDirectory();
        foreach ((string name, string bareName, long minBytes) in Items)
        {
            string target = Path.Combine(kernelDataDirectory, name);
            if (File.Exists(target) && new FileInfo(target).Length >= minBytes)
            {
                continue;
            }

            string from = Path.Combine(source, bareName);
            if (!File.Exists(from))
            {
                throw new FileNotFoundException(
                    $"程序目录里缺少路由规则库文件 {bareName}，安装包可能不完整。", from);
            }

            if (new FileInfo(from).Length < minBytes)
            {
                throw new InvalidOperationException($"路由规则库文件不完整：{from}");
            }

            // Copies to a .part file and then moves it into place, so the target name never holds
            // a partial copy. The finally block removes any leftover .part file and ignores IO
            // errors while doing so.
            string tmp = target + ".part";
            try
            {
                File.Copy(from, tmp, overwrite: true);
                File.Move(tmp, target, overwrite: true);
            }
            finally
            {
                try
                {
                    if (File.Exists(tmp))
                    {
                        File.Delete(tmp);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        return true;
    }

    private static string ResolveSourceDirectory()
    {
        string appDir = AppContext.BaseDirectory;
        string[] candidates = { Path.Combine(appDir, "geo"), Path.Combine(appDir, "vendor", "geo") };
        foreach (string dir in candidates)
        {
            // Only the presence of geoip.metadb decides the folder. If neither folder has it, the
            // geo folder is returned, so the missing-file error names that path.
            if (File.Exists(Path.Combine(dir, Items[0].Source)))
            {
                return dir;
            }
        }

        return candidates[0];
    }
}
