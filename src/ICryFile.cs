using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using CYRIBEX.Crypto.Elroro;

namespace CYRIBEX.Crypto
{
	/// <summary>
	/// Объект, содержащий несколько файлов, подписанных одной подписью, и зашифрованных одним сертификатом (содержит только подписи· 160) 
	/// </summary>
	public interface ICryFile
	{
		/// <summary>
		/// Файлы, подписанные одной подписью.
		/// </summary>
		ICryPackageFile[] Files { get; }

		/// <summary>
		/// Подпись заона всех файлов.
		/// </summary>
		byte[] Content { get; }

		/// <summary>
		/// Returns the per-file signature that Content holds for one file of Files.
		/// </summary>
		byte[] GetSignatureForFile(ICryPackageFile file);
	}

	/// <summary>
	/// Файл объеденный с другими в общий пакет.
	/// </summary>
	public interface ICryPackageFile
	{
		/// <summary>
		/// Имя фала.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Подпись файла.
		/// </summary>
		byte[] Signature { get; }

		/// <summary>
		/// Содержимое файла.
		/// </summary>
		byte[] Content { get; }
	}
}
