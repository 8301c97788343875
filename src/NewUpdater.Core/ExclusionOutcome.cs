namespace Caldenia.NewUpdater.Core
{
    public enum ExclusionOutcome
    {
        Added,
        Failed,
        Unavailable
    }
}
