using CaldeRen.Agent.Core.Specs;

namespace CaldeRen.Agent.Core.Api;

/// <summary>Початок звʼязування: публічний ключ і дані компʼютера.</summary>
public sealed class PairStartRequest
{
    /// <summary>SubjectPublicKeyInfo у base64url.</summary>
    public string PublicKey { get; set; } = "";
    /// <summary>tpm або software.</summary>
    public string KeyStorage { get; set; } = "";
    public string AgentVersion { get; set; } = "";
    public MachineInfo Machine { get; set; } = new();
}

public sealed class MachineInfo
{
    public string? Hostname { get; set; }
    public string? MacAddress { get; set; }
    public string? Motherboard { get; set; }
    public string? Os { get; set; }
    public string? Fingerprint { get; set; }
}

public sealed class PairStartResponse
{
    public string DeviceCode { get; set; } = "";
    /// <summary>Короткий код для QR і ручного введення.</summary>
    public string UserCode { get; set; } = "";
    /// <summary>Скільки секунд діє код.</summary>
    public int ExpiresIn { get; set; }
    /// <summary>Пауза між опитуваннями, секунди.</summary>
    public int Interval { get; set; }
}

public sealed class PairPollRequest
{
    public string DeviceCode { get; set; } = "";
}

public sealed class PairPollResponse
{
    /// <summary>pending, slow_down, expired або approved.</summary>
    public string Status { get; set; } = "";
    public string? Subdomain { get; set; }
    public string? AgentUid { get; set; }
}

public sealed class HeartbeatRequest
{
    public string SpecsHash { get; set; } = "";
}

public sealed class HeartbeatResponse
{
    /// <summary>ok або report_requested.</summary>
    public string Status { get; set; } = "";
}

public sealed class ReportRequest
{
    public string AgentVersion { get; set; } = "";
    public string CollectedAt { get; set; } = "";
    public string SpecsHash { get; set; } = "";
    public MachineSpecs Specs { get; set; } = new();
}

public sealed class ReportResponse
{
    /// <summary>Поля, що змінились від попереднього звіту.</summary>
    public string[]? ChangedFields { get; set; }
}

public sealed class AgentServerConfig
{
    public int ReportIntervalHours { get; set; }
}
