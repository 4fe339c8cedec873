// Stand-in for Windows DPAPI (LocalMachine scope), which WindowsDpapiDatabaseConfigProtector uses
// and which exists only on Windows. Off Windows the server wraps the database-config key with
// ASP.NET Core Data Protection instead, its keys kept in a folder under the data root's secrets
// directory (which, off Windows, has only the permissions the process umask gives it, as 014's
// DesktopSecretsDirectory does). As with DPAPI, another machine without that folder cannot decrypt.
using Alnerio.Infrastructure.Sqlite.DatabaseConfig;
using Microsoft.AspNetCore.DataProtection;

namespace DpapiStandIn;

public sealed class KeyFolderDatabaseConfigProtector : IDatabaseConfigProtector
{
    private readonly IDataProtector _protector;

    public KeyFolderDatabaseConfigProtector(string keyFolder)
    {
        Directory.CreateDirectory(keyFolder);
        _protector = DataProtectionProvider.Create(new DirectoryInfo(keyFolder))
            .CreateProtector("Alnerio.DatabaseConfig.KEK.v1");
    }

    public bool IsSupported => true;

    public string ProtectionId => "DataProtection-KeyFolder";

    public byte[] Protect(byte[] data) => _protector.Protect(data);

    public byte[] Unprotect(byte[] data) => _protector.Unprotect(data);
}
