// Plays the Visual Studio WPF designer's part for the XamCalendar design assembly, and no more.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Infragistics.Controls.Editors;
using Microsoft.Windows.Design;
using Microsoft.Windows.Design.Features;
using Microsoft.Windows.Design.Interaction;
using Microsoft.Windows.Design.Metadata;
using Microsoft.Windows.Design.Model;

/// <summary>
/// Finds the XamCalendar design assembly's metadata provider as the designer would, runs each
/// feature provider it attaches to XamCalendar, then lists the property-grid categories, printing
/// each step to the console.
/// </summary>
internal static class Program
{
    private static void Main()
    {
        // Loads the design assembly by name, reads the provider type from its assembly-level
        // ProvideMetadataAttribute and asks an instance of that type for the table.
        Type metadata = Assembly.Load( "LordeDex.Controls.Editors.XamCalendar.v19.1.Design" ).GetCustomAttribute<ProvideMetadataAttribute>().MetadataProviderType;
        AttributeTable table = ( ( IProvideAttributeTable )Activator.CreateInstance( metadata ) ).AttributeTable;
        // With no member name, GetCustomAttributes returns only the attributes registered on the
        // type itself, so the per-property categories are not picked up here.
        foreach ( FeatureAttribute feature in table.GetCustomAttributes( typeof( XamCalendar ) ).OfType<FeatureAttribute>() )
        {
            object provider = Activator.CreateInstance( feature.FeatureProviderType );
            if ( provider is DefaultInitializer initializer )
            {
                // Each call gets its own ModelItem from Place(), so these are two separately
                // placed controls, not one control initialized twice.
                initializer.InitializeDefaults( Place(), new EditingContext() );
                initializer.InitializeDefaults( Place(), new EditingContext() );
                Console.WriteLine( "Placed two XamCalendar controls" );
            }
            if ( provider is DesignModeValueProvider values )
            {
                foreach ( PropertyIdentifier property in values.Properties )
                {
                    // Passes the string "LeftToRight" as the value and prints whatever the
                    // provider translates it to.
                    Console.WriteLine( "Design-mode value of " + property.Name + ": " + values.TranslatePropertyValue( Place(), property, "LeftToRight" ) );
                }
            }
        }
        foreach ( PropertyInfo property in typeof( XamCalendar ).GetProperties() )
        {
            // Category attributes are looked up per property name; a property with none in the
            // table prints nothing.
            foreach ( CategoryAttribute category in table.GetCustomAttributes( typeof( XamCalendar ), property.Name ).OfType<CategoryAttribute>() )
            {
                Console.WriteLine( "Property grid: " + property.Name + " in " + category.Category );
            }
        }
        Console.WriteLine( "Press Enter once the records have gone out." );
        // Keeps the process running until Enter is pressed, as the prompt above asks.
        Console.ReadLine();
    }

    private static ModelItem Place()
    {
        // Each call wraps a new XamCalendar in a new ViewItem and ModelItem.
        return new ModelItem( typeof( XamCalendar ), new ViewItem( new XamCalendar() ) );
    }
}
