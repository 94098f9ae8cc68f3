/*
 * Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled only off
 * Windows. A key is a folder and a value is a file named after it that holds its text: the key
 * SOFTWARE\Microsoft\... of LocalMachine is <root>/HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/..., the
 * root being the folder in REGISTRO_WINDOWS, else registro-windows under the temp folder.
 * stubs/sc.exe keeps its services in the same folder.
 */
using System.Globalization;

namespace Microsoft.Win32;

/// <summary>Substituto do registro do Windows: só a raiz HKEY_LOCAL_MACHINE.</summary>
internal static class Registry
{
    public static RegistryKey LocalMachine => new(Path.Combine(
        Environment.GetEnvironmentVariable("REGISTRO_WINDOWS") is { Length: > 0 } raiz
            ? raiz
            : Path.Combine(Path.GetTempPath(), "registro-windows"),
        "HKEY_LOCAL_MACHINE"));
}

/// <summary>Uma chave do registro, guardada como pasta; cada valor é um arquivo com o seu texto.</summary>
internal sealed class RegistryKey(string pasta) : IDisposable
{
    private string Caminho(string nome) => Path.Combine(pasta, nome.Replace('\\', '/'));

    /// <summary>A subchave, ou null quando não existe.</summary>
    public RegistryKey? OpenSubKey(string nome) => Directory.Exists(Caminho(nome)) ? new(Caminho(nome)) : null;

    /// <summary>Cria a subchave, ou abre a que já existe.</summary>
    public RegistryKey CreateSubKey(string nome) => new(Directory.CreateDirectory(Caminho(nome)).FullName);

    public void SetValue(string nome, object valor) =>
        File.WriteAllText(Caminho(nome), Convert.ToString(valor, CultureInfo.InvariantCulture));

    public void SetValue(string nome, object valor, RegistryValueKind tipo) => SetValue(nome, valor);

    /// <summary>O texto do valor, ou null quando não existe.</summary>
    public object? GetValue(string nome) => File.Exists(Caminho(nome)) ? File.ReadAllText(Caminho(nome)) : null;

    public void Dispose() { }
}
