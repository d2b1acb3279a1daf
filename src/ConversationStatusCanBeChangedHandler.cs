using RenriNex.Model;

namespace RenriNex
{
    /// <summary>
    /// is used to notify whether you can change the status value within a dentalshare conversation
    /// </summary>
    /// <param name="conversation"></param>
    /// <param name="newValue"></param>
    public delegate void ConversationStatusCanBeChangedHandler(Conversation conversation, StatusValue newValue);
}
