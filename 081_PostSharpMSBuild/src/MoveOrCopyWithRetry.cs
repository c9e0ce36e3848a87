using Microsoft.Build.Framework;
using System;
using System.IO;
using System.Threading;

namespace PostSharp.MSBuild
{
	public abstract class MoveOrCopyWithRetry : BaseTask, ICancelableTask 
	{
		private CancellationTokenSource cancellationTokenSource;
		private readonly string verb;

		internal MoveOrCopyWithRetry(string verb)
		{
			this.WarningTimeout = 100;
			this.Timeout = 10000;
			this.verb = verb;
		}


		/// <summary>
		/// Gets or sets the copied or moved file.
		/// </summary>
		public string Source { get; set; }

		/// <summary>
		/// Gets or sets the copied or moved files.
		/// </summary>
		public ITaskItem[] SourceFiles { get; set; }

		/// <summary>
		/// Gets or sets the destination file.
		/// </summary>
		public string Destination { get; set; }

		/// <summary>
		/// Gets or sets the destination folder.
		/// </summary>
		public ITaskItem DestinationFolder { get; set; }

		public int Timeout { get; set; }

		public int WarningTimeout { get; set; }


		/// <summary>
		/// Copies or moves the source file to the destination file.
		/// </summary>
		internal abstract void Do(string source, string destination);

	
		public override bool Execute()
		{
			bool DoWithRetry( string source, string destination )
			{
				return IORetryUtility.ProcessFile( source, destination, this.Do, verb + " " + source + " to " + destination, TimeSpan.FromMilliseconds( this.Timeout ), TimeSpan.FromMilliseconds( this.WarningTimeout ), this.Logger,
					this.cancellationTokenSource.Token );
			}
			
			using ( var cancellationTokenSource = this.cancellationTokenSource = new CancellationTokenSource() )
			{
				if ( !string.IsNullOrEmpty( this.Source ) )
				{
					if ( string.IsNullOrEmpty( this.Destination ) )
					{
						this.Log.LogError( "Property Destination should be set when Source is set." );
						return false;
					}

					return DoWithRetry( this.Source, this.Destination );
				}
				else if ( this.SourceFiles != null )
				{
					if ( this.DestinationFolder == null || string.IsNullOrEmpty( this.DestinationFolder.ItemSpec ) )
					{
						this.Log.LogError( "Property Destination should be set when Source is set." );
						return false;
					}

					foreach ( var sourceFileItem in this.SourceFiles )
					{
						var sourceFile = Path.GetFullPath( sourceFileItem.ItemSpec );
						var destinationFile = Path.Combine( this.DestinationFolder.ItemSpec, Path.GetFileName( sourceFile ) );

						if ( !DoWithRetry( sourceFile, destinationFile ) )
							return false;
					}
				}
			}

			return true;
		}

		public void Cancel()
		{
			this.cancellationTokenSource.Cancel();
		}
	}
}
