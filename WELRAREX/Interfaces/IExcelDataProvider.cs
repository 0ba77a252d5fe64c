/*
 * Provider contract with Init, a Name, and GetMD5 returning a hash string for a file path.
 */
namespace WELRAREX.Interfaces
{
    public interface IExcelDataProvider
    {
        string GetMD5(string file);
        bool Init();
        string Name { get; }
    }
}
