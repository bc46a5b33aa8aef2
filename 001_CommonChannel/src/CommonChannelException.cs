/*
 * Defines a channel exception whose only constructor sets no message or inner exception.
 */
namespace CommonChannel;

public class CommonChannelException : Exception
{
    public CommonChannelException()
    {
    }
}
