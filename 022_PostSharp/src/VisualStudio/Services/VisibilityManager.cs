/*
 * Stores visibility strings as named values under a registry subkey of the options service's key.
 * CreateAsync constructs the manager and awaits its initialization, which opens that subkey
 * writable or creates it. All later reads and writes go through that one key, with reader methods
 * able to run together and writer methods running alone.
 */
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services
{
	[ReaderWriterSynchronized]
	internal partial class VisibilityManager : AsyncInitializedObject
	{
		private readonly string registryKeyName;

		[Reference]
		private RegistryKey? registryKey;

		[Reference]
		private IOptionsService? optionsService;

		public static async ValueTask<VisibilityManager> CreateAsync(string registryKeyName, CancellationToken cancellationToken)
		{
			VisibilityManager visibilityManager = new VisibilityManager(registryKeyName);
			await visibilityManager.WhenInitializedAsync(cancellationToken);
			return visibilityManager;
		}

		protected override Task InitializeAsync(CancellationToken cancellationToken)
		{
			// Relies on optionsService being set before initialization runs; CreateSubKey is used
			// when the subkey does not exist yet.
			this.registryKey = this.optionsService!.RegistryKey.OpenSubKey(this.registryKeyName, true) ?? this.optionsService.RegistryKey.CreateSubKey(this.registryKeyName);
			return Task.CompletedTask;
		}

		[Reader]
		public string? GetVisibility(string registryKeyName)
		{
			return this.registryKey?.GetValue(registryKeyName, null) as string;
		}

		[Writer]
		public void SetVisibility(string registryKeyName, string visibility)
		{
			// Skips the registry write when the stored value already matches.
			if (visibility.Equals(this.GetVisibility(registryKeyName)))
				return;

			this.registryKey?.SetValue(registryKeyName, visibility);
		}

		[Writer]
		public void Clear()
		{
			// Deletes every value under the subkey but keeps the subkey itself.
			foreach (string valueName in this.registryKey!.GetValueNames())
			{
				this.registryKey.DeleteValue(valueName);
			}
		}

		[Writer]
		protected override void Dispose(bool disposing)
		{
			this.registryKey?.Dispose();
		}
	}
}
