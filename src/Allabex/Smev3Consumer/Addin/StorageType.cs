/*
 * String names of the three storage kinds; the fields are static but not readonly.
 */
namespace Allabex.Smev3Consumer.Addin
{
    public static class StorageType
    {
        public static string Database = "Database";
        public static string FileSystem = "FileSystem";
        public static string UploadService = "UploadService";
    }
}
