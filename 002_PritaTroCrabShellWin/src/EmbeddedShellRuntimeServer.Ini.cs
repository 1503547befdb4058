/*
 * Reads and writes INI files as case-insensitive section-to-key-to-value dictionaries. ReadIniFile
 * parses lines into sections through IniSet. WriteIniFileAtomic emits a fixed list of known
 * sections first, then the rest alphabetically, writing a .tmp sibling that then replaces the
 * target.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer
{
    /// <summary>
    /// A missing file yields an empty result. Lines starting with ; or # after trimming are
    /// skipped. Pairs before the first section header, lines without '=' and lines starting with
    /// '=' are dropped. Only the first '=' splits, so "a = b=c" gives key "a" and value "b=c"; a
    /// repeated key keeps the last value, and a repeated header merges.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ReadIniFile(string path)
    {
        var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return ini;
        var section = "";
        foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                if (!ini.ContainsKey(section)) ini[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            var equals = line.IndexOf('=');
            if (equals <= 0 || section.Length == 0) continue;
            IniSet(ini, section, line[..equals].Trim(), line[(equals + 1)..].Trim());
        }
        return ini;
    }

    private static void IniSet(Dictionary<string, Dictionary<string, string>> ini, string section, string key, string value)
    {
        if (!ini.TryGetValue(section, out var values))
        {
            values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ini[section] = values;
        }
        values[key] = value ?? "";
    }

    /// <summary>
    /// Known sections are written in list order, and any others follow in case-insensitive name
    /// order. The text goes to path.tmp first; File.Replace swaps it over an existing file, and
    /// File.Move is used when none exists. PrivateCredentialFiles.Prepare runs on both paths before
    /// the write.
    /// </summary>
    private static void WriteIniFileAtomic(string path, Dictionary<string, Dictionary<string, string>> ini)
    {
        var order = new[] { "SERVER", "LOG", "Trace", "HOSTTYPE", "ECCS", "WCS", "IOT", "MQTT", "SYNC_VERSION" };
        var sb = new StringBuilder();
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in order)
        {
            if (!ini.ContainsKey(section)) continue;
            AppendIniSection(sb, section, ini[section]);
            written.Add(section);
        }
        foreach (var section in ini.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            if (written.Contains(section)) continue;
            AppendIniSection(sb, section, ini[section]);
        }
        var tmp = path + ".tmp";
        PrivateCredentialFiles.Prepare(path);
        PrivateCredentialFiles.Prepare(tmp);
        File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    /// <summary>
    /// A blank line separates sections after the first, and keys are written in case-insensitive
    /// order, so output is stable for the same content.
    /// </summary>
    private static void AppendIniSection(StringBuilder sb, string section, Dictionary<string, string> values)
    {
        if (sb.Length > 0) sb.AppendLine();
        sb.Append('[').Append(section).AppendLine("]");
        foreach (var kv in values.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)) sb.Append(kv.Key).Append('=').AppendLine(kv.Value ?? "");
    }
}
