using System.Runtime.CompilerServices;
using AutoMapper;

namespace WELRAREX.Models
{
    /// <summary>
    /// Registers the library's AutoMapper maps once, when the library is loaded, so that
    /// FolderSettings.ToServerFolderMappings works for any caller.
    /// </summary>
    internal static class MappingSetup
    {
        [ModuleInitializer]
        internal static void Init()
        {
            Mapper.Initialize(cfg => cfg.CreateMap<FolderSettings, ServerDirectory>()
                .ForMember(d => d.path, o => o.MapFrom(s => s.FolderPath))
                .ForMember(d => d.include, o => o.MapFrom(s => s.IncludeRegEx))
                .ForMember(d => d.exclude, o => o.MapFrom(s => s.ExcludeRegEx))
                .ForMember(d => d.subfolders, o => o.MapFrom(s => s.FolderIncludeSub))
                .ForMember(d => d.autosync, o => o.MapFrom(s => s.AutoSync)));
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Marks a method the runtime calls when the module loads (net48 lacks the attribute).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
