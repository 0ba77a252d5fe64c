/*
 * Store for DBFile records. Init it with the app context, then look up by path, add or update, and
 * delete by path, directory, folder id or all. ShutDown closes it.
 */
using LormeVio.DB;

namespace WELRAREX.Interfaces
{
    public interface IFilesDao
    {
        bool Init(IAppContext appContext);
        void ShutDown();
        DBFile GetFileByPath(string path);
        void DeleteAll();
        bool AddOrUpdate(DBFile file);
        bool Delete(string fullPath);
        bool DeleteByDirectory(string dir);
        bool DeleteByLocationAndFile(string file, string folderId);
    }
}
