/*
 * Tests the design assembly's telemetry against a local HttpListener that stands in for the
 * collector through the default web proxy. xUnit makes a new instance for each test, so the
 * constructor runs before every test and Dispose after it. The constructor opts in, turns logging
 * on, sets a fixed ID and clears the log. Tests that need other conditions change them first. The
 * tests check the JSON PUT record, logging when opted out or when sending fails, the shape of the
 * attribute table, and that each design-time action sends exactly the expected number of records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Win32;
using Microsoft.Windows.Design;
using Microsoft.Windows.Design.Features;
using Microsoft.Windows.Design.Interaction;
using Microsoft.Windows.Design.Metadata;
using Microsoft.Windows.Design.Model;
using Xunit;

namespace Infragistics.Controls.Editors.XamCalendarDesign.Tests
{
    // One class, so that its tests take the registry, the proxy and the log in turn; each starts opted in and logging.
    public class TelemetryTests : IDisposable
    {
        /// <summary>
        /// Id is written to the registry and must come back as the record's GUID.
        /// </summary>
        private const string Key = "Software\\Infragistics\\Feedback", Feedback = "HKEY_CURRENT_USER\\" + Key, Id = "6f1c2e4a-0000-4000-8000-000000000001";
        /// <summary>
        /// The constructor deletes this log, so each test reads only what it wrote itself.
        /// </summary>
        private static readonly string LogPath = Path.GetTempPath() + "IGTelemetryLog.txt";
        /// <summary>
        /// The test assembly acts as the requesting assembly, so its version and full name are what
        /// appear in the record.
        /// </summary>
        private static readonly Assembly Who = typeof( TelemetryTests ).Assembly;
        private readonly HttpListener _listener = new HttpListener();

        public TelemetryTests()
        {
            // Binding port 0 lets the system choose a free loopback port. The port is released
            // again so the HttpListener can take it.
            TcpListener free = new TcpListener( IPAddress.Loopback, 0 );
            free.Start();
            int port = ( ( IPEndPoint )free.LocalEndpoint ).Port;
            free.Stop();
            // The + host matches any host name, so requests routed through the proxy reach this
            // listener whatever server they name.
            _listener.Prefixes.Add( "http://+:" + port + "/" );
            _listener.Start();
            // Requests that use the default proxy go to the listener instead of leaving the
            // machine.
            WebRequest.DefaultWebProxy = new WebProxy( "127.0.0.1", port );
            Registry.SetValue( Feedback, "AnonymousFeedback", 1 );
            Registry.SetValue( Feedback, "Logging", 1 );
            Registry.SetValue( Feedback, "ID", Id );
            File.Delete( LogPath );
        }

        public void Dispose()
        {
            _listener.Close();
            // Passing false means no exception is thrown if the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree( Key, false );
        }

        // Waits for each record expected, then a second for any more.
        private List<string> Receive( int expected )
        {
            // Waits up to 10 seconds while fewer than expected records have come, then 1 second.
            // The first timeout ends the loop. For example, with expected 1, one record arrives,
            // the next wait is 1 second, and with nothing more the list holds one record. Extra
            // records are kept, so callers can detect duplicates.
            List<string> records = new List<string>();
            var next = _listener.GetContextAsync();
            while ( next.Wait( records.Count < expected ? 10000 : 1000 ) )
            {
                using ( StreamReader reader = new StreamReader( next.Result.Request.InputStream ) )
                {
                    records.Add( next.Result.Request.HttpMethod + " " + reader.ReadToEnd() );
                }
                // Closing the response finishes the sender's request.
                next.Result.Response.Close();
                next = _listener.GetContextAsync();
            }
            return records;
        }

        // The table and its feature providers as the designer joins them.
        private static AttributeTable Table()
        {
            // Utility's assembly is the design assembly, so this reads the same
            // ProvideMetadataAttribute that the designer uses.
            Type provider = typeof( Utility ).Assembly.GetCustomAttribute<ProvideMetadataAttribute>().MetadataProviderType;
            return ( ( IProvideAttributeTable )Activator.CreateInstance( provider ) ).AttributeTable;
        }

        private static IEnumerable<object> Features()
        {
            // Creates one provider per FeatureAttribute, in the order they appear in the table.
            return Table().GetCustomAttributes( typeof( XamCalendar ) ).OfType<FeatureAttribute>().Select( feature => Activator.CreateInstance( feature.FeatureProviderType ) );
        }

        private static ModelItem Place()
        {
            return new ModelItem( typeof( XamCalendar ), new ViewItem( new XamCalendar() ) );
        }

        [Fact]
        public void OptedInSendsTheRecordAsJsonPut()
        {
            Utility.SendWebRequest( new RequestData( Who, "Test" ) );
            string record = Assert.Single( Receive( 1 ) );
            // A record is the HTTP method, a space, and the body. After the assembly's full name,
            // the Who field goes on with text that is not checked.
            Assert.StartsWith( @"PUT {""Product"":""WPF"",""Control"":""Calendar Component"", ""Version"":""" + Who.GetName().Version + @""", ""Who"":""" + Who.FullName + ", ", record );
            Assert.EndsWith( @""", ""What"":""Test"", ""GUID"":""" + Id + @"""}", record );
        }

        [Fact]
        public void NotOptedInSendsNothingAndLogsStartAndEnd()
        {
            // Overrides the opt-in set by the constructor for this test only.
            Registry.SetValue( Feedback, "AnonymousFeedback", 0 );
            Utility.ThreadSendWebRequest( new RequestData( Who, "Test" ) );
            string log = File.ReadAllText( LogPath );
            Assert.Contains( "Start: " + Who.FullName, log );
            Assert.Contains( "End: " + Who.FullName, log );
            // With 0 expected, Receive waits only 1 second for any stray record.
            Assert.Empty( Receive( 0 ) );
        }

        [Fact]
        public void UnreachableCollectorLogsTheException()
        {
            // With the listener closed, nothing accepts on the proxy port, so sending fails and
            // the WebException must appear in the log.
            _listener.Close();
            Utility.ThreadSendWebRequest( new RequestData( Who, "Test" ) );
            Assert.Contains( "System.Net.WebException", File.ReadAllText( LogPath ) );
        }

        [Fact]
        public void XamCalendarCarriesTheTwoFeaturesAndItsPropertiesTheCategory()
        {
            // Assert.Equal compares the sequences in order, so the initializer must come first.
            Assert.Equal( new[] { typeof( TelemetryDefaultInitializer ), typeof( TelemetryDesignModeValueProvider ) }, Features().Select( feature => feature.GetType() ) );
            AttributeTable table = Table();
            // Each property must carry exactly one attribute, and it must be the category.
            Assert.All( typeof( XamCalendar ).GetProperties(), property => Assert.IsType<CategoryAttributeAnalytics>( Assert.Single( table.GetCustomAttributes( typeof( XamCalendar ), property.Name ) ) ) );
        }

        [Fact]
        public void InitializeDefaultsSendsOncePerPlacedControl()
        {
            DefaultInitializer initializer = Features().OfType<DefaultInitializer>().Single();
            ModelItem first = Place();
            // Three controls, more than the two connections that records may hold until their responses are read.
            foreach ( ModelItem item in new[] { first, Place(), Place(), first } )
            {
                // The first control is passed twice. Three records are expected, one per distinct
                // control, not four.
                initializer.InitializeDefaults( item, new EditingContext() );
            }
            List<string> records = Receive( 3 );
            Assert.Equal( 3, records.Count );
            Assert.All( records, record => Assert.Contains( "Creating Control XamCalendar", record ) );
        }

        [Fact]
        public void TranslatePropertyValueReturnsTheValueAndSendsOnce()
        {
            DesignModeValueProvider provider = Features().OfType<DesignModeValueProvider>().Single();
            object value = new object();
            Assert.Same( value, provider.TranslatePropertyValue( Place(), provider.Properties[ 0 ], value ) );
            // A second translation must not send again, so Receive still finds a single record.
            provider.TranslatePropertyValue( Place(), provider.Properties[ 0 ], value );
            Assert.Contains( "DesignModeValue XamCalendar", Assert.Single( Receive( 1 ) ) );
        }

        [Fact]
        public void ReadingACategoryReturnsItAndSendsOnce()
        {
            AttributeTable table = Table();
            foreach ( PropertyInfo property in typeof( XamCalendar ).GetProperties() )
            {
                // Reads the category of every property, yet only one record is expected for all
                // the reads.
                Assert.Equal( "Calendar", table.GetCustomAttributes( typeof( XamCalendar ), property.Name ).OfType<CategoryAttribute>().Single().Category );
            }
            Assert.Contains( "Properties XamCalendar", Assert.Single( Receive( 1 ) ) );
        }

        [Fact]
        public void InitializeFindsFrameworkElementAmongXamCalendarsBaseTypes()
        {
            // The test depends on building the table to set FrameworkElementType, and calls
            // Table() only for that.
            Table();
            Assert.Equal( typeof( System.Windows.FrameworkElement ), TelemetryDesignModeValueProvider.FrameworkElementType );
        }
    }
}
