namespace Valranor.Cloud.Web.Common
{
    /// <summary>
    /// The back-end actions that the work handler handles itself.
    /// </summary>
    public static class BackendActionServices
    {
        public const string Edit = "Edit";
        public const string Delete = "Delete";
        public const string GetOption = "GetOption";
        public const string GetOptions = "GetOptions";
        public const string Upload = "Upload";
    }

    public static class ActionServices
    {
        /// <summary>
        /// The record id field is the entity name followed by this.
        /// </summary>
        public const string Key_Lbl = "Id";
        public const string Key_Name = "KeyName";
        public const string Layout = "Layout";
        public const string File_Mngr_Key = "FileName";
        public const string SessionKey = ".edit.";
    }
}

namespace Valranor.Cloud.Web.Actions.Backend
{
    /// <summary>
    /// Field keys of one uploaded chunk.
    /// </summary>
    public static class TempFileServices
    {
        public const string File_Name = "FileName";
        public const string File_Size_Key = "FileSize";
        public const string File_Path_Key = "FilePath";
        public const string File_Data_Key = "FileData";
        public const string File_Start_Pos_Key = "StartPosition";
    }
}
