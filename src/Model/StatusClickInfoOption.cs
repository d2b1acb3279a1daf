namespace RenriNex.Model
{
    /// <summary>
    /// None is zero and is therefore the default value of this enum.
    /// </summary>
    public enum StatusClickInfoOption
    {
        None = 0,
        HTTPLink = 1,
        File = 2,
        ShowNotes = 3,
    }
}
