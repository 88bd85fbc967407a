// 替身：服务商面板的配置下发。按请求把节点和模式写进 Clash YAML（套餐不许自选时改用默认），
// 再用设备公钥加密：临时 P-256 密钥做 ECDH → HKDF-SHA256(info) 得 32 字节密钥 → AES-256-GCM（12 字节 IV）。
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using YamlDotNet.RepresentationModel;

namespace PanelStub;

public static class ConfigBuilder
{
    /// <summary>应用节点与模式，返回新 YAML、节点名、实际用的节点（空串=默认）和模式。</summary>
    public static (string Yaml, List<string> Names, string Node, string Mode) Apply(
        string yaml, StubPlan plan, string node, string mode)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(yaml));
        var root = (YamlMappingNode)stream.Documents[0].RootNode;
        var names = Sequence(root, "proxies").OfType<YamlMappingNode>()
            .Select(p => Scalar(p, "name")).Where(n => n.Length > 0).ToList();
        var currentMode = Scalar(root, "mode");

        var appliedNode = plan.NodeSelection && names.Contains(node) ? node : "";
        var wantedMode = !plan.ModeSelection ? plan.DefaultMode : mode is "rule" or "global" ? mode : "";
        var changed = false;
        if (appliedNode.Length > 0)
        {
            // 选中的节点挪到第一个 select 组的最前面，内核启动时就用它。
            var group = Sequence(root, "proxy-groups").OfType<YamlMappingNode>()
                .FirstOrDefault(g => Scalar(g, "type") == "select");
            if (group != null && group.Children.TryGetValue("proxies", out var list) && list is YamlSequenceNode members)
            {
                var item = members.Children.FirstOrDefault(m => m is YamlScalarNode s && s.Value == appliedNode);
                if (item != null && members.Children.IndexOf(item) > 0)
                {
                    members.Children.Remove(item);
                    members.Children.Insert(0, item);
                    changed = true;
                }
            }
        }
        if (wantedMode.Length > 0 && wantedMode != currentMode)
        {
            root.Children[new YamlScalarNode("mode")] = new YamlScalarNode(wantedMode);
            changed = true;
        }
        if (changed)
        {
            var writer = new StringWriter();
            // 序列缩进写（"  - "），和客户端合并外源节点时认的版式一致。
            stream.Save(new YamlDotNet.Core.Emitter(writer, new YamlDotNet.Core.EmitterSettings().WithIndentedSequences()), assignAnchors: false);
            yaml = writer.ToString();
        }
        return (yaml, names, appliedNode, wantedMode.Length > 0 ? wantedMode : currentMode);
    }

    /// <summary>把明文加密给持有 <paramref name="devicePublicKey"/>（SubjectPublicKeyInfo）私钥的设备。</summary>
    public static JsonObject Encrypt(byte[] devicePublicKey, string plaintext, string info)
    {
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var device = ECDiffieHellman.Create();
        device.ImportSubjectPublicKeyInfo(devicePublicKey, out _);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, eph.DeriveRawSecretAgreement(device.PublicKey), 32,
            info: Encoding.UTF8.GetBytes(info));
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var iv = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(iv, plain, cipher, tag);
        return new JsonObject
        {
            ["ephPub"] = Convert.ToBase64String(eph.ExportSubjectPublicKeyInfo()),
            ["iv"] = Convert.ToBase64String(iv),
            ["tag"] = Convert.ToBase64String(tag),
            ["ciphertext"] = Convert.ToBase64String(cipher),
            ["info"] = info,
            ["configHash"] = Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant(),
        };
    }

    private static IEnumerable<YamlNode> Sequence(YamlMappingNode map, string key) =>
        map.Children.TryGetValue(key, out var node) && node is YamlSequenceNode seq ? seq.Children : [];

    private static string Scalar(YamlMappingNode map, string key) =>
        map.Children.TryGetValue(key, out var node) && node is YamlScalarNode s ? s.Value ?? "" : "";
}
