/*
 * Binary content that adds a file name in plain and encrypted form.
 */
using Sodium;
using System.Windows.Controls;

namespace Zenronor.Messagedata
{
    class EncryptedFileContent : EncryptedBinaryContent
    {
		public string FileName;

		public byte[] EncryptedFileName;
	}
}
