/*
 * Caches processed copies of assembly images on disk under a program-data directory, so that a
 * file whose content is unchanged is not reprocessed. A per-path hash file, named by a hash of the
 * full path, stores the file's last-write time and the MD5 of its loaded image. Processed results
 * live in an Assemblies folder, named by that MD5, each with a reference-count file.
 * LoadOrCreateImage validates the hash file and, when it is stale, recomputes and rewrites it
 * under a mutex. It then releases the superseded result and loads the cached result or builds one
 * with the caller's callback.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.ControlFlow;
using PostSharp.Sdk.Extensibility;
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.SymbolStore;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Threading;
using System.Xml.Serialization;
using System.Xml.Serialization.Configuration;
using System.Xml.XPath;

internal class AssemblyImageCache
{
	private readonly string cacheDirectory;

	public AssemblyImageCache(Project project)
	{
		// The "v1" folder keeps this cache layout apart from others under ClrImageLoaderCache.
		cacheDirectory = Path.Combine(project.Evaluate("{$ProgramDataDirectory}"), "ClrImageLoaderCache", "v" + 1);
	}

	/// <summary>
	/// Returns null when filePath does not exist. If createImage returns its input unchanged, that
	/// outcome is stored as an empty cache entry.
	/// </summary>
	public unsafe LocalAllocFileImage LoadOrCreateImage(string filePath, LocalAllocFileImage image, Func<LocalAllocFileImage, LocalAllocFileImage> createImage)
	{
		if (!File.Exists(filePath))
		{
			return null;
		}
		string hashesDirectory = Path.Combine(cacheDirectory, "Hashes");
		string assembliesDirectory = Path.Combine(cacheDirectory, "Assemblies");
		Directory.CreateDirectory(hashesDirectory);
		Directory.CreateDirectory(assembliesDirectory);
		filePath = Path.GetFullPath(filePath);
		string pathHash = HashUtility.ComputeHash(HashUtility.FormatMessage(new object[] { filePath }));
		LocalAllocFileImage localAllocFileImage = null;
		string hashFilePath = Path.Combine(hashesDirectory, pathHash + ".hash");
		bool notCached = false;
		bool fileChanged = false;
		bool releaseOldAssembly = false;
		bool addReference = false;
		string currentHash = null;
		string previousHash = null;
		if (!File.Exists(hashFilePath))
		{
			notCached = true;
		}
		else
		{
			try
			{
				string[] lines = File.ReadAllLines(hashFilePath);
				long storedTime = long.Parse(lines[0]);
				long fileTimeUtc = File.GetLastWriteTimeUtc(filePath).ToFileTimeUtc();
				if (storedTime == fileTimeUtc)
				{
					currentHash = lines[1];
				}
				else
				{
					previousHash = lines[1];
					fileChanged = true;
				}
			}
			catch (Exception)
			{
				notCached = true;
			}
		}
		if (notCached || fileChanged)
		{
			// The mutex may be null, in which case the update runs unlocked.
			Mutex mutex = new ErrorLogger().CreateTimelineMutex(new object[] { hashFilePath });
			try
			{
				if (mutex != null)
				{
					_ = mutex.WaitOne();
				}
				// The hash file is re-read under the lock because another process may have written
				// it since the first check; a failure here only forces recomputation.
				if (!fileChanged && File.Exists(hashFilePath))
				{
					try
					{
						string[] lines2 = File.ReadAllLines(hashFilePath);
						long storedTime2 = long.Parse(lines2[0]);
						long fileTimeUtc2 = File.GetLastWriteTimeUtc(filePath).ToFileTimeUtc();
						if (storedTime2 == fileTimeUtc2)
						{
							currentHash = lines2[1];
						}
						else
						{
							previousHash = lines2[1];
							fileChanged = true;
						}
					}
					catch (Exception)
					{
						currentHash = null;
					}
				}
				if (fileChanged || currentHash == null)
				{
					// The MD5 covers the image bytes in memory, image.Size bytes from
					// image.BaseAddress, not the file on disk.
					using (UnmanagedMemoryStream stream = new UnmanagedMemoryStream((byte*)(void*)(IntPtr)image.BaseAddress, image.Size))
					{
						byte[] hash = MD5.Create().ComputeHash(stream);
						currentHash = HashUtility.ToHexString(hash);
					}
					// Attempts 0 to 3 give four tries, with a one-second pause after each of the
					// first three failures; the fourth failure is rethrown.
					int attempt = 0;
					while (true)
					{
						try
						{
							File.WriteAllLines(hashFilePath, new string[2]
							{
								File.GetLastWriteTimeUtc(filePath).ToFileTimeUtc().ToString(CultureInfo.InvariantCulture),
								currentHash
							});
							break;
						}
						catch
						{
							if (attempt >= 3)
							{
								throw;
							}
						}
						Thread.Sleep(1000);
						attempt++;
					}
				}
				// A changed file with an unchanged content hash keeps its existing reference. New
				// content moves the reference from the old result to the new one, and a path not
				// cached before adds one.
				if (fileChanged)
				{
					if (previousHash != currentHash)
					{
						releaseOldAssembly = true;
						addReference = true;
					}
				}
				else
				{
					addReference = true;
				}
			}
			finally
			{
				if (mutex != null)
				{
					mutex.ReleaseMutex();
				}
			}
		}
		if (releaseOldAssembly)
		{
			string oldAssemblyPath = Path.Combine(assembliesDirectory, previousHash + ".assembly");
			string oldReferencePath = Path.Combine(assembliesDirectory, previousHash + ".assembly.ref");
			Mutex mutex2 = new ErrorLogger().CreateTimelineMutex(new object[] { oldAssemblyPath });
			try
			{
				if (mutex2 != null)
				{
					_ = mutex2.WaitOne();
				}
				// The .ref file holds a 4-byte Int32 count. At 1, both the result and its count
				// file are deleted; otherwise the count drops by one, for example from 3 to 2.
				int referenceCount = BitConverter.ToInt32(File.ReadAllBytes(oldReferencePath), 0);
				if (referenceCount == 1)
				{
					int attempt2 = 0;
					while (true)
					{
						try
						{
							File.Delete(oldAssemblyPath);
							break;
						}
						catch
						{
							if (attempt2 >= 3)
							{
								throw;
							}
						}
						Thread.Sleep(1000);
						attempt2++;
					}
					File.Delete(oldReferencePath);
				}
				else
				{
					File.WriteAllBytes(oldReferencePath, BitConverter.GetBytes(referenceCount - 1));
				}
			}
			finally
			{
				if (mutex2 != null)
				{
					mutex2.ReleaseMutex();
				}
			}
		}
		string assemblyPath = Path.Combine(assembliesDirectory, currentHash + ".assembly");
		string referencePath = Path.Combine(assembliesDirectory, currentHash + ".assembly.ref");
		bool assemblyMissing = false;
		// When no reference must be added, the stored result is loaded without the lock; a missing
		// or unreadable entry falls through to the locked path.
		if (!addReference)
		{
			if (!File.Exists(assemblyPath))
			{
				assemblyMissing = true;
			}
			else
			{
				try
				{
					localAllocFileImage = new LocalAllocFileImage(assemblyPath);
					// A zero-size entry means createImage returned its input, so the caller's
					// image, or a fresh load of the original file, is used.
					if (localAllocFileImage.Size == 0)
					{
						localAllocFileImage = image ?? new LocalAllocFileImage(filePath);
					}
				}
				catch (Exception)
				{
					assemblyMissing = true;
				}
			}
		}
		if (assemblyMissing || addReference)
		{
			Mutex mutex3 = new ErrorLogger().CreateTimelineMutex(new object[] { assemblyPath });
			try
			{
				if (mutex3 != null)
				{
					_ = mutex3.WaitOne();
				}
				// Another path with the same content may already have stored this result; it is
				// reused, and its count rises by one when this path is new to it.
				if (File.Exists(assemblyPath))
				{
					localAllocFileImage = new LocalAllocFileImage(assemblyPath);
					if (localAllocFileImage.Size == 0)
					{
						localAllocFileImage = image ?? new LocalAllocFileImage(filePath);
					}
					if (addReference)
					{
						int referenceCount2 = BitConverter.ToInt32(File.ReadAllBytes(referencePath), 0);
						File.WriteAllBytes(referencePath, BitConverter.GetBytes(referenceCount2 + 1));
					}
				}
				else
				{
					localAllocFileImage = createImage(image);
					if (localAllocFileImage == image)
					{
						using (LocalAllocFileImage emptyImage = new LocalAllocFileImage(Marshal.AllocHGlobal(0), 0))
						{
							emptyImage.Save(assemblyPath);
						}
					}
					else
					{
						localAllocFileImage.Save(assemblyPath);
					}
					// A newly written result starts with a count of one.
					File.WriteAllBytes(referencePath, BitConverter.GetBytes(1));
				}
			}
			finally
			{
				if (mutex3 != null)
				{
					mutex3.ReleaseMutex();
				}
			}
		}
		return localAllocFileImage;
	}
}
