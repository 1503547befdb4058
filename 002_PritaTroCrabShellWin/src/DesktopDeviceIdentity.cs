/*
 * Returns the machine's device identity: it reads device_identity.json from the runtime state
 * directory, or builds an identity the first time and saves it there. When building one, the
 * instance code comes from configuration if given, otherwise from the binding in
 * account_session.json, and otherwise is generated at random. Missing machine IDs and host names
 * are filled in the same way. Every identity, whether read or created, goes through Validate, so a
 * malformed stored file throws InvalidDataException instead of being replaced.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PritaTro.CrabShellWin;

/// <summary>
/// 本机设备身份；会话账户和 Recovery 修改都不能替换这份身份。
/// </summary>
internal sealed record DesktopDeviceIdentity(
    string Schema,
    string InstanceCode,
    string MachineID,
    string HostName,
    string CreatedAt)
{
    private const string IdentitySchema = "wincrabshell.desktop_device_identity.v1";
    /// <summary>
    /// Instance code and machine ID must be 1 to 128 characters of letters, digits, dot, underscore
    /// or hyphen; the host name is not checked against this pattern.
    /// </summary>
    private static readonly Regex IdentitySegment = new("^[A-Za-z0-9._-]{1,128}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// 读取本机设备身份；不存在时才生成身份。
    /// </summary>
    /// <param name="runtimeStateDir">本机运行时状态目录。</param>
    /// <param name="configuredInstanceCode">兼容旧配置的实例代码；已有设备身份时忽略。</param>
    /// <param name="configuredMachineID">兼容旧配置的机器代码；已有设备身份时忽略。</param>
    /// <param name="configuredHostName">兼容旧配置的主机名；已有设备身份时忽略。</param>
    /// <returns>已经通过校验的本机设备身份。</returns>
    public static DesktopDeviceIdentity LoadOrCreate(
        string runtimeStateDir,
        string configuredInstanceCode,
        string configuredMachineID,
        string configuredHostName)
    {
        Directory.CreateDirectory(runtimeStateDir);
        var path = Path.Combine(runtimeStateDir, "device_identity.json");
        // Once the file exists, the configured values are ignored, and a bad file throws rather
        // than falling back.
        if (File.Exists(path))
        {
            return Read(path);
        }

        // Null inputs become empty strings, so the Length checks below treat them as absent.
        var instanceCode = configuredInstanceCode?.Trim() ?? "";
        var machineID = configuredMachineID?.Trim() ?? "";
        var hostName = configuredHostName?.Trim() ?? "";
        DesktopDeviceIdentity identity;
        if (instanceCode.Length > 0)
        {
            identity = Create(instanceCode, machineID, hostName);
        }
        else if (TryReadLegacySessionIdentity(runtimeStateDir, out var legacy))
        {
            identity = legacy!;
        }
        else
        {
            identity = Create("", machineID, hostName);
        }

        // The identity is saved before it is returned, so later calls take the Read path and get
        // the same values.
        WriteAtomically(path, identity);
        return identity;
    }

    public JsonObject ToJson()
    {
        return new JsonObject
        {
            ["schema"] = Schema,
            ["instance_code"] = InstanceCode,
            ["machine_id"] = MachineID,
            ["host_name"] = HostName,
            ["created_at"] = CreatedAt,
        };
    }

    private static DesktopDeviceIdentity Create(string instanceCode, string machineID, string hostName)
    {
        if (instanceCode.Length == 0)
        {
            // RandomHex(12) gives 24 hex characters, so the generated code is 32 characters long,
            // well within the 128 limit.
            instanceCode = "desktop-" + RandomHex(12);
        }

        if (machineID.Length == 0)
        {
            // 24 bytes give 48 hex characters, 56 characters with the prefix.
            machineID = "machine-" + RandomHex(24);
        }

        if (hostName.Length == 0)
        {
            hostName = Environment.MachineName;
        }

        return Validate(new DesktopDeviceIdentity(
            IdentitySchema,
            instanceCode,
            machineID,
            hostName,
            DateTimeOffset.UtcNow.ToString("O")));
    }

    private static DesktopDeviceIdentity Read(string path)
    {
        // A JSON array or null literal throws here; malformed JSON throws from JsonNode.Parse.
        var root = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject
            ?? throw new InvalidDataException("desktop_device_identity_invalid");
        return Validate(new DesktopDeviceIdentity(
            NodeString(root["schema"]),
            NodeString(root["instance_code"]),
            NodeString(root["machine_id"]),
            NodeString(root["host_name"]),
            NodeString(root["created_at"])));
    }

    private static bool TryReadLegacySessionIdentity(string runtimeStateDir, out DesktopDeviceIdentity? identity)
    {
        identity = null;
        var path = Path.Combine(runtimeStateDir, "account_session.json");
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var root = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject;
            // If binding or instance is missing, the lookups yield null, which NodeString turns
            // into empty strings.
            var instance = root?["binding"]?["instance"] as JsonObject;
            var instanceCode = NodeString(instance?["instance_code"]);
            var machineID = NodeString(instance?["machine_id"]);
            if (instanceCode.Length == 0 || machineID.Length == 0)
            {
                return false;
            }

            // Create adds a fresh CreatedAt timestamp and fills in a missing host name; if
            // Validate throws, the catch below turns that into false.
            identity = Create(instanceCode, machineID, NodeString(instance?["host_name"]));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static DesktopDeviceIdentity Validate(DesktopDeviceIdentity identity)
    {
        if (identity.Schema != IdentitySchema
            || !IdentitySegment.IsMatch(identity.InstanceCode)
            || !IdentitySegment.IsMatch(identity.MachineID)
            || string.IsNullOrWhiteSpace(identity.HostName)
            || !DateTimeOffset.TryParse(identity.CreatedAt, out _))
        {
            throw new InvalidDataException("desktop_device_identity_invalid");
        }

        return identity;
    }

    private static void WriteAtomically(string path, DesktopDeviceIdentity identity)
    {
        // The random suffix keeps concurrent writers from sharing one temporary file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(
                temporaryPath,
                identity.ToJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
            // Passing true lets the move replace an existing identity file.
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // The temporary file is left over only when writing or moving failed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static string RandomHex(int byteCount)
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(byteCount)).ToLowerInvariant();
    }

    private static string NodeString(JsonNode? node)
    {
        // GetValue<string> throws for a number, boolean or nested node, so a wrongly typed field
        // fails Read.
        return node?.GetValue<string>()?.Trim() ?? "";
    }
}
