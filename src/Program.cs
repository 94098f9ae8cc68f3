/*
 * Start of the installer. With a silent flag it hands over to Instalador.RodarSilenciosoAsync and
 * returns its exit code. Otherwise it says where the package comes from, prints each stage as
 * Instalador reports it, then the installed version and panel address (exit 0) or the failure's
 * message (exit 1).
 */
if (Instalador.Silencioso(args))
    return await Instalador.RodarSilenciosoAsync(args);

string url = Instalador.Argumento(args, "--url") ?? "https://combinado.example/atualizacoes/";
Console.WriteLine(Instalador.TemPacoteEmbutido()
    ? "Pacote: o embutido neste instalador."
    : "Pacote: baixado de " + url);
try
{
    var r = await Instalador.ExecutarAsync(url, new EtapaNaTela());
    Console.WriteLine($"Combinado {r.Versao} instalado. Painel: {r.PainelUrl}");
    return 0;
}
catch (Exception ex)
{
    Console.WriteLine(ex.Message);
    return 1;
}

/// <summary>
/// Escreve cada etapa na hora em que é informada: o Progress&lt;T&gt; passaria pelo pool de threads e
/// poderia trocar a ordem das linhas.
/// </summary>
internal sealed class EtapaNaTela : IProgress<Instalador.Etapa>
{
    public void Report(Instalador.Etapa etapa) => Console.WriteLine("Etapa: " + etapa);
}
