using System;
using System.IO;
using PostSharp.Platform;

namespace PostSharp.Sdk.User
{
	internal sealed class ProcessInfo
	{
		public int ProcessId { get; private set; }

		/// <summary>
		/// Gets the image file name excluding directory and extension.
		/// </summary>
		public string ProcessName
		{
			get
			{
				// Null when there is no image path. Otherwise the name is lowercased, so
				// "Tools\App.EXE" gives "app".
				return ImagePath == null ? null
					: Path.GetFileNameWithoutExtension(ImagePath).ToLowerInvariant();
			}
		}

		/// <summary>
		/// Gets the absolute path of the process image file.
		/// </summary>
		public string ImagePath { get; private set; }

		public ProcessInfo(int processId, string imageFileName)
		{
			this.ProcessId = processId;
			this.ImagePath = imageFileName;
		}

	}
}
