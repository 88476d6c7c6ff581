/*
 * Holds a password only as a ProtectedData (DPAPI) blob in current-user scope with no extra
 * entropy. It can be built from a string, a SecureString or a slice of a char array. Plaintext
 * exists only briefly: it is produced by Unprotect to compare or convert, then zeroed in finally
 * blocks through Scrub. After Dispose, or with the parameterless constructor, the blob is null,
 * and Equals and the plain conversions treat it as absent.
 */
namespace Dazzle.Credentials
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Security;
	using System.Security.Cryptography;
	using System.Text;

	public sealed class PasswordContainer : IDisposable
	{
		/// <summary>
		/// UTF-16LE bytes of the password, protected for the current user; null means nothing is
		/// stored.
		/// </summary>
		byte[] encoded;

		public PasswordContainer()
		{
		}

		public PasswordContainer(string input)
		{
			var inputEncoded = new UnicodeEncoding().GetBytes(input);

			try
			{
				input = null;
				// The plaintext bytes are zeroed in the finally even if Protect throws.
				this.encoded = ProtectedData.Protect(inputEncoded, null, DataProtectionScope.CurrentUser);
			}
			finally
			{
				Scrub(inputEncoded);
			}
		}

		public unsafe PasswordContainer(SecureString password)
		{

			var length = password.Length;

			var input = new char[length];
			for (var c = 0; c < length; c++)
			{
				input[c] = '\0';
			}

			// The outer cleanup delegate clears the char copy even if the body is interrupted.
			RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(_ =>
			{
				RuntimeHelpers.PrepareConstrainedRegions();

				var passwordPtr = IntPtr.Zero;
				RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(___ =>
				{
					RuntimeHelpers.PrepareConstrainedRegions();
					try
					{
					}
					finally
					{
						// Assigning inside the finally of a constrained region records the pointer
						// before any asynchronous abort, so the cleanup delegate can always
						// ZeroFreeBSTR it.
						passwordPtr = Marshal.SecureStringToBSTR(password);
					}
					var chars = (char*)passwordPtr;
					for (var i = 0; i < length; i++)
					{
						input[i] = chars[i];
					}
				}, (__, _) =>
				{
					if (passwordPtr != IntPtr.Zero)
					{
						Marshal.ZeroFreeBSTR(passwordPtr);
					}
				}, null);

				var inputEncoded = new UnicodeEncoding().GetBytes(input);

				try
				{
					this.encoded = ProtectedData.Protect(inputEncoded, null,
						DataProtectionScope.CurrentUser);
				}
				finally
				{
					for (var i = 0; i < length; i++)
					{
						input[i] = '\0';
					}
					Scrub(inputEncoded);
				}
			}, (_, __) =>
			{
				for (var i = 0; i < length; i++)
				{
					input[i] = '\0';
				}
			}, null);
		}

		/// <summary>
		/// Only input[start] through input[start+len-1] are encoded; the caller's array is left as
		/// is.
		/// </summary>
		public PasswordContainer(char[] input, int start, int len)
		{
			var inputEncoded = new UnicodeEncoding().GetBytes(input, start, len);

			try
			{
				input = null;
				this.encoded = ProtectedData.Protect(inputEncoded, null, DataProtectionScope.CurrentUser);
			}
			finally
			{
				Scrub(inputEncoded);
			}
		}


		public override bool Equals(object obj)
		{
			return this.Equals(obj as PasswordContainer);
		}

		public override int GetHashCode()
		{
			return 0;
		}

		/// <summary>
		/// Decrypts both sides and compares the plaintext bytes rather than the blobs. Both buffers
		/// are scrubbed on every exit, and Scrub accepts null if an Unprotect throws first.
		/// </summary>
		public bool Equals(PasswordContainer other)
		{
			if (other == null)
			{
				return false;
			}

			if (this.encoded == null || other.encoded == null)
			{
				return false;
			}

			byte[] a = null;
			byte[] b = null;

			try
			{
				a = this.ToUnicodeByteArray();
				b = other.ToUnicodeByteArray();

				if (a.Length != b.Length)
				{
					return false;
				}
				for (var i = 0; i < a.Length; i++)
				{
					if (a[i] != b[i])
					{
						return false;
					}
				}
				return true;
			}
			finally
			{
				Scrub(a);
				Scrub(b);
			}
		}

		internal string ToPlainString()
		{
			if (this.encoded == null)
			{
				return "";
			}

			var unprotected = ProtectedData.Unprotect(this.encoded, null, DataProtectionScope.CurrentUser);
			try
			{
				return new UnicodeEncoding().GetString(unprotected);
			}
			finally
			{
				Scrub(unprotected);
			}
		}

		internal SecureString ToPlainSecureString()
		{
			var pass = new SecureString();
			if (this.encoded == null)
			{
				return pass;
			}

			var plainTextBytes = ProtectedData.Unprotect(this.encoded, null, DataProtectionScope.CurrentUser);

			RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(_ =>
			{
				RuntimeHelpers.PrepareConstrainedRegions();

				try
				{
					var encoder = new UnicodeEncoding();

					if (plainTextBytes.Length > 0 && encoder.GetCharCount(plainTextBytes) > 0)
					{
						// With UTF-16 this is 2 bytes per char. For example, 6 bytes and 3 chars
						// give slices at 0, 2 and 4, each appended as one char.
						var charSize = plainTextBytes.Length / encoder.GetCharCount(plainTextBytes);
						var index = 0;

						while (index < plainTextBytes.Length)
						{
							var unicodeChar = encoder.GetChars(plainTextBytes, index, charSize);
							pass.AppendChar(unicodeChar[0]);
							index += charSize;
						}
					}
					else
					{
						// Reached for an empty plaintext, so the caller gets an empty
						// SecureString.
						pass.Clear();
					}
				}
				finally
				{
					Scrub(plainTextBytes);
				}
			}, (_, __) =>
			{
				Scrub(plainTextBytes);
			}, null);

			return pass;
		}

		/// <summary>
		/// Turns each char into four letters 'A' to 'P' through a running XOR accumulator, so each
		/// output depends on all earlier chars. For example, 'a' (0x61) on an empty accumulator
		/// gives 0x61^0xA5=0xC4, producing "ME". The high byte 0x00^0xA5 then XORs the accumulator
		/// back to 0x61, producing "GB".
		/// </summary>
		internal unsafe SecureString ToCtx1SecureString()
		{
			var result = new SecureString();
			using (var plain = this.ToPlainSecureString())
			{
				var bstr = IntPtr.Zero;
				RuntimeHelpers.PrepareConstrainedRegions();
				try
				{
					var length = plain.Length;
					var acc = 0;
					bstr = Marshal.SecureStringToBSTR(plain);
					var chars = (char*)bstr;
					for (var i = 0; i < length; i++)
					{
						var c = (int)chars[i];
						// Zeroes the BSTR char as soon as it has been read.
						chars[i] = '\0';
						// first byte
						acc = acc ^ ((c & 0xFF) ^ 0xA5);
						{
							var h1 = (char)(65 + ((acc >> 4) & 0xF));
							var h2 = (char)(65 + (acc & 0xF));
							result.AppendChar(h1);
							result.AppendChar(h2);

						}

						// second byte
						acc = acc ^ (((c >> 8) & 0xFF) ^ 0xA5);
						{
							var h1 = (char)(65 + ((acc >> 4) & 0xF));
							var h2 = (char)(65 + (acc & 0xF));
							result.AppendChar(h1);
							result.AppendChar(h2);

						}
					}
				}
				finally
				{
					if (bstr != IntPtr.Zero)
					{
						Marshal.ZeroFreeBSTR(bstr);
					}
					plain.Clear();
				}
			}
			return result;
		}

		internal byte[] ToUnicodeByteArray()
		{
			return ProtectedData.Unprotect(this.encoded, null, DataProtectionScope.CurrentUser);
		}

		public void Dispose()
		{
			if (this.encoded != null)
			{
				for (var i = 0; i < this.encoded.Length; i++)
				{
					this.encoded[i] = 0;
				}
				// Keeps the array reachable until the zeroing above has finished, before the
				// reference is dropped.
				GC.KeepAlive(this.encoded);
				this.encoded = null;
			}
		}

		/// <summary>
		/// Zeroes the buffer in place; a null argument is ignored.
		/// </summary>
		static void Scrub(byte[] data)
		{
			if (data != null)
			{
				for (var i = 0; i < data.Length; i++)
				{
					data[i] = 0;
				}
				GC.KeepAlive(data);
				data = null;
			}
		}
	}
}
