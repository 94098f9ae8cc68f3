/*
 * Creates a folder and replaces its permissions with a protected ACL that gives full control only
 * to SYSTEM and Administrators, inherited by subfolders and files. Every call drops the explicit
 * rules that were there before and stops inheritance from the parent.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace valvotia.combinado.win.comum.Services;

/// <summary>Pasta com acesso só de SYSTEM e dos Administradores, sem herdar permissões.</summary>
public static class ProtecaoPasta
{
    public static DirectoryInfo CriarProtegida(string caminho)
    {
        var pasta = Directory.CreateDirectory(caminho);
        AplicarAcl(pasta);
        return pasta;
    }

    [SupportedOSPlatform("windows")]
    private static void AplicarAcl(DirectoryInfo pasta)
    {
        // ContainerInherit plus ObjectInherit, with PropagationFlags.None, applies each rule to
        // the folder, its subfolders and its files.
        const InheritanceFlags heranca = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        var seguranca = new DirectorySecurity();
        // Blocks inheritance from the parent and discards the inherited entries instead of copying
        // them as explicit ones.
        seguranca.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            seguranca.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null), FileSystemRights.FullControl, heranca,
                PropagationFlags.None, AccessControlType.Allow));
        }
        // A freshly built DirectorySecurity replaces the existing access list rather than merging
        // with it.
        pasta.SetAccessControl(seguranca);
    }
}
