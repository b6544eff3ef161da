/// <summary>
/// Encrypts strings to Base64 and back with a Rijndael key and IV kept as files in a key folder.
/// LoadTransforms creates the folder if needed and reads the key and IV files when present;
/// otherwise it generates them and writes them out, so the first call for a key name sets the
/// values that later calls with that name reuse. An instance loads one transform pair under its own
/// key name in the constructor and keeps it until Dispose, while EncryptWithKey and DecryptWithKey
/// load a pair for the given name on each call and dispose it before returning. Text passes through
/// a StreamWriter or StreamReader over a CryptoStream over a MemoryStream.
/// </summary>
internal class RijndaelCipher : System.IDisposable
{
	/// <summary>
	/// Created once per instance by the constructor; Encrypt uses it and Dispose releases it.
	/// </summary>
	private readonly System.Security.Cryptography.ICryptoTransform _encryptor;

	private readonly System.Security.Cryptography.ICryptoTransform _decryptor;

	public RijndaelCipher(string keyFolder)
	{
		LoadTransforms(keyFolder, Module.ay<string>(2841915525u), out _encryptor, out _decryptor);
	}

	/// <summary>
	/// The inner usings must close before ToArray: disposing the writer flushes its text, and
	/// closing the CryptoStream writes the final padded block, so reading the buffer any earlier
	/// would lose that block. MemoryStream.ToArray still works after the stream is closed.
	/// </summary>
	public string Encrypt(string plainText)
	{
		using (System.IO.MemoryStream buffer = NewBuffer())
		{
			using (System.Security.Cryptography.CryptoStream cryptoStream = CreateCryptoStream(buffer, _encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
			{
				using (System.IO.StreamWriter writer = CreateStreamWriter(cryptoStream))
				{
					WriteText(writer, plainText);
				}
			}
			return ToBase64(ToByteArray(buffer));
		}
	}

	/// <summary>
	/// FromBase64 throws FormatException for text that is not Base64. The StreamReader decodes with
	/// the same default UTF-8 that the StreamWriter in Encrypt uses, so non-ASCII text survives the
	/// round trip.
	/// </summary>
	public string Decrypt(string cipherText)
	{
		byte[]	cipherBytes = FromBase64(cipherText);
		using (System.IO.MemoryStream buffer = WrapBytes(cipherBytes))
		using (System.Security.Cryptography.CryptoStream cryptoStream = CreateCryptoStream(buffer, _decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
		using (System.IO.StreamReader reader = CreateStreamReader(cryptoStream))
		{
			return ReadAllText(reader);
		}
	}

	public void Dispose()
	{
		if (_encryptor != null)
		{
			DisposeResource(_encryptor);
		}
		if (_decryptor != null)
		{
			DisposeResource(_decryptor);
		}
	}

	/// <summary>
	/// Same stream steps as Encrypt, but with a transform pair loaded for keyName. Decrypting the
	/// result needs DecryptWithKey with the same folder and name, since both are used to find the
	/// key and IV files.
	/// </summary>
	public static string EncryptWithKey(string keyFolder, string keyName, string plainText)
	{
		LoadTransforms(keyFolder, keyName, out System.Security.Cryptography.ICryptoTransform encryptor, out System.Security.Cryptography.ICryptoTransform decryptor);
		string	result;
		using (System.IO.MemoryStream	buffer = NewBuffer())
		{
			using (System.Security.Cryptography.CryptoStream	cryptoStream = CreateCryptoStream(buffer, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
			{
				using (System.IO.StreamWriter writer = CreateStreamWriter(cryptoStream))
				{
					WriteText(writer, plainText);
				}
			}
			// Read only after the CryptoStream has closed, so the final padded block is included.
			result = ToBase64(ToByteArray(buffer));
		}
		DisposeResource(encryptor);
		DisposeResource(decryptor);
		return result;
	}

	/// <summary>
	/// For a name that has no files yet, LoadTransforms first generates and stores a new key and
	/// IV, so any existing ciphertext then fails to decrypt or comes out as different text.
	/// </summary>
	public static string DecryptWithKey(string keyFolder, string keyName, string cipherText)
	{
		LoadTransforms(keyFolder, keyName, out System.Security.Cryptography.ICryptoTransform encryptor, out System.Security.Cryptography.ICryptoTransform decryptor);
		byte[]	cipherBytes = FromBase64(cipherText);
		string	result;
		using (System.IO.MemoryStream	buffer = WrapBytes(cipherBytes))
		{
			using (System.Security.Cryptography.CryptoStream cryptoStream = CreateCryptoStream(buffer, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
			using (System.IO.StreamReader reader = CreateStreamReader(cryptoStream))
			{
				result = ReadAllText(reader);
			}
		}
		DisposeResource(encryptor);
		DisposeResource(decryptor);
		return result;
	}

	/// <summary>
	/// Key and IV are checked separately, so when only one file exists the other is generated and
	/// written next to it. Each path is keyFolder, a part of its own and keyName joined with no
	/// separator, so keyFolder must end in a separator for the files to land inside it.
	/// </summary>
	private static void LoadTransforms(string keyFolder, string keyName, out System.Security.Cryptography.ICryptoTransform encryptor, out System.Security.Cryptography.ICryptoTransform decryptor)
	{
		if (!DirectoryExists(keyFolder))
		{
			CreateDirectoryPath(keyFolder);
		}
		string	keyFilePath = ConcatKeyParts(keyFolder, Module.bb<string>(4117150609u), keyName);
		string	ivFilePath = ConcatKeyParts(keyFolder, Module.bb<string>(3988471387u), keyName);
		using (System.Security.Cryptography.RijndaelManaged algorithm = NewRijndael())
		{
			// Padding is set before the transforms are created, because each transform uses the
			// settings in effect when it is made.
			SetPadding(algorithm, System.Security.Cryptography.PaddingMode.ISO10126);
			if (FileExists(keyFilePath))
			{
				// The file must hold a valid Rijndael key length of 16, 24 or 32 bytes, or the Key
				// setter throws CryptographicException.
				SetKeyBytes(algorithm, ReadFileBytes(keyFilePath));
			}
			else
			{
				CreateKey(algorithm);
				WriteFileBytes(keyFilePath, GetKeyBytes(algorithm));
			}
			if (FileExists(ivFilePath))
			{
				// The IV file must hold one block, 16 bytes at the default block size, or the IV
				// setter throws CryptographicException.
				SetIVBytes(algorithm, ReadFileBytes(ivFilePath));
			}
			else
			{
				CreateIV(algorithm);
				WriteFileBytes(ivFilePath, GetIVBytes(algorithm));
			}
			// Both transforms are created before the algorithm object is disposed at the end of
			// the using; the caller owns them from here and must dispose them.
			encryptor = CreateEncryptor(algorithm);
			decryptor = CreateDecryptor(algorithm);
		}
	}

	internal static System.IO.MemoryStream NewBuffer()
	{
		return new System.IO.MemoryStream();
	}

	internal static System.Security.Cryptography.CryptoStream CreateCryptoStream(System.IO.Stream stream, System.Security.Cryptography.ICryptoTransform transform, System.Security.Cryptography.CryptoStreamMode mode)
	{
		return new System.Security.Cryptography.CryptoStream(stream, transform, mode);
	}

	internal static System.IO.StreamWriter CreateStreamWriter(System.IO.Stream stream)
	{
		return new System.IO.StreamWriter(stream);
	}

	internal static void WriteText(System.IO.TextWriter writer, string text)
	{
		writer.Write(text);
	}

	internal static void DisposeResource(System.IDisposable resource)
	{
		resource.Dispose();
	}

	internal static byte[] ToByteArray(System.IO.MemoryStream stream)
	{
		return stream.ToArray();
	}

	internal static string ToBase64(byte[] bytes)
	{
		return System.Convert.ToBase64String(bytes);
	}

	internal static byte[] FromBase64(string text)
	{
		return System.Convert.FromBase64String(text);
	}

	internal static System.IO.MemoryStream WrapBytes(byte[] bytes)
	{
		return new System.IO.MemoryStream(bytes);
	}

	internal static System.IO.StreamReader CreateStreamReader(System.IO.Stream stream)
	{
		return new System.IO.StreamReader(stream);
	}

	internal static string ReadAllText(System.IO.TextReader reader)
	{
		return reader.ReadToEnd();
	}

	internal static bool DirectoryExists(string path)
	{
		return System.IO.Directory.Exists(path);
	}

	internal static System.IO.DirectoryInfo CreateDirectoryPath(string path)
	{
		return System.IO.Directory.CreateDirectory(path);
	}

	internal static string ConcatKeyParts(string first, string second, string third)
	{
		return first + second + third;
	}

	internal static System.Security.Cryptography.RijndaelManaged NewRijndael()
	{
		return new System.Security.Cryptography.RijndaelManaged();
	}

	internal static void SetPadding(System.Security.Cryptography.SymmetricAlgorithm algorithm, System.Security.Cryptography.PaddingMode padding)
	{
		algorithm.Padding = padding;
	}

	internal static bool FileExists(string path)
	{
		return System.IO.File.Exists(path);
	}

	internal static byte[] ReadFileBytes(string path)
	{
		return System.IO.File.ReadAllBytes(path);
	}

	internal static void SetKeyBytes(System.Security.Cryptography.SymmetricAlgorithm algorithm, byte[] key)
	{
		algorithm.Key = key;
	}

	internal static void CreateKey(System.Security.Cryptography.SymmetricAlgorithm algorithm)
	{
		algorithm.GenerateKey();
	}

	internal static byte[] GetKeyBytes(System.Security.Cryptography.SymmetricAlgorithm algorithm)
	{
		return algorithm.Key;
	}

	internal static void WriteFileBytes(string path, byte[] bytes)
	{
		System.IO.File.WriteAllBytes(path, bytes);
	}

	internal static void SetIVBytes(System.Security.Cryptography.SymmetricAlgorithm algorithm, byte[] iv)
	{
		algorithm.IV = iv;
	}

	internal static void CreateIV(System.Security.Cryptography.SymmetricAlgorithm algorithm)
	{
		algorithm.GenerateIV();
	}

	internal static byte[] GetIVBytes(System.Security.Cryptography.SymmetricAlgorithm algorithm)
	{
		return algorithm.IV;
	}

	internal static System.Security.Cryptography.ICryptoTransform CreateEncryptor(System.Security.Cryptography.SymmetricAlgorithm algorithm)
	{
		return algorithm.CreateEncryptor();
	}

	internal static System.Security.Cryptography.ICryptoTransform CreateDecryptor(System.Security.Cryptography.SymmetricAlgorithm algorithm)
	{
		return algorithm.CreateDecryptor();
	}
}
