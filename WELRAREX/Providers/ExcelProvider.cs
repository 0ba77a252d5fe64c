/*
 * Concrete provider that only supplies its Name and an app context property.
 */
using DotNetUtils;
using WELRAREX.Interfaces;

namespace WELRAREX.Providers
{


    public class ExcelProvider : ProviderBase
    {
        public IAppContext AppContext { get; set; }

        public override string Name => "ExcelProvider";
    }
}
