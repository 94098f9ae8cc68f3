/*
 * Tests of the update library's jobs: download and check through BuscarAsync, check and extract
 * with no network through ConferirEExtrair, version comparison, copy over with preserved files and
 * cleanup of the downloads folder. Signed packages use a key pair made here, handed in as
 * chavePublicaPem; the built-in key stays as it is.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using valvotia.combinado.win.comum.Services.Atualizacao;

public sealed class AtualizacaoTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets an empty temporary folder of
    /// its own, and Dispose deletes it recursively along with any version folders the test
    /// extracted.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// A fresh P-256 key pair per test signs the packages here; its public half goes in as
    /// chavePublicaPem, so signature checks pass without the built-in key.
    /// </summary>
    private readonly ECDsa _chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _chave.Dispose();
        Directory.Delete(_pasta, true);
    }

    private string ChavePublica => _chave.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Each entry holds its own name as text. The ZipArchive must be disposed before ToArray,
    /// because the archive's central directory is only written on disposal; without it the bytes
    /// would not open as a zip.
    /// </summary>
    private static byte[] Zip(params string[] nomes)
    {
        using var memoria = new MemoryStream();
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create))
            foreach (var nome in nomes)
                using (var escrita = new StreamWriter(zip.CreateEntry(nome).Open()))
                    escrita.Write(nome);
        return memoria.ToArray();
    }

    /// <summary>
    /// The smallest package the checks accept: every required executable, plus an appsettings.json
    /// to copy.
    /// </summary>
    private static byte[] PacoteCompleto() => Zip([.. BuscadorAtualizacao.Obrigatorios, "appsettings.json"]);

    /// <summary>
    /// The manifest matches the zip byte for byte. Sha256 is the hex hash, and Assinatura is a
    /// DER-encoded ECDSA signature over SHA-256 of the zip, in Base64. With the default version the
    /// package is named combinado-1.0.3.zip.
    /// </summary>
    private ManifestoAtualizacao Assinado(byte[] zip, string versao = "1.0.3") => new()
    {
        Versao = versao,
        Pacote = $"combinado-{versao}.zip",
        Sha256 = VerificadorPacote.Sha256Hex(zip),
        Assinatura = Convert.ToBase64String(_chave.SignData(zip, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
    };

    /// <summary>Site de atualizações em memória: versao.json e o zip, com o tamanho anunciado opcional.</summary>
    private sealed class Site(ManifestoAtualizacao manifesto, byte[] zip, long? tamanhoAnunciado = null) : HttpMessageHandler
    {
        /// <summary>
        /// Records request paths in order, so a test can check which files were fetched and in what
        /// sequence.
        /// </summary>
        public List<string> Pedidos { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
        {
            Pedidos.Add(pedido.RequestUri!.AbsolutePath);
            // Any path ending in /versao.json gets the manifest and anything else gets the zip.
            // tamanhoAnunciado overrides Content-Length, so an oversized download can be announced
            // without sending that many bytes.
            HttpContent corpo = pedido.RequestUri.AbsolutePath.EndsWith("/versao.json")
                ? JsonContent.Create(manifesto, ManifestoJson.Default.ManifestoAtualizacao)
                : new ByteArrayContent(zip) { Headers = { ContentLength = tamanhoAnunciado ?? zip.Length } };
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = corpo });
        }
    }

    /// <summary>
    /// The default current version 0.0.0 makes any numeric manifest version count as newer.
    /// </summary>
    private async Task<BuscadorAtualizacao.Resultado> Buscar(Site site, string versaoAtual = "0.0.0")
    {
        using var http = new HttpClient(site);
        return await new BuscadorAtualizacao(http, "https://site.test/atualizacoes", ChavePublica)
            .BuscarAsync(versaoAtual, _pasta);
    }

    [Fact]
    public async Task BuscarAsync_baixa_confere_e_extrai_na_pasta_da_versao()
    {
        var zip = PacoteCompleto();
        var site = new Site(Assinado(zip), zip);

        var r = await Buscar(site);

        // Situacao is the assertion message, so a failure shows why the update was not ready.
        Assert.True(r.Pronta, r.Situacao);
        Assert.Equal(Path.Combine(_pasta, "1.0.3"), r.Pasta);
        Assert.True(File.Exists(Path.Combine(r.Pasta!, "CombinadoServico.exe")));
        // The base address has no trailing slash, yet both requests land under /atualizacoes/, so
        // the file names are joined with a separator.
        Assert.Equal(["/atualizacoes/versao.json", "/atualizacoes/combinado-1.0.3.zip"], site.Pedidos);
    }

    [Fact]
    public async Task BuscarAsync_para_sem_versao_nova_nome_invalido_ou_pacote_grande()
    {
        var zip = PacoteCompleto();

        // The same version as the one installed stops the search before the package is downloaded.
        var mesma = await Buscar(new Site(Assinado(zip), zip), versaoAtual: "1.0.3");
        Assert.StartsWith("Sem versão nova", mesma.Situacao);

        var manifesto = Assinado(zip);
        // A name that climbs out of the folder with .. must be refused.
        manifesto.Pacote = "../combinado-1.0.3.zip";
        var nome = await Buscar(new Site(manifesto, zip));
        Assert.StartsWith("Nome de pacote inválido", nome.Situacao);

        // 300 MiB plus one byte, 314572801, is just over the limit, so a limit of 300 MiB stops it
        // on the announced size alone.
        var grande = await Buscar(new Site(Assinado(zip), zip, tamanhoAnunciado: 300L * 1024 * 1024 + 1));
        Assert.Equal("Pacote grande demais.", grande.Situacao);

        Assert.False(mesma.Pronta || nome.Pronta || grande.Pronta);
        // None of the three refusals may leave a file or folder behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_pasta));
    }

    [Fact]
    public void ConferirEExtrair_recusa_sha_assinatura_ou_executavel_ausente()
    {
        var zip = PacoteCompleto();

        var adulterado = Assinado(zip);
        // The hash of three other bytes, so only the SHA-256 check can fail here.
        adulterado.Sha256 = VerificadorPacote.Sha256Hex([1, 2, 3]);
        Assert.Equal("Pacote RECUSADO: SHA-256 do pacote não confere com o manifesto.",
            BuscadorAtualizacao.ConferirEExtrair(zip, adulterado, _pasta, ChavePublica).Situacao);

        using var outraChave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal("Pacote RECUSADO: Assinatura do pacote inválida.",
            BuscadorAtualizacao.ConferirEExtrair(zip, Assinado(zip), _pasta, outraChave.ExportSubjectPublicKeyInfoPem()).Situacao);
        // Sem chave informada vale a do fabricante, que não assinou este pacote.
        Assert.StartsWith("Pacote RECUSADO:", BuscadorAtualizacao.ConferirEExtrair(zip, Assinado(zip), _pasta).Situacao);

        // Correctly signed and hashed, but missing the agent, so the refusal comes from the
        // contents check and no version folder may remain.
        var semAgente = Zip("CombinadoServico.exe", "CombinadoAtualizador.exe");
        var r = BuscadorAtualizacao.ConferirEExtrair(semAgente, Assinado(semAgente), _pasta, ChavePublica);
        Assert.Equal("Pacote sem CombinadoAgente.exe", r.Situacao);
        Assert.False(r.Pronta);
        Assert.False(Directory.Exists(Path.Combine(_pasta, "1.0.3")));
    }

    [Fact]
    public void EhMaisNova_so_para_versao_estritamente_maior()
    {
        Assert.False(VerificadorPacote.EhMaisNova("1.2", "1.2.0"));
        Assert.False(VerificadorPacote.EhMaisNova("1.2.0", "1.2"));
        Assert.False(VerificadorPacote.EhMaisNova("1.2.0.9", "1.2.0"));
        Assert.True(VerificadorPacote.EhMaisNova("1.2.1", "1.2"));
        Assert.False(VerificadorPacote.EhMaisNova("nova", "0.0.0"));
    }

    [Fact]
    public void CopiarPasta_preserva_o_appsettings_do_topo_e_nao_apaga_nada()
    {
        string origem = Path.Combine(_pasta, "origem"), destino = Path.Combine(_pasta, "destino");
        Directory.CreateDirectory(Path.Combine(origem, "sub"));
        Directory.CreateDirectory(Path.Combine(destino, "sub"));
        foreach (var arquivo in new[] { "appsettings.json", "sub/appsettings.json", "novo.txt" })
            File.WriteAllText(Path.Combine(origem, arquivo), "novo");
        foreach (var arquivo in new[] { "appsettings.json", "sub/appsettings.json", "velho.txt" })
            File.WriteAllText(Path.Combine(destino, arquivo), "velho");

        // Only the top-level appsettings.json is protected. The nested one is overwritten, and
        // files that exist only in the destination are kept.
        AplicadorAtualizacao.CopiarPasta(origem, destino, AplicadorAtualizacao.Preservar);

        Assert.Equal("velho", File.ReadAllText(Path.Combine(destino, "appsettings.json")));
        Assert.Equal("novo", File.ReadAllText(Path.Combine(destino, "sub/appsettings.json")));
        Assert.Equal("novo", File.ReadAllText(Path.Combine(destino, "novo.txt")));
        Assert.True(File.Exists(Path.Combine(destino, "velho.txt")));
    }

    [Fact]
    public void LimparDownloads_apaga_todas_as_versoes_menos_a_mantida()
    {
        foreach (var versao in new[] { "1.0.1", "1.0.2", "1.0.3" })
            Directory.CreateDirectory(Path.Combine(_pasta, versao, "sub"));

        // Every version folder except 1.0.2 is removed, together with its subfolders.
        BuscadorAtualizacao.LimparDownloads(_pasta, paraManter: "1.0.2");

        Assert.Equal([Path.Combine(_pasta, "1.0.2")], Directory.EnumerateDirectories(_pasta));
    }
}
