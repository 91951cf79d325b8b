/*
 * Keeps a thread-safe set of held attachments, where every access takes the same lock and Seed
 * replaces the whole set at once.
 */
using System;
using System.Collections.Generic;

namespace Fennefen.Gui.Services;

public sealed class AttachmentTracker
{
	private readonly object _lock = new();
	private readonly HashSet<string> _keys = new();

	/// <summary>
	/// A null or empty server gives the bus id alone; otherwise the key is server, a newline and
	/// the bus id.
	/// </summary>
	private static string Key(string? server, string busid)
		=> string.IsNullOrEmpty(server) ? busid : server + "\n" + busid;

	public int Count { get { lock (_lock) return _keys.Count; } }

	public void MarkHeld(string? server, string busid)
	{
		lock (_lock) _keys.Add(Key(server, busid));
	}

	public void MarkReleased(string? server, string busid)
	{
		lock (_lock) _keys.Remove(Key(server, busid));
	}

	public bool IsHeld(string? server, string busid)
	{
		lock (_lock) return IsHeldLocked(server, busid);
	}

	/// <summary>
	/// Tries the exact key first. With a server, it also accepts the server-less bus-id key.
	/// Without a server, any entry ending in newline plus that bus id matches, whatever its server.
	/// </summary>
	private bool IsHeldLocked(string? server, string busid)
	{
		if (_keys.Contains(Key(server, busid)))
			return true;
		if (!string.IsNullOrEmpty(server))
			return _keys.Contains(busid);
		string suffix = "\n" + busid;
		foreach (string key in _keys)
			if (key.EndsWith(suffix, StringComparison.Ordinal))
				return true;
		return false;
	}

	public void Clear()
	{
		lock (_lock) _keys.Clear();
	}

	public void Seed(IEnumerable<DaemonAttachment> attachments)
	{
		lock (_lock)
		{
			_keys.Clear();
			foreach (DaemonAttachment a in attachments)
				_keys.Add(Key(a.Server, a.Busid));
		}
	}
}
