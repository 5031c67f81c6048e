using System.Security.Cryptography;
using System.Text;

namespace CaldeRen.Agent.Core.Security;

/// <summary>
/// Підпис кожного запиту ключем агента: метод, шлях, час (зі зсувом ClockOffset), одноразовий
/// nonce і SHA-256 тіла, рядками через \n. Pair requests carry no agent uid.
/// </summary>
public sealed class RequestSigner
{
    private readonly ECDsa _key;
    private readonly string? _agentUid;

    public RequestSigner(ECDsa key, string? agentUid = null)
    {
        _key = key;
        _agentUid = agentUid;
    }

    /// <summary>Час сервера мінус локальний; додається до часу підпису.</summary>
    public TimeSpan ClockOffset { get; set; }

    /// <summary>Додає заголовки X-Agent-Uid, X-Timestamp, X-Nonce і X-Signature.</summary>
    public void Sign(HttpRequestMessage request, byte[] body)
    {
        string timestamp = (DateTimeOffset.UtcNow + ClockOffset).ToUnixTimeSeconds().ToString();
        string nonce = Base64Url.Encode(RandomNumberGenerator.GetBytes(16));
        string canonical = string.Join('\n', request.Method.Method, request.RequestUri!.AbsolutePath,
            timestamp, nonce, Convert.ToHexStringLower(SHA256.HashData(body)));
        byte[] signature = _key.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256);

        if (_agentUid is not null) request.Headers.Add("X-Agent-Uid", _agentUid);
        request.Headers.Add("X-Timestamp", timestamp);
        request.Headers.Add("X-Nonce", nonce);
        request.Headers.Add("X-Signature", Base64Url.Encode(signature));
    }
}
