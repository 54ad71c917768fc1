/*
 * Carries the comment, folder id and model name for a commit, and the constructor sets each one to
 * an empty string so that none starts out null.
 */
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace DataStorageClient
{
    public class CommitWriteDataInfo
    {
        public string Comment { get; set; }
        public string FolderId { get; set; }
        public string ModelName { get; set; }

        public CommitWriteDataInfo()
        {
            Comment = string.Empty;
            FolderId = string.Empty;
            ModelName = string.Empty;
        }
    }
}
