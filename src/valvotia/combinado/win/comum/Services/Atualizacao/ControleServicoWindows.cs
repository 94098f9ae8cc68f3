/*
 * Controls the product's Windows service through sc.exe and ends its agent processes. Every state
 * check searches the text that sc prints for a query, and the stop and start helpers poll it once
 * per second until a deadline.
 */
using System.Diagnostics;

namespace valvotia.combinado.win.comum.Services.Atualizacao;

/// <summary>
/// Conversa com o Gerenciador de Serviços (SCM) pela ferramenta sc. Iniciar e parar o serviço exigem
/// administrador.
/// </summary>
public static class ControleServicoWindows
{
    private const string Servico = "CombinadoServico";

    public static string RunSc(params string[] argumentos)
    {
        var info = new ProcessStartInfo("sc.exe") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in argumentos) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        // Reading the output to the end before waiting keeps sc from blocking on a full pipe; the
        // exit code is never checked.
        var saida = p.StandardOutput.ReadToEnd();
        p.WaitForExit(30_000);
        return saida;
    }

    /// <summary>O serviço está registrado em HKLM?</summary>
    public static bool Existe()
    {
        using var registro = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + Servico);
        return registro != null;
    }

    /// <summary>Está rodando agora? (só consulta.)</summary>
    public static bool Rodando() => RunSc("query", Servico).Contains("RUNNING");

    /// <summary>Pede para parar e espera de verdade ("STOPPED"): <c>sc stop</c> só manda e volta.
    /// Devolve false se estourar o tempo.
    /// </summary>
    public static bool Parar(TimeSpan tempoMaximo)
    {
        RunSc("stop", Servico);
        var limite = DateTime.UtcNow + tempoMaximo;
        while (DateTime.UtcNow < limite)
        {
            // Example: with 60 seconds allowed, sc is queried at most about 60 times, since each
            // query also takes time to run.
            if (RunSc("query", Servico).Contains("STOPPED")) return true;
            Thread.Sleep(1_000);
        }
        return false;
    }

    /// <summary>Pede para iniciar e espera "RUNNING"; depois aguarda mais 15 segundos e confere outra vez
    /// se continua rodando. Devolve false se estourar o tempo.
    /// </summary>
    public static bool IniciarEConferir(TimeSpan tempoMaximo)
    {
        RunSc("start", Servico);
        var limite = DateTime.UtcNow + tempoMaximo;
        while (DateTime.UtcNow < limite)
        {
            if (Rodando())
            {
                // A service that reaches RUNNING and stops within these 15 seconds gives false;
                // the pause also lets the call run up to 15 seconds past tempoMaximo.
                Thread.Sleep(15_000);
                return Rodando();
            }
            Thread.Sleep(1_000);
        }
        return false;
    }

    /// <summary>Encerra os processos de agente (CombinadoAgente) da máquina.</summary>
    public static void EncerrarAgentes()
    {
        foreach (var processo in Process.GetProcessesByName("CombinadoAgente"))
        {
            using (processo)
            {
                // Kill errors, such as a process that already exited, are ignored, and the method
                // doesn't wait for the processes to end.
                try { processo.Kill(); } catch { }
            }
        }
    }
}
