/*
 * Root service contract that IBackupSetExport and IController both extend in order to report a
 * Version.
 */
using System;

namespace UpgradeObjects.Service;

public interface IServiceBase
{
    Version GetVersion();
}
