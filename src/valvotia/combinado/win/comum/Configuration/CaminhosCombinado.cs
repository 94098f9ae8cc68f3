namespace valvotia.combinado.win.comum.Configuration;

/// <summary>
/// Pastas padrão do produto no Windows:
///   %ProgramFiles%\Combinado
///   %ProgramData%\Combinado
/// </summary>
public static class CaminhosCombinado
{
    /// <summary>Pasta de instalação.</summary>
    public static string PastaInstalacao
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Combinado");

    /// <summary>Pasta de dados comum a todos os usuários.</summary>
    public static string PastaDados
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Combinado");
}
