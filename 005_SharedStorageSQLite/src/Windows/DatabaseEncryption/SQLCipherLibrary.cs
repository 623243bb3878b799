using System;
using System.Data.SQLite;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shared.Storage.SQLite.Windows.DatabaseEncryption
{
	/// <summary>
	/// Passwords (PRAGMA key/rekey, sqlcipher_export) need SQLite built with SQLCipher. Where the
	/// system has SQLCipher's library, System.Data.SQLite's "e_sqlite3" is loaded from it; elsewhere
	/// the plain e_sqlite3 stays, which ignores passwords.
	/// </summary>
	internal static class SQLCipherLibrary
	{
		private const string SQLCipherLibraryName = "libsqlcipher.so.0";

		[ModuleInitializer]
		internal static void Initialize()
		{
			NativeLibrary.SetDllImportResolver(typeof(SQLiteConnection).Assembly, Resolve);
		}

		private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
		{
			return libraryName == "e_sqlite3" && NativeLibrary.TryLoad(SQLCipherLibraryName, out var handle)
				? handle
				: IntPtr.Zero;
		}
	}
}
