/*
 * Downloads, checks and unpacks an update package so a separate step can install it. BuscarAsync
 * reads the manifest from the update site, compares versions and fetches the zip. It then passes
 * the bytes to ConferirEExtrair, which checks the name, the size and the VerificadorPacote result,
 * extracts into a folder named after the version, and requires the three executables. Every
 * outcome is a Resultado, and only success carries a folder.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace valvotia.combinado.win.comum.Services.Atualizacao;

/// <summary>
/// Procura atualização no site de atualizações, baixa e confere o pacote (sha256 e assinatura, por
/// VerificadorPacote) e o extrai numa pasta de downloads. Nada é instalado aqui.
/// </summary>
public partial class BuscadorAtualizacao(HttpClient http, string urlAtualizacoes, string? chavePublicaPem = null)
{
    /// <summary>
    /// 300 MiB, that is 314,572,800 bytes.
    /// </summary>
    private const long TamanhoMaximo = 300L * 1024 * 1024;

    private const string ChavePublicaPadrao = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEr8nZXrGUCu8f4UaGw04X3qG6UDvB\nd1VQbi96Xq965Vk60a4KRuCc34EBW6NmwMykjrOJ9R+ChR/EPyiACxPjBg==\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Files that must sit at the top of the extracted folder; a package that lacks any of them is
    /// discarded.
    /// </summary>
    public static readonly string[] Obrigatorios = ["CombinadoServico.exe", "CombinadoAgente.exe", "CombinadoAtualizador.exe"];

    private readonly HttpClient _http = http;
    /// <summary>
    /// The added slash makes relative names resolve inside the last path segment instead of
    /// replacing it; any address that isn't https throws at construction.
    /// </summary>
    private readonly Uri _base =
        Uri.TryCreate(urlAtualizacoes.TrimEnd('/') + "/", UriKind.Absolute, out var endereco) && endereco.Scheme == Uri.UriSchemeHttps
            ? endereco
            : throw new ArgumentException("O endereço das atualizações precisa ser https: " + urlAtualizacoes);
    private readonly string _chavePublicaPem = chavePublicaPem ?? ChavePublicaPadrao;

    // combinado-1.0.3.zip, e nada mais.
    [GeneratedRegex(@"^combinado-\d+\.\d+\.\d+\.zip$")]
    private static partial Regex NomePacote();

    public record Resultado(string Situacao, string? VersaoNova = null, string? Pasta = null)
    {
        /// <summary>
        /// Only the success return sets Pasta, so every refusal or "no new version" message gives
        /// false.
        /// </summary>
        public bool Pronta => Pasta is not null;
    }

    public async Task<Resultado> BuscarAsync(string versaoAtual, string pastaDownloads, CancellationToken ct = default)
    {
        // The tick count changes the query on every call, so an intermediate cache can't serve an
        // older manifest.
        var url = new Uri(_base, "versao.json?t=" + DateTime.UtcNow.Ticks);
        var manifesto = await _http.GetFromJsonAsync(url, ManifestoJson.Default.ManifestoAtualizacao, ct);
        if (manifesto is null) return new Resultado("Manifesto vazio.");
        if (!VerificadorPacote.EhMaisNova(manifesto.Versao, versaoAtual))
            return new Resultado($"Sem versão nova (site {manifesto.Versao}, PC {versaoAtual}).");
        // The pattern allows only a bare file name, so resolving it against the base can't reach
        // outside the update folder.
        if (!NomePacote().IsMatch(manifesto.Pacote ?? ""))
            return new Resultado("Nome de pacote inválido no manifesto: " + manifesto.Pacote);

        using var resposta = await _http.GetAsync(new Uri(_base, manifesto.Pacote), HttpCompletionOption.ResponseHeadersRead, ct);
        resposta.EnsureSuccessStatusCode();
        // The header check rejects an announced oversize package before the body is read; the
        // length check after reading covers a missing or understated header.
        if (resposta.Content.Headers.ContentLength is > TamanhoMaximo)
            return new Resultado("Pacote grande demais.", manifesto.Versao);
        var bytes = await resposta.Content.ReadAsByteArrayAsync(ct);
        if (bytes.Length > TamanhoMaximo)
            return new Resultado("Pacote grande demais.", manifesto.Versao);

        return ConferirEExtrair(bytes, manifesto, pastaDownloads, _chavePublicaPem);
    }

    /// <summary>Confere o pacote e extrai em pasta/(versao). Não usa a rede.</summary>
    public static Resultado ConferirEExtrair(byte[] bytes, ManifestoAtualizacao manifesto, string pastaDownloads, string? chavePublicaPem = null)
    {
        // Repeated from BuscarAsync because this public method can be given bytes and a manifest
        // from any caller.
        if (!NomePacote().IsMatch(manifesto.Pacote ?? ""))
            return new Resultado("Nome de pacote inválido no manifesto: " + manifesto.Pacote);
        if (bytes.Length > TamanhoMaximo)
            return new Resultado("Pacote grande demais.", manifesto.Versao);
        var falha = VerificadorPacote.Verificar(bytes, manifesto, chavePublicaPem ?? ChavePublicaPadrao);
        if (falha is not null)
            return new Resultado("Pacote RECUSADO: " + falha, manifesto.Versao);

        var pasta = Path.Combine(pastaDownloads, manifesto.Versao);
        // Removing an earlier folder for the same version stops stale files from mixing with the
        // new ones.
        if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
        Directory.CreateDirectory(pasta);
        using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
            zip.ExtractToDirectory(pasta, true);

        var ausente = Obrigatorios.FirstOrDefault(r => !File.Exists(Path.Combine(pasta, r)));
        if (ausente is not null)
        {
            // Deleting the folder leaves no partial package under this version, and Pasta stays
            // null so Pronta is false.
            Directory.Delete(pasta, true);
            return new Resultado("Pacote sem " + ausente, manifesto.Versao);
        }
        return new Resultado("Versão " + manifesto.Versao + " conferida.", manifesto.Versao, pasta);
    }

    /// <summary>Apaga as pastas da pasta de downloads, menos a indicada em paraManter.</summary>
    public static void LimparDownloads(string pastaDownloads, string? paraManter = null)
    {
        if (!Directory.Exists(pastaDownloads)) return;
        foreach (var pasta in Directory.EnumerateDirectories(pastaDownloads))
        {
            // When paraManter is null it matches no name, so every folder goes; folders that fail
            // to delete are kept silently.
            if (string.Equals(Path.GetFileName(pasta), paraManter, StringComparison.OrdinalIgnoreCase)) continue;
            try { Directory.Delete(pasta, true); } catch { }
        }
    }
}
