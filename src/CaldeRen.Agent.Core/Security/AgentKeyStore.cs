using System.Security.Cryptography;

namespace CaldeRen.Agent.Core.Security;

/// <summary>
/// Ключ агента ECDSA P-256 за іменем. На Windows — у машинному сховищі CNG: спершу Platform
/// Crypto Provider (TPM), інакше програмний провайдер. Elsewhere CNG is not there, and a PKCS#8
/// key file under the data folder stands in for it.
/// </summary>
public static class AgentKeyStore
{
    private static readonly (CngProvider Provider, string Storage)[] Providers =
    {
        (CngProvider.MicrosoftPlatformCryptoProvider, "tpm"),
        (CngProvider.MicrosoftSoftwareKeyStorageProvider, "software"),
    };

    /// <summary>Відкриває наявний ключ; null, якщо його немає.</summary>
    public static ECDsa? TryOpen(string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            string path = KeyFile(name);
            if (!File.Exists(path)) return null;
            var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _);
            return key;
        }
        foreach (var (provider, _) in Providers)
        {
            try
            {
                if (CngKey.Exists(name, provider, CngKeyOpenOptions.MachineKey))
                    return new ECDsaCng(CngKey.Open(name, provider, CngKeyOpenOptions.MachineKey));
            }
            catch (CryptographicException) { /* провайдера немає — наступний */ }
        }
        return null;
    }

    /// <summary>Створює новий ключ і каже, де він зберігається: tpm або software.</summary>
    public static (ECDsa Key, string Storage) Create(string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            Directory.CreateDirectory(AgentPaths.KeysDir);
            File.WriteAllBytes(KeyFile(name), key.ExportPkcs8PrivateKey());
            return (key, "software");
        }
        CryptographicException? last = null;
        foreach (var (provider, storage) in Providers)
        {
            try
            {
                var cng = CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters
                {
                    Provider = provider,
                    KeyCreationOptions = CngKeyCreationOptions.MachineKey | CngKeyCreationOptions.OverwriteExistingKey,
                });
                return (new ECDsaCng(cng), storage);
            }
            catch (CryptographicException ex) { last = ex; }
        }
        throw last!;
    }

    /// <summary>Видаляє ключ, якщо він є.</summary>
    public static void Delete(string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            if (File.Exists(KeyFile(name))) File.Delete(KeyFile(name));
            return;
        }
        foreach (var (provider, _) in Providers)
        {
            try
            {
                if (CngKey.Exists(name, provider, CngKeyOpenOptions.MachineKey))
                    CngKey.Open(name, provider, CngKeyOpenOptions.MachineKey).Delete();
            }
            catch (CryptographicException) { }
        }
    }

    private static string KeyFile(string name) => Path.Combine(AgentPaths.KeysDir, name + ".key");
}
