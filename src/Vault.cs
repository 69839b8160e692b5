namespace EvvoRio.Tryghed;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

// DPAPI protects the JSON list for the current user.
internal sealed class Vault
{
	private String directory;

	public Vault( String directory ) => this.directory = directory;

	private String FilePath => Path.Combine( this.directory, "adgangskoder.v1.dpapi" );

	// No file yet means no saved logins. A file protected by another Windows account throws
	// CryptographicException, which the caller reports.
	internal IReadOnlyList<Credential> Load()
	{
		Byte[] encrypted;
		try
		{
			encrypted = File.ReadAllBytes( this.FilePath );
		}
		catch ( Exception error ) when ( error is FileNotFoundException or DirectoryNotFoundException )
		{
			return Array.Empty<Credential>();
		}

		Byte[] json = ProtectedData.Unprotect( encrypted, null, DataProtectionScope.CurrentUser );
		try
		{
			return JsonSerializer.Deserialize<Credential[]>( json ) ?? Array.Empty<Credential>();
		}
		finally
		{
			// The plaintext JSON is wiped once the list is built, as Save does.
			CryptographicOperations.ZeroMemory( json );
		}
	}

	internal void Save( IReadOnlyList<Credential> items )
	{
		Directory.CreateDirectory( this.directory );
		Byte[] json = JsonSerializer.SerializeToUtf8Bytes( items );
		String temp = Path.Combine( this.directory, "adgangskoder-" + Guid.NewGuid().ToString( "N" ) + ".tmp" );

		try
		{
			// Only the current Windows user can decrypt the file.
			Byte[] encrypted = ProtectedData.Protect( json, null, DataProtectionScope.CurrentUser );
			using ( var stream = new FileStream( temp, FileMode.CreateNew, FileAccess.Write, FileShare.None ) )
			{
				stream.Write( encrypted );
				// Flushing to disk before the move means the replaced file is never left half
				// written.
				stream.Flush( true );
			}

			// Overwrites in one move so readers see either the old or the new list.
			File.Move( temp, this.FilePath, true );
		}
		finally
		{
			// The plaintext JSON is wiped whether or not encryption or writing succeeded; deleting
			// the temp is harmless after a move.
			CryptographicOperations.ZeroMemory( json );
			File.Delete( temp );
		}
	}
}
