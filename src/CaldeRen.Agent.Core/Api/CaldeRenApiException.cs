using System.Net;

namespace CaldeRen.Agent.Core.Api;

/// <summary>Відповідь платформи з помилкою: {"error": код, "message": текст} і HTTP-статус.</summary>
public sealed class CaldeRenApiException : Exception
{
    public CaldeRenApiException(HttpStatusCode statusCode, string? errorCode, string message,
        DateTimeOffset? serverDate, TimeSpan? retryAfter) : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
        ServerDate = serverDate;
        RetryAfter = retryAfter;
    }

    public HttpStatusCode StatusCode { get; }
    /// <summary>Код помилки з тіла: agent_unknown, clock_skew, bad_signature, nonce_replayed…</summary>
    public string? ErrorCode { get; }
    /// <summary>Заголовок Date відповіді — для корекції годинника при clock_skew.</summary>
    public DateTimeOffset? ServerDate { get; }
    /// <summary>Retry-After для 429.</summary>
    public TimeSpan? RetryAfter { get; }
}
