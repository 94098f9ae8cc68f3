/*
 * Tests of the service control and the protected folder, run here on the stand-ins for sc.exe, the
 * registry and the folder ACL. Each test gets a registry folder of its own through
 * REGISTRO_WINDOWS, so the tests of this collection never run in parallel.
 */
using System.Diagnostics;
using valvotia.combinado.win.comum.Services;
using valvotia.combinado.win.comum.Services.Atualizacao;

[Collection("Registro")]
public sealed class WindowsTests : IDisposable
{
    private readonly string _registro = Directory.CreateTempSubdirectory().FullName;

    public WindowsTests() => Environment.SetEnvironmentVariable("REGISTRO_WINDOWS", _registro);

    public void Dispose()
    {
        // Cleared before the folder is deleted, so anything that runs afterwards falls back to the
        // default folder under temp.
        Environment.SetEnvironmentVariable("REGISTRO_WINDOWS", null);
        Directory.Delete(_registro, true);
    }

    [Fact]
    public void Servico_criado_como_o_instalador_cria_inicia_e_para()
    {
        // Arguments follow sc's form: each option name ends in = and its value is a separate
        // argument.
        ControleServicoWindows.RunSc("create", "CombinadoServico", "binPath=", "\"/opt/Combinado/CombinadoServico.exe\"",
            "start=", "auto", "DisplayName=", "Combinado em Família");

        Assert.True(ControleServicoWindows.Existe());
        Assert.True(ControleServicoWindows.IniciarEConferir(TimeSpan.FromSeconds(5)));
        Assert.True(ControleServicoWindows.Rodando());
        Assert.True(ControleServicoWindows.Parar(TimeSpan.FromSeconds(5)));
        Assert.False(ControleServicoWindows.Rodando());
    }

    [Fact]
    public void Servico_inexistente_nao_existe_e_nao_inicia()
    {
        var relogio = Stopwatch.StartNew();

        Assert.False(ControleServicoWindows.Existe());
        // An unknown service must give up, not wait. The 10-second bound at the end catches a
        // start check that hangs well past its 2-second timeout.
        Assert.False(ControleServicoWindows.IniciarEConferir(TimeSpan.FromSeconds(2)));
        Assert.True(relogio.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void EncerrarAgentes_encerra_o_processo_CombinadoAgente()
    {
        var agente = Path.Combine(_registro, "CombinadoAgente");
        // A copy of sleep named CombinadoAgente gives a process with that name, running for 60
        // seconds unless it is ended.
        File.Copy("/bin/sleep", agente);
        using var processo = Process.Start(agente, "60");

        ControleServicoWindows.EncerrarAgentes();

        Assert.True(processo.WaitForExit(5_000));
    }

    [Fact]
    public void CriarProtegida_cria_a_pasta_aninhada_so_para_o_dono()
    {
        // Two levels that do not exist yet, so the folder is created along with its parent, and
        // the mode is checked on the innermost one.
        var pasta = ProtecaoPasta.CriarProtegida(Path.Combine(_registro, "dados", "atualizacoes"));

        Assert.True(pasta.Exists);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
            File.GetUnixFileMode(pasta.FullName));
    }
}
