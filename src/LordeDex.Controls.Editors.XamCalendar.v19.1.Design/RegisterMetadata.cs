/*
 * Builds the attribute table that the designer gets through the assembly-level
 * ProvideMetadataAttribute. Utility adds the telemetry attributes for XamCalendar, and one shared
 * Calendar category is attached to each public instance property that XamCalendar declares itself.
 */
using System.Reflection;
using Microsoft.Windows.Design.Metadata;

[assembly: ProvideMetadata( typeof( Infragistics.Controls.Editors.XamCalendarDesign.RegisterMetadata ) )]

namespace Infragistics.Controls.Editors.XamCalendarDesign
{
    // The designer's entry into this assembly: the design-time attributes of XamCalendar.
    internal class RegisterMetadata : IProvideAttributeTable
    {
        public AttributeTable AttributeTable
        {
            get
            {
                // The getter builds a new builder and table on every read.
                AttributeTableBuilder builder = new AttributeTableBuilder();
                Utility.AddTelemetryAttributes( builder, typeof( XamCalendar ) );
                CategoryAttributeAnalytics category = new CategoryAttributeAnalytics( "Calendar", typeof( XamCalendar ).Assembly, "XamCalendar" );
                // DeclaredOnly leaves out inherited properties, such as those of FrameworkElement.
                foreach ( PropertyInfo property in typeof( XamCalendar ).GetProperties( BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly ) )
                {
                    // The same category instance goes on every property.
                    builder.AddCustomAttributes( typeof( XamCalendar ), property.Name, category );
                }
                return builder.CreateTable();
            }
        }
    }
}
