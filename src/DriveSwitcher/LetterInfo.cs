/*
 * Gives the short text for a letter's state shown in the letter list: the mapped target, flagged
 * if a network one is unavailable, "local disk", or "free" otherwise.
 */
namespace DriveSwitcher
{
    public partial class LetterInfo
    {
        public string Describe()
        {
            switch (State)
            {
                case LetterState.Network:
                    return Target + (Unavailable ? " (unavailable)" : "");
                case LetterState.Folder:
                    return Target;
                case LetterState.Other:
                    return "local disk";
                default:
                    return "free";
            }
        }
    }
}
