using System.Runtime.CompilerServices;
using System.Text;

namespace Jalnotia.Core.Logging.Panel.Sources;

/// <summary>Reads log events from the rotated NDJSON files in a directory.</summary>
public sealed class FileLogSource : IJalnotiaLogSource
{
	private const int ChunkBytes = 64 * 1024;
	private const long MaxBytesPerFile = 8 * 1024 * 1024;
	private const int PollMs = 500;
	private readonly string _directory;

	public FileLogSource(string directory)
	{
		_directory = directory;
	}

	public string Name => "file";

	public Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
	{
		// A directory with no .ndjson files counts as unavailable.
		return Task.FromResult(Directory.Exists(_directory) && NewestFirst().Count > 0);
	}

	public Task<IReadOnlyList<JalnotiaLogApp>> GetAppsAsync(CancellationToken cancellationToken)
	{
		var apps = new Dictionary<string, JalnotiaLogApp>(StringComparer.OrdinalIgnoreCase);
		foreach (var path in NewestFirst())
		{
			var app = AppNameFrom(Path.GetFileNameWithoutExtension(path));
			// Files come newest first, so the first spelling seen wins and later case variants are
			// skipped.
			if (app != null && !apps.ContainsKey(app))
			{
				apps[app] = new JalnotiaLogApp { Name = app };
			}
		}

		return Task.FromResult<IReadOnlyList<JalnotiaLogApp>>(apps.Values.ToList());
	}

	public async Task<IReadOnlyList<JalnotiaLogEvent>> QueryAsync(LogQuery query, CancellationToken cancellationToken)
	{
		// The capacity is capped so a very large limit does not allocate a large list up front.
		var matches = new List<JalnotiaLogEvent>(Math.Min(query.Limit, 512));
		foreach (var path in NewestFirst())
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (query.Apps is { Length: > 0 })
			{
				var app = AppNameFrom(Path.GetFileNameWithoutExtension(path));
				if (app == null || !query.Apps.Contains(app, StringComparer.OrdinalIgnoreCase))
				{
					continue;
				}
			}
			var lines = await ReadFromEndAsync(path, cancellationToken).ConfigureAwait(false);
			foreach (var line in lines)
			{
				var evt = JalnotiaLogSerializer.Deserialize(line);
				if (evt != null && query.Matches(evt))
				{
					matches.Add(evt);
					if (matches.Count >= query.Limit)
					{
						return matches;
					}
				}
			}
		}

		return matches;
	}

	/// <summary>
	/// Follow the directory. Detecting day-rollover costs one listing per poll.
	/// </summary>
	public async IAsyncEnumerable<JalnotiaLogTailItem> TailAsync(
		LogQuery query, string? cursor, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		// A null or empty cursor holds no app, so the first poll starts each app at the current end
		// of its active file. The cursor keeps one file position per app.
		var positions = TailCursor.Parse(cursor);
		// A file without a date in its name is not rotated, so it is followed on its own.
		static string Key(string path) => AppNameFrom(Path.GetFileNameWithoutExtension(path)) ?? path;
		while (!cancellationToken.IsCancellationRequested)
		{
			// The newest file of each app is its live one; the listing is repeated every poll so a
			// new day's file is picked up.
			var actives = NewestFirst().DistinctBy(Key, StringComparer.OrdinalIgnoreCase).ToList();
			if (actives.Count == 0)
			{
				try
				{
					await Task.Delay(PollMs, cancellationToken).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					break;
				}
				continue;
			}

			var lines = new List<string>();
			foreach (var active in actives)
			{
				var app = Key(active);
				var position = FileCursor.Parse(positions.GetValueOrDefault(app));
				// A file the cursor does not name is followed from its current end, not replayed from
				// offset 0, unless it replaces the app's earlier file: then the rest of that file is
				// read first and the new one from its start.
				if (position.Path == null)
				{
					position = new FileCursor(active, await LengthAsync(active).ConfigureAwait(false));
				}
				else if (position.Path != active)
				{
					lines.AddRange((await ReadFromAsync(position.Path, position.Offset, cancellationToken).ConfigureAwait(false)).Lines);
					position = new FileCursor(active, 0);
				}

				var (read, next) = await ReadFromAsync(active, position.Offset, cancellationToken).ConfigureAwait(false);
				lines.AddRange(read);
				// The offset is stored before the lines are yielded, so a cursor never points back
				// into lines already handed out.
				positions[app] = (position with { Offset = next }).Write();
			}

			var batch = TailCursor.Write(positions);
			foreach (var line in lines)
			{
				var evt = JalnotiaLogSerializer.Deserialize(line);
				if (evt != null && query.Matches(evt))
				{
					// Every item from one poll carries the same cursor, the offsets after the whole
					// batch, not after that line.
					yield return new JalnotiaLogTailItem(evt, batch);
				}
			}

			try
			{
				await Task.Delay(PollMs, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				// Cancellation ends the stream quietly instead of faulting the consumer.
				break;
			}
		}
	}

	/// <summary>Log files ordered by date and ordinal, newest first.</summary>
	private List<string> NewestFirst()
	{
		try
		{
			if (!Directory.Exists(_directory))
			{
				return new List<string>();
			}
			return Directory.GetFiles(_directory, "*.ndjson")
				.OrderByDescending(p => Order(Path.GetFileNameWithoutExtension(p)))
				.ToList();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			JalnotiaLogDiagnostics.ReportThrottled("panel-file-list", $"log panel could not list {_directory}: {e.Message}");
			return new List<string>();
		}
	}

	private static (string Date, int Ordinal) Order(string fileName)
	{
		var parts = fileName.Split('-');
		// The loop stops before index 0, so the first segment is never taken as the date and the
		// app name is never empty.
		for (var i = parts.Length - 1; i > 0; i--)
		{
			if (parts[i].Length == 8 && parts[i].All(char.IsDigit))
			{
				// The date part is compared as text, so a fixed-width 8-digit segment sorts
				// numerically; e.g. "api-12345678-3" gives ("12345678", 3) and sorts after
				// "api-12345678-2".
				return (parts[i], i + 1 < parts.Length && int.TryParse(parts[i + 1], out var n) ? n : 0);
			}
		}

		// Files without an 8-digit segment get an empty date, so they sort after every dated file.
		return (string.Empty, 0);
	}

	/// <summary>The part of the file name before the date.</summary>
	private static string? AppNameFrom(string fileName)
	{
		var parts = fileName.Split('-');
		for (var i = parts.Length - 1; i > 0; i--)
		{
			if (parts[i].Length == 8 && parts[i].All(char.IsDigit))
			{
				return string.Join('-', parts.Take(i));
			}
		}

		return null;
	}

	private static async Task<long> LengthAsync(string path)
	{
		try { await using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return s.Length; }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
	}

	/// <summary>Read backwards a chunk at a time until there are enough lines, newest first.</summary>
	private static async Task<IReadOnlyList<string>> ReadFromEndAsync(string path, CancellationToken cancellationToken)
	{
		var lines = new List<string>();
		try
		{
			await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			var remaining = stream.Length;
			var read = 0L;
			var buffer = new List<byte[]>();
			// Work per file is bounded to 8 MiB read backwards; the loop also stops once 2000
			// lines are collected.
			while (remaining > 0 && read < MaxBytesPerFile)
			{
				cancellationToken.ThrowIfCancellationRequested();
				var take = (int)Math.Min(ChunkBytes, remaining);
				remaining -= take;
				read += take;
				var chunk = new byte[take];
				stream.Seek(remaining, SeekOrigin.Begin);
				await stream.ReadExactlyAsync(chunk, cancellationToken).ConfigureAwait(false);
				buffer.Insert(0, chunk);
				// All chunks are decoded together so a multi-byte character split across a chunk
				// boundary still decodes correctly.
				var text = Encoding.UTF8.GetString(buffer.SelectMany(b => b).ToArray()).Split('\n');
				// The first line is partial unless the read started at the file's start.
				lines = text.Skip(remaining > 0 ? 1 : 0).Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).Reverse().ToList();
				if (lines.Count >= 2000)
				{
					break;
				}
			}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			JalnotiaLogDiagnostics.ReportThrottled("panel-file-read", $"log panel could not read {path}: {e.Message}");
		}
		return lines;
	}

	/// <summary>New complete lines from offset, to the last newline. Cost should scale with traffic while a panel is open, not file size.</summary>
	private static async Task<(IReadOnlyList<string> Lines, long Offset)> ReadFromAsync(string path, long offset, CancellationToken cancellationToken)
	{
		var lines = new List<string>();
		try
		{
			await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			if (stream.Length < offset)
			{
				offset = 0; // File rotated in place and was smaller than where we left off.
			}
			if (stream.Length == offset)
			{
				return (lines, offset);
			}
			stream.Seek(offset, SeekOrigin.Begin);
			// Each poll reads at most 1 MiB; anything beyond it is picked up by later polls from
			// the advanced offset.
			var length = (int)Math.Min(stream.Length - offset, 1024 * 1024);
			var bytes = new byte[length];
			await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
			var text = Encoding.UTF8.GetString(bytes);
			var nl = text.LastIndexOf('\n');
			if (nl < 0)
			{
				return (lines, offset); // No complete line yet.
			}
			foreach (var line in text[..nl].Split('\n'))
			{
				var trimmed = line.TrimEnd('\r');
				if (trimmed.Length > 0)
				{
					lines.Add(trimmed);
				}
			}
			// The offset moves only to just past the last newline, so a partly written trailing
			// line is read again whole on the next poll.
			offset += Encoding.UTF8.GetByteCount(text[..(nl + 1)]);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			JalnotiaLogDiagnostics.ReportThrottled("panel-file-tail", $"log panel could not tail {path}: {e.Message}");
		}
		return (lines, offset);
	}
}

/// <summary>Position in a log file: the file and the byte offset read so far.</summary>
internal readonly record struct FileCursor(string? Path, long Offset)
{
	public string Write()
	{
		// The offset goes first so a path containing '|' still parses, since parsing splits at the
		// first bar.
		return Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Offset}|{Path}"));
	}

	public static FileCursor Parse(string? cursor)
	{
		if (string.IsNullOrWhiteSpace(cursor))
		{
			return new FileCursor(null, 0);
		}
		try
		{
			var text = Encoding.UTF8.GetString(Convert.FromBase64String(cursor));
			var bar = text.IndexOf('|');
			// bar > 0 requires at least one offset character; a malformed cursor falls back to no
			// position, which starts at the end of the app's active file.
			if (bar > 0 && long.TryParse(text[..bar], out var offset))
			{
				return new FileCursor(text[(bar + 1)..], offset);
			}
		}
		catch (FormatException)
		{
		}
		return new FileCursor(null, 0);
	}
}
