// Plain stand-in of Prism.Modularity (Prism is not served): the module contract the hardware modules implement.
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
        void OnInitialized(IContainerProvider containerProvider);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModuleAttribute : Attribute
    {
        /// <summary>
        /// Prism's attribute also has OnDemand.
        /// </summary>
        public string? ModuleName { get; set; }
    }
}
