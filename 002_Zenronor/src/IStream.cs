using System.Threading.Tasks;

namespace Zenronor
{
    /// <summary>
    /// One numbered stream of a Reader connection, as handed out by Reader.Stream* and passed to
    /// the dispatcher for streams the server opens.
    /// </summary>
    public interface IStream
    {
        Task FirstWriteTask();
        Task<byte[]> Read();
        Task<string> ReadString();
        Task<int> ReadInt32();
        Task<long> ReadInt64();
        Task Write(byte[] message);
        Task WriteString(string message);
        Task WriteInt32(int message);
        Task WriteInt64(long message);
        void CancelRead(byte[] message);
        void CancelReadInt32(int message);
        void QueueStreamDataOnNextData();
    }
}
