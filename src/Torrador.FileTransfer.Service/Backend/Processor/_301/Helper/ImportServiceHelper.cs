/*
 * Helpers for a file-import job: they hash files, launch an import executable, convert between
 * DateTime and compact digit strings, archive matching files and record a named program state in
 * the database. Executable launches share one process-wide semaphore, so concurrent jobs queue for
 * a slot. Archiving streams each moved path as it goes, first from the target folder and then,
 * optionally, from its [KK] subfolder, both into folders named from one timestamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Database;
using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Backend.Processor._301.Helper;

public static class ImportServiceHelper
{
	/// <summary>The status of an import log entry: files from Running on count as handled.</summary>
	public enum ProcessStatus { Error = -1, AwaitsImport = 0, Running = 1, Done = 1 }

	/// <summary>
	/// Slot count is the processor count minus two, never below one: 8 cores allow 6 concurrent
	/// launches, 2 cores allow 1.
	/// </summary>
	private static readonly SemaphoreSlim MaxProcess = new(Math.Max(Environment.ProcessorCount - 2, 1), Math.Max(Environment.ProcessorCount - 2, 1));

	public static string GetMd5OfFileContent(string fullPath)
	{
		// A missing file yields an empty string rather than an exception.
		if(File.Exists(fullPath))
			return FileHelper.GetMD5FromFile(fullPath).ToUpper();
		
		return string.Empty;
	}
	
	public static async Task<int> StartImportExe(string exePath, string argString, ILogger logger, PerformContext context)
	{
		// Acquired before the try so the finally only releases a slot this call actually holds.
		await MaxProcess.WaitAsync().ConfigureAwait(false);

		try
		{
			ArgumentNullException.ThrowIfNull(exePath);
			ProcessHelper.StartExecutable(exePath, argString);
			// Returns 1 once StartExecutable returns and -1 on any exception, including a null
			// exePath.
			return 1;
		}
		catch(Exception ex)
		{
			logger.LogError(context?.BackgroundJob.Id, ex, $"An error occurred during {nameof(StartImportExe)}()");
			return -1;
		}
		finally
		{
			MaxProcess.Release();
		}
	}

	/// <summary>
	/// Null gives an empty string; any other value is formatted as 14 digits, yyyyMMddHHmmss.
	/// </summary>
	public static string Date2DbDate(DateTime? dateTime) => dateTime != null ? (dateTime ?? DateTime.Now).ToString("yyyyMMddHHmmss") : string.Empty;

	public static DateTime? DbDate2Date(string dateString, ILogger logger)
	{
		try
		{
			// Anything DateTime.TryParse accepts under the current culture is returned directly;
			// the remaining steps handle compact digit strings.
			if(DateTime.TryParse(dateString, out var dat))
				return dat;

			var match = Regex.Match(dateString, "^([0-9])+$"); // check if dateString is a valid number

			// The minimum is padded with zeros to the input length, so a 10-digit input is
			// compared against 1900010100.
			var min = "19000101".PadRight(dateString.Length, '0'); // find min number with the same dime

			long.TryParse(dateString, out var dateNumber);
			long.TryParse(min, out var minNumber);

			var isAfterMin = match.Success && dateNumber > minNumber; // check if passed time is great than min number with the same dimen

			// Only all-digit strings of 8 to 14 characters above that minimum continue; other
			// input throws, is logged below and gives null.
			if(dateString.Length is < 8 or > 14 || !isAfterMin)
				throw new ArgumentException("input string is not valid DateTime");

			// Padding to 14 digits fills missing time parts with zeros, so an 8-digit input means
			// midnight. Separators are inserted from the right end so earlier indexes stay valid,
			// giving yyyy-MM-dd HH:mm:ss.
			dateString = dateString.PadRight(14, '0');
			dateString = dateString.Insert(12, ":");
			dateString = dateString.Insert(10, ":");
			dateString = dateString.Insert(8, " ");
			dateString = dateString.Insert(6, "-");
			dateString = dateString.Insert(4, "-");

			return DateTime.Parse(dateString);

		}
		catch(Exception e)
		{
			logger.LogError(e, $"An error occurred during {nameof(ImportServiceHelper)}::{nameof(DbDate2Date)}()");
		}

		return null;
	}

	public static async IAsyncEnumerable<string> MoveFile2Archive(ILogger logger, PerformContext context, string connectionName, string targetPath, bool usePrefix, string pattern = "", bool includeKk = true, CancellationToken cancellationToken = default)
	{
		if(cancellationToken.IsCancellationRequested)
			yield break;

		// Taken once, so the main and [KK] archives share the same folder name.
		var archiveName = DateTime.Now.ToString("ddMMyyyy_HHmmss");

		// An empty pattern falls back to the connection name.
		pattern = string.IsNullOrEmpty(pattern) ? connectionName : pattern; // if empty try set connectionName as pattern
		pattern = string.IsNullOrEmpty(pattern) ? string.Empty : pattern;   // if still empty set empty pattern

		FileHelper.CreateDirectory(logger, targetPath, "[Archiv]");
		FileHelper.CreateDirectory(logger, targetPath, "[Archiv]", archiveName);

		await foreach(var file in MoveFile(targetPath, Path.Combine(targetPath, "[Archiv]", archiveName), pattern, usePrefix, logger, context, cancellationToken).ConfigureAwait(false))
			yield return file;

		// The [KK] subfolder is only archived when includeKk is true.
		if(!includeKk)
			yield break;

		FileHelper.CreateDirectory(logger, targetPath, "[KK]");
		FileHelper.CreateDirectory(logger, targetPath, "[KK]", "[ArchivKK]");
		FileHelper.CreateDirectory(logger, targetPath, "[KK]", "[ArchivKK]", archiveName);

		await foreach(var file in MoveFile(Path.Combine(targetPath, "[KK]"), Path.Combine(targetPath, "[KK]", "[ArchivKK]", archiveName), pattern, usePrefix, logger, context, cancellationToken).ConfigureAwait(false))
			yield return file;
	}
	
	private static async IAsyncEnumerable<string> MoveFile(string src, string dest, string pattern, bool usePrefix, ILogger logger, PerformContext context, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		if(cancellationToken.IsCancellationRequested)
			yield break;

		// Only files directly in src are listed, so archive subfolders are not revisited.
		var files      = Directory.EnumerateFiles(src);
		var ptrnToUpper = pattern.Trim().ToUpper();

		foreach(var file in files)
		{
			var fileName = Path.GetFileName(file);

			// With usePrefix, a file moves only if its trimmed, upper-cased name starts with "$_"
			// or "$L_" plus the pattern, e.g. "$_ABC" for pattern "abc"; without it every file
			// moves.
			if(usePrefix && !(fileName.ToUpper().Trim().StartsWith("$_" + ptrnToUpper) || fileName.ToUpper().Trim().StartsWith("$L_" + ptrnToUpper)))
				continue;

			var (fullFileName, moved) = await FileHelper.MoveFile(file, dest, logger, true, fileName).ConfigureAwait(false);

			// Failed moves are skipped, so only paths actually moved are yielded.
			if(!moved)
				continue;

			yield return fullFileName;
		}
	}

	public static async Task<bool> UpdateState(MDKMAppDbContext db, string stateName, string stateDescription, ILogger logger, PerformContext context)
	{
		try
		{
			ArgumentNullException.ThrowIfNull(db.tMdkProgramState);

			// Every row with this name is removed before one new row is added, and both changes
			// are committed by the single SaveChangesAsync.
			foreach(var state2Delete in db.tMdkProgramState.Where(s => s.PropertieName == stateName))
				db.tMdkProgramState.Remove(state2Delete);

			var now        = DateTime.Now;
			// StateValue holds the same timestamp as StateDate, formatted with German culture.
			var itemToSave = new tMdkProgramState { Description = stateDescription, PropertieName = stateName, StateValue = now.ToString(new CultureInfo("de-DE")), StateDate = now };
			db.tMdkProgramState.Add(itemToSave);
			await db.SaveChangesAsync().ConfigureAwait(false);
			return true;
		}
		catch(Exception e)
		{
			// Any failure is logged and reported as false instead of being thrown.
			logger.LogError(context?.BackgroundJob.Id, e, $"An error occurred during {nameof(Import301Processor)}::{nameof(UpdateState)}()");
			return false;
		}
	}
}
