using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.IO;

namespace PostSharp.MSBuild
{
	/// <summary>
	/// Custom MS-Build that touches a list of files and sets their last-write date to that of a reference file
	/// shifted by a given delay. If a file does not exist, it is created.
	/// </summary>
	public sealed class PostSharp30TouchWithDelay : Task
	{
		/// <summary>
		/// Gets or sets the list of files to touch.
		/// </summary>
		[Required]
		public ITaskItem[] Files { get { return files; } set { files = value; } }

		/// <summary>
		/// Gets or sets the delay, i.e. number of milliseconds to add to the date of the reference file.
		/// </summary>
		public long Delay { get { return delay; } set { delay = value; } }

		/// <summary>
		/// Gets or sets the reference file.
		/// </summary>
		[Required]
		public ITaskItem ReferenceFile { get { return referenceFile; } set { referenceFile = value; } }

		/// <summary>
		/// Executes the current task, i.e. touches files.
		/// </summary>
		/// <returns></returns>
		public override bool Execute()
		{
			DateTime refDate = File.GetLastWriteTime(referenceFile.ItemSpec);
			DateTime finalDate = refDate.AddMilliseconds(delay);
			foreach (ITaskItem item1 in files)
			{
				string fileName = item1.ItemSpec;

				Log.LogMessage("Touching {0}.", fileName);

				if (!File.Exists(fileName))
				{
					using (FileStream fileStream = File.OpenWrite(fileName))
						fileStream.Flush();
				}

				File.SetLastWriteTime(fileName, finalDate);
			}

			return true;
		}

		private ITaskItem[] files;
		private ITaskItem referenceFile;
		private long delay = 1000;

	}
}
