// Stand-in for the maker's DLMS client library: only the members that CommonViews reads.
namespace InxDLMS.Client
{
    /// <summary>
    /// Outcome of a protocol exchange, as ViewModelWithProgress.ShowResultNotification reads it.
    /// </summary>
    public interface IProtocolBaseResult
    {
        bool IsChannelError { get; }
        bool IsSuccess { get; }
        string GetErrorDescription();
    }
}
