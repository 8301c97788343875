namespace Caldenia.NewUpdater.Core
{
    public enum ResumeAction
    {
        Append,
        Restart,
        AlreadyComplete
    }
}
