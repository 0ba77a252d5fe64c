/*
 * Base for data providers: subclasses supply Name, MD5 hashing delegates to FileUtils, and Init
 * succeeds unless overridden.
 */
using DotNetUtils;
using WELRAREX.Interfaces;
using DRCommon;

namespace WELRAREX.Providers
{
    public abstract class ProviderBase : IExcelDataProvider
    {
        public abstract string Name { get; }

        public string GetMD5(string file)
        {
            return FileUtils.CalculateMD5(file);
        }

        public virtual bool Init()
        {
            return true;
        }
    }
}
