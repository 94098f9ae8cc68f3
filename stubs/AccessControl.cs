/*
 * Stand-in for the Windows folder ACL (DirectorySecurity, FileSystemAccessRule, SecurityIdentifier
 * and SetAccessControl), compiled only off Windows. The protected ACL that ProtecaoPasta builds,
 * full control for SYSTEM and Administrators alone, becomes an owner-only folder (mode 0700): the
 * owner, root here, stands for both. The framework's enums stay in use.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.Security.AccessControl
{
    /// <summary>Substituto da ACL de uma pasta; as regras valem como "só o dono".</summary>
    internal sealed class DirectorySecurity
    {
        public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance) { }

        public void AddAccessRule(FileSystemAccessRule regra) { }
    }

    /// <summary>Substituto de uma regra de acesso a arquivos e pastas.</summary>
    internal sealed class FileSystemAccessRule
    {
        public FileSystemAccessRule(SecurityIdentifier identidade, FileSystemRights direitos,
            InheritanceFlags heranca, PropagationFlags propagacao, AccessControlType tipo) { }
    }
}

namespace System.Security.Principal
{
    /// <summary>Substituto do SID de uma conta conhecida (SYSTEM, Administradores).</summary>
    internal sealed class SecurityIdentifier
    {
        public SecurityIdentifier(WellKnownSidType tipo, SecurityIdentifier? dominio) { }
    }
}

namespace System.IO
{
    internal static class FileSystemAclExtensions
    {
        /// <summary>Deixa a pasta só para o dono (modo 0700), no lugar da ACL protegida.</summary>
        public static void SetAccessControl(this DirectoryInfo pasta, DirectorySecurity seguranca) =>
            File.SetUnixFileMode(pasta.FullName, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
