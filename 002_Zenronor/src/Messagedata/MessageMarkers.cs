namespace Zenronor.Messagedata
{
    /// <summary>Metadata that names its sender by id.</summary>
    public interface SenderId
    {
        int SenderId { get; set; }
    }

    /// <summary>Metadata that names its receiver by id.</summary>
    public interface ReceiverId
    {
        int ReceiverId { get; set; }
    }

    /// <summary>Metadata that refers to another message.</summary>
    public interface MessageReference
    {
        long ReferencedMessageId { get; set; }
    }

    /// <summary>Metadata of a request that the server can reject, marked as failed then.</summary>
    public interface FailureMarker
    {
        bool Failure { get; set; }
    }
}
