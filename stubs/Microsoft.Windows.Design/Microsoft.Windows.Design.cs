// Stand-in for the Visual Studio WPF designer's extensibility API (Microsoft.Windows.Design), the host program
// that loads this design assembly; not a rebuild of it: only the members that this repository calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Windows.Design
{
    public class EditingContext
    {
    }
}

namespace Microsoft.Windows.Design.Features
{
    public class FeatureAttribute : Attribute
    {
        public FeatureAttribute( Type featureProviderType )
        {
            FeatureProviderType = featureProviderType;
        }

        public Type FeatureProviderType { get; }
    }
}

namespace Microsoft.Windows.Design.Metadata
{
    public class AttributeTableBuilder
    {
        private readonly AttributeTable _table = new AttributeTable();

        public void AddCustomAttributes( Type type, params Attribute[] attributes )
        {
            AddCustomAttributes( type, null, attributes );
        }

        public void AddCustomAttributes( Type type, string memberName, params Attribute[] attributes )
        {
            _table.Entries.AddRange( attributes.Select( attribute => Tuple.Create( type, memberName, attribute ) ) );
        }

        public AttributeTable CreateTable()
        {
            return _table;
        }
    }

    public class AttributeTable
    {
        internal readonly List<Tuple<Type, string, Attribute>> Entries = new List<Tuple<Type, string, Attribute>>();

        public IEnumerable<Attribute> GetCustomAttributes( Type type, string memberName = null )
        {
            return Entries.Where( entry => entry.Item1 == type && entry.Item2 == memberName ).Select( entry => entry.Item3 );
        }
    }

    public interface IProvideAttributeTable
    {
        AttributeTable AttributeTable { get; }
    }

    public class ProvideMetadataAttribute : Attribute
    {
        public ProvideMetadataAttribute( Type metadataProviderType )
        {
            MetadataProviderType = metadataProviderType;
        }

        public Type MetadataProviderType { get; }
    }

    public class TypeIdentifier
    {
        public TypeIdentifier( string xmlNamespace, string name )
        {
            // This stub ignores xmlNamespace, which the real TypeIdentifier keeps.
            Name = name;
        }

        public string Name { get; }
    }

    public class PropertyIdentifier
    {
        public PropertyIdentifier( string declaringTypeName, string name )
        {
            // In this stub, Name is the declaring type's name, a dot and the property name. In the
            // real API, Name holds only the property name.
            Name = declaringTypeName + "." + name;
        }

        public string Name { get; }
    }
}

namespace Microsoft.Windows.Design.Interaction
{
    public class ViewItem
    {
        public ViewItem( object platformObject )
        {
            PlatformObject = platformObject;
        }

        public object PlatformObject { get; }
    }
}

namespace Microsoft.Windows.Design.Model
{
    using Microsoft.Windows.Design.Interaction;
    using Microsoft.Windows.Design.Metadata;

    public class ModelItem
    {
        public ModelItem( Type itemType, ViewItem view )
        {
            ItemType = itemType;
            View = view;
        }

        public Type ItemType { get; }
        public ViewItem View { get; }
    }

    public class DefaultInitializer
    {
        public virtual void InitializeDefaults( ModelItem item, EditingContext context )
        {
        }
    }

    public class PropertyIdentifierCollection : List<PropertyIdentifier>
    {
        public void Add( Type declaringType, string name )
        {
            Add( new PropertyIdentifier( declaringType.Name, name ) );
        }

        public void Add( TypeIdentifier declaringType, string name )
        {
            Add( new PropertyIdentifier( declaringType.Name, name ) );
        }
    }

    public class DesignModeValueProvider
    {
        public PropertyIdentifierCollection Properties { get; } = new PropertyIdentifierCollection();

        public virtual object TranslatePropertyValue( ModelItem item, PropertyIdentifier identifier, object value )
        {
            return value;
        }
    }
}
