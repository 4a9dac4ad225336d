using System.Collections.Concurrent;
using System.Text.Json;
using Zenronor.Connection;
using Zenronor.Protocol;
using Nito.AsyncEx;
using Sodium;

namespace Zenronor.BackendHandler;

public static class FileDownloader
{
	public static readonly Dictionary<long, Connection.Stream> DownloadingMessages = new();

	public class Exception : System.Exception
	{
		public Exception(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Does nothing unless a download for this message is registered.
	/// </summary>
	public static async Task Abort(long messageId)
	{
		if (DownloadingMessages.TryGetValue(messageId, out Connection.Stream? stream))
		{
			//Cooperatively ask the sender to stop
			RequestFileAbort abort = new RequestFileAbort() { MsgId = messageId };
			await stream.Send(abort);

			//Receiver side cleanup
			stream.PushErrorToReceive(new Exception("Manually aborted by receiver"));
		}
	}


	public static async IAsyncEnumerable<int> Download(Message message)
	{
		MessageData.LocalFileData? localFileData = message.MessageData.LocalFileData;
		// Nothing to download without file data or encrypted content.
		if (localFileData == null || localFileData.EncryptedLength == 0) yield break;

		long bytesDownloaded;
		bool really_downloaded;
		while (true)
		{
			bytesDownloaded = message.DownloadedSize(out really_downloaded);
			// Stops when the file is complete or another download for this message is already
			// registered.
			if (really_downloaded || DownloadingMessages.ContainsKey(message.Id)) yield break;

			// Set once this call registers its stream. The finally closes the file and removes the
			// registration however the download ends, so later downloads of this message can start.
			bool registered = false;
			FileStream? filestream = null;
			try
			{
				RequestFile request = new RequestFile() { FromEncryptedOffset = bytesDownloaded, MsgId = message.Id };
				Connection.Stream fileDownloadStream;
				SendFileChunk response;
				try
				{
					fileDownloadStream = ConnectionHandler.serverCommunicationHandler.SendStreamNoWait(request);
					// A download for this message was registered in the meantime, so this stream is
					// cancelled instead of being used.
					if (!DownloadingMessages.TryAdd(message.Id, fileDownloadStream))
					{
						//Avoid some weird race and any confusion that would follow
						await fileDownloadStream.Send(new RequestFileAbort() { MsgId = message.Id });
						yield break;
					}
					registered = true;
					response = await fileDownloadStream.Receive<SendFileChunk>();
				}
				catch (ServerCommunicationHandler.ConnectionClosedException)
				{
					// After reconnecting, the loop reads the downloaded size again and requests from
					// there.
					await ConnectionHandler.serverCommunicationHandler.AwaitReconnection();
					continue;
				}


				if (response.State == FileChunkState.SenderAborted)
					throw new Exception($"The sender has aborted uploading the file {Path.GetFileName(message.DownloadPath())}. This may happen if there was an error uploading or they simply disconnected. You can retry later.");

				string? filename = null;
				string downloadLocation;
				try
				{
					//store filename when we see it the first time, so that the same file is always used
					if (bytesDownloaded == 0)
					{
						filename = MessageParser.FindDownloadTargetPath(message);
						downloadLocation = Utils.GetDownloadsFolder() + Path.DirectorySeparatorChar + filename;
					}
					else
					{
						downloadLocation = message.DownloadPath();
					}
				}
				catch (System.Exception e)
				{
					await Abort(message.Id);
					throw new Exception($"Failed finding download target location: {e.GetType()}: {e.Message}");
				}

				try
				{
					filestream = File.OpenWrite(downloadLocation);
				}
				catch (System.Exception e)
				{
					throw new Exception($"Failed opening file {filename} for writing: {e.GetType()}: {e.Message}");
				}

				// The first chunk uses the stored nonce plus one, and every later chunk increments it
				// once more, so chunk order must match the sender's.
				byte[] nonce = Utilities.Increment((byte[])localFileData.Nonce.Clone());
				if (bytesDownloaded == 0)
				{
					// Recording the filename on the first chunk lets resumed downloads find the same
					// file through DownloadPath.
					localFileData.InitialStore = true;
					localFileData.FilePath = filename;
					MauiUtils.CatchError(History.Current.UpdateMessage(message));
				}
				else
				{
					// Resume offset in nonces: each encrypted chunk is 65016 bytes (65000 plain bytes
					// and a 16-byte MAC), so 130032 bytes already downloaded advances the nonce by 2
					// past the first chunk's nonce.
					nonce = Utils.BinaryAdd(nonce, bytesDownloaded / 65016L);
				}

				try
				{
					// DownloadedSize counts encrypted bytes; writing starts at the matching plain
					// offset, so a resumed download continues the same file.
					filestream.Seek(bytesDownloaded / 65016L * 65000L, SeekOrigin.Begin);
					byte[] data = SecretBox.Open(response.Data, nonce, localFileData.Key);
					await filestream.WriteAsync(data);
				}
				catch (System.Exception e)
				{
					await filestream.DisposeAsync();
					throw new Exception(
						$"Failed writing file {filename}: {e.GetType()}: {e.Message}");
				}

				// Progress is reported in encrypted bytes received, not decrypted bytes written.
				yield return response.Data.Length;

				while (response.State == FileChunkState.Incomplete)
				{
					try
					{
						response = await fileDownloadStream.Receive<SendFileChunk>();
					}
					catch (ServerCommunicationHandler.ConnectionClosedException)
					{
						await ConnectionHandler.serverCommunicationHandler.AwaitReconnection();
						// The drop closed this stream, so response keeps its Incomplete state and the
						// outer loop requests the rest on a new stream.
						break;
					}
					catch (System.Exception)
					{
						await filestream.DisposeAsync();
						throw;
					}

					// A Success chunk without data only marks the end and is not decrypted.
					if (response.State == FileChunkState.Success && response.Data is not { Length: > 0 }) break;

					if (response.State == FileChunkState.SenderAborted)
					{
						await filestream.DisposeAsync();
						throw new Exception(
							$"The sender has aborted uploading the file {filename}. This may happen if there was an error uploading or they simply disconnected. You can retry later.");
					}

					byte[] decrypted;
					try
					{
						nonce = Utilities.Increment(nonce);
						decrypted = SecretBox.Open(response.Data, nonce, localFileData.Key);
					}
					catch (System.Exception e)
					{
						// Setting EncryptedLength to 0 makes every later Download call stop at the
						// first check, so a chunk that fails to decrypt is not fetched again.
						await WriteAbort(message);
						await filestream.DisposeAsync();
						throw new Exception(
							$"Failed writing file {filename}: {e.GetType()}: {e.Message}");
					}

					try
					{
						await filestream.WriteAsync(decrypted);
					}
					catch (System.Exception e)
					{
						await filestream.DisposeAsync();
						throw new Exception(
							$"Failed writing file {filename}: {e.GetType()}: {e.Message}");
					}

					yield return response.Data.Length;
				}

				//cleanup
				await filestream.DisposeAsync();
				if (response.State == FileChunkState.Incomplete) continue;
				yield break;
			}
			finally
			{
				if (filestream != null) await filestream.DisposeAsync();
				if (registered) DownloadingMessages.Remove(message.Id);
			}
		}
	}

	private static Task<bool> WriteAbort(Message message)
	{
		message.MessageData.LocalFileData!.EncryptedLength = 0;
		return History.Current.UpdateMessage(message);
	}
}
