using System;
using System.IO;
using System.Linq;
using PostSharp.VisualStudio.Services.Serialization;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    // The logging quick actions read the logging profiles of a project from its configuration file, where they stand,
    // as the extension writes them, under the prefix of the diagnostics namespace.
    public sealed class ProjectDocumentTests
    {
        [Fact]
        public void FindsTheLoggingProfilesWrittenWithAPrefix()
        {
            var file = Path.Combine( Path.GetTempPath(), "postsharp-" + Guid.NewGuid().ToString( "N" ) + ".config" );
            File.WriteAllText( file, "<Project xmlns='" + ProjectDocument.ProjectNamespace + "' xmlns:d='" + ProjectDocument.DiagnosticPatternsNamespace + "'>" +
                                     "<d:LoggingProfile Name='Detailed' /></Project>" );
            try
            {
                var profiles = ProjectDocument.GetInstance( file ).GetProjectElements( "LoggingProfile", ProjectDocument.DiagnosticPatternsNamespace );

                Assert.Equal( "Detailed", Assert.Single( profiles ).GetAttribute( "Name" ) );
            }
            finally
            {
                File.Delete( file );
            }
        }
    }
}
