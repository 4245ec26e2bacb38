/*
 * Registers seven module metrics with the shared MetricsManager. Each is given as a factory
 * delegate rather than an instance, so every call of a delegate creates a new metric object.
 */
using XL.Base.Metrics.ModuleMetrics;
using XL.Base.Metrics.ModuleMetrics.Calculations;
using XL.Base.Metrics.ModuleMetrics.PhoneCalls;
using XL.Base.Metrics.ModuleMetrics.Pays;
using XL.Base.Metrics.ModuleMetrics.Requests;
using MELVANOR.Common.Metrics.Autos;
using MELVANOR.Common.Metrics.Contracts;

namespace MELVANOR.Common.Metrics
{
    /// <summary>
    /// Регистратор метрик
    /// </summary>
    public static class MetricsRegistrator
    {
        /// <summary>
        /// Зарегистрировать метрики
        /// </summary>
        public static void RegisterMetrics()
        {
            MetricsManager.Instance.RegisterMetric(() => new PhoneCallModuleMetric());
            MetricsManager.Instance.RegisterMetric(() => new PaysModuleMetric());
            MetricsManager.Instance.RegisterMetric(() => new CalculationsModuleMetric());
            MetricsManager.Instance.RegisterMetric(() => new RequestInstantModuleMetric());
            MetricsManager.Instance.RegisterMetric(() => new RequestWorkingTimeChangedModuleMetric());
            // Only the last two metrics are defined in this project's namespaces; the other five
            // come from XL.Base.
            MetricsManager.Instance.RegisterMetric(() => new XPAutoModuleMetric());
            MetricsManager.Instance.RegisterMetric(() => new XPContractModuleMetric());
        }
    }
}
