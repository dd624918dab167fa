/*
 * Answers on-demand device claim queries. By path it gives file size, existence, timestamps,
 * version and SHA-512 hash. It tells whether a named process or service is running and returns
 * full lists as ComparableList. It also checks registry key existence and reads values.
 */
using System;
using Shared.Base.Types;
using Shared.Extensions;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IOnDemandClaimProvider
    {
        long FileSize(string filePath);
        bool FileExists(string filePath);
        DateTime FileCreated(string filePath);
        DateTime FileUpdated(string filePath);
        string FileVersion(string filePath);
        string FileSHA512(string filePath);

        bool ProcessRunning(string processName);
        ComparableList ProcessList();

        bool ServiceRunning(string serviceName);
        ComparableList ServiceList();

        bool RegExists(string path);
        string RegQuery(string path);
    }
}
