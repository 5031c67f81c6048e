namespace CaldeRen.Agent.Core.Security;

/// <summary>Base64url без доповнення (RFC 4648 §5), як його чекає платформа.</summary>
public static class Base64Url
{
    public static string Encode(byte[] data) => System.Buffers.Text.Base64Url.EncodeToString(data);
}
