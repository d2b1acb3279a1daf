/*
 * Holds two shared string constants under the class name Tokens.
 */
namespace RenriNex
{
    public class Tokens
    {
        public const string CloseMessageWindow = "CloseMessageWindow";
        public const string OpenFileDialogToken = "bef800f1-0f75-4f75-be8a-20b35d51e6f9";
    }
}
