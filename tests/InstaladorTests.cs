/*
 * Tests of the installer's start, run as the built program: the silent mode writes its outcome to
 * instalacao.log in the data folder, and the interactive mode prints the package source, each
 * stage and the failure's message.
 */
using System.Diagnostics;
using valvotia.combinado.win.comum.Configuration;

public sealed class InstaladorTests
{
    private static (int Codigo, string Saida) Rodar(params string[] argumentos)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "CombinadoInstalador"), argumentos)
        {
            RedirectStandardOutput = true,
        };
        using var processo = Process.Start(info)!;
        var saida = processo.StandardOutput.ReadToEnd();
        processo.WaitForExit();
        return (processo.ExitCode, saida);
    }

    [Fact]
    public void Silencioso_registra_a_falha_no_log_e_sai_com_1()
    {
        var log = Path.Combine(CaminhosCombinado.PastaDados, "instalacao.log");
        int antes = File.Exists(log) ? File.ReadAllLines(log).Length : 0;

        var (codigo, _) = Rodar("--quiet", "--url", "http://127.0.0.1/");

        Assert.Equal(1, codigo);
        var linhas = File.ReadAllLines(log);
        Assert.Equal(antes + 1, linhas.Length);
        Assert.Contains("Falhou (silencioso): O endereço das atualizações precisa ser https", linhas[^1]);
    }

    [Fact]
    public void Interativo_mostra_a_origem_a_etapa_e_a_falha()
    {
        var (codigo, saida) = Rodar("--url", "http://127.0.0.1/");

        Assert.Equal(1, codigo);
        Assert.Equal(
            ["Pacote: baixado de http://127.0.0.1/", "Etapa: Baixar",
             "O endereço das atualizações precisa ser https: http://127.0.0.1/"],
            saida.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }
}
