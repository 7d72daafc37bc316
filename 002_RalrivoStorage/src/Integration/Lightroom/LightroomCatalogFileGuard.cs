/*
 * Holds an exclusive .lock file beside a catalog, then opens the catalog read-only, refusing if a
 * -wal or -journal sidecar exists; disposing releases both.
 */
using System;
using System.IO;
using System.Linq;

namespace Ralrivo.Storage.Integration.Lightroom;

internal sealed class LightroomCatalogFileGuard : IDisposable
{
	readonly FileStream _lock;
	public FileStream Catalog { get; }

	public LightroomCatalogFileGuard(string path)
	{
		// CreateNew throws if the .lock file already exists, and DeleteOnClose removes the file
		// when the lock is disposed.
		try { _lock = new FileStream(path + ".lock", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
		catch (IOException e) { throw new IOException("Close this catalog in Lightroom, then retry the catalog update.", e); }
		try
		{
			if (new[] { "-wal", "-journal" }.Any(s => File.Exists(path + s))) throw new IOException("Open and close this catalog normally in Lightroom before retrying the update.");
			Catalog = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
		}
		catch { _lock.Dispose(); throw; }
	}

	public void Dispose()
	{
		Catalog.Dispose();
		_lock.Dispose();
	}
}
