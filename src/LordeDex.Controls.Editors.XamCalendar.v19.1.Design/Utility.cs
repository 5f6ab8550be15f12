/*
 * Reports designer usage events as small JSON messages sent over HTTP from a background thread,
 * gated by per-user registry settings. Designer hooks build a RequestData holding the assembly
 * that raised the event and a short label. Each hook keeps a static set or dictionary so a given
 * instance, type name or control string is reported once per process. SendWebRequest queues
 * ThreadSendWebRequest on the thread pool, which reads the opt-in, logging and ID values, builds
 * the body, sends it with PUT and swallows any exception. AddTelemetryAttributes attaches the two
 * designer features to a control type.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Windows.Design.Interaction;

namespace Infragistics.Controls.Editors.XamCalendarDesign 
{
    /// <summary>
    /// Immutable pair passed as the thread-pool state object: the reporting assembly and the label
    /// that becomes the "What" field.
    /// </summary>
    internal class RequestData
    {
        public Assembly Who { get; private set; }
        public string What { get; private set; }
        public RequestData( Assembly who, string what )
        {
            Who = who;
            What = what;
        }
    }

    internal static class Utility
    {
        /// <summary>
        /// Serializes appends to the shared log file so concurrent thread-pool workers do not
        /// interleave lines.
        /// </summary>
        private static readonly object _logLock = new object();
        /// <summary>
        /// Host process identity, read once on first use of the class. ProductName falls back to
        /// FileDescription when the product name is null or empty, and both values end up in the
        /// "Who" field.
        /// </summary>
        private static FileVersionInfo currentProcessFileVersionInfo = Process.GetCurrentProcess().MainModule.FileVersionInfo;
        private static string ProductName = string.IsNullOrEmpty( currentProcessFileVersionInfo.ProductName ) ? currentProcessFileVersionInfo.FileDescription : currentProcessFileVersionInfo.ProductName;
        private static string ProductVersion = currentProcessFileVersionInfo.ProductVersion;

        /// <summary>
        /// Returns immediately, so the designer is not blocked by the registry read or network
        /// call, and callers never see their failures.
        /// </summary>
        internal static void SendWebRequest( RequestData requestData )
        {
            System.Threading.ThreadPool.QueueUserWorkItem( new System.Threading.WaitCallback( ThreadSendWebRequest ), requestData );
        }

        /// <summary>
        /// Initialize runs before the features are added so FrameworkElementType is set by the time
        /// the designer constructs TelemetryDesignModeValueProvider.
        /// </summary>
        internal static void AddTelemetryAttributes( Microsoft.Windows.Design.Metadata.AttributeTableBuilder builder, Type type )
        {
            TelemetryDesignModeValueProvider.Initialize( type );
            builder.AddCustomAttributes( type,
            new Microsoft.Windows.Design.Features.FeatureAttribute( typeof( TelemetryDefaultInitializer ) ),
            new Microsoft.Windows.Design.Features.FeatureAttribute( typeof( TelemetryDesignModeValueProvider ) ) );
        }

        /// <summary>
        /// Each call opens IGTelemetryLog.txt in the user's temp folder, creating it if absent,
        /// appends one timestamped line and closes it.
        /// </summary>
        internal static void Log(string textToLog)
        {
            lock (_logLock)
            {
                using (StreamWriter w = File.AppendText(Path.GetTempPath() + "IGTelemetryLog.txt"))
                {
                    w.WriteLine( DateTime.Now.ToString() + ": " + textToLog);  
                }
            }
        }

        /// <summary>
        /// Flags default to off, so a missing key or value means nothing is sent or logged. Any
        /// exception, including a failed cast of stateInfo or a network error, is caught and logged
        /// only if logging was already enabled.
        /// </summary>
        internal static void ThreadSendWebRequest( object stateInfo )
        {
            bool anonymousFeedback = false;
            bool isLogging = false;
            string guid = string.Empty;
            try
            {
                // Check to see if the user has opted in to anonymous feedback.
                RegistryKey baseKey = Registry.CurrentUser.OpenSubKey( "Software\\Infragistics\\Feedback", false );
                if ( baseKey != null )
                {
                    object AnonymousFeedbackObject = baseKey.GetValue( "AnonymousFeedback" );
                    if ( AnonymousFeedbackObject != null )
                    {
                        // Convert.ToBoolean accepts a DWORD (nonzero is true) or a "True"/"False"
                        // string. Any other string throws and ends the whole request in the catch
                        // block.
                        anonymousFeedback = Convert.ToBoolean( AnonymousFeedbackObject );
                    }
                    object loggingObject = baseKey.GetValue( "Logging" );
                    if ( loggingObject != null )
                    {
                        isLogging = Convert.ToBoolean( loggingObject );
                    }
                    object idObject = baseKey.GetValue( "ID" );
                    if ( idObject != null )
                    {
                        guid = Convert.ToString( idObject );
                    }
                }
                if ( isLogging )
                {
                    Log( "Start: " + ( ( RequestData )stateInfo ).Who.FullName );
                }
                if ( anonymousFeedback )
                {
                    // Create a request using a URL that can receive the data. 
                    RequestData requestData = ( RequestData )stateInfo;
                    HttpWebRequest request = ( HttpWebRequest )HttpWebRequest.Create( "http://telemetry.example/collect" );
                    request.ContentType = "application/json";
                    // Set the Method property of the request to PUT.
                    request.Method = "PUT";
                    request.KeepAlive = false;
                    ASCIIEncoding encoding = new ASCIIEncoding();
                    string product = "WPF";
                    // Stripping the suffix leaves "Calendar Component" as the Control value.
                    string control = "Calendar Component for WPF - Design Assembly".Replace( " for WPF - Design Assembly", string.Empty );
                    // "Who" joins the assembly's full display name with the host product name and
                    // version, comma separated. GUID is an empty string when the registry has no
                    // ID value.
                    string postData = @"{""Product"":""" + product + @""",""Control"":""" + control + @""", ""Version"":""" + requestData.Who.GetName().Version.ToString() + @""", ""Who"":""" + requestData.Who + ", " + ProductName + ", " + ProductVersion + @""", ""What"":""" + requestData.What + @""", ""GUID"":""" + guid + @"""}";
                    if ( isLogging )
                    {
                        Log( postData );
                    }
                    // ContentLength must equal the byte count written to the request stream below.
                    byte[] data = encoding.GetBytes( postData );
                    request.ContentLength = data.Length;

                    using ( Stream stream = request.GetRequestStream() )
                    {
                        stream.Write( data, 0, data.Length );
                    }
                    // Fetching the response completes the request, and closing it releases the
                    // connection. A non-success status throws WebException into the catch.
                    request.GetResponse().Close();
                }
                if ( isLogging )
                {
                    Log( "End: " + ( ( RequestData )stateInfo ).Who.FullName );
                }
            }
            catch ( Exception ex )
            {
                if ( isLogging )
                {
                    Log( ex.ToString() );
                }
            }
        }
    }

    internal class TelemetryDefaultInitializer : Microsoft.Windows.Design.Model.DefaultInitializer
    {
        /// <summary>
        /// The key is the item type plus the hash of the platform object, else the view, else the
        /// model item when there is no view. Each placed instance therefore reports once, and a
        /// later instance with a matching hash is skipped.
        /// </summary>
        private static System.Collections.Generic.HashSet<Tuple<Type, int>> _loggedControls = new System.Collections.Generic.HashSet<Tuple<Type, int>>();

        public override void InitializeDefaults( Microsoft.Windows.Design.Model.ModelItem item, Microsoft.Windows.Design.EditingContext context )
        {
            ViewItem viewItem = item.View;
            // HashSet.Add returns false for a duplicate, so the check and the record happen in one
            // call.
            if ( _loggedControls.Add( Tuple.Create(item.ItemType, (viewItem != null ? (viewItem.PlatformObject ?? viewItem) : item).GetHashCode()) ) )
            {
                Utility.SendWebRequest( new RequestData( item.ItemType.Assembly, "Creating Control " + item.ItemType.Name ) );
            }
            base.InitializeDefaults( item, context );
        }
    }

    internal class TelemetryDesignModeValueProvider : Microsoft.Windows.Design.Model.DesignModeValueProvider
    {
        private static System.Collections.Generic.HashSet<string> _loggedControls = new System.Collections.Generic.HashSet<string>();

        internal static Type FrameworkElementType;
        /// <summary>
        /// True when the design framework assembly reports version 4.0, or when reading that
        /// version throws.
        /// </summary>
        private static readonly bool IsVS2010;

        static TelemetryDesignModeValueProvider()
        {
            try
            {
                Version version = typeof(Microsoft.Windows.Design.Features.FeatureAttribute).Assembly.GetName().Version;
                IsVS2010 = version.Major == 4 && version.Minor == 0;
            }
            catch
            {
                IsVS2010 = true;
            }
        }

        /// <summary>
        /// Registering a property is what makes the designer call TranslatePropertyValue. On the
        /// IsVS2010 path it uses the Type found by Initialize and registers nothing if none was
        /// found; otherwise it names FrameworkElement by its XAML namespace.
        /// </summary>
        public TelemetryDesignModeValueProvider() 
        {
            if (IsVS2010)
            {
                if (FrameworkElementType != null)
                {
                    this.Properties.Add(FrameworkElementType, "Tag");
                }
            }
            else
            {
                this.Properties.Add( new Microsoft.Windows.Design.Metadata.TypeIdentifier( "http://schemas.microsoft.com/winfx/2006/xaml/presentation", "FrameworkElement" ), "FlowDirection" );
            }
        }

        public override object TranslatePropertyValue( Microsoft.Windows.Design.Model.ModelItem item, Microsoft.Windows.Design.Metadata.PropertyIdentifier identifier, object value ) 
        {
            // Reports once per type name across all instances, unlike TelemetryDefaultInitializer.
            // The value itself is passed through unchanged to the base.
            string name = item.ItemType.Name;
            if ( _loggedControls.Add( name ) )
            {
                Utility.SendWebRequest( new RequestData( item.ItemType.Assembly, "DesignModeValue " + name ) );
            }
            return base.TranslatePropertyValue( item, identifier, value );
        }

        /// <summary>
        /// Walks the base chain, starting with the type itself, and stores the first type named
        /// FrameworkElement, matching by name only. For a type deriving from Control, the third
        /// step finds it. Once the field is set, later calls do nothing.
        /// </summary>
        internal static void Initialize(Type type)
        {
            if (FrameworkElementType == null)
            {
                do
                {
                    if (type.Name == "FrameworkElement")
                    {
                        FrameworkElementType = type;
                    }
                    type = type.BaseType;
                } while ((type != null) && (FrameworkElementType == null));
            }
        }
    }

    /// <summary>
    /// Category attribute that also reports, once per control string, the first time the designer
    /// asks for its localized category text. The text is returned unchanged from the base.
    /// </summary>
    internal class CategoryAttributeAnalytics : System.ComponentModel.CategoryAttribute
    {
        private readonly Assembly _assembly;
        private readonly string _control;
        private static System.Collections.Generic.Dictionary<string, object> sentItems = new System.Collections.Generic.Dictionary<string, object>();

        public CategoryAttributeAnalytics( string description, Assembly assembly, string control )
            : base( description )
        {
            _assembly = assembly;
            _control = control;
        }
        protected override string GetLocalizedString( string value )
        {
            string result = base.GetLocalizedString( value );
            // The dictionary is used as a set keyed on _control only, so two attributes with the
            // same control string but different assemblies report once.
            if ( !sentItems.ContainsKey( _control ) )
            {
                sentItems.Add( _control, null );
                Utility.SendWebRequest( new RequestData( _assembly, "Properties " + _control ) );
            }
            return result;
        }
    }
}
