/*
 * Installs or updates the app in one pass. ExecutarAsync gets a verified package, taken from
 * embedded resources through PacoteEmbutido or else downloaded, and stops the service and agents
 * so the files are free. It then copies over the install folder while keeping appsettings.json,
 * registers or reconfigures the Windows service with restart on failure, writes the uninstall
 * entry and starts the service. Each stage is reported through IProgress<Etapa> just before it
 * runs, and any failure surfaces as an exception. RodarSilenciosoAsync wraps the same path for
 * unattended runs and turns the outcome into a log line and exit code 0 or 1.
 */
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using valvotia.combinado.win.comum.Configuration;
using valvotia.combinado.win.comum.Services;
using valvotia.combinado.win.comum.Services.Atualizacao;
using Microsoft.Win32;

/// <summary>
/// Passo a passo: consegue o pacote da versão mais nova (embutido no próprio executável ou baixado),
/// copia para a pasta de instalação, registra o serviço do Windows e o liga.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Instalador
{
    /// <summary>
    /// Returned on success: the installed version and the panel address read from the installed
    /// appsettings.json.
    /// </summary>
    public record Resultado(string Versao, string PainelUrl);

    /// <summary>
    /// Stages in the order ExecutarAsync reports them.
    /// </summary>
    public enum Etapa
    {
        Baixar,
        Preparar,
        Copiar,
        Registrar,
        Iniciar,
    }

    /// <param name="url">De onde buscar o pacote da versão mais nova.</param>
    public static async Task<Resultado> ExecutarAsync(string url, IProgress<Etapa> etapa)
    {
        string destino = CaminhosCombinado.PastaInstalacao;
        // The data folder is protected before the downloads folder inside it, and CriarProtegida
        // rewrites the ACL on every call, so existing folders get their permissions reset as well.
        ProtecaoPasta.CriarProtegida(CaminhosCombinado.PastaDados);
        string downloads = Path.Combine(CaminhosCombinado.PastaDados, "atualizacoes");
        ProtecaoPasta.CriarProtegida(downloads);

        // ── 1) Conseguir a versão mais nova ──────────────────────────────────────
        // Com o pacote embutido no próprio executável é offline.
        // Só busca na internet se não tiver nada embutido.
        etapa.Report(Etapa.Baixar);
        BuscadorAtualizacao.Resultado r;
        // The embedded package always wins; url is only used when PacoteEmbutido returns null.
        if (PacoteEmbutido() is (var zip, var manifesto))
            r = BuscadorAtualizacao.ConferirEExtrair(zip, manifesto, downloads);
        else
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            // The fixed current version "0.0.0" is passed instead of reading what is installed.
            r = await new BuscadorAtualizacao(http, url).BuscarAsync("0.0.0", downloads);
        }
        // Nothing has been stopped or copied yet, so failing here leaves an existing install as it
        // was.
        if (!r.Pronta) throw new InvalidOperationException("Não deu para preparar a versão: " + r.Situacao);

        etapa.Report(Etapa.Preparar);
        bool existe = ControleServicoWindows.Existe();
        // The old service path must be read now, before step 4 rewrites binPath, or the old-folder
        // cleanup further down could never match it.
        string? pastaAntiga = existe ? CaminhoDoServico() : null;

        // ── 2) Parar o que está rodando (pra liberar os arquivos) ────────────────
        await Task.Run(() =>
        {
            // The service is stopped only when it exists, while agents are ended in every case.
            if (existe) ControleServicoWindows.Parar(TimeSpan.FromSeconds(60));
            ControleServicoWindows.EncerrarAgentes();
        });

        // ── 3) Copiar por cima – preservando o que é deste aparelho ──────────────
        // Copiar por cima NÃO apaga o que sobrou de versão velha.
        etapa.Report(Etapa.Copiar);
        // Files dropped from the new package stay in destino; appsettings.json is skipped only
        // when it already exists, so a first install still receives it.
        await Task.Run(() => AplicadorAtualizacao.CopiarPasta(
            r.Pasta, destino, AplicadorAtualizacao.Preservar));

        // Caminho do executável do serviço, na pasta de instalação.
        var exe = Path.Combine(destino, "CombinadoServico.exe");

        // ── 4) O serviço: instalar (1ª vez) ou atualizar o caminho ───────────────
        etapa.Report(Etapa.Registrar);
        await Task.Run(() =>
        {
            // A first install creates the service, while an update only rewrites binPath and start
            // type, leaving the rest of the service's settings as they were.
            if (!existe)
            {
                // sc é syntax nativa do Windows: chave=<valor>. Valor que tiver espaço ("Combinado em
                // Família") tem que vir em argumento separado, senão o sc toma só a primeira palavra.
                ControleServicoWindows.RunSc("create", "CombinadoServico", "binPath=", $"\"{exe}\"", "start=", "auto",
                    "DisplayName=", "Combinado em Família");
            }
            else
            {
                ControleServicoWindows.RunSc("config", "CombinadoServico", "binPath=", $"\"{exe}\"", "start=", "auto");
            }
            ControleServicoWindows.RunSc("description", "CombinadoServico",
                "Combinado em Família: limites de tempo combinados com o responsável.");
            // Restarts after 5000 ms on each of the first three failures; the failure count resets
            // after 86400 seconds without failures.
            ControleServicoWindows.RunSc("failure", "CombinadoServico", "reset=", "86400",
                "actions=", "restart/5000/restart/5000/restart/5000");
            // Runs after the copy so the size estimate and panel URL come from the installed
            // files.
            RegistrarEmAplicativos(destino, r.VersaoNova);
        });

        // ── 5) Ligar o serviço ───────────────────────────────────────────────────
        etapa.Report(Etapa.Iniciar);
        // If the start fails, the files are already replaced and the service registered; nothing
        // is rolled back.
        bool ligou = await Task.Run(() => ControleServicoWindows.IniciarEConferir(TimeSpan.FromSeconds(60)));
        if (!ligou)
            throw new InvalidOperationException(
                "O Combinado foi copiado, mas o serviço não iniciou. " +
                "Reinicie o computador e abra o instalador de novo.");

        // Apaga a pasta antiga C:\Combinado, se o serviço morava nela.
        if ((pastaAntiga?.Contains("C:\\Combinado", StringComparison.OrdinalIgnoreCase) ?? false)
            && Directory.Exists("C:\\Combinado"))
        {
            try { Directory.Delete("C:\\Combinado", recursive: true); } catch { }
        }

        // ── 6) Arrumar a casa: apaga o que já foi copiado ────────────────────────
        BuscadorAtualizacao.LimparDownloads(downloads);

        return new Resultado(r.VersaoNova, LerPainelUrl(destino));
    }

    // Entrada em "Aplicativos instalados" do Windows.
    private static void RegistrarEmAplicativos(string pasta, string versao)
    {
        // CreateSubKey opens the key when it exists, so reinstalling overwrites the same entry
        // instead of adding a second one.
        using var k = Registry.LocalMachine.CreateSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CombinadoEmFamilia")!;
        k.SetValue("DisplayName", "Combinado em Família");
        k.SetValue("DisplayVersion", versao);
        k.SetValue("Publisher", "Fabricante Exemplo");
        k.SetValue("DisplayIcon", Path.Combine(pasta, "CombinadoAgente.exe"));
        k.SetValue("InstallLocation", pasta);
        // Desinstala pelo Atualizador (--desinstalar).
        k.SetValue("UninstallString",
            $"\"{Path.Combine(pasta, "CombinadoAtualizador.exe")}\" --desinstalar");
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The size is written in kilobytes: 52,428,800 bytes divided by 1024 gives 51200.
        k.SetValue("EstimatedSize", (int)(TamanhoPasta(pasta) / 1024), RegistryValueKind.DWord);
        // A página do painel, lida do appsettings.json da instalação.
        k.SetValue("URLInfoAbout", LerPainelUrl(pasta));
    }

    private static string? CaminhoDoServico()
    {
        using var k = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\CombinadoServico");
        // The service's ImagePath holds the exe path inside quotes, as written by sc; trimming
        // spaces and then quotes turns "\"C:\\Combinado\\CombinadoServico.exe\"" into
        // C:\Combinado\CombinadoServico.exe. The result is null when the service key or value is
        // missing.
        return (k?.GetValue("ImagePath") as string)?.Trim().Trim('"');
    }

    private static string LerPainelUrl(string pasta)
    {
        try
        {
            // Reads Combinado.PainelUrl and drops trailing slashes. A missing file, bad JSON or
            // missing property all fall to the catch, while a JSON null gives an empty string.
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(pasta, "appsettings.json")));
            return (doc.RootElement.GetProperty("Combinado").GetProperty("PainelUrl")
                .GetString() ?? "").TrimEnd('/');
        }
        catch
        {
            return "https://combinado.example"; // sem o appsettings, fica com o endereço padrão.
        }
    }

    /// <summary>
    /// Sums the sizes in bytes of every file under pasta, subfolders included.
    /// </summary>
    private static long TamanhoPasta(string pasta) =>
        Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    // ── OFFLINE: o .exe carrega o pacote EMBUTIDO (resources "pacote.zip" + "versao.json") ──

    public static bool TemPacoteEmbutido() =>
        typeof(Instalador).Assembly.GetManifestResourceNames().Contains("pacote.zip");

    /// <summary>O pacote e o manifesto, lidos do próprio executável (<c>null</c> se não tem nenhum).</summary>
    public static (byte[] Zip, ManifestoAtualizacao Manifesto)? PacoteEmbutido()
    {
        var assembly = typeof(Instalador).Assembly;
        using var manifestoStream = assembly.GetManifestResourceStream("versao.json");
        using var zipStream = assembly.GetManifestResourceStream("pacote.zip");
        // Both resources are required; if either one is missing, there is no embedded package.
        if (manifestoStream is null || zipStream is null) return null;

        // A literal null in versao.json deserializes to null and is treated as no package.
        var manifesto = JsonSerializer.Deserialize(manifestoStream, ManifestoJson.Default.ManifestoAtualizacao);
        if (manifesto is null) return null;

        // A conferência e a extração são as mesmas de baixar por link.
        using var zip = new MemoryStream();
        // The whole zip is held in memory, because ConferirEExtrair takes it as a byte array.
        zipStream.CopyTo(zip);
        return (zip.ToArray(), manifesto);
    }

    // ── MODO SILENCIOSO (sem janela) ──

    /// <summary>Sem janela quando vem <c>--quiet</c>, <c>/s</c> e afins.</summary>
    public static bool Silencioso(string[] args) =>
        args.Any(a => a.TrimStart('/', '-').ToLowerInvariant() is "quiet" or "silent" or "q" or "s" or "verysilent");

    /// <summary>Roda o instalador sem tela e devolve o código de saída (0 = deu certo).</summary>
    public static async Task<int> RodarSilenciosoAsync(string[] args)
    {
        // The default address is used when --url is absent or is the last argument.
        string url = Argumento(args, "--url") ?? "https://combinado.example/atualizacoes/";
        try
        {
            // A Progress with no handler, so stage reports go nowhere.
            var r = await ExecutarAsync(url, new Progress<Etapa>());
            Registrar($"Instalado {r.Versao} (silencioso).");
            return 0;
        }
        catch (Exception ex)
        {
            Registrar("Falhou (silencioso): " + ex.Message);
            // The exception message goes to instalacao.log; the caller only sees 0 or 1.
            return 1; // qualquer falha vira 1
        }
    }
    /// <summary>
    /// Appends one timestamped line per run, and swallows logging errors so they cannot change the
    /// exit code.
    /// </summary>
    private static void Registrar(string texto)
    {
        try
        {
            Directory.CreateDirectory(CaminhosCombinado.PastaDados);
            File.AppendAllText(Path.Combine(CaminhosCombinado.PastaDados, "instalacao.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {texto}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Matches the flag exactly, case included, and returns the next argument: ["--url","x"] gives
    /// "x", and ["--url"] or a missing flag gives null.
    /// </summary>
    public static string? Argumento(string[] args, string nome)
    {
        int i = Array.IndexOf(args, nome);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
