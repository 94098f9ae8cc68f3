/*
 * Checks a downloaded package against its manifest and compares version strings, using only bytes
 * already in memory. Verificar compares the package's SHA-256 with the manifest hash, then decodes
 * the base-64 signature and checks it against the PEM public key. It returns a message on the
 * first failure and null on success.
 */
using System.Security.Cryptography;

namespace valvotia.combinado.win.comum.Services.Atualizacao;

/// <summary>
/// Integridade e autenticidade do pacote baixado: SHA-256 do ZIP nos metadados e
/// assinatura ECDSA (formato DER, RFC 3279) em base-64 contra a chave pública do App.
/// Sem rede — tudo síncrono sobre bytes já em memória.
/// </summary>
public static class VerificadorPacote
{
    /// <summary>SHA-256 em hexadecimal minúsculo (mesmo formato do manifesto).</summary>
    public static string Sha256Hex(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Confere o pacote. Devolve null quando íntegro e autêntico; caso contrário, um
    /// texto descritivo do problema.
    /// </summary>
    public static string? Verificar(byte[] pacote, ManifestoAtualizacao manifesto, string chavePublicaPem)
    {
        // A null manifest hash never equals the computed hex, so the check fails here before any
        // signature work.
        if (!string.Equals(Sha256Hex(pacote), manifesto.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            return "SHA-256 do pacote não confere com o manifesto.";

        byte[] assinatura;
        try
        {
            // A missing signature becomes an empty array, so it goes on to verification instead of
            // the FormatException branch.
            assinatura = Convert.FromBase64String(manifesto.Assinatura ?? string.Empty);
        }
        catch (FormatException)
        {
            return "Assinatura em formato inválido.";
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(chavePublicaPem);

            // The signature must be in DER sequence form over the raw package bytes, hashed with
            // SHA-256.
            return ecdsa.VerifyData(pacote, assinatura, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)
                ? null
                : "Assinatura do pacote inválida.";
        }
        catch (CryptographicException ex)
        {
            return "Falha ao conferir a assinatura: " + ex.Message;
        }
    }

    /// <summary>
    /// Compara versões (maior.menor.build) — estritamente mais nova.
    /// A revisão é ignorada; build ausente conta como zero.
    /// </summary>
    public static bool EhMaisNova(string manifesto, string instalada)
    {
        // Both strings need at least major.minor to parse. An unparseable value returns false, so
        // it is never treated as newer.
        if (!Version.TryParse(manifesto, out var vm) || !Version.TryParse(instalada, out var vi))
            return false;

        return Normalizar(vm) > Normalizar(vi);
    }

    /// <summary>
    /// An absent build parses as -1, and Math.Max turns it into 0, so "1.2" equals "1.2.0".
    /// </summary>
    private static Version Normalizar(Version v)
        => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));
}
