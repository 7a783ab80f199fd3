/*
 * Stores, reads and removes one UTF-8 text key as a generic Windows credential under a fixed
 * target name, calling advapi32 through P/Invoke. Load copies the secret out of the buffer that
 * CredRead allocates, then releases it with CredFree. Save writes the key from a temporary
 * unmanaged buffer, and Delete removes the entry. When the library or an entry point is missing,
 * Load returns null, Save returns false and Delete does nothing.
 */
using System.Runtime.InteropServices;
using System.Text;

using D4BuildGenerator.Sharing;

namespace D4BuildGenerator.Interop;

/// <summary>Keeps the publishing key in the Windows Credential Manager.</summary>
internal sealed class CredentialStore : IPublishingKeyStore
{
	const string Target = "D4BuildGenerator/publishing-key";
	const int GenericType = 1;
	const int PersistLocalMachine = 2;

	[DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool CredRead(string target, int type, int flags, out nint credential);

	[DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool CredWrite(ref Credential credential, int flags);

	[DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool CredDelete(string target, int type, int flags);

	[DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
	static extern void CredFree(nint buffer);

	public string? Load()
	{
		try
		{
			if (!CredRead(Target, GenericType, 0, out var buffer))
				return null;
			try
			{
				// The system owns this buffer until CredFree runs in the finally block, so the
				// blob must be copied out before then.
				var credential = Marshal.PtrToStructure<Credential>(buffer);
				// A missing or zero-length blob counts as no key, the same as a failed read.
				if (credential.CredentialBlob == 0 || credential.CredentialBlobSize == 0)
					return null;
				var bytes = new byte[credential.CredentialBlobSize];
				Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
				return Encoding.UTF8.GetString(bytes);
			}
			finally
			{
				CredFree(buffer);
			}
		}
		catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
		{
			return null;
		}
	}

	public bool Save(string key)
	{
		var bytes = Encoding.UTF8.GetBytes(key);
		var blob = Marshal.AllocHGlobal(bytes.Length);
		try
		{
			Marshal.Copy(bytes, 0, blob, bytes.Length);
			var credential = new Credential
			{
				Type = GenericType,
				TargetName = Target,
				Comment = "Publishing key for builds.example, used by D4 Build Generator",
				CredentialBlobSize = bytes.Length,
				CredentialBlob = blob,
				Persist = PersistLocalMachine,
				UserName = Environment.UserName,
			};
			return CredWrite(ref credential, 0);
		}
		catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
		{
			return false;
		}
		finally
		{
			// Both buffers are released even when CredWrite fails, and the managed copy of the key
			// is zeroed first.
			Array.Clear(bytes);
			Marshal.FreeHGlobal(blob);
		}
	}

	public void Delete()
	{
		try
		{
			CredDelete(Target, GenericType, 0);
		}
		catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
		{
		}
	}

	/// <summary>
	/// Field order and sizes must match the native CREDENTIALW layout, because CredRead's buffer is
	/// read through this struct and CredWrite receives it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	struct Credential
	{
		public int Flags;
		public int Type;
		public string TargetName;
		public string Comment;
		public long LastWritten;
		public int CredentialBlobSize;
		public nint CredentialBlob;
		public int Persist;
		public int AttributeCount;
		public nint Attributes;
		public string TargetAlias;
		public string UserName;
	}
}
