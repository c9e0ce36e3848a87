using PostSharp.Sdk.Utilities;
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;

namespace PostSharp.MSBuild
{
	internal abstract class FrameworkFileBuilder<T>
	{
		private readonly BuildClient buildClient;
		private readonly string prefix;

		protected FrameworkFileBuilder( BuildClient buildClient, string prefix )
		{
			this.buildClient = buildClient;
			this.prefix = prefix;
		}

		private static string cachedDocumentString;
		private static string cachedDocumentHash;

		protected abstract XDocument CreateDocument( CancellationToken cancellationToken );

		public string Build( CancellationToken cancellationToken )
		{
			// Here we build a file, but we are trying to cache it globally.
            if (cachedDocumentString == null)
			{
				cancellationToken.ThrowIfCancellationRequested();
                cachedDocumentString = this.CreateDocument( cancellationToken ).ToString();
                cachedDocumentHash = HashHelper.GetStringHash( cachedDocumentString );
			}
            
			string outputDirectory = Path.Combine( this.buildClient.ProgramDataDirectory, "FrameworkInfo" );
            Directory.CreateDirectory( outputDirectory );
			string outputFileName = Path.Combine( outputDirectory, prefix + "-" + cachedDocumentHash + ".xml" ); 

            // If the file exists, we don't need to write it anymore.
            if ( !File.Exists( outputFileName ) )
			{
				// Otherwise we create it by using a mutex.
				MyGlobalLockHelper mutex = new MyGlobalLockHelper( this.buildClient.Logger, this.buildClient.ProgramDataDirectory );
				using ( mutex.AcquireExclusiveAccess( cancellationToken, TimeSpan.FromMilliseconds( this.buildClient.MutexTimeout ), cachedDocumentHash ) )
				{
					cancellationToken.ThrowIfCancellationRequested();

					// If the file has been created while we acquired the mutex, we don't need to write it anymore.
					if ( !File.Exists( outputFileName ) )
						File.WriteAllText( outputFileName, cachedDocumentString );
				}
			}

			return outputFileName;
		}
	}
}
