/*
 * Exposes the add-in's module as a lazily cached singleton, found through the framework by its
 * module id, and always lets the framework unload it.
 */
using System.Windows;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;

namespace ValteZo
{
    internal class Module1 : ArcGIS.Desktop.Framework.Contracts.Module
    {
        private static Module1 _this;

        /// <summary>
        /// Retrieve the singleton instance to this module here
        /// </summary>
        public static Module1 Current
        {
            get
            {
                // The first call looks the module up by id and stores it in the static field. If
                // that lookup yields null, nothing is cached and the next call looks it up again.
                return _this ?? (_this = (Module1)FrameworkApplication.FindModule("ValteZo_Module"));
            }
        }
        /// <summary>
        /// Returning true means this module never blocks an unload.
        /// </summary>
        protected override bool CanUnload()
        {
            return true;
        }

    }

}
