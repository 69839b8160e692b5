/*
 * Removes week-old files from the user's own temp folder through Win32 handles and returns a Check
 * with the counts. Run goes ahead only when the system temp path is the account's
 * LocalApplicationData Temp folder. RunIn then opens every directory from the drive root down and
 * stops unless each one is a plain directory. It examines at most 2000 top-level files and keeps
 * any that are new, in use, hard-linked or reparse points.
 */
namespace EvvoRio.Tryghed;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Win32.SafeHandles;

// File contents are never opened, read, moved, hashed or logged. Every directory from the drive root down to
// the temp folder must be a real directory without reparse points.
internal static class TempCleanup
{
	/// <summary>
	/// These are attribute and access masks passed to CreateFileW and tested against
	/// FileInformation.Attributes; ShareReadWrite leaves out delete sharing.
	/// </summary>
	private const UInt32 Reparse = 0x400;
	private const UInt32 DirectoryAttribute = 16;
	private const UInt32 OpenReparsePoint = 0x200000;
	private const UInt32 BackupSemantics = 0x2000000;
	private const UInt32 ReadAttributes = 0x80;
	private const UInt32 DeleteAccess = 0x10000;
	private const UInt32 ShareReadWrite = 3;

	[DllImport( "kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true )]
	private static extern SafeFileHandle CreateFileW( string file, UInt32 access, UInt32 share, IntPtr security, UInt32 creation, UInt32 flags, IntPtr template );

	[DllImport( "kernel32.dll" )]
	private static extern Boolean GetFileInformationByHandle( SafeFileHandle file, out FileInformation info );

	[DllImport( "kernel32.dll" )]
	private static extern Boolean SetFileInformationByHandle( SafeFileHandle file, Int32 type, ref Byte disposition, UInt32 size );

	internal static Check Run( CancellationToken token, IProgress<WorkStep> progress )
	{
		String profile = Path.GetFullPath( Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "Temp" ) );
		// GetTempPath ends with a separator, so it is trimmed before comparing; a redirected temp
		// folder gives an Unknown check instead of a cleanup.
		String root = Path.TrimEndingDirectorySeparator( Path.GetFullPath( Path.GetTempPath() ) );
		return String.Equals( root, profile, StringComparison.OrdinalIgnoreCase )
			? RunIn( root, token, progress )
			: new Check( "Tempfiler blev ikke fjernet", Severity.Unknown, "Windows bruger en anden tempmappe end den normale mappe for din konto." );
	}

	internal static Check RunIn( String root, CancellationToken token, IProgress<WorkStep> progress )
	{
		var handles = new Stack<SafeFileHandle>();

		try
		{
			var parents = new Stack<DirectoryInfo>();

			// The walk goes up through Parent, so enumerating the stack visits the drive root
			// first and the temp folder last.
			for ( var current = new DirectoryInfo( root ); current != null; current = current.Parent )
			{
				parents.Push( current );
			}

			foreach ( DirectoryInfo parent in parents )
			{
				token.ThrowIfCancellationRequested();

				SafeFileHandle handle = Open( parent.FullName, ReadAttributes, ShareReadWrite );
				// These handles stay open until finally, so the checked chain is held while the
				// files are processed.
				handles.Push( handle );

				// The mask test passes only when the directory bit is set and the reparse bit is
				// clear.
				if ( handle.IsInvalid || !GetFileInformationByHandle( handle, out FileInformation parentInfo ) || ( parentInfo.Attributes & ( Reparse | DirectoryAttribute ) ) != DirectoryAttribute )
				{
					return new Check( "Tempfiler blev ikke fjernet", Severity.Unknown, "Den normale tempmappe kunne ikke åbnes sikkert." );
				}
			}

			// Taking 2001 names shows whether there are more than 2000: with 2500 files, total is
			// 2000 and the limit note is added.
			String[] names = Directory.EnumerateFiles( root, "*", SearchOption.TopDirectoryOnly ).Take( 2001 ).ToArray();
			const Int32 maximum = 2000;
			Int64 cutoff = DateTime.UtcNow.AddDays( -7 ).ToFileTimeUtc();
			var removed = 0;
			var kept = 0;
			Byte disposition = 1;
			Int32 total = Math.Min( names.Length, maximum );

			for ( var index = 0; index < total; index++ )
			{
				if ( token.IsCancellationRequested )
				{
					break;
				}

				if ( index % 30 == 0 )
				{
					// Progress is reported every 30th file, scaled from 10 to 100; index 30 of 300
					// gives 10 + 9 = 19.
					progress.Report( new WorkStep( 10 + 90.0 * index / total, "Gennemgår tempfiler · " + index + " af " + total ) );
				}

				using SafeFileHandle handle = Open( names[index], ReadAttributes | DeleteAccess, 0 );

				// Sharing 0 makes the open fail for files someone else holds open. Because the
				// conditions short-circuit, SetFileInformationByHandle runs only for a regular,
				// single-link file written before the cutoff, and any failure counts as kept.
				if ( handle.IsInvalid || !GetFileInformationByHandle( handle, out FileInformation info ) || ( info.Attributes & ( Reparse | DirectoryAttribute ) ) != 0 || info.Links != 1 || info.LastWrite >= cutoff || !SetFileInformationByHandle( handle, 4, ref disposition, 1 ) )
				{
					kept++;
				}
				else
				{
					removed++;
				}
			}

			// A cancelled run reports 0 and the stopped title, yet it still returns Severity.Good
			// with the counts so far.
			progress.Report( new WorkStep( token.IsCancellationRequested ? 0 : 100, "Oprydningen er afsluttet" ) );
			String title = token.IsCancellationRequested ? "Oprydningen blev stoppet" : "Tempfiler gennemgået";
			String limit = names.Length > total ? " Der er flere tempfiler end grænsen for ét gennemløb." : "";
			return new Check( title, Severity.Good, removed + " gamle tempfiler markeret til sletning. " + kept + " filer blev sprunget over, fx fordi de er nye eller i brug." + limit );
		}
		finally
		{
			foreach ( SafeFileHandle handle in handles )
			{
				handle.Dispose();
			}
		}
	}

	private static SafeFileHandle Open( String path, UInt32 access, UInt32 share )
	{
		// BackupSemantics lets directories be opened, and OpenReparsePoint opens a link itself
		// rather than its target.
		return CreateFileW( path, access, share, IntPtr.Zero, 3, BackupSemantics | OpenReparsePoint, IntPtr.Zero );
	}

	/// <summary>
	/// The field order follows the Win32 BY_HANDLE_FILE_INFORMATION layout, so reordering the
	/// fields would corrupt the marshalled values.
	/// </summary>
	private struct FileInformation
	{
		public UInt32 Attributes;
		public UInt32 CreatedLow;
		public UInt32 CreatedHigh;
		public UInt32 AccessLow;
		public UInt32 AccessHigh;
		public UInt32 WriteLow;
		public UInt32 WriteHigh;
		public UInt32 Volume;
		public UInt32 SizeHigh;
		public UInt32 SizeLow;
		public UInt32 Links;
		public UInt32 IndexHigh;
		public UInt32 IndexLow;

		/// <summary>
		/// Joins the two halves into the 64-bit file time that is compared with the cutoff.
		/// </summary>
		public Int64 LastWrite => ( ( Int64 ) this.WriteHigh << 32 ) | this.WriteLow;
	}
}
