/*
 * Lets a Telerik RadDocking control host a Prism region: the region's views become the docking
 * panes, and each region created for such a control carries the behavior registered under the key
 * DockActivationRegionBehavior.
 */
using Prism.Regions;
using Telerik.Windows.Controls;
using System.Composition;

namespace DradaLio.Shared
{
    [Export(typeof(DockingRegionAdapter))]
    public class DockingRegionAdapter : RegionAdapterBase<RadDocking>
    {
        [ImportingConstructor]
        public DockingRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {
            
        }

        protected override void Adapt(IRegion region, RadDocking regionTarget)
        {
            // The region's views collection is the panes source, so the panes follow views added
            // to or removed from the region.
            regionTarget.PanesSource = region.Views;
        }

        protected override IRegion CreateRegion()
        {
            var region = new Region();
            var activationBehavior =
                this.RegionBehaviorFactory.CreateFromKey("DockActivationRegionBehavior");

            region.Behaviors.Add("DockActivationRegionBehavior", activationBehavior);

            return region;
        }
    }
}
