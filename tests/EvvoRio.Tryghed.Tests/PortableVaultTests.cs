/*
 * Round-trip tests for PortableVault backups. Import must return the exported logins with the
 * right password. A wrong password or an altered last byte must raise CryptographicException, and
 * a truncated file or an altered first byte must raise InvalidDataException.
 */
using System.Security.Cryptography;

namespace EvvoRio.Tryghed.Tests;

public sealed class PortableVaultTests
{
    private static readonly Credential[] Logins =
        [new(Guid.NewGuid(), "Facebook", "anna@example.com", "hemmelig kode æøå")];

    [Fact]
    public void ExportedBackupImportsWithItsPassword()
    {
        byte[] file = PortableVault.Export(Logins, "rigtig");
        Assert.Equal(Logins, PortableVault.Import(file, "rigtig"));
    }

    [Fact]
    public void WrongPasswordOrChangedByteIsRefused()
    {
        byte[] file = PortableVault.Export(Logins, "rigtig");
        Assert.ThrowsAny<CryptographicException>(() => PortableVault.Import(file, "forkert"));
        // Flipping one bit at the end must be caught by Import even with the right password.
        file[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => PortableVault.Import(file, "rigtig"));
    }

    [Fact]
    public void CutOrForeignFileIsNotABackup()
    {
        byte[] file = PortableVault.Export(Logins, "rigtig");
        // A 20-byte cut and an altered first byte are rejected as not being a backup, which is a
        // separate error from a failed decryption.
        Assert.Throws<InvalidDataException>(() => PortableVault.Import(file[..20], "rigtig"));
        file[0] ^= 1;
        Assert.Throws<InvalidDataException>(() => PortableVault.Import(file, "rigtig"));
    }
}
