namespace Caldenia.NewUpdater.Core.Scripts
{
    public enum ScriptAction
    {
        Delete,
        Rename,
        RenameFolder,
        RenameAndMerge,
        DeleteFolder,
        ForceDeleteFolder,
        DeleteFolderIfEmpty,
        CreateFolder
    }

    public enum ScriptPhase
    {
        BeforeUpdate,
        AfterUpdate
    }
}
