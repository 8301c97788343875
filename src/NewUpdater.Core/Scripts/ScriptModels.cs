using Caldenia.NewUpdater.Core;
using SevenZip;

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

namespace SevenZip
{
    public interface ICodeProgress
    {
        void SetProgress(long inSize, long outSize);
    }

    public interface ISetCoderProperties
    {
        void SetCoderProperties(CoderPropID[] propIDs, object[] properties);
    }

    public interface ISetDecoderProperties
    {
        void SetDecoderProperties(byte[] properties);
    }

    public interface IWriteCoderProperties
    {
        void WriteCoderProperties(System.IO.Stream outStream);
    }
}
