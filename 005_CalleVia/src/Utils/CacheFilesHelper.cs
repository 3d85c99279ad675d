/*
 * Manages line-oriented text files in a Cache folder under roaming AppData\FENRINIX\PlcnetTool. It
 * can append one line, read all lines or delete the file. Each method builds the path itself and
 * creates the folder first. File I/O errors are logged as warnings and not rethrown, and a failed
 * read returns an empty array.
 */
namespace CalleVia.Utils;

using System;
using System.IO;
using System.Text;
using CyroTo.Abstractions;

public class CacheFilesHelper
{
    private const string LOG_GROUP = "CacheFilesHelper";

    private readonly ISimpleLogger logger;

    public CacheFilesHelper(ISimpleLogger logger)
    {
        this.logger = logger;
    }

    public void AppendToFile(string fileName, string content)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENRINIX", "PlcnetTool", "Cache");
        var path = Path.Combine(dir, fileName);
        // Directory creation sits outside the try, so a failure here reaches the caller instead of
        // being logged.
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Adds a newline after the content, so each call adds one line that ReadAllFileLine
        // returns as one element, provided the content has no line breaks of its own.
        var s = new StringBuilder(content);
        s.AppendLine();
        try
        {
            File.AppendAllText(path, s.ToString());
        }
        catch (Exception ex)
        {
            this.logger.Warning("AppendToFile " + fileName + " failed!", LOG_GROUP, ex);
        }
    }

    /// <summary>
    /// A missing file throws inside the try, so it logs a warning and yields an empty array.
    /// </summary>
    public string[] ReadAllFileLine(string fileName)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENRINIX", "PlcnetTool", "Cache");
        var path = Path.Combine(dir, fileName);
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        try
        {
            return File.ReadAllLines(path);
        }
        catch (Exception ex)
        {
            this.logger.Warning("ReadAllFileLine " + fileName + " failed!", LOG_GROUP, ex);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Deletes the file rather than truncating it. File.Delete does nothing when the file does not
    /// exist.
    /// </summary>
    public void ClearFile(string fileName)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENRINIX", "PlcnetTool", "Cache");
        var path = Path.Combine(dir, fileName);
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            this.logger.Warning("ClearFile " + fileName + " failed!", LOG_GROUP, ex);
        }
    }
}
