/*
 * Hooks the LeaseBlobScope activity into the workflow designer: it sets the scope's default view
 * state to expanded and registers which of its properties the property grid shows.
 */
using System.Activities.Presentation;
using System.Activities.Presentation.Metadata;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.View;
using System.ComponentModel;
using WelvaLix.AzureLeaseBlob.ActivityLibrary.Activities;

namespace WelvaLix.AzureLeaseBlobActivityLibrary.Design
{
	// Interaction logic for LeaseBlobScopeDesigner.xaml
	public partial class LeaseBlobScopeDesigner
	{
		public LeaseBlobScopeDesigner()
		{
			InitializeComponent();
		}

		protected override void OnModelItemChanged(object newItem)
		{
			var viewStateService = Context.Services.GetService<ViewStateService>();
			if (viewStateService != null)
			{
				// Stores true only when no IsExpanded value exists yet, so a newly added scope
				// opens expanded while a state already saved for that item is kept.
				if (!((bool?)viewStateService.RetrieveViewState((ModelItem)newItem, ExpandViewStateKey)).HasValue)
				{
					viewStateService.StoreViewState((ModelItem)newItem, ExpandViewStateKey, true);
				}
			}
			base.OnModelItemChanged(newItem);
		}

		private const string ExpandViewStateKey = "IsExpanded";

		public static void RegisterMetadata(AttributeTableBuilder builder)
		{
			var activityType = typeof (LeaseBlobScope);
			builder.AddCustomAttributes(activityType, new DesignerAttribute(typeof(LeaseBlobScopeDesigner)));
			// ConfigurationName stays visible in the property grid, while Activities and Variables
			// are hidden from it.
			builder.AddCustomAttributes(
				activityType, "ConfigurationName", BrowsableAttribute.Yes);
			builder.AddCustomAttributes(
				activityType, activityType.GetProperty("Activities"), BrowsableAttribute.No);
			builder.AddCustomAttributes(
				activityType, activityType.GetProperty("Variables"), BrowsableAttribute.No);
		}
	}
}
