/*
 * Builds an attribute table from the scope designer's registrations and adds it to the
 * MetadataStore when Register is called.
 */
using System.Activities.Presentation.Metadata;

namespace WelvaLix.AzureLeaseBlobActivityLibrary.Design
{
	public class Metadata : IRegisterMetadata
	{
		public void Register()
		{
			var builder = new AttributeTableBuilder();

			LeaseBlobScopeDesigner.RegisterMetadata(builder);

			MetadataStore.AddAttributeTable(builder.CreateTable());
		}
	}
}
