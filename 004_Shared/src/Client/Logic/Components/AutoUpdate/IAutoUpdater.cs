/*
 * Callbacks for a download that ends with a file path or an exception.
 */
using System;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public delegate void FileDownloadCompleted(string filePath);
    public delegate void FileDownloadErrored(Exception exception);
}
