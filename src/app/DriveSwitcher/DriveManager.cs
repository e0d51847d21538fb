namespace DriveSwitcher
{
    public struct LetterInfo
    {
        public LetterState State;
        /// <summary>UNC path or folder the letter currently points at, if any.</summary>
        public string Target;
        /// <summary>True when a network drive letter is still being remembered but its server is unreachable.</summary>
        public bool Unavailable;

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
