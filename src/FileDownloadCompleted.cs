/*
 * Declares delegate signatures for a finished download, a failed download and a changed update
 * result; cachedFile defaults to false.
 */
using System;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

public delegate void FileDownloadCompleted(string filePath, bool forceUpdate, bool cachedFile=false);
public delegate void FileDownloadErrored(Exception exception);
public delegate void UpdateStateChangedDelegate(UpdateClientResult updateResult);
