/*
 * Builds an XML document once per closed generic type, because the static cache fields are per T
 * and are shared by all instances of that T. It then writes the document to
 * ProgramData/FrameworkInfo/<prefix>-<hash>.xml and returns that path. The file is written only if
 * missing, under a cross-process lock named by the hash, with a second existence check inside the
 * lock. Subclasses supply only CreateDocument.
 */
using System;
using System.Threading;
using System.IO;
using PostSharp.Sdk.Utilities;
using System.Xml.Linq;

namespace PostSharp.Compiler.Client
{

	internal abstract class FrameworkFileBuilder<T>	
	{							
		private static string cachedDocumentString;
		private static string cachedDocumentHash;

		private readonly string prefix;
		private readonly BuildClient buildClient;		

		protected abstract XDocument CreateDocument( CancellationToken cancellationToken );


		protected FrameworkFileBuilder(BuildClient buildClient, string prefix)
		{
			this.buildClient = buildClient;
			this.prefix = prefix;
		}

		public string Build(CancellationToken cancellationToken)
		{
			if (cachedDocumentString == null)
			{				
				cancellationToken.ThrowIfCancellationRequested();

				var document = this.CreateDocument(cancellationToken);
				cachedDocumentString = document.ToString();
				cachedDocumentHash = HashHelper.GetStringHash(cachedDocumentString);
			}

			// CreateDirectory does nothing if the folder already exists, so this is repeated on
			// every call.
			var registryDirectory = Path.Combine(this.buildClient.ProgramDataDirectory, "FrameworkInfo");
			Directory.CreateDirectory(registryDirectory);

			// Because the name includes the content hash, changed content gets a new file instead
			// of overwriting the old one.
			var fileName = Path.Combine(registryDirectory, this.prefix + "-" + cachedDocumentHash + ".xml");

			if (!File.Exists(fileName))
			{
				using (new MyGlobalLockHelper( this.buildClient.Logger, this.buildClient.ProgramDataDirectory).AcquireExclusiveAccess(cancellationToken, TimeSpan.FromMilliseconds(buildClient.MutexTimeout),  cachedDocumentHash))
				{
					cancellationToken.ThrowIfCancellationRequested();

					if (!File.Exists(fileName))
					{
						File.WriteAllText(fileName, cachedDocumentString);
					}
				}
			}

			return fileName;
		}		

		private class CachedInfo
		{
		}
	}
}
