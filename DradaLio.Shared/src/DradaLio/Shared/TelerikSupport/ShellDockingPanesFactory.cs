/*
 * Decides where RadDocking places the panes it generates, based on the IPaneModel.Position of the
 * pane itself. Docked positions put the pane into an existing split item whose control name
 * matches a RegionNames constant. Floating positions wrap it in a new split container and pane
 * group. Document panes, and panes without IPaneModel, go to the base factory's default placement.
 */
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;

using System;
using System.Linq;
using DradaLio.Shared.Views;

namespace DradaLio.Shared.TelerikSupport
{
    public class ShellDockingPanesFactory : DockingPanesFactory
    {
        protected override void AddPane(RadDocking radDocking, RadPane pane)
        {
            var documentPane = (pane as RadDocumentPane);
            var paneModel = pane as IPaneModel;
            // A pane counts here only when it implements IPaneModel itself; its DataContext is not
            // checked.
            if (paneModel != null && documentPane == null)
            {
                switch (paneModel.Position)
                {
                    case DockState.DockedLeft:
                        // Found by control name among the docking's split items. When no group has
                        // that name, the pane is not added anywhere.
                        var leftPane =
                            radDocking.SplitItems.FirstOrDefault(i => i.Control.Name.Equals(RegionNames.LeftDock)) as
                                RadPaneGroup;
                        if (leftPane != null)
                            leftPane.Items.Add(pane);
                        break;
                    case DockState.DockedBottom:
                        var bottomPane =
                            radDocking.SplitItems.FirstOrDefault(i => i.Control.Name.Equals(RegionNames.BottomDock)) as
                                RadPaneGroup;
                        if (bottomPane != null)
                            bottomPane.Items.Add(pane);
                        break;
                    case DockState.DockedTop:
                        var topPane =
                            radDocking.SplitItems.FirstOrDefault(i => i.Control.Name.Equals(RegionNames.LeftDock)) as
                                RadPaneGroup;
                        if (topPane != null)
                            topPane.Items.Add(pane);
                        break;
                    // Both floating cases build the same container and group, and only the final
                    // call differs: MakeFloatingDockable leaves the pane able to dock again, while
                    // MakeFloatingOnly does not.
                    case DockState.FloatingDockable:
                        var myContainerAH = radDocking.GeneratedItemsFactory.CreateSplitContainer();
                        var myGroupAH = radDocking.GeneratedItemsFactory.CreatePaneGroup();
                        myContainerAH.Items.Add(myGroupAH);
                        myGroupAH.Items.Add(pane);
                        radDocking.Items.Add(myContainerAH);
                        pane.MakeFloatingDockable();
                        break;
                    case DockState.FloatingOnly:
                        var myContainerFL = radDocking.GeneratedItemsFactory.CreateSplitContainer();
                        var myGroupFL = radDocking.GeneratedItemsFactory.CreatePaneGroup();
                        myContainerFL.Items.Add(myGroupFL);
                        myGroupFL.Items.Add(pane);
                        radDocking.Items.Add(myContainerFL);
                        pane.MakeFloatingOnly();
                        break;
                    case DockState.DockedRight:
                        var rightPane =
                            radDocking.SplitItems.FirstOrDefault(i => i.Control.Name.Equals(RegionNames.RightDock)) as
                                RadPaneGroup;
                        if (rightPane != null)
                            rightPane.Items.Add(pane);
                        break;
                }
            }
            else
            {
                base.AddPane(radDocking, pane);
            }
        }
    }
}
