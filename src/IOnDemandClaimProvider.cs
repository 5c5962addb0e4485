/*
 * Declares the device queries an on-demand claim can make: file size, existence, timestamps,
 * version and SHA-512 hash; running processes and services and their lists; and registry path
 * existence and values.
 */
using Shared.Base.Types;
using System;

namespace Shared.Client.DeviceClaims.Interfaces;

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
