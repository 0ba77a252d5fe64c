// Stand-in for the VSTO runtime (Microsoft.Office.Tools, Microsoft.Office.Tools.Excel and
// Microsoft.VisualStudio.Tools.Applications.Runtime), not the real Office: only what ThisAddIn and
// the Excel host call. No document cache, task panes or smart tags; host items come from the
// IServiceProvider given to the add-in, keyed by their type.
using System;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; }
    }

    public interface IHostItemProvider
    {
    }

    /// <summary>
    /// How the host starts and ends an add-in: Initialize, InitializeDataBindings and
    /// FinishInitialization in that order, OnShutdown at the end.
    /// </summary>
    public interface IEntryPoint
    {
        void Initialize();
        void InitializeDataBindings();
        void FinishInitialization();
        void OnShutdown();
    }
}

namespace Microsoft.Office.Tools
{
    using Microsoft.VisualStudio.Tools.Applications.Runtime;

    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }

    public interface Factory
    {
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider, string primaryCookie, string identifier, object containerComponent);
        SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider, string primaryCookie, string identifier, object containerComponent);
    }

    public class CustomTaskPaneCollection : IDisposable
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }

    public class SmartTagCollection : IDisposable
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }

    public abstract class AddInBase : IEntryPoint
    {
        private readonly IServiceProvider _serviceProvider;

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Always null: the stand-in keeps no cached data.
        /// </summary>
        public ICachedDataProvider DataHost => null;

        /// <summary>
        /// The cookie argument is ignored, and the item is whatever the service provider returns
        /// for the type, cast to T. In VSTO the host item is looked up by type and cookie through
        /// the host item provider.
        /// </summary>
        protected T GetHostItem<T>(Type type, string cookie)
        {
            return (T)_serviceProvider.GetService(type);
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void InitializeDataBindings()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        void IEntryPoint.Initialize() => Initialize();
        void IEntryPoint.InitializeDataBindings() => InitializeDataBindings();
        void IEntryPoint.FinishInitialization() => FinishInitialization();
        void IEntryPoint.OnShutdown() => OnShutdown();
    }
}

namespace Microsoft.Office.Tools.Excel
{
    using Microsoft.Office.Tools;
    using Microsoft.VisualStudio.Tools.Applications.Runtime;

    public class ApplicationFactory : Factory
    {
        /// <summary>
        /// Every argument is ignored and a new empty collection comes back, whereas the VSTO
        /// factory ties the collection it creates to the host and add-in passed in here.
        /// </summary>
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider, string primaryCookie, string identifier, object containerComponent)
        {
            return new CustomTaskPaneCollection();
        }

        public SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider, string primaryCookie, string identifier, object containerComponent)
        {
            return new SmartTagCollection();
        }
    }
}
