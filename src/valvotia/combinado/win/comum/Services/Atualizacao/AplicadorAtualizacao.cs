/*
 * Mirrors a source tree onto a destination by relative path and overwrites existing files, except
 * preserved names that already exist there. Nothing in the destination is ever deleted.
 */
namespace valvotia.combinado.win.comum.Services.Atualizacao;

public class AplicadorAtualizacao
{
    /// <summary>Arquivos que ficam como estão quando já existem no destino.</summary>
    public static readonly string[] Preservar = { "appsettings.json" };

    /// <summary>Copia a pasta inteira por cima do destino, sem tocar nos arquivos preservados que já existem.</summary>
    public static void CopiarPasta(string origem, string destino, IReadOnlyCollection<string> preservar)
    {
        Directory.CreateDirectory(destino);
        foreach (var arquivo in Directory.EnumerateFiles(origem, "*", SearchOption.AllDirectories))
        {
            string relativo = Path.GetRelativePath(origem, arquivo);
            string alvo = Path.Combine(destino, relativo);
            // Preserved names are compared case-insensitively with the path relative to origem, so
            // "appsettings.json" protects only the top-level file and not one in a subfolder.
            if (File.Exists(alvo) && preservar.Contains(relativo, StringComparer.OrdinalIgnoreCase))
                continue;
            // Creates the folder chain for nested files before copying.
            Directory.CreateDirectory(Path.GetDirectoryName(alvo)!);
            File.Copy(arquivo, alvo, overwrite: true);
        }
    }
}
