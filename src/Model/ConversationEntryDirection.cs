/*
 * Direction of a conversation entry; member names become part of icon lookup keys.
 */
namespace RenriNex.Model
{
    public enum ConversationEntryDirection
    {
        IncomingMessage = 0,
        OutcomingMessage = 1,
    }
}
